/*
 * Prints a one-time console summary of a RoomGapSet. When the set has no gap rooms it prints a
 * single line; otherwise it prints the totals, one block per orphan component with its regions and
 * rooms, the omitted-room list and a closing note. A static flag, shared by every caller in the
 * process, turns later calls into no-ops until Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PharloomCore.Logic
{
    public static class RoomGapReport
    {
        private static bool _warned;

        public static bool Warned => _warned;

        public static void Reset() => _warned = false;

        public static void WarnOnce(RoomGapSet gaps)
        {
            if (gaps == null || _warned)
            {
                return;
            }
            // The flag is set before the empty check, so printing the "no gaps" line also uses up
            // the one warning.
            _warned = true;
            if (gaps.IsEmpty)
            {
                Console.WriteLine("[RoomPrecision] 数据缺口核验：无缺口房间，房间精度按全房间严格判定。");
                return;
            }
            Console.WriteLine($"[RoomPrecision] 数据缺口豁免：孤儿分量 {gaps.OrphanComponents.Count} 组/共 {gaps.OrphanRoomCount} 房；缺节点 {gaps.OmittedRoomCount} 房/{gaps.OmittedSlotCount} 点位；合计豁免 {gaps.ExemptRoomCount} 房/{gaps.ExemptSlotCount} 点位");
            for (int i = 0; i < gaps.OrphanComponents.Count; i++)
            {
                RoomGapComponent comp = gaps.OrphanComponents[i];
                Console.WriteLine($"[RoomPrecision]   孤儿分量 #{i + 1}：{comp.Count} 房/{comp.SlotCount} 点位，区域=[{string.Join(",", comp.RegionIds)}]");
                Console.WriteLine($"[RoomPrecision]     房间={Describe(gaps, comp.Rooms)}");
            }
            Console.WriteLine($"[RoomPrecision]   缺节点房间={Describe(gaps, gaps.OmittedRoomIds)}");
            Console.WriteLine($"[RoomPrecision]   说明：以上房间在 场景连接.txt 中缺边/缺节点，房间精度下恒不可达；死种评定豁免（不计死种），但放置可达性不放宽——放置器照常不向这些房间的点位投放物品。");
        }

        private static string Describe(RoomGapSet gaps, IReadOnlyList<string> rooms)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < rooms.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(rooms[i]);
                // Counts come from RoomSlotCounts, which only holds gap rooms, and a room with no
                // slots prints bare, e.g. "A(2点位), B".
                int slots = gaps.SlotCountOf(rooms[i]);
                if (slots > 0)
                {
                    sb.Append('(').Append(slots).Append("点位)");
                }
            }
            return sb.ToString();
        }
    }
}
