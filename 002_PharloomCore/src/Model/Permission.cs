namespace PharloomCore.Model
{
    /// <summary>
    /// Side a directional permission applies to; a gate can need one side or both.
    /// </summary>
    public enum PermissionSide
    {
        Left,
        Right
    }

    /// <summary>
    /// One sided permission, e.g. "Dash_L", bound to the ability it belongs to.
    /// </summary>
    public class Permission
    {
        public string Id { get; set; }
        public AbilityId BoundAbility { get; set; }
        public PermissionSide Side { get; set; }
        public bool SidesSplit { get; set; }
    }

    /// <summary>
    /// Permission base names; RegionsData uses the same literal strings, so they must match these
    /// values.
    /// </summary>
    public static class PermissionIds
    {
        public const string Dash = "Dash";
        public const string HarpoonDash = "HarpoonDash";
        public const string Brolly = "Brolly";
        public const string Walljump = "Walljump";
        public const string SuperJump = "SuperJump";
    }
}
