using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// Room-level graph built by RoomGraphBuilder from the scene links. Treated as immutable once
    /// built: components and depths are worked out on first use.
    /// </summary>
    public class RoomGraph
    {
        /// <summary>Start room; RoomGraphBuilder falls back to a room of the start region when it is not in the graph.</summary>
        public string StartRoomId { get; set; } = "Tut_01";
        public Dictionary<string, HashSet<string>> Adjacency { get; } = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>Room → region id.</summary>
        public Dictionary<string, string> RoomToRegion { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>Scenes no region prefix matches.</summary>
        public List<string> UnmappedScenes { get; } = new List<string>();

        private readonly HashSet<string> _alwaysReachable = new HashSet<string>(StringComparer.Ordinal);
        private List<RoomComponent> _components;
        private List<string> _orphans;
        private Dictionary<string, int> _depth;
        private Dictionary<string, int> _regionDepth;

        public int RoomCount => Adjacency.Count;

        /// <summary>Connected components of Adjacency; valid = holds the start room or an always-reachable room.</summary>
        public IEnumerable<RoomComponent> Components { get { Analyze(); return _components; } }

        /// <summary>Rooms of the invalid components, ordinal order.</summary>
        public IReadOnlyList<string> OrphanRoomIds { get { Analyze(); return _orphans; } }

        /// <summary>Region id → smallest depth of its rooms.</summary>
        public IReadOnlyDictionary<string, int> RegionDepth { get { Analyze(); return _regionDepth; } }

        /// <summary>BFS distance from the start and always-reachable rooms; int.MaxValue when unknown or unreachable.</summary>
        public int DepthOf(string roomId)
        {
            Analyze();
            return roomId != null && _depth.TryGetValue(roomId, out int d) ? d : int.MaxValue;
        }

        /// <summary>Rooms reachable from the outset whatever their links (dream rooms).</summary>
        public void DeclareAlwaysReachableRooms(IEnumerable<string> rooms)
        {
            if (rooms == null) return;
            foreach (var r in rooms) if (!string.IsNullOrEmpty(r)) _alwaysReachable.Add(r);
            _components = null;
        }

        /// <summary>Rooms whose region is a dream region; regions may be null.</summary>
        public static IEnumerable<string> DreamRegionRooms(Region[] regions, RoomGraph graph)
        {
            var dream = new HashSet<string>(StringComparer.Ordinal);
            if (regions == null || graph == null) return dream;
            foreach (var r in regions) if (r != null && r.IsDream) dream.Add(r.Id);
            var rooms = new List<string>();
            foreach (var kv in graph.RoomToRegion) if (dream.Contains(kv.Value)) rooms.Add(kv.Key);
            return rooms;
        }

        private void Analyze()
        {
            if (_components != null) return;
            var components = new List<RoomComponent>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var rooms = new List<string>(Adjacency.Keys);
            rooms.Sort(StringComparer.Ordinal);
            foreach (var room in rooms)
            {
                if (!seen.Add(room)) continue;
                var component = new RoomComponent();
                var queue = new Queue<string>();
                queue.Enqueue(room);
                while (queue.Count > 0)
                {
                    var r = queue.Dequeue();
                    component.Rooms.Add(r);
                    if (r == StartRoomId || _alwaysReachable.Contains(r)) component.IsValid = true;
                    if (!Adjacency.TryGetValue(r, out var next)) continue;
                    foreach (var n in next) if (seen.Add(n)) queue.Enqueue(n);
                }
                components.Add(component);
            }
            var orphans = new List<string>();
            foreach (var c in components) if (!c.IsValid) orphans.AddRange(c.Rooms);
            orphans.Sort(StringComparer.Ordinal);

            // 深度：从起点与常驻可达房间出发的 BFS 层数
            var depth = new Dictionary<string, int>(StringComparer.Ordinal);
            var frontier = new Queue<string>();
            foreach (var r in _alwaysReachable) if (depth.TryAdd(r, 0)) frontier.Enqueue(r);
            if (!string.IsNullOrEmpty(StartRoomId) && depth.TryAdd(StartRoomId, 0)) frontier.Enqueue(StartRoomId);
            while (frontier.Count > 0)
            {
                var r = frontier.Dequeue();
                if (!Adjacency.TryGetValue(r, out var next)) continue;
                foreach (var n in next) if (depth.TryAdd(n, depth[r] + 1)) frontier.Enqueue(n);
            }
            var regionDepth = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var kv in depth)
            {
                if (!RoomToRegion.TryGetValue(kv.Key, out var region)) continue;
                if (!regionDepth.TryGetValue(region, out int d) || kv.Value < d) regionDepth[region] = kv.Value;
            }
            _depth = depth;
            _regionDepth = regionDepth;
            _orphans = orphans;
            _components = components;
        }
    }
}
