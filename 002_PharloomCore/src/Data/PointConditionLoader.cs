/*
 * Turns a JSON list of point conditions into lookup tables keyed by trimmed point key. One table
 * maps each key to a Gate built from its requirements, and the other maps each key to its scene
 * name. The file and line entry points read or join the text and pass it to a private parser that
 * uses DataContractJsonSerializer. BuildGate then combines per-field gates, and
 * ResolveSolutionWord turns each solution word into an ability gate or a one-sided permission
 * gate. Every failure path returns null rather than an empty dictionary, and so does a result with
 * no entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using PharloomCore.Model;

namespace PharloomCore.Data
{
    /// <summary>
    /// JSON shape of one alternative solution. Its Abilities words are each resolved by
    /// ResolveSolutionWord and wrapped together in Gate.And.
    /// </summary>
    [DataContract]
    public class PointSolutionData
    {
        [DataMember(Name = "Abilities")]
        public List<string> Abilities { get; set; }
    }

    public static class PointConditionLoader
    {
        public static Dictionary<string, Gate> LoadFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            return LoadJson(File.ReadAllText(path));
        }

        public static Dictionary<string, Gate> LoadLines(IEnumerable<string> lines)
        {
            if (lines == null)
            {
                return null;
            }

            return LoadJson(string.Join("\n", lines));
        }

        public static Dictionary<string, string> LoadSceneMapFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            return LoadSceneMap(File.ReadAllText(path));
        }

        public static Dictionary<string, string> LoadSceneMapLines(IEnumerable<string> lines)
        {
            if (lines == null)
            {
                return null;
            }

            return LoadSceneMap(string.Join("\n", lines));
        }

        private static Dictionary<string, string> LoadSceneMap(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            PointConditionFile file;
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // Malformed JSON makes ReadObject throw, and the catch turns that into a null
                    // result.
                    file = (PointConditionFile)new DataContractJsonSerializer(typeof(PointConditionFile)).ReadObject(ms);
                }
            }
            catch
            {
                return null;
            }

            if (file?.Points == null)
            {
                return null;
            }

            var sceneMap = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in file.Points)
            {
                if (p == null || string.IsNullOrEmpty(p.Key) || string.IsNullOrEmpty(p.Scene))
                {
                    continue;
                }

                // Key and scene are both trimmed, and a later point with the same trimmed key
                // overwrites an earlier one.
                sceneMap[p.Key.Trim()] = p.Scene.Trim();
            }

            // Returns null, not an empty map, when no point had both a key and a scene.
            return sceneMap.Count > 0 ? sceneMap : null;
        }

        private static Dictionary<string, Gate> LoadJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            PointConditionFile file;
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    file = (PointConditionFile)new DataContractJsonSerializer(typeof(PointConditionFile)).ReadObject(ms);
                }
            }
            catch
            {
                return null;
            }

            if (file?.Points == null)
            {
                return null;
            }

            var gates = new Dictionary<string, Gate>(StringComparer.Ordinal);
            foreach (var p in file.Points)
            {
                if (p == null || string.IsNullOrEmpty(p.Key))
                {
                    continue;
                }

                var gate = BuildGate(p);
                if (gate != null)
                {
                    // Points whose BuildGate returns null are not stored, and duplicate trimmed
                    // keys keep the last gate.
                    gates[p.Key.Trim()] = gate;
                }
            }

            return gates.Count > 0 ? gates : null;
        }

        /// <summary>
        /// Collects one gate per recognized field, then returns the lone gate or all of them inside
        /// Gate.And, and returns null when nothing was recognized. Example: Vertical 2 with Cold
        /// true gives parts [VerticalGate(2), ColdGate()], so the result is Gate.And of the two.
        /// </summary>
        private static Gate BuildGate(PointConditionData p)
        {
            var parts = new List<Gate>();

            if (p.Vertical > 0)
            {
                parts.Add(Gate.VerticalGate(p.Vertical));
            }

            if (p.HorizLeft > 0)
            {
                parts.Add(Gate.HorizontalGate(p.HorizLeft, PermissionSide.Left));
            }

            if (p.HorizRight > 0)
            {
                parts.Add(Gate.HorizontalGate(p.HorizRight, PermissionSide.Right));
            }

            if (p.Cold)
            {
                parts.Add(Gate.ColdGate());
            }

            // Item names outside LegalItemRequirements are dropped without error. The lookup
            // ignores case, but the trimmed original spelling is what gets passed on.
            if (!string.IsNullOrWhiteSpace(p.ItemRequirement) && LegalItemRequirements.Contains(p.ItemRequirement.Trim()))
            {
                parts.Add(Gate.ItemGate(p.ItemRequirement.Trim()));
            }

            if (!string.IsNullOrWhiteSpace(p.AbilityRequirement))
            {
                var rawAbility = p.AbilityRequirement.Trim();
                // The word 抗寒 maps to the same ColdGate as the Cold flag instead of going through
                // AbilityAlias. Any other word that AbilityAlias cannot resolve adds nothing.
                if (rawAbility == "抗寒")
                {
                    parts.Add(Gate.ColdGate());
                }
                else if (AbilityAlias.TryResolve(rawAbility, out var a))
                {
                    parts.Add(Gate.AbilityGate(a));
                }
            }

            // Each solution becomes one gate: its single word's gate, or all its words inside
            // Gate.And. Several solutions are then wrapped in Gate.Or. Example: [疾跑] and [爬墙(左),
            // 飞针] give Gate.Or(AbilityGate(Dash), Gate.And(PermissionGate("Walljump", Left),
            // AbilityGate(HarpoonDash))).
            if (p.Solutions != null && p.Solutions.Count > 0)
            {
                var groupGates = new List<Gate>();
                foreach (var sol in p.Solutions)
                {
                    // Solutions with no words are skipped, so a list made only of empty solutions
                    // adds no part.
                    if (sol == null || sol.Abilities == null || sol.Abilities.Count == 0)
                    {
                        continue;
                    }

                    var inner = new List<Gate>();
                    foreach (var w in sol.Abilities)
                    {
                        inner.Add(ResolveSolutionWord(w));
                    }

                    groupGates.Add(inner.Count == 1 ? inner[0] : Gate.And(inner.ToArray()));
                }

                if (groupGates.Count > 0)
                {
                    parts.Add(groupGates.Count == 1 ? groupGates[0] : Gate.Or(groupGates.ToArray()));
                }
            }

            if (parts.Count == 0)
            {
                return null;
            }

            return parts.Count == 1 ? parts[0] : Gate.And(parts.ToArray());
        }

        /// <summary>
        /// Blank or unresolved words become Gate.NeverGate() instead of being dropped, so they
        /// still take their place inside their solution group.
        /// </summary>
        private static Gate ResolveSolutionWord(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
            {
                return Gate.NeverGate();
            }

            var cleaned = word.Trim();
            PermissionSide? side = null;
            var leftParen = cleaned.IndexOf('(');
            // leftParen > 0 requires text before the parenthesis. Example: 飞针(右) has leftParen 2
            // and length 5, so rawSide is Substring(3, 1) = 右 and cleaned is 飞针, which gives
            // PermissionGate("HarpoonDash", Right). A side other than 左 or 右 leaves side null, and
            // the word falls back to its plain ability gate.
            if (leftParen > 0 && cleaned.EndsWith(")", StringComparison.Ordinal))
            {
                var rawSide = cleaned.Substring(leftParen + 1, cleaned.Length - leftParen - 2).Trim();
                cleaned = cleaned.Substring(0, leftParen).Trim();
                if (rawSide == "左")
                {
                    side = PermissionSide.Left;
                }
                else if (rawSide == "右")
                {
                    side = PermissionSide.Right;
                }
            }

            if (DirectionPermissionIds.TryGetValue(cleaned, out var permId))
            {
                if (side.HasValue)
                {
                    return Gate.PermissionGate(permId, side.Value);
                }

                if (DirectionAbilities.TryGetValue(cleaned, out var abilityId))
                {
                    return Gate.AbilityGate(abilityId);
                }
            }

            if (AbilityAlias.TryResolve(cleaned, out var aid))
            {
                return Gate.AbilityGate(aid);
            }

            return Gate.NeverGate();
        }

        /// <summary>
        /// Direction words that may carry a side. Its keys are the same as those of
        /// DirectionAbilities, so a word found here also has an ability to fall back on.
        /// </summary>
        private static readonly Dictionary<string, string> DirectionPermissionIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"疾跑", PermissionIds.Dash},
            {"漂浮", PermissionIds.Brolly},
            {"飞针", PermissionIds.HarpoonDash},
            {"爬墙", PermissionIds.Walljump},
        };

        private static readonly Dictionary<string, AbilityId> DirectionAbilities = new Dictionary<string, AbilityId>(StringComparer.OrdinalIgnoreCase)
        {
            {"疾跑", AbilityId.Dash},
            {"漂浮", AbilityId.Brolly},
            {"飞针", AbilityId.HarpoonDash},
            {"爬墙", AbilityId.Walljump},
        };

        private static readonly HashSet<string> LegalItemRequirements = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SlabKeyA",
            "SlabKeyB",
            "SlabKeyC"
        };
    }
}
