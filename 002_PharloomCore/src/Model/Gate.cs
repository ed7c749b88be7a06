using System.Collections.Generic;

namespace PharloomCore.Model
{
    /// <summary>
    /// A condition tree node. Leaves test an ability, permission, item, reach level, room, node,
    /// event or technique tier; And/Or combine Children (an empty And is always met, an empty Or
    /// never).
    /// </summary>
    public class Gate
    {
        public GateKind Kind { get; set; }
        public AbilityId Ability { get; set; }
        public string PermissionId { get; set; }
        public PermissionSide PermissionSide { get; set; }
        /// <summary>Level of a Vertical or Horizontal gate.</summary>
        public int Level { get; set; }
        public string ItemName { get; set; }
        /// <summary>Room, node or event key of a Room/Node/Event gate.</summary>
        public string NodeId { get; set; }
        public int TechniqueLevel { get; set; }
        public List<Gate> Children { get; set; }
        public HashSet<AbilityId> ExcludedCategoriesOrIds { get; set; }

        public static Gate AbilityGate(AbilityId id) { return new Gate { Kind = GateKind.Ability, Ability = id }; }

        /// <summary>Id = base id + "_" + side suffix, e.g. "Dash_L".</summary>
        public static Gate PermissionGate(string baseId, PermissionSide side)
        {
            return new Gate { Kind = GateKind.Permission, PermissionId = baseId + "_" + SideMapping.EngineSuffix(side), PermissionSide = side };
        }

        public static Gate And(params Gate[] children) { return new Gate { Kind = GateKind.And, Children = new List<Gate>(children) }; }
        public static Gate Or(params Gate[] children) { return new Gate { Kind = GateKind.Or, Children = new List<Gate>(children) }; }

        public static Gate AnyAbilityExcept(params AbilityId[] excluded)
        {
            return new Gate { Kind = GateKind.AnyAbilityExcept, ExcludedCategoriesOrIds = new HashSet<AbilityId>(excluded) };
        }

        public static Gate VerticalGate(int level) { return new Gate { Kind = GateKind.Vertical, Level = level }; }
        public static Gate HorizontalGate(int level, PermissionSide side) { return new Gate { Kind = GateKind.Horizontal, Level = level, PermissionSide = side }; }
        public static Gate ColdGate() { return new Gate { Kind = GateKind.Cold }; }
        public static Gate ItemGate(string name) { return new Gate { Kind = GateKind.Item, ItemName = name }; }
        public static Gate NeverGate() { return new Gate { Kind = GateKind.Never }; }
        public static Gate RoomGate(string room) { return new Gate { Kind = GateKind.Room, NodeId = room }; }
        public static Gate NodeGate(string node) { return new Gate { Kind = GateKind.Node, NodeId = node }; }
        public static Gate EventGate(string key) { return new Gate { Kind = GateKind.Event, NodeId = key }; }
        public static Gate TechniqueGate(int level) { return new Gate { Kind = GateKind.Technique, TechniqueLevel = level }; }
    }
}
