namespace PharloomCore.Model
{
    /// <summary>
    /// Side ↔ the engine's id suffix: Left = "L", Right = "R" ("Dash_L").
    /// </summary>
    public static class SideMapping
    {
        public static string EngineSuffix(PermissionSide side)
        {
            return side == PermissionSide.Right ? "R" : "L";
        }

        /// <summary>Takes a suffix or a whole id and reads its last character; anything but R is Left.</summary>
        public static PermissionSide FromEngineSuffix(string idOrSuffix)
        {
            return !string.IsNullOrEmpty(idOrSuffix) && char.ToUpperInvariant(idOrSuffix[idOrSuffix.Length - 1]) == 'R'
                ? PermissionSide.Right : PermissionSide.Left;
        }
    }
}
