/*
 * Builds a room-to-gate map in which each room's region comes from the room graph or, failing
 * that, from a slot. Each room takes its region's entry gate unless the region is excluded, and
 * GateOf then answers per room.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 房间门控索引：严格房间门控下，每个房间带上其所属区域的入口门
    /// （起点区域、梦境区域与无入口门的区域不设门）。区域对象取自槽位。
    /// </summary>
    public class RoomGateIndex
    {
        private readonly Dictionary<string, Gate> _gates = new Dictionary<string, Gate>(StringComparer.Ordinal);

        /// <summary>True when any room carries a gate.</summary>
        public bool HasAnyGate => _gates.Count > 0;

        /// <summary>Gate of a room; null = open.</summary>
        public Gate GateOf(string roomId)
        {
            return roomId != null && _gates.TryGetValue(roomId, out var gate) ? gate : null;
        }

        public static RoomGateIndex Build(RoomGraph graph, List<ItemSlot> slots)
        {
            var index = new RoomGateIndex();
            var regions = new Dictionary<string, Region>(StringComparer.Ordinal);
            var roomRegion = new Dictionary<string, string>(StringComparer.Ordinal);
            // Graph assignments are copied first, so they win over a slot that names a different
            // region for the same room.
            if (graph != null)
                foreach (var kv in graph.RoomToRegion) roomRegion[kv.Key] = kv.Value;
            if (slots != null)
            {
                foreach (var s in slots)
                {
                    if (s?.Region == null) continue;
                    // Only regions that appear on some slot are known, so a graph room whose
                    // region no slot carries gets no gate; when slots share a region id, the last
                    // object is kept.
                    regions[s.Region.Id] = s.Region;
                    // 房间图里没有归属的房间，用槽位的区域补上
                    if (!string.IsNullOrEmpty(s.RoomId) && !roomRegion.ContainsKey(s.RoomId)) roomRegion[s.RoomId] = s.Region.Id;
                }
            }
            foreach (var kv in roomRegion)
            {
                if (!regions.TryGetValue(kv.Value, out var region)) continue;
                if (region.IsStart || region.IsDream || region.EntryGate == null) continue;
                index._gates[kv.Key] = region.EntryGate;
            }
            return index;
        }
    }
}
