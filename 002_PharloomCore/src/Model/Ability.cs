namespace PharloomCore.Model
{
    /// <summary>One row of the ability table.</summary>
    public class Ability
    {
        public AbilityId Id { get; set; }
        /// <summary>State key; ItemTiers looks it up.</summary>
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public AbilityCategory Category { get; set; }
    }
}
