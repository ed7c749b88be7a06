using System;
using System.Collections.Generic;

namespace PharloomCore.Model
{
    /// <summary>
    /// What the player holds and has reached during one reachability run.
    /// </summary>
    public class PlayerState
    {
        public HashSet<AbilityId> Abilities { get; } = new HashSet<AbilityId>();
        public HashSet<string> Permissions { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> OwnedItems { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool HasColdResistance { get; set; }
        public HashSet<Region> ReachableRegions { get; } = new HashSet<Region>();
        /// <summary>May be replaced by a shared cached set; never change it after that.</summary>
        public HashSet<string> ReachableRooms { get; set; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> ReachedNodes { get; } = new HashSet<string>(StringComparer.Ordinal);
        public int AllowedTechniqueTier { get; set; } = 3;

        public bool HasAbility(AbilityId id) { return Abilities.Contains(id); }
        public bool HasPermission(string id) { return id != null && Permissions.Contains(id); }
        public bool OwnsItem(string name) { return name != null && OwnedItems.Contains(name); }

        /// <summary>
        /// Default mode starts with the attack directions and heal, which stay out of its pool;
        /// full-random mode starts with nothing.
        /// </summary>
        public static PlayerState WithStartingAbilities(bool fullRandomMode)
        {
            var state = new PlayerState();
            if (!fullRandomMode)
            {
                state.Abilities.Add(AbilityId.AttackUp);
                state.Abilities.Add(AbilityId.AttackLeft);
                state.Abilities.Add(AbilityId.AttackRight);
                state.Abilities.Add(AbilityId.Heal);
            }
            return state;
        }
    }
}
