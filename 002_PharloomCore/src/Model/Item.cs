namespace PharloomCore.Model
{
    /// <summary>
    /// One thing a slot can hold. Items are told apart by reference, so two equal-looking items
    /// are still two pool entries.
    /// </summary>
    public class Item
    {
        public ItemKind Kind { get; set; }
        public AbilityId AbilityId { get; set; }
        /// <summary>Sided permission id such as "Dash_L"; a permission item also carries its AbilityId.</summary>
        public string PermissionId { get; set; }
        public string ItemName { get; set; }
        /// <summary>Tier 0–4 from ItemTiers.</summary>
        public int Priority { get; set; }

        public override string ToString()
        {
            switch (Kind)
            {
                case ItemKind.Ability: return AbilityId.ToString();
                case ItemKind.Permission: return "perm:" + PermissionId;
                case ItemKind.Cold: return "Cold";
                default: return Kind + ":" + ItemName;
            }
        }
    }
}
