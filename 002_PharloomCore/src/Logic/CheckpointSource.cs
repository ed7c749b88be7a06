/*
 * Turns the point-to-scene map into item slots, one per point key, with the region resolved from
 * the scene and the access gate looked up by key. The two public overloads differ only in whether
 * they read lines or a file.
 */
using System.Collections.Generic;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 点位文档 → 物品槽：读与 PointConditionLoader 相同的点位 JSON，每个点位一个槽
    /// （Id = 点位键，RoomId = 场景，区域按场景前缀，访问门取点位条件）。
    /// </summary>
    public class CheckpointSource
    {
        private readonly PrefixResolver _resolver;
        private readonly IReadOnlyDictionary<string, Gate> _conditionsByKey;

        public CheckpointSource(Region[] regions, IReadOnlyDictionary<string, Gate> conditionsByKey)
        {
            // The resolver is built once from the regions and reused for every slot.
            _resolver = new PrefixResolver(regions);
            _conditionsByKey = conditionsByKey;
        }

        public List<ItemSlot> BuildSlots(IEnumerable<string> lines, bool randomize)
            => Build(PointConditionLoader.LoadSceneMapLines(lines), randomize);

        public List<ItemSlot> BuildSlots(string path, bool randomize)
            => Build(PointConditionLoader.LoadSceneMapFile(path), randomize);

        /// <summary>randomize = false marks every slot fixed. An unreadable document gives no slots.</summary>
        private List<ItemSlot> Build(Dictionary<string, string> sceneByKey, bool randomize)
        {
            var slots = new List<ItemSlot>();
            // A null map from the loader yields an empty list rather than an exception.
            if (sceneByKey == null) return slots;
            foreach (var kv in sceneByKey)
            {
                Gate gate = null;
                // A null condition table or an unknown key leaves the slot's gate null.
                _conditionsByKey?.TryGetValue(kv.Key, out gate);
                slots.Add(new ItemSlot
                {
                    Id = kv.Key, SourceKey = kv.Key, RoomId = kv.Value,
                    Region = _resolver.Resolve(kv.Value), AccessGate = gate, IsFixed = !randomize,
                });
            }
            return slots;
        }
    }
}
