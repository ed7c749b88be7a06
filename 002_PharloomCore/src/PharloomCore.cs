/*
 * Loads the embedded scene links, point conditions, door logic and term policy once. It then turns
 * a set of scene links into a room graph, an optional door graph, a placement simulator and a
 * dead-seed detector. Every change of links, native or merged, goes through Rebuild, which
 * replaces both the simulator and the detector, so seed checks always use the latest links.
 * IsSeedLive and ScoreSeed place items for a seed and ask the detector whether the result is dead;
 * ScoreSeed also sums the depths of key items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PharloomCore.Data;
using PharloomCore.Logic;
using PharloomCore.Model;

namespace PharloomCore
{
    /// <summary>
    /// 种子判定入口：装载内嵌的世界数据（场景连接、点位条件、门逻辑与词条策略），
    /// 建房间图与区域邻接、放置模拟器和死种判定器。门逻辑数据在时按门逻辑判定。
    /// 场景连接可按房间随机化的连接文件合并，也可还原为原生连接；每次都重建模拟器与判定器。
    /// </summary>
    public class PharloomCore
    {
        /// <summary>
        /// These must equal the manifest resource names; a wrong name raises no error and just
        /// yields no lines.
        /// </summary>
        private const string SceneLinksResource = "PharloomCore.Data.场景连接.txt";
        private const string PointsResource = "PharloomCore.Data.点位条件.json";
        private const string DoorLogicResource = "PharloomCore.Data.门逻辑.tsv";
        private const string TermPolicyResource = "PharloomCore.Data.term_policy.tsv";

        private readonly string[] _nativeLinks;
        private readonly string[] _pointLines;
        private readonly Dictionary<string, Gate> _pointGates;
        private readonly string[] _doorLines;
        private readonly string[] _policyLines;
        private PlacementSimulator _simulator;

        public Region[] Regions { get; }
        public PrefixResolver Resolver { get; }
        /// <summary>Rebuilt on every change of the scene links.</summary>
        public DeadSeedDetector Detector { get; private set; }

        public PharloomCore()
        {
            Regions = RegionsData.All;
            Resolver = new PrefixResolver(Regions);
            _nativeLinks = ReadEmbeddedLines(SceneLinksResource).ToArray();
            _pointLines = ReadEmbeddedLines(PointsResource).ToArray();
            _pointGates = PointConditionLoader.LoadLines(_pointLines);
            _doorLines = ReadEmbeddedLines(DoorLogicResource).ToArray();
            _policyLines = ReadEmbeddedLines(TermPolicyResource).ToArray();
            // The constructor ends with a native rebuild, so _simulator and Detector are set
            // before any other member runs.
            RestoreNativeSceneConnections();
        }

        /// <summary>UTF-8 lines of an embedded resource of this assembly; empty when it is absent.</summary>
        public static IEnumerable<string> ReadEmbeddedLines(string resourceName)
        {
            var lines = new List<string>();
            using (var stream = typeof(PharloomCore).Assembly.GetManifestResourceStream(resourceName))
            {
                // A missing resource gives an empty list; for the door logic, that turns the door
                // graph off in Rebuild.
                if (stream == null) return lines;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) lines.Add(line);
                }
            }
            return lines;
        }

        /// <summary>Condition of a point key, or null.</summary>
        public Gate FindPointGate(string key) => _simulator.FindPointGate(key);

        /// <summary>The seed places and its assignment is not dead.</summary>
        public bool IsSeedLive(int seed, bool fullRandomMode)
        {
            // A null assignment means placement failed, which counts as not live.
            var assignment = _simulator.BuildAssignment(seed, fullRandomMode);
            return assignment != null && !Detector.Evaluate(assignment, fullRandomMode).IsDead;
        }

        /// <summary>
        /// 评分（越小越好）：关键物品（能力、权限、抗寒）所在点位的房间深度之和；
        /// 放置失败或死种为 int.MaxValue。
        /// </summary>
        public int ScoreSeed(int seed, bool fullRandomMode)
        {
            var assignment = _simulator.BuildAssignment(seed, fullRandomMode);
            if (assignment == null || Detector.Evaluate(assignment, fullRandomMode).IsDead) return int.MaxValue;
            int score = 0;
            foreach (var kv in assignment)
            {
                var kind = kv.Value.Kind;
                // Only abilities, permissions and cold items count, and only with a depth from 0
                // up to but excluding int.MaxValue; for example, depths 3 and 5 give a score of 8.
                if ((kind == ItemKind.Ability || kind == ItemKind.Permission || kind == ItemKind.Cold)
                    && kv.Key.Depth >= 0 && kv.Key.Depth < int.MaxValue)
                    score += kv.Key.Depth;
            }
            return score;
        }

        public void RestoreNativeSceneConnections() => Rebuild(_nativeLinks);

        /// <summary>
        /// 原生连接中任一出口 "scene|gate" 与连接文件某行的任一出口相同的行换成文件的行，其余保留原生，然后重建。
        /// </summary>
        public void MergeSceneConnections(IEnumerable<string> lines)
        {
            var random = new List<string>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in lines ?? Enumerable.Empty<string>())
            {
                var key = LinkKey(line);
                if (key == null) continue;
                keys.Add(key);
                // Both exits of the line become keys; a three-field line has no second exit and
                // adds its first key again.
                keys.Add(LinkKey(line, 2) ?? key);
                random.Add(line);
            }
            // A native line is dropped when either of its exits matches; for example, file line
            // "A|g1|B|g2" drops native "B|g2|C|g3". Comment lines are kept, and file lines are
            // appended last so that RouteDoors lets them override native ones.
            Rebuild(_nativeLinks.Where(l => !new[] { LinkKey(l), LinkKey(l, 2) }.Any(keys.Contains)).Concat(random).ToArray());
        }

        private void Rebuild(string[] links)
        {
            var roomGraph = RoomGraphBuilder.Build(links, Resolver, Regions);
            new SceneGraphBuilder(Regions).Build(links);
            var doorGraph = _doorLines.Length > 0 ? DoorLogicGraph.LoadLines(RouteDoors(links), null, _policyLines) : null;
            var simulator = new PlacementSimulator(Regions, _pointLines, 0, _pointGates, roomGraph) { DoorGraph = doorGraph };
            // The detector takes the new simulator's slots, and _simulator is swapped only after
            // the detector is built.
            Detector = new DeadSeedDetector(Regions, roomGraph, simulator.BuildAllSlots()) { DoorGraph = doorGraph };
            _simulator = simulator;
        }

        /// <summary>
        /// 门行的去向跟随场景连接：连接 a|ga|b|gb 让门 a@ga 通向房间 b（端口 b@gb），反向同理；
        /// 靠后的连接覆盖靠前的。
        /// </summary>
        private IEnumerable<string> RouteDoors(string[] links)
        {
            var target = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (var line in links)
            {
                if (LinkKey(line) == null) continue;
                var p = line.Split('|');
                // Lines with fewer than four fields name no second exit and are skipped.
                if (p.Length < 4) continue;
                string a = p[0].Trim(), ga = p[1].Trim(), b = p[2].Trim(), gb = p[3].Trim();
                // For example, "A|g1|B|g2" maps door A@g1 to room B and port B@g2, and maps B@g2
                // back to A and A@g1.
                target[a + "@" + ga] = new[] { b, b + "@" + gb };
                target[b + "@" + gb] = new[] { a, a + "@" + ga };
            }
            foreach (var line in _doorLines)
            {
                var f = line.Split('\t');
                // Only rows tagged D that have at least six fields and a mapped door key in field
                // 1 are rewritten, in fields 3 and 4; every other line passes through unchanged.
                if (f.Length >= 6 && f[0] == "D" && target.TryGetValue(f[1], out var to))
                {
                    f[3] = to[0];
                    f[4] = to[1];
                    yield return string.Join("\t", f);
                }
                else yield return line;
            }
        }

        /// <summary>"scene|gate" of the exit at field <paramref name="at"/> (0 or 2) of a link line; null for comments and short lines.</summary>
        private static string LinkKey(string line, int at = 0)
        {
            var t = line?.Trim();
            if (string.IsNullOrEmpty(t) || t.StartsWith("#")) return null;
            var p = t.Split('|');
            // The minimum length is 3 fields for at = 0 and 4 fields for at = 2.
            return p.Length < Math.Max(3, at + 2) ? null : p[at].Trim() + "|" + p[at + 1].Trim();
        }
    }
}
