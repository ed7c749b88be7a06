/*
 * Parses the embedded scene connection file into a case-insensitive map keyed "scene|gate". Each
 * line is registered in both directions. The map answers three lookups for an exit: its original
 * target scene, its partner exit, and whether it crosses a region boundary. Every public member
 * calls Ensure first, so the first access does the parsing. A failed load leaves an empty map, and
 * lookups then return false or null. The full per-scene exit list is cached in _sceneExits; the
 * randomizable subset is rebuilt on each call.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    public static class VanillaExitMap
    {
        private static Dictionary<string, ExitInfo> _byExit;
        private static Dictionary<string, List<string>> _sceneExits;
        /// <summary>
        /// Counts directed entries, so a boundary line normally contributes two: one for each
        /// direction.
        /// </summary>
        private static int _boundaryCount;
        private static bool _loaded;

        public static int RegionBoundaryExitCount
        {
            get
            {
                Ensure();
                return _boundaryCount;
            }
        }

        public static int ExitCount
        {
            get
            {
                Ensure();
                return _byExit.Count;
            }
        }

        /// <summary>
        /// Key trims both parts, so padded names still match. An unknown exit returns false.
        /// </summary>
        public static bool IsRegionBoundary(string scene, string exit)
        {
            if (!Ensure())
            {
                return false;
            }
            return _byExit.TryGetValue(Key(scene, exit), out ExitInfo info) && info.IsRegionBoundary;
        }

        public static string OriginalTarget(string scene, string exit)
        {
            if (!Ensure())
            {
                return null;
            }
            return _byExit.TryGetValue(Key(scene, exit), out ExitInfo info) ? info.TargetScene : null;
        }

        /// <summary>
        /// Returns "TargetScene|TargetGate". For example, if a line links A|left to B|right, then
        /// A|left yields "B|right". It returns null when the exit is unknown or either target part
        /// is empty.
        /// </summary>
        public static string OriginalPartner(string scene, string exit)
        {
            if (!Ensure() || string.IsNullOrEmpty(scene) || string.IsNullOrEmpty(exit))
            {
                return null;
            }
            if (!_byExit.TryGetValue(scene + "|" + exit, out ExitInfo info))
            {
                return null;
            }
            if (string.IsNullOrEmpty(info.TargetScene) || string.IsNullOrEmpty(info.TargetGate))
            {
                return null;
            }
            return info.TargetScene + "|" + info.TargetGate;
        }

        /// <summary>原版场景出口表（场景名 → 全部出口门名）。从 场景连接.txt 建立。</summary>
        public static Dictionary<string, List<string>> GetAllSceneExits()
        {
            Ensure();
            // Built once from _byExit and reused. Callers receive the cached dictionary and lists
            // themselves.
            if (_sceneExits != null) return _sceneExits;

            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in _byExit)
            {
                // Every key from AddPair contains '|'. A bar at index 0 means an empty scene name,
                // which is skipped.
                int bar = kvp.Key.IndexOf('|');
                if (bar <= 0) continue;
                string scene = kvp.Key.Substring(0, bar);
                string gate = kvp.Key.Substring(bar + 1);
                if (!result.TryGetValue(scene, out List<string> list))
                {
                    result[scene] = list = new List<string>();
                }
                // Guards against listing the same gate name twice within one scene.
                if (!list.Contains(gate)) list.Add(gate);
            }
            return _sceneExits = result;
        }

        /// <summary>给随机化器用的可随机出口表：排除含空格/test/动态道具门/非字母开头的门。</summary>
        public static Dictionary<string, List<string>> GetRandomizableSceneExits()
        {
            Ensure();

            Dictionary<string, List<string>> all = GetAllSceneExits();
            // A fresh dictionary and fresh lists are built each call, so changes made by callers
            // do not reach the cached table.
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in all)
            {
                var list = new List<string>();
                foreach (string gate in kvp.Value)
                {
                    if (string.IsNullOrEmpty(gate)) continue;
                    if (gate.IndexOf(' ') >= 0) continue;
                    if (gate.IndexOf("test", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (IsDynamicDoor(kvp.Key, gate)) continue;
                    // Runs only after the empty-gate check, so gate[0] exists. Gates starting with
                    // a digit or a symbol are dropped.
                    if (!char.IsLetter(gate[0])) continue;
                    list.Add(gate);
                }
                // Scenes whose gates are all filtered out are left out of the result.
                if (list.Count > 0) result[kvp.Key] = list;
            }
            return result;
        }

        private static bool IsTubeGate(string gate)
        {
            if (string.IsNullOrEmpty(gate)) return false;
            return gate.IndexOf("tube", StringComparison.OrdinalIgnoreCase) >= 0
                || gate.IndexOf("ventrica", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matched case-insensitively against trimmed "scene|gate" strings built by IsDynamicDoor.
        /// </summary>
        private static readonly HashSet<string> DynamicDoorPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Bellway_Centipede_Arena|top1",
            "[dynamic]|door_centipedeExit"
        };

        private static bool IsDynamicDoor(string scene, string gate)
        {
            return DynamicDoorPairs.Contains((scene ?? string.Empty).Trim() + "|" + (gate ?? string.Empty).Trim());
        }

        private static string Key(string scene, string exit)
        {
            return (scene ?? string.Empty).Trim() + "|" + (exit ?? string.Empty).Trim();
        }

        /// <summary>
        /// _loaded is set before parsing, so a load that throws is not retried and the empty
        /// fallback map stays. After the first call the result is always true, because the map is
        /// non-null either way.
        /// </summary>
        private static bool Ensure()
        {
            if (_loaded)
            {
                return _byExit != null;
            }
            _loaded = true;
            try
            {
                IEnumerable<string> lines = PharloomCore.ReadEmbeddedLines("PharloomCore.Data.场景连接.txt");
                PrefixResolver resolver = new PrefixResolver(RegionsData.All);
                Dictionary<string, ExitInfo> byExit = new Dictionary<string, ExitInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (string raw in lines)
                {
                    string line = raw?.Trim();
                    // Blank lines and lines starting with '#' are skipped.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                    {
                        continue;
                    }
                    string[] parts = line.Split('|');
                    // Needs at least scene|gate|targetScene|targetGate. Fields beyond the fourth
                    // are ignored, and lines with any empty field are dropped.
                    if (parts.Length < 4)
                    {
                        continue;
                    }
                    string scene = parts[0].Trim();
                    string gate = parts[1].Trim();
                    string targetScene = parts[2].Trim();
                    string targetGate = parts[3].Trim();
                    if (scene.Length == 0 || targetScene.Length == 0 || gate.Length == 0 || targetGate.Length == 0)
                    {
                        continue;
                    }
                    AddPair(byExit, resolver, scene, gate, targetScene, targetGate);
                    // Registers the reverse direction too. AddPair keeps the first entry for a
                    // key, so a later line for an already-registered direction does not change it.
                    AddPair(byExit, resolver, targetScene, targetGate, scene, gate);
                }
                _boundaryCount = 0;
                foreach (ExitInfo info in byExit.Values)
                {
                    if (info.IsRegionBoundary)
                    {
                        _boundaryCount++;
                    }
                }
                _byExit = byExit;
            }
            catch
            {
                _byExit = new Dictionary<string, ExitInfo>(StringComparer.OrdinalIgnoreCase);
            }
            return _byExit != null;
        }

        /// <summary>
        /// Keys are case-insensitive through the map's comparer. An exit is a region boundary only
        /// when both scenes resolve to regions with different Ids; a scene that resolves to no
        /// region never makes a boundary.
        /// </summary>
        private static void AddPair(Dictionary<string, ExitInfo> map, PrefixResolver resolver, string scene, string gate, string targetScene, string targetGate)
        {
            string key = scene + "|" + gate;
            if (map.ContainsKey(key))
            {
                return;
            }
            Region sourceRegion = resolver.Resolve(scene);
            Region targetRegion = resolver.Resolve(targetScene);
            map[key] = new ExitInfo
            {
                TargetScene = targetScene,
                TargetGate = targetGate,
                IsRegionBoundary = sourceRegion != null && targetRegion != null
                    && !string.Equals(sourceRegion.Id, targetRegion.Id, StringComparison.Ordinal)
            };
        }

        private sealed class ExitInfo
        {
            public string TargetScene;
            public string TargetGate;
            public bool IsRegionBoundary;
        }
    }
}
