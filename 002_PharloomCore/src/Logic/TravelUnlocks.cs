/*
 * Rewrites travel unlock tokens in a list of string rows, then routes menu exits through added
 * travel-network nodes. Apply first calls BuildStationMap, which reads D rows and maps each unlock
 * token to a station or tube bool item for the room that row leads to. Apply then replaces those
 * tokens in the condition column of N, E, C and D rows. BuildTravelNetworks then appends one N row
 * per menu hub and rewrites the D rows that leave a menu. Rows are changed in place, and the
 * static counters hold the results of the latest call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 旅行站/旅行管解锁钥匙 → 门条件改写。
    /// 把条件中的 `received:Bellway:`/`received:Ventrica:` 令牌替换为目的房间对应的站/管 bool 物品
    /// (`item:station.` / `item:tube.`),库外未知房间回退为 `room:<房间>`;
    /// 随后为 bellway-menu / ventrica-menu 建 travelnet 网络 N 行,并把从菜单出发的 D 行改为 travelnet 起点。
    /// </summary>
    public static class TravelUnlocks
    {
        /// <summary>本轮改写的令牌数。</summary>
        public static int Rewritten { get; private set; }

        /// <summary>建「解锁令牌 → 目的站/管 bool 名」映射(导出/工具用;Apply 内也用)。</summary>
        public static Dictionary<string, string> BuildStationMap(IEnumerable<string[]> rows)
        {
            // Keys compare without case, matching the case-insensitive search that Apply uses.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (rows == null) return map;
            foreach (var r in rows)
            {
                // D rows use column 2 for the source room, 3 for the destination area, 4 for the
                // target and 5 for the condition.
                if (r == null || r.Length < 6 || r[0] != "D") continue;
                string toArea = r[3];
                // Rows entering a menu hub are skipped, so tokens map only to the rooms those rows
                // lead to outside the menus.
                if (string.IsNullOrEmpty(toArea) || HubRooms.Contains(toArea)) continue;
                string cond = r[5];
                foreach (string prefix in UnlockPrefixes)
                {
                    // Only the first occurrence of each prefix in a condition is read.
                    int k = cond.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
                    if (k < 0) continue;
                    int start = k + prefix.Length;
                    int end = start;
                    // 令牌名止于逻辑分隔符 [+|()]。
                    while (end < cond.Length && "+|()".IndexOf(cond[end]) < 0) end++;
                    string token = cond.Substring(start, end - start).Trim();
                    if (token.Length == 0) continue;
                    // The key is the prefix, one space and the trimmed token, e.g.
                    // "received:Bellway: X" for the text "received:Bellway: X + y". Apply replaces
                    // only text matching this exact key.
                    string key = prefix + " " + token;
                    // When several rows carry the same token, the first row's destination decides
                    // the mapping.
                    if (map.ContainsKey(key)) continue;
                    bool isVentrica = prefix.IndexOf("Ventrica", StringComparison.OrdinalIgnoreCase) >= 0;
                    Dictionary<string, string> tbl = isVentrica ? TubeSceneBool : StationSceneBool;
                    string prefixBool = isVentrica ? "item:tube." : "item:station.";
                    // A Bellway token on a row leading to Bellway_02 maps to
                    // item:station.UnlockedDocksStation, while an unlisted area yields
                    // room:<area>. Bellway_City appears in both tables, so the prefix decides
                    // which table is used.
                    map[key] = tbl.TryGetValue(toArea, out var v) ? prefixBool + v : "room:" + toArea;
                }
            }
            return map;
        }

        /// <summary>改写 N/E/C/D 行条件段中的解锁令牌,随后建 travelnet 网络;返回改写数。</summary>
        public static int Apply(List<string[]> rows)
        {
            Rewritten = 0;
            if (rows == null) return 0;
            var map = BuildStationMap(rows);
            // With no tokens found the method returns before BuildTravelNetworks, so no
            // travel-network rows are added in that case.
            if (map.Count == 0) return 0;
            foreach (var r in rows)
            {
                if (r == null || r.Length < 3) continue;
                int idx;
                // The condition column differs by row kind: N rows keep it in column 2, E and C
                // rows in 4, D rows in 5.
                switch (r[0])
                {
                    case "N": idx = 2; break;
                    case "E":
                    case "C": idx = 4; break;
                    case "D": idx = 5; break;
                    default: continue;
                }
                if (r.Length <= idx) continue;
                string cond = r[idx];
                if (string.IsNullOrEmpty(cond)) continue;
                // Each key replaces only its first occurrence in a row and adds one to Rewritten,
                // so a row holding two different tokens counts 2.
                foreach (var kv in map)
                {
                    if (cond.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    cond = ReplaceIgnoreCase(cond, kv.Key, kv.Value);
                    Rewritten++;
                }
                r[idx] = cond;
            }
            BuildTravelNetworks(rows);
            return Rewritten;
        }

        /// <summary>改为 travelnet 起点的 D 行数。</summary>
        public static int AlternativesAdded { get; private set; }

        /// <summary>为每个菜单枢纽追加 travelnet N 行(条件 = 任一来源房间可达),
        /// 并把从菜单出发的 D 行起点改为 travelnet:&lt;菜单&gt;,来源房间取进入菜单时的出发房间。</summary>
        public static void BuildTravelNetworks(List<string[]> rows)
        {
            AlternativesAdded = 0;
            if (rows == null) return;

            // 菜单枢纽 → 进入它的来源房间
            var hubSources = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Collects, for each hub, the distinct source rooms of the D rows that enter it, in
            // first-seen order.
            foreach (var r in rows)
            {
                if (r == null || r.Length < 6 || r[0] != "D") continue;
                string toArea = r[3];
                if (string.IsNullOrEmpty(toArea) || !HubRooms.Contains(toArea) || string.IsNullOrEmpty(r[2])) continue;
                if (!hubSources.TryGetValue(toArea, out var list))
                    hubSources[toArea] = list = new List<string>();
                if (!list.Contains(r[2])) list.Add(r[2]);
            }
            if (hubSources.Count == 0) return;

            foreach (var kv in hubSources)
            {
                string name = "travelnet:" + kv.Key;
                // Sources A and B give an N row named travelnet:bellway-menu with condition
                // (room:A | room:B), true when either room is reachable.
                string cond = "(" + string.Join(" | ", kv.Value.Select(n => "room:" + n)) + ")";
                rows.Add(new[] { "N", name, cond });
            }

            // 目的房间 → 进入菜单的来源房间(首个)
            var preferred = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // For each D row entering a hub, the room part of the target is mapped to the first
            // source room seen. The room part is the text before the first '@', or the whole
            // target when '@' is absent or comes first.
            foreach (var r in rows)
            {
                if (r == null || r.Length < 6 || r[0] != "D") continue;
                string toArea = r[3];
                if (string.IsNullOrEmpty(toArea) || !HubRooms.Contains(toArea)) continue;
                string target = r[4];
                if (string.IsNullOrEmpty(target)) continue;
                int at = target.IndexOf('@');
                string toRoom = at > 0 ? target.Substring(0, at) : target;
                if (!string.IsNullOrEmpty(toRoom) && !string.IsNullOrEmpty(r[2]) && !preferred.ContainsKey(toRoom))
                    preferred[toRoom] = r[2];
            }

            // D rows whose source starts with a menu name get the travelnet node as their source.
            // When the target room was also reached through a menu, column 3 is set to that first
            // source room. The N rows just appended are left alone, since only D rows qualify.
            foreach (var r in rows)
            {
                if (r == null || r.Length < 6 || r[0] != "D") continue;
                string fromRoom = r[2];
                if (string.IsNullOrEmpty(fromRoom)) continue;
                string key = null;
                if (fromRoom.StartsWith("bellway-menu", StringComparison.OrdinalIgnoreCase)) key = "bellway-menu";
                else if (fromRoom.StartsWith("ventrica-menu", StringComparison.OrdinalIgnoreCase)) key = "ventrica-menu";
                if (key == null) continue;
                string target = r[4];
                if (!string.IsNullOrEmpty(target))
                {
                    int at = target.IndexOf('@');
                    string toRoom = at > 0 ? target.Substring(0, at) : target;
                    if (!string.IsNullOrEmpty(toRoom) && preferred.TryGetValue(toRoom, out var pref))
                        r[3] = pref;
                }
                r[2] = "travelnet:" + key;
                AlternativesAdded++;
            }
        }

        private static readonly string[] UnlockPrefixes =
        {
            "received:Bellway:",
            "received:Ventrica:",
        };

        private static readonly HashSet<string> HubRooms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bellway-menu", "ventrica-menu",
        };

        // 站所在房间 → 站解锁 bool 名。
        private static readonly Dictionary<string, string> StationSceneBool =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Bellway_02", "UnlockedDocksStation" },
            { "Bellway_03", "UnlockedBoneforestEastStation" },
            { "Bellway_04", "UnlockedGreymoorStation" },
            { "Belltown_basement", "UnlockedBelltownStation" },
            { "Bellway_08", "UnlockedCoralTowerStation" },
            { "Bellway_City", "UnlockedCityStation" },
            { "Slab_06", "UnlockedPeakStation" },
            { "Shellwood_19", "UnlockedShellwoodStation" },
            { "Bellway_Shadow", "UnlockedShadowStation" },
            { "Bellway_Aqueduct", "UnlockedAqueductStation" },
        };

        // 管所在房间 → 管解锁 bool 名(6 管)。
        private static readonly Dictionary<string, string> TubeSceneBool =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Song_01b", "UnlockedSongTube" },
            { "Song_Enclave_Tube", "UnlockedEnclaveTube" },
            { "Bellway_City", "UnlockedCityBellwayTube" },
            { "Hang_06b", "UnlockedHangTube" },
            { "Arborium_Tube", "UnlockedArboriumTube" },
            { "Under_22", "UnlockedUnderTube" },
        };

        /// <summary>
        /// Replaces only the first case-insensitive match; with text "a+B+b", find "b" and replace
        /// "c", the result is "a+c+b".
        /// </summary>
        private static string ReplaceIgnoreCase(string text, string find, string replace)
        {
            int k = text.IndexOf(find, StringComparison.OrdinalIgnoreCase);
            if (k < 0) return text;
            return text.Substring(0, k) + replace + text.Substring(k + find.Length);
        }
    }
}
