/*
 * Rebuilds each region's AdjacentRegionIds from scene connection lines. Build first clears every
 * region's list. For each line with at least four '|' fields, it resolves the first and third
 * fields to regions and links two different regions in both directions. Scenes the resolver cannot
 * place are recorded once per key in UnmappedScenes, which keeps its entries across Build calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    public class SceneGraphBuilder
    {
        private readonly Region[] _regions;
        private readonly PrefixResolver _resolver;
        private readonly Dictionary<string, string> _unmappedScenes = new Dictionary<string, string>();

        public SceneGraphBuilder(Region[] regions)
        {
            _regions = regions;
            _resolver = new PrefixResolver(regions);
        }

        public IReadOnlyDictionary<string, string> UnmappedScenes => _unmappedScenes;

        public void Build(string sceneConnectionPath)
            => Build(File.ReadAllLines(sceneConnectionPath));

        public void Build(IEnumerable<string> lines)
        {
            // Clearing first means a repeated Build keeps no earlier links; this loop also
            // requires the regions array to have no null entries.
            foreach (Region region in _regions)
            {
                region.AdjacentRegionIds.Clear();
            }

            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] parts = line.Split('|');
                // Four fields are required here, one more than RoomGraphBuilder needs, so a
                // three-field line gives a room edge there but no region edge here.
                if (parts.Length < 4)
                {
                    continue;
                }
                string a = parts[0].Trim();
                string b = parts[2].Trim();
                if (a == "[dynamic]" || b == "[dynamic]")
                {
                    continue;
                }
                Region ra = Resolve(a);
                Region rb = Resolve(b);
                // Two scenes in the same region are skipped by reference comparison, so a region
                // never lists itself.
                if (ra == null || rb == null || ReferenceEquals(ra, rb))
                {
                    continue;
                }
                AddEdge(ra, rb);
                AddEdge(rb, ra);
            }
        }

        private Region Resolve(string sceneName)
        {
            Region region = _resolver.Resolve(sceneName);
            if (region != null)
            {
                return region;
            }
            // The key is the text before the first '_', and the first full name seen is kept; e.g.
            // "Ab_01" then "Ab_02" share the key "Ab" and the value stays "Ab_01".
            string key = SceneKey(sceneName);
            if (!_unmappedScenes.ContainsKey(key))
            {
                _unmappedScenes[key] = sceneName;
            }
            return null;
        }

        public static string SceneKey(string sceneName)
        {
            int u = sceneName.IndexOf('_');
            return u < 0 ? sceneName : sceneName.Substring(0, u);
        }

        private static void AddEdge(Region a, Region b)
        {
            // The Contains check keeps each neighbour id once even when many lines join the same
            // pair.
            if (!a.AdjacentRegionIds.Contains(b.Id))
            {
                a.AdjacentRegionIds.Add(b.Id);
            }
        }
    }
}
