/*
 * Maps a scene name to the Region that owns its longest matching scene prefix. The constructor
 * indexes every region's prefixes, with later regions winning on a duplicate prefix. Resolve
 * lowercases both sides and accepts either an exact name or the prefix followed by an underscore.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// Maps a scene name to its Region by case-insensitive prefix match
    /// (e.g. "Deepnest_East_14" -> Deepnest).
    /// </summary>
    public class PrefixResolver
    {
        /// <summary>
        /// Keys are compared case-sensitively, so prefixes that differ only in case are stored
        /// separately.
        /// </summary>
        private readonly Dictionary<string, Region> _byPrefix = new Dictionary<string, Region>();
        private string[] _prefixesByLengthDesc;

        public PrefixResolver(Region[] regions)
        {
            foreach (Region region in regions)
            {
                foreach (string prefix in region.ScenePrefixes)
                    _byPrefix[prefix] = region;
            }
        }

        public Region Resolve(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
                return null;

            string lowered = sceneName.ToLowerInvariant();
            foreach (string prefix in PrefixesByLengthDesc())
            {
                string p = prefix.ToLowerInvariant();
                // Longest-first order settles overlaps: with prefixes "Deepnest" and
                // "Deepnest_East", "Deepnest_East_14" matches "deepnest_east_" first. Requiring
                // the underscore stops "Deep" from matching "Deepnest_1".
                if (lowered.StartsWith(p + "_") || lowered == p)
                    return _byPrefix[prefix];
            }
            return null;
        }

        private string[] PrefixesByLengthDesc()
        {
            if (_prefixesByLengthDesc != null)
                return _prefixesByLengthDesc;
            var list = new List<string>(_byPrefix.Keys);
            list.Sort((a, b) => b.Length.CompareTo(a.Length));
            _prefixesByLengthDesc = list.ToArray();
            return _prefixesByLengthDesc;
        }
    }
}
