/*
 * Maps a scene name to its Region by prefix. The constructor collects each region's prefixes into
 * one dictionary. Resolve lowercases the scene and tries the prefixes longest first, accepting an
 * exact match or a match followed by '_'. The sorted prefix list is built on the first Resolve and
 * reused afterwards.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic {

    /// <summary>
    /// 按场景名前缀匹配 Region（最长前缀优先，不区分大小写）。
    /// 每个 region 的 ScenePrefixes 是一组前缀，场景名等于某前缀或以"前缀_"开头即属于该 region。
    /// </summary>
    public class PrefixResolver {
        private readonly Dictionary<string, Region> _byPrefix = new Dictionary<string, Region>();
        private string[] _prefixesByLengthDesc;

        public PrefixResolver(Region[] regions) {
            // A prefix listed by more than one region belongs to the last of those regions in the
            // array.
            foreach (var r in regions)
                foreach (var p in r.ScenePrefixes) _byPrefix[p] = r;
        }

        public Region Resolve(string sceneName) {
            if (string.IsNullOrEmpty(sceneName)) return null;
            string lower = sceneName.ToLowerInvariant();
            // Longest first matters when prefixes nest. With "bone" and "bone_east",
            // "Bone_East_03" matches "bone_east" before "bone" is tried.
            foreach (var p in PrefixesByLengthDesc()) {
                string pl = p.ToLowerInvariant();
                // The '_' boundary keeps prefix "bone" from claiming "boneyard_01", while "bone"
                // itself still matches exactly.
                if (lower.StartsWith(pl + "_") || lower == pl) return _byPrefix[p];
            }
            return null;
        }

        private string[] PrefixesByLengthDesc() {
            if (_prefixesByLengthDesc != null) return _prefixesByLengthDesc;
            var list = new List<string>(_byPrefix.Keys);
            // Equal-length prefixes have no fixed order, since List.Sort is not stable.
            list.Sort((a, b) => b.Length.CompareTo(a.Length));
            _prefixesByLengthDesc = list.ToArray();
            return _prefixesByLengthDesc;
        }
    }
}
