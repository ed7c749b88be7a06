/*
 * Builds a RoomGraph from connection lines whose first and third '|'-separated fields name two
 * scenes. Blank lines, '#' lines and lines with fewer than three fields are skipped. Each named
 * scene is resolved to a region once through the resolver or recorded as unmapped, and two
 * distinct real rooms get an edge in both directions. After all lines are read, a start room with
 * no edges is replaced by a fallback, and dream-region rooms are declared always reachable.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    public static class RoomGraphBuilder
    {
        /// <summary>
        /// A line with this token on either side gets no edge, but the token itself still passes
        /// through Map like any scene.
        /// </summary>
        private const string DynamicPlaceholder = "[dynamic]";
        internal const string StartRegionId = "Tut";

        public static RoomGraph Build(string[] lines, PrefixResolver resolver,
            Region[] regions = null)
        {
            return Build((IEnumerable<string>)lines, resolver, regions);
        }

        public static RoomGraph Build(IEnumerable<string> lines, PrefixResolver resolver,
            Region[] regions = null)
        {
            var graph = new RoomGraph();
            // Null input returns an empty graph, which also skips start-room resolution and the
            // dream-room declaration.
            if (lines == null)
            {
                return graph;
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (string raw in lines)
            {
                if (raw == null)
                {
                    continue;
                }
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] parts = line.Split('|');
                if (parts.Length < 3)
                {
                    continue;
                }
                string a = parts[0].Trim();
                string b = parts[2].Trim();
                if (a.Length == 0 || b.Length == 0)
                {
                    continue;
                }

                // Mapping runs before the skip checks, so self-loop and dynamic lines still
                // register their scenes in RoomToRegion or UnmappedScenes.
                Map(graph, seen, a, resolver);
                Map(graph, seen, b, resolver);

                if (a == DynamicPlaceholder || b == DynamicPlaceholder || a == b)
                {
                    continue;
                }
                // Edges go both ways; e.g. "X|door|Y" gives Adjacency[X]={Y} and Adjacency[Y]={X},
                // and repeated lines collapse in the neighbour sets.
                AddEdge(graph, a, b);
                AddEdge(graph, b, a);
            }
            ResolveStartRoom(graph);
            graph.DeclareAlwaysReachableRooms(RoomGraph.DreamRegionRooms(regions, graph));
            return graph;
        }

        private static void Map(RoomGraph graph, HashSet<string> seen, string scene,
            PrefixResolver resolver)
        {
            // The seen set means each scene is resolved at most once per Build call.
            if (!seen.Add(scene))
            {
                return;
            }
            Region region = resolver?.Resolve(scene);
            if (region == null)
            {
                if (!graph.UnmappedScenes.Contains(scene))
                {
                    graph.UnmappedScenes.Add(scene);
                }
                return;
            }
            graph.RoomToRegion[scene] = region.Id;
        }

        private static void AddEdge(RoomGraph graph, string a, string b)
        {
            if (!graph.Adjacency.TryGetValue(a, out HashSet<string> neighbors))
            {
                neighbors = new HashSet<string>(StringComparer.Ordinal);
                graph.Adjacency[a] = neighbors;
            }
            neighbors.Add(b);
        }

        private static void ResolveStartRoom(RoomGraph graph)
        {
            // Only a start room missing from Adjacency is replaced; if no room maps to
            // StartRegionId, the old id is kept and a message is logged.
            if (graph.Adjacency.ContainsKey(graph.StartRoomId))
            {
                return;
            }
            string fallback = FirstRoomOfRegion(graph, StartRegionId);
            if (fallback == null)
            {
                Console.WriteLine($"[RoomGraph] start-fallback failed: 图内无 {StartRegionId} 区域房间，StartRoomId 保持 {graph.StartRoomId}");
                return;
            }
            Console.WriteLine($"[RoomGraph] start-fallback: {graph.StartRoomId} 不在场景连接图中，回退到 {StartRegionId} 区域房间 {fallback}");
            graph.StartRoomId = fallback;
        }

        internal static string FirstRoomOfRegion(RoomGraph graph, string regionId)
        {
            // Keeps the ordinally smallest room mapped to the region, so the result does not
            // depend on dictionary order; e.g. "B_2" and "B_10" yield "B_10". Returns null when no
            // room matches.
            string first = null;
            foreach (KeyValuePair<string, string> entry in graph.RoomToRegion)
            {
                if (!string.Equals(entry.Value, regionId, StringComparison.Ordinal))
                {
                    continue;
                }
                if (first == null || string.CompareOrdinal(entry.Key, first) < 0)
                {
                    first = entry.Key;
                }
            }
            return first;
        }
    }
}
