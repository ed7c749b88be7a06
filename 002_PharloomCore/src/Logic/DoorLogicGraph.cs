/*
 * Builds an in-memory logic graph from tab-separated rows in two passes. The first pass keeps
 * start settings and collects the N, D, E and C rows together with every room name and event key
 * they mention. The second pass parses each row's logic text into a Gate. The resolver that every
 * gate parse uses is built between the passes from those collected names, so only graphs returned
 * by LoadLines have one. Nodes and doors are also indexed by room, where a room is the prefix that
 * RoomOfNode cuts from a node name, and the Collect methods walk the finished gates to list the
 * item names and technique levels they mention.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 入口 logic 图：从 tsv 行加载 —— 节点 gate、有向门边、事件、收集点。
    /// </summary>
    public class DoorLogicGraph
    {
        /// <summary>起点房间（S\tstartRoom）。</summary>
        public string StartRoom { get; set; }
        /// <summary>起点节点（S\tstartNode）。</summary>
        public System.Collections.Generic.List<string> StartNodes { get; } = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Maps each node name to its parsed gate; a later N row with the same name replaces both
        /// the gate and its text.
        /// </summary>
        public Dictionary<string, Gate> Nodes { get; } = new Dictionary<string, Gate>(StringComparer.Ordinal);
        /// <summary>节点 gate 的原文。</summary>
        public Dictionary<string, string> NodeText { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each door key to its entry; keys compare Ordinal (case-sensitive), unlike the
        /// case-insensitive room and event sets used while loading.
        /// </summary>
        public Dictionary<string, DoorLogicEntry> Doors { get; } = new Dictionary<string, DoorLogicEntry>(StringComparer.Ordinal);
        public Dictionary<string, EventLogicEntry> Events { get; } = new Dictionary<string, EventLogicEntry>(StringComparer.Ordinal);
        public Dictionary<string, CheckLogicEntry> Checks { get; } = new Dictionary<string, CheckLogicEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Only nodes whose name yields a room through RoomOfNode get an entry here.
        /// </summary>
        public Dictionary<string, string> NodeRoom { get; } = new Dictionary<string, string>(StringComparer.Ordinal);   // node → room
        /// <summary>
        /// Room to node names in row order; a repeated N row for the same node appends the name
        /// again, since AddNode adds to the list without checking.
        /// </summary>
        public Dictionary<string, List<string>> RoomNodes { get; } = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Doors grouped by the room of their From node, not by ToRoom.
        /// </summary>
        public Dictionary<string, List<DoorLogicEntry>> RoomDoors { get; } = new Dictionary<string, List<DoorLogicEntry>>(StringComparer.Ordinal);
        /// <summary>
        /// Counts gate texts the expression parser rejected, each of which became a NEVER gate.
        /// Rows skipped for having too few columns are not counted.
        /// </summary>
        public int ParseFailures { get; private set; }
        /// <summary>解析时未识别的词条。</summary>
        public System.Collections.Generic.IReadOnlyCollection<string> UnknownTerms => _resolver == null ? null : _resolver.UnknownTerms;
        public LogicTermResolver Resolver => _resolver;
        private LogicTermResolver _resolver;
        /// <summary>
        /// Events and checks alone do not make a graph non-empty.
        /// </summary>
        public bool IsEmpty => Nodes.Count == 0 && Doors.Count == 0;

        public static DoorLogicGraph LoadLines(IEnumerable<string> lines) => LoadLines(lines, null);

        /// <summary>policyPath 为空则不加载词条策略。</summary>
        public static DoorLogicGraph LoadLines(IEnumerable<string> lines, string policyPath)
            => LoadLines(lines, policyPath, null);

        public static DoorLogicGraph LoadLines(IEnumerable<string> lines, string policyPath, System.Collections.Generic.IEnumerable<string> policyLines)
        {
            // A null sequence yields null, while an empty sequence yields an empty graph.
            if (lines == null) return null;
            var graph = new DoorLogicGraph();
            // pass 1：读起点，收集 N/D/E/C 行
            var rows = new List<string[]>();
            // Room names and event keys are gathered case-insensitively before any gate is parsed,
            // so the resolver is built knowing all of them.
            var roomNames = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var eventKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var raw in lines)
            {
                // Blank lines and lines starting with # are skipped as comments.
                if (string.IsNullOrWhiteSpace(raw) || raw[0] == '#') continue;
                var f = raw.Split('\t');
                if (f.Length < 2) continue;
                switch (f[0])
                {
                    case "S":
                        // A repeated startRoom row overwrites the earlier one, while startNode
                        // rows accumulate.
                        if (f.Length >= 3 && f[1] == "startRoom") graph.StartRoom = f[2];
                        else if (f.Length >= 3 && f[1] == "startNode") graph.StartNodes.Add(f[2]);
                        break;
                    case "N": case "D": case "E": case "C":
                        rows.Add(f);
                        if (f.Length >= 2)
                        {
                            var r = RoomOfNode(f[1]);
                            if (r != null) roomNames.Add(r);   // 先收录房间名，再建 resolver
                            if (f[0] == "E") eventKeys.Add(f[1]);
                        }
                        break;
                }
            }
            // The start room and the rooms of start nodes are added here, because S rows were not
            // put into rows.
            if (!string.IsNullOrEmpty(graph.StartRoom)) roomNames.Add(graph.StartRoom);
            foreach (var sn in graph.StartNodes)
            {
                var sr = RoomOfNode(sn);
                if (sr != null) roomNames.Add(sr);
            }
            // The resolver must exist before pass 2, since ParseGate calls _resolver.Resolve.
            graph._resolver = new LogicTermResolver(roomNames);
            graph._resolver.SetKnownEvents(eventKeys);
            // A policy file path takes precedence over inline policy lines; with neither, no
            // policy is loaded.
            if (!string.IsNullOrEmpty(policyPath)) graph._resolver.LoadPolicy(policyPath);
            else if (policyLines != null) graph._resolver.LoadPolicyLines(policyLines);
            // TravelUnlocks receives the rows after names are gathered but before any gate is
            // parsed, so whatever it does to them is seen by pass 2 but not by the resolver's name
            // sets.
            TravelUnlocks.Apply(rows);
            // pass 2：解析 gate
            foreach (var f in rows)
            {
                switch (f[0])
                {
                    case "N":
                        // Rows short of the needed columns (3 for N, 6 for D, 5 for E and C) are
                        // dropped without touching ParseFailures.
                        if (f.Length < 3) break;
                        graph.AddNode(f[1], f[2]); break;
                    case "D":
                        if (f.Length < 6) break;
                        graph.AddDoor(new DoorLogicEntry { Key = f[1], From = f[2], ToRoom = f[3], ToPort = f[4], LogicText = f[5], Gate = graph.ParseGate(f[5]) });
                        break;
                    case "E":
                        if (f.Length < 5) break;
                        // Events and checks are keyed by column 1, so when keys repeat the last
                        // row is kept.
                        graph.Events[f[1]] = new EventLogicEntry { Key = f[1], Node = f[2], Kind = f[3], LogicText = f[4], Gate = graph.ParseGate(f[4]) };
                        break;
                    case "C":
                        if (f.Length < 5) break;
                        // Only the exact text 1 marks a check as randomized.
                        graph.Checks[f[1]] = new CheckLogicEntry { Key = f[1], Node = f[2], Randomized = f[3] == "1", LogicText = f[4], Gate = graph.ParseGate(f[4]) };
                        break;
                }
            }
            // The overrides run on the finished graph, after every gate has been parsed.
            StartExitOverrides.Apply(graph);
            return graph;
        }

        /// <summary>按路径列表加载并拼接；词条策略取第一个路径同目录下的 term_policy.tsv。</summary>
        public static DoorLogicGraph LoadFiles(params string[] paths)
        {
            // Empty or missing paths are skipped without error; if none exist, the result is an
            // empty graph, not null.
            if (paths == null || paths.Length == 0) return null;
            var lines = new System.Collections.Generic.List<string>();
            foreach (var p in paths)
            {
                if (string.IsNullOrEmpty(p) || !System.IO.File.Exists(p)) continue;
                lines.AddRange(System.IO.File.ReadAllLines(p));
            }
            // The policy file is looked up next to the first path even when that file itself was
            // skipped.
            var dir = string.IsNullOrEmpty(paths[0]) ? null : System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(paths[0]));
            var policyPath = string.IsNullOrEmpty(dir) ? null : System.IO.Path.Combine(dir, "term_policy.tsv");
            return LoadLines(lines, policyPath);
        }

        private void AddNode(string node, string logic)
        {
            var gate = ParseGate(logic);
            // Indexer assignment lets a later row replace the node's gate and text.
            Nodes[node] = gate;
            NodeText[node] = logic;
            var room = RoomOfNode(node);
            // Nodes without a room prefix stay in Nodes but are left out of the room indexes.
            if (room == null) return;
            NodeRoom[node] = room;
            if (!RoomNodes.TryGetValue(room, out var list)) { list = new List<string>(); RoomNodes[room] = list; }
            list.Add(node);
        }

        private void AddDoor(DoorLogicEntry door)
        {
            Doors[door.Key] = door;
            var room = RoomOfNode(door.From);
            if (room == null) return;
            if (!RoomDoors.TryGetValue(room, out var list)) { list = new List<DoorLogicEntry>(); RoomDoors[room] = list; }
            list.Add(door);
        }

        private Gate ParseGate(string logic)
        {
            // Blank text and the exact word TRUE both become an empty And gate. Matching is
            // case-sensitive, so lowercase true goes to the parser.
            if (string.IsNullOrWhiteSpace(logic) || logic == "TRUE") return Gate.And();
            if (logic == "NEVER") return Gate.NeverGate();
            var gate = DnfExpression.TryParse(logic, _resolver.Resolve, out var err);
            // A parse failure is counted and turned into a NEVER gate instead of returning null.
            if (gate == null) { ParseFailures++; return Gate.NeverGate(); }
            return gate;
        }

        /// <summary>node 名首个 # 之前是房间（无 # 时取 @ 之前）。</summary>
        internal static string RoomOfNode(string node)
        {
            if (string.IsNullOrEmpty(node)) return null;
            var i = node.IndexOf('#');
            if (i < 0) i = node.IndexOf('@');
            // The cut must leave at least one character. Hall#a and Hall@x give Hall, and A@b#c
            // gives A@b because # is searched first. #a, or a name with neither mark, gives null.
            return i > 0 ? node.Substring(0, i) : null;
        }

        /// <summary>所有命题里出现的 item 项。</summary>
        public IReadOnlyCollection<string> CollectItemNames()
        {
            // Names are de-duplicated case-insensitively.
            var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var g in Nodes.Values) Collect(g, set);
            foreach (var d in Doors.Values) if (d.Gate != null) Collect(d.Gate, set);
            foreach (var e in Events.Values) if (e.Gate != null) Collect(e.Gate, set);
            foreach (var c in Checks.Values) if (c.Gate != null) Collect(c.Gate, set);
            return set;

            void Collect(Gate g, System.Collections.Generic.HashSet<string> into)
            {
                if (g == null) return;
                if (g.Kind == GateKind.Item && !string.IsNullOrEmpty(g.ItemName)) into.Add(g.ItemName);
                // Recursion through Children finds items nested at any depth inside compound
                // gates.
                if (g.Children != null) foreach (var c in g.Children) Collect(c, into);
            }
        }

        /// <summary>所有命题里出现的技能等级。</summary>
        public IReadOnlyCollection<int> CollectTechniqueLevels()
        {
            // Every technique level found is returned; no tier limit is applied here.
            var set = new System.Collections.Generic.HashSet<int>();
            foreach (var g in Nodes.Values) Collect(g, set);
            foreach (var d in Doors.Values) if (d.Gate != null) Collect(d.Gate, set);
            foreach (var e in Events.Values) if (e.Gate != null) Collect(e.Gate, set);
            foreach (var c in Checks.Values) if (c.Gate != null) Collect(c.Gate, set);
            return set;

            void Collect(Gate g, System.Collections.Generic.HashSet<int> into)
            {
                if (g == null) return;
                if (g.Kind == GateKind.Technique) into.Add(g.TechniqueLevel);
                if (g.Children != null) foreach (var c in g.Children) Collect(c, into);
            }
        }
    }
}
