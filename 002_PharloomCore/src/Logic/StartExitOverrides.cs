/*
 * Rewrites the conditions of specific door entries in a DoorLogicGraph in place, driven by a fixed
 * table of door keys. Apply scans every door entry and compares its Key with each table entry,
 * ignoring case. On the first match it makes the gate always true, marks the door reachable from
 * any partition, or both, as that entry's flags say.
 */
using System;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 「开局出口」口径覆盖表。
    /// 按门键定位门条目:Unconditional 的门整 gate 塌 TRUE;AnyPartition 的门标记 FromAnyPartition。
    /// 目前覆盖 Tut_01@ll(开局左下出口 → Tut_02)+ Tut_01@c(顶口 → Bonetown)。
    /// </summary>
    internal static class StartExitOverrides
    {
        /// <summary>
        /// One table entry. Its two flags act independently, so an entry may set either or both.
        /// </summary>
        private sealed class Override
        {
            public string DoorKey;           // 被覆盖门条目的 Key
            public bool Unconditional;       // true → 整 gate 塌 TRUE
            public bool AnyPartition;        // true → FromAnyPartition = true
            public string Why;               // 覆盖理由
        }

        private static readonly Override[] Table =
        {
            new Override
            {
                DoorKey = "Tut_01@ll", Unconditional = true, AnyPartition = true,
                Why = "开局左下出口（left3）→ Tut_02：原版整间房任意位置都能走，没有任何条件。" +
                      "AP 这条 D 行上的 mapper:attack:left 是采集口径（把「面向左」写成了左劈权限），" +
                      "照抄会让开局只剩 1 个房间、任何种子第一步就死。",
            },
            new Override
            {
                DoorKey = "Tut_01@c", Unconditional = true,
                Why = "顶口 → Bonetown：AP 条件 event:mapper/bfcd6eb8... 是原版剧情点" +
                      "（Moss Grotto 顶口的空气墙随剧情进度消失，事件挂载在目的地 Bonetown#ground-level）。" +
                      "本 mod 直接跳过开局、不存在该剧情限制 → 门恒真（2026-11-09 用户口径）。" +
                      "注意只去掉剧情墙：From 分区 up-and-away 的攀爬条件（爬墙/丝飞/疾行等）是真实地形门槛，保留。",
            },
        };

        /// <summary>本轮改写的门数。</summary>
        public static int AppliedCount { get; private set; }

        /// <summary>对门图按门键定位并塌条件。Key 缺失=跳过;改写门数记入 AppliedCount。</summary>
        public static void Apply(DoorLogicGraph graph)
        {
            // The count is reset first so it reflects only this call, even when the graph is null
            // and nothing is changed.
            AppliedCount = 0;
            if (graph == null || graph.Doors == null) return;
            foreach (var kv in graph.Doors)
            {
                var e = kv.Value;
                if (e == null || e.Key == null) continue;
                foreach (var ov in Table)
                {
                    if (!string.Equals(e.Key, ov.DoorKey, StringComparison.OrdinalIgnoreCase)) continue;
                    if (ov.Unconditional)
                    {
                        e.Gate = Gate.And();           // 空 AND = TRUE
                        e.LogicText = "TRUE";
                    }
                    if (ov.AnyPartition)
                    {
                        e.FromAnyPartition = true;
                    }
                    // Each matching door entry counts once and stops the table scan; a graph
                    // holding both listed keys leaves AppliedCount at 2.
                    AppliedCount++;
                    break;
                }
            }
        }
    }
}
