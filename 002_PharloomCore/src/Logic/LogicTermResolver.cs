/*
 * Turns rule tokens from synced logic data into Gate trees, one token per Resolve call. Resolve
 * tries its cases in a fixed order: blank, mine:, event:, node references, known room names, the
 * loaded policy table, the Exact table, prefixed forms through ResolvePrefixed and ResolveMapper,
 * technique prefixes, then ability aliases. Anything left over becomes a Never gate and is
 * recorded as unmapped. A policy file loaded through LoadPolicy or LoadPolicyLines takes over from
 * the built-in tables for the terms it names, and its targets are parsed by ResolveTarget.
 * SetKnownEvents, EnabledModes and the constructor's room list change how later tokens resolve, so
 * set them before resolving; each call also fills diagnostic sets and per-route hit counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// Resolves vendored rule tokens into native <see cref="Gate"/> trees.
    ///
    /// Tokens come in several shapes:
    ///   KEY           — an exact item or ability key
    ///   prefix:body   — a prefixed term (item:, count:, mapper:, event:, ...)
    ///   prose         — a "Capability: ..." / "Crest: ..." label
    ///
    /// This is table-driven: tokens we have mapped resolve to native gates,
    /// anything we do not recognise resolves to an impossible gate and is
    /// recorded as UNMAPPED rather than guessed.
    ///
    /// A wrong gate would read as "reachable"; an over-strict gate just costs
    /// the player. This class errs on the side of Never.
    /// </summary>
    public sealed class LogicTermResolver
    {
        /// <summary>
        /// Room names matched case-insensitively. Used for exact bare-room tokens, and as a prefix
        /// pool for visit events and Region policies.
        /// </summary>
        private readonly HashSet<string> _knownRooms;
        /// <summary>
        /// Policy table keyed by term, ignoring case. A later line for the same term replaces the
        /// earlier entry.
        /// </summary>
        private readonly Dictionary<string, PolicyEntry> _policy = new Dictionary<string, PolicyEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Terms that resolved to an empty And on assumption: Assume policies, usable- macros,
        /// combat: and rosary-price tokens, gauntlet acts and undefined events. Undefined owned
        /// events are added here too, even though they resolve to an item gate. Comparison is
        /// ordinal, so case variants of one term appear as separate entries.
        /// </summary>
        public HashSet<string> AssumedAvailable { get; }
            = new HashSet<string>(StringComparer.Ordinal);

        // Terms the policy declares as mode toggles.
        public HashSet<string> ModeGated { get; } = new HashSet<string>(StringComparer.Ordinal);

        // Terms that resolved to native data rather than being assumed or left unmapped.
        public HashSet<string> NativeKeyTerms { get; }
            = new HashSet<string>(StringComparer.Ordinal);


        /// <summary>
        /// Mode names compared against ModeNameOf(term) when a Mode policy resolves. The set is
        /// read at resolve time, so a gate built before a mode is added keeps its earlier answer.
        /// </summary>
        public HashSet<string> EnabledModes { get; }
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Event keys the synced data actually defines. When the set is empty, or
        /// holds the key, an event resolves to an event gate; any other event is
        /// recorded in UndefinedEventTerms and resolved from its own shape.
        /// </summary>
        private readonly HashSet<string> _knownEvents
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Full "event:" tokens that were missing from a non-empty known-event set and were
        /// therefore resolved from their own shape.
        /// </summary>
        public HashSet<string> UndefinedEventTerms { get; }
            = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// A null list is allowed and leaves no known rooms. Null or empty names are skipped. With
        /// no rooms, bare room names and Region or visit prefixes cannot match, so region and visit
        /// lookups fall back to assumed gates.
        /// </summary>
        public LogicTermResolver(IEnumerable<string> knownRooms = null)
        {
            _knownRooms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (knownRooms != null)
                foreach (var r in knownRooms) if (!string.IsNullOrEmpty(r)) _knownRooms.Add(r);
        }

        /// <summary>
        /// The event keys the synced data actually defines.
        /// </summary>
        public void SetKnownEvents(IEnumerable<string> events)
        {
            // Only adds and never clears. A null or empty list leaves the set as it was, and while
            // the set is empty every event token resolves to a plain event gate.
            if (events == null) return;
            foreach (var e in events)
                if (!string.IsNullOrEmpty(e)) _knownEvents.Add(e);
        }

        /// <summary>
        /// Unknown fills this set and UnmappedTerms with the same entries. Both properties expose
        /// the live sets rather than snapshots.
        /// </summary>
        public IReadOnlyCollection<string> UnknownTerms   => _unknown;
        public IReadOnlyCollection<string> UnmappedTerms  => _unmapped;
        /// <summary>
        /// Counts per route label, not per distinct term. Resolving the same token twice adds two
        /// hits.
        /// </summary>
        public IReadOnlyDictionary<string, int> PolicyHits => _policyHits;
        private readonly HashSet<string> _unknown  = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _unmapped = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _policyHits = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Distinct policy terms. This can be lower than the summed LoadPolicy results, because
        /// repeated terms overwrite each other but are counted on every load.
        /// </summary>
        public int PolicyCount => _policy.Count;

        /// <summary>
        /// A null, empty or missing path returns 0 without throwing. Otherwise the whole file is
        /// read at once and handed to LoadPolicyLines.
        /// </summary>
        public int LoadPolicy(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
            return LoadPolicyLines(File.ReadAllLines(path));
        }

        /// <summary>
        /// Each line is tab-separated: term, policy word, target, and an optional reason. For
        /// example "mapper:foo&lt;TAB&gt;mine&lt;TAB&gt;v2&amp;ability:Dash&lt;TAB&gt;note" stores
        /// a Mine entry with target "v2&amp;ability:Dash". Returns the number of lines accepted,
        /// overwrites included.
        /// </summary>
        public int LoadPolicyLines(IEnumerable<string> lines)
        {
            if (lines == null) return 0;
            int n = 0;
            foreach (var raw in lines)
            {
                // Only a '#' in the very first character marks a comment. A line with leading
                // whitespace before '#' is parsed like any other line.
                if (string.IsNullOrWhiteSpace(raw) || raw[0] == '#') continue;
                var f = raw.Split('\t');
                // Lines with fewer than three columns are dropped, so every stored entry has a
                // target column, even if it is empty.
                if (f.Length < 3) continue;
                var term = f[0].Trim();
                if (term.Length == 0) continue;
                var p = ParsePolicy(f[1]);
                // An empty or unrecognised policy word comes back as Node and the line is skipped.
                // A typo in that column therefore drops the line and leaves any earlier entry for
                // the term untouched.
                if (p == TermPolicy.Node) continue;
                // Indexer assignment, so the last line for a term wins.
                _policy[term] = new PolicyEntry
                {
                    Policy = p,
                    Target = f.Length > 2 ? f[2].Trim() : null,
                    Reason = f.Length > 3 ? f[3].Trim() : null,
                };
                // Counts every accepted line, including ones that replaced an earlier entry.
                n++;
            }
            return n;
        }

        /// <summary>
        /// The word is trimmed and lowercased first, so "Mine+Tech" and " mine+tech " both parse to
        /// MineTech. Node is the "not a policy" result.
        /// </summary>
        private static TermPolicy ParsePolicy(string text)
        {
            if (string.IsNullOrEmpty(text)) return TermPolicy.Node;
            switch (text.Trim().ToLowerInvariant())
            {
                case "mine":
                    return TermPolicy.Mine;
                case "mine+tech":
                    return TermPolicy.MineTech;
                case "tech":
                    return TermPolicy.Tech;
                case "assume":
                    return TermPolicy.Assume;
                case "mode":
                    return TermPolicy.Mode;
                case "region":
                    return TermPolicy.Region;
                case "never":
                    return TermPolicy.Never;
                default:
                    return TermPolicy.Node;
            }
        }

        // An event token: "event:mapper/owned/X" (the player owns X),
        // "event:mapper/visit-Region" (the player has visited a room of that
        // region), or anything else, which is player activity inside a room and
        // is assumed.
        private Gate ResolveEvent(string key)
        {
            // The lookup uses the whole token, including its "event:" prefix. An empty known set
            // means no event data was supplied, so every event is taken at face value as an event
            // gate.
            if (_knownEvents.Count == 0 || _knownEvents.Contains(key))
                return Gate.EventGate(key);

            // Only tokens that missed a non-empty known set reach here. From this point the
            // token's shape decides the gate.
            UndefinedEventTerms.Add(key);
            // Strips the six characters of "event:". A token that is exactly "event:" gives an
            // empty id and ends in the assumed case at the bottom.
            var id = key.Length > 6 ? key.Substring(6).Trim() : string.Empty;

            // Example: "event:mapper/owned/Foo" gives id "mapper/owned/Foo" and item "Foo". A
            // policy line for "item:Foo" wins over the plain item gate, which lets the policy file
            // override how ownership is judged.
            if (id.StartsWith("mapper/owned/", StringComparison.OrdinalIgnoreCase))
            {
                var item = id.Substring("mapper/owned/".Length).Trim();
                if (item.Length > 0)
                {
                    var itemTerm = "item:" + item;
                    if (_policy.TryGetValue(itemTerm, out var pe))
                        return FromPolicy(itemTerm, pe);
                    // Recorded as assumed even though a real item gate is returned, so the term
                    // appears in both diagnostics and item checks.
                    AssumedAvailable.Add(key);
                    Hit("event:owned");
                    return Gate.ItemGate(item);
                }
            }

            if (id.StartsWith("mapper/visit-", StringComparison.OrdinalIgnoreCase))
            {
                var region = id.Substring("mapper/visit-".Length).Trim();
                if (region.Length > 0)
                {
                    // Prefix match on room names, ignoring case. With rooms Bone_01, Bone_02 and
                    // Dust_01, "event:mapper/visit-Bone" becomes Or(Room Bone_01, Room Bone_02). A
                    // single match is still wrapped in an Or.
                    var rooms = _knownRooms.Where(r => r.StartsWith(region, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (rooms.Count > 0)
                    {
                        Hit("event:visit");
                        return Gate.Or(rooms.Select(r => Gate.RoomGate(r)).ToArray());
                    }
                    // No known rooms with that prefix: leave it assumed rather
                    // than fail the door over a vocabulary gap.
                }
            }

            // Reached for an empty item or region name, a region with no known rooms, or any other
            // event shape. All of these pass as an empty And.
            AssumedAvailable.Add(key);
            Hit("event:assume");
            return Gate.And(Array.Empty<Gate>());
        }

        /// <summary>
        /// The first matching case wins. Known room names are checked before the policy table, so a
        /// policy line whose term equals a room name never applies. The policy table comes before
        /// Exact, so policy lines override built-in keys. Exact comes before the prefixed forms.
        /// </summary>
        public Gate Resolve(string term)
        {
            // A blank term is impossible but is not recorded as unknown. An empty "Room Node:"
            // body below behaves the same way.
            if (string.IsNullOrWhiteSpace(term)) return Gate.NeverGate();
            // Every later lookup and every diagnostic set uses the trimmed token.
            var t = term.Trim();

            // mine:<target> — a policy target expression resolved directly.
            if (t.StartsWith("mine:", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "mine:v2&ability:Dash" resolves to And(Vertical 2, Ability Dash). If
                // any part of the target is not understood, the whole token is recorded as unknown
                // and becomes Never.
                var key = t.Substring(5).Trim();
                var g = ResolveTarget(key);
                if (g != null)
                {
                    NativeKeyTerms.Add(t);
                    Hit("mine:");
                    return g;
                }
                Unknown(t);
                return Gate.NeverGate();
            }

            // Checked before the node forms, so an event key that contains '#' or brackets still
            // goes through ResolveEvent.
            if (t.StartsWith("event:", StringComparison.OrdinalIgnoreCase))
                return ResolveEvent(t);
            // A node reference: 'Room Node: Room#Transition' means "reach
            // that transition by any route".
            if (t.StartsWith("Room Node:", StringComparison.OrdinalIgnoreCase))
            {
                // An empty body gives Never without recording the term as unknown.
                var node = t.Substring("Room Node:".Length).Trim();
                return node.Length > 0 ? Gate.NodeGate(node) : Gate.NeverGate();
            }
            // A bare node reference ('Room#Transition_Bottom').
            if (t.IndexOf('#') > 0) return Gate.NodeGate(t);
            // A '#' or '[' at index 0 does not count as a node form. For "RoomA[DoorA]", bracket
            // is 5 and the label is Substring(6, 12-5-2=5), which is "DoorA". A blank room or
            // label falls through to the checks below.
            int bracket = t.IndexOf('[');
            if (bracket > 0 && t.EndsWith("]", StringComparison.Ordinal))
            {
                // 'RoomA[DoorA]' resolves as 'RoomA@DoorA'.
                var room = t.Substring(0, bracket).Trim(); var label = t.Substring(bracket + 1, t.Length - bracket - 2).Trim();
                if (room.Length > 0 && label.Length > 0)
                    return Gate.NodeGate(room + "@" + label);
            }
            // A whole-token room name, matched ignoring case, becomes a room gate.
            if (_knownRooms.Contains(t))
                return Gate.RoomGate(t);
            // A policy entry takes over the token from here on, before any built-in table is
            // consulted.
            if (_policy.TryGetValue(t, out var pe)) return FromPolicy(t, pe);

            // Exact holds factories, so each lookup builds a new gate tree. A factory that returns
            // null becomes Never.
            if (Exact.TryGetValue(t, out var exact))
            {
                NativeKeyTerms.Add(t);
                Hit("exact");
                return exact() ?? Gate.NeverGate();
            }

            // Null means no prefixed form claimed the token. That includes macro:, capability: and
            // mapper: tokens whose bodies are not listed there, and these go on to the technique
            // check.
            var prefixed = ResolvePrefixed(t);
            if (prefixed != null) return prefixed;

            // Technique tokens get a level from their difficulty suffix, paired with a crest when
            // the token names one.
            if (IsTechnique(t)) { Hit("tech"); return TechniqueGateFromTerm(t); }

            // The last mapped route before the token is given up. A match counts as a native key.
            if (AbilityAlias.TryResolve(t, out var ability))
            {
                NativeKeyTerms.Add(t);
                Hit("alias");
                return Gate.AbilityGate(ability);
            }

            // Recorded once in both UnknownTerms and UnmappedTerms, then treated as impossible.
            Unknown(t);
            return Gate.NeverGate();
        }

        /// <summary>
        /// Builds the gate for a stored policy entry. The term is passed in so it can be recorded
        /// in the diagnostic sets.
        /// </summary>
        private Gate FromPolicy(string term, PolicyEntry pe)
        {
            switch (pe.Policy)
            {
                // Mine and MineTech build the same gate from the target and differ only in their
                // hit label. A target that does not resolve makes the term unknown and Never.
                case TermPolicy.Mine:
                case TermPolicy.MineTech:
                    var g = ResolveTarget(pe.Target);
                    if (g != null)
                    {
                        NativeKeyTerms.Add(term);
                        Hit(pe.Policy == TermPolicy.MineTech ? "mine+tech" : "mine");
                        return g;
                    }
                    Unknown(term);
                    return Gate.NeverGate();

                case TermPolicy.Tech:
                    // A missing or non-numeric target falls back to level 1. Target "2" gives
                    // TechniqueGate(2), and target "x" gives TechniqueGate(1).
                    if (!int.TryParse(pe.Target, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
                        level = 1;
                    Hit("tech");
                    return Gate.TechniqueGate(level);

                case TermPolicy.Assume:
                    AssumedAvailable.Add(term);
                    Hit("assume");
                    return Gate.And(Array.Empty<Gate>());

                // The target says which state of the mode satisfies the term. With target "on",
                // the term passes only while its mode is enabled. With any other target, such as
                // "off", it passes only while the mode is disabled. For example, "mapper:foo-on"
                // with target "on" and EnabledModes {"foo"} gives true == true, which yields an
                // empty And.
                case TermPolicy.Mode:
                    ModeGated.Add(term);
                    Hit("mode");
                    var mode = ModeNameOf(term);
                    bool enabled = mode != null && EnabledModes.Contains(mode);
                    if (string.Equals(pe.Target, "on", StringComparison.OrdinalIgnoreCase) != enabled)
                        return Gate.NeverGate();
                    return Gate.And(Array.Empty<Gate>());

                // The room prefix comes from the target. An empty prefix or no matching rooms
                // yields an empty And, and this is not recorded as assumed.
                case TermPolicy.Region:
                    var region = RegionGate(pe.Target);
                    Hit("region");
                    return region;

                // A deliberate Never is still recorded as unknown, so policy-forced terms show up
                // in UnknownTerms alongside truly unrecognised ones.
                case TermPolicy.Never:
                    Unknown(term);
                    return Gate.NeverGate();

                default:
                    return Gate.NeverGate();
            }
        }

        /// <summary>
        /// Reduces a mode term to its bare name by stripping one leading "state:" or "mapper:" and
        /// one trailing "-on" or "-off". For example "state:foo-on" and "mapper:foo-off" both give
        /// "foo". A term without these affixes is returned unchanged.
        /// </summary>
        private static string ModeNameOf(string term)
        {
            var name = term;
            if (name.StartsWith("state:", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(6);
            else if (name.StartsWith("mapper:", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(7);
            if (name.EndsWith("-on", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 3);
            else if (name.EndsWith("-off", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            return name;
        }

        /// <summary>
        /// Unlike visit events, one matching room is returned as a bare room gate rather than a
        /// one-item Or. No match passes as an empty And.
        /// </summary>
        private Gate RegionGate(string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) return Gate.And(Array.Empty<Gate>());
            var gates = new List<Gate>();
            foreach (var r in _knownRooms)
                if (r.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) gates.Add(Gate.RoomGate(r));
            if (gates.Count == 0) return Gate.And(Array.Empty<Gate>());
            return gates.Count == 1 ? gates[0] : Gate.Or(gates.ToArray());
        }

        /// <summary>
        /// Resolves a policy target: '&amp;'-joined parts, each of which must resolve,
        /// or null when any part is not understood.
        /// </summary>
        public Gate ResolveTarget(string target)
        {
            // All parts joined by '&' must resolve, and any unknown part makes the whole target
            // null. For example "v2&hl1" gives And(Vertical 2, Horizontal 1 Left), while "v2&&hl1"
            // contains an empty part and returns null.
            if (string.IsNullOrWhiteSpace(target)) return null;
            var gates = new List<Gate>();
            foreach (var part in target.Split('&'))
            {
                var g = ResolveTargetPart(part.Trim());
                if (g == null) return null;
                gates.Add(g);
            }
            if (gates.Count == 0) return null;
            // A single part is returned unwrapped rather than as a one-item And.
            return gates.Count == 1 ? gates[0] : Gate.And(gates.ToArray());
        }

        /// <summary>
        /// The vocabulary for one target part. Returns null for anything it does not recognise, so
        /// ResolveTarget can reject the whole target.
        /// </summary>
        private Gate ResolveTargetPart(string part)
        {
            if (part.Length == 0) return null;
            // "true" passes unconditionally as an empty And. "cold" maps straight to the cold
            // gate.
            if (part.Equals("true", StringComparison.OrdinalIgnoreCase)) return Gate.And(Array.Empty<Gate>());
            if (part.Equals("cold", StringComparison.OrdinalIgnoreCase)) return Gate.ColdGate();
            // Exactly one digit is allowed. "v3" gives VerticalGate(3) and "hr2" gives
            // HorizontalGate(2, Right), while "v12" matches none of these forms and ends as null.
            if (part.StartsWith("v", StringComparison.OrdinalIgnoreCase) && part.Length == 2 && char.IsDigit(part[1]))
                return Gate.VerticalGate(part[1] - '0');
            if (part.StartsWith("hl", StringComparison.OrdinalIgnoreCase) && part.Length == 3 && char.IsDigit(part[2]))
                return Gate.HorizontalGate(part[2] - '0', PermissionSide.Left);
            if (part.StartsWith("hr", StringComparison.OrdinalIgnoreCase) && part.Length == 3 && char.IsDigit(part[2]))
                return Gate.HorizontalGate(part[2] - '0', PermissionSide.Right);

            // Names separated by '|' are alternatives, and any one of them satisfies the part.
            // "ability:Dash|Walljump" becomes Or(Dash, Walljump). One unrecognised name, or an
            // empty body, makes the part null.
            if (part.StartsWith("ability:", StringComparison.OrdinalIgnoreCase))
            {
                var gates = new List<Gate>();
                foreach (var name in part.Substring(8).Split('|'))
                {
                    if (!TryAbility(name.Trim(), out var id)) return null;
                    gates.Add(Gate.AbilityGate(id));
                }
                if (gates.Count == 0) return null;
                return gates.Count == 1 ? gates[0] : Gate.Or(gates.ToArray());
            }

            // The side comes from an explicit ":left" or ":right" suffix, then from an "_L" or
            // "_R" suffix, and otherwise defaults to Left. "perm:Walljump:right" and
            // "perm:Walljump_R" both give Right. Any other text after the colon, such as ":up",
            // gives Left. The permission name is not checked, so a perm: part never returns null.
            if (part.StartsWith("perm:", StringComparison.OrdinalIgnoreCase))
            {
                var body = part.Substring(5);
                string permission;
                PermissionSide side;
                int colon = body.LastIndexOf(':');
                if (colon > 0)
                {
                    permission = body.Substring(0, colon);
                    side = body.Substring(colon + 1).Equals("right", StringComparison.OrdinalIgnoreCase)
                        ? PermissionSide.Right : PermissionSide.Left;
                }
                else if (body.EndsWith("_L", StringComparison.OrdinalIgnoreCase))
                {
                    permission = body.Substring(0, body.Length - 2);
                    side = PermissionSide.Left;
                }
                else if (body.EndsWith("_R", StringComparison.OrdinalIgnoreCase))
                {
                    permission = body.Substring(0, body.Length - 2);
                    side = PermissionSide.Right;
                }
                else
                {
                    permission = body;
                    side = PermissionSide.Left;
                }
                return Gate.PermissionGate(permission, side);
            }

            // "crest:any" accepts any of the seven crests. A named crest must be one CrestAbility
            // knows, and anything else returns null.
            if (part.StartsWith("crest:", StringComparison.OrdinalIgnoreCase))
            {
                var crest = part.Substring(6).Trim();
                if (crest.Equals("any", StringComparison.OrdinalIgnoreCase)) return AnyCrestGate();
                if (CrestAbility(crest, out var crestId)) return Gate.AbilityGate(crestId);
                return null;
            }

            // The key is taken as written after the colon and is not trimmed.
            if (part.StartsWith("item:", StringComparison.OrdinalIgnoreCase))
                return Gate.ItemGate(part.Substring(5));

            // Same fallback as the Tech policy: a non-numeric level becomes 1.
            if (part.StartsWith("tech:", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(part.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
                    level = 1;
                return Gate.TechniqueGate(level);
            }

            return null;
        }

        /// <summary>
        /// Maps lowercased crest names to crest abilities. AnyCrestGate and TechniqueGateFromTerm
        /// list the same seven crests, so a new crest has to be added in all three places.
        /// </summary>
        private static bool CrestAbility(string name, out AbilityId id)
        {
            switch (name.ToLowerInvariant())
            {
                case "beast":     id = AbilityId.CrestBeast;     return true;
                case "witch":     id = AbilityId.CrestWitch;     return true;
                case "architect": id = AbilityId.CrestArchitect; return true;
                case "shaman":    id = AbilityId.ShamanCrest;    return true;
                case "reaper":    id = AbilityId.CrestReaper;    return true;
                case "wanderer":  id = AbilityId.CrestWanderer;  return true;
                case "hunter":    id = AbilityId.CrestHunter;    return true;
                default:          id = default(AbilityId);       return false;
            }
        }

        /// <summary>
        /// Strips an optional "ability:" prefix, then tries the enum name ignoring case.
        /// Enum.TryParse also accepts numeric text, so a number parses to that enum value. If
        /// parsing fails, the ability data is searched by key or display name.
        /// </summary>
        public static bool TryAbility(string name, out AbilityId id)
        {
            id = default(AbilityId);
            if (string.IsNullOrWhiteSpace(name)) return false;
            var key = name.Trim();
            if (key.StartsWith("ability:", StringComparison.OrdinalIgnoreCase))
                key = key.Substring(8).Trim();
            if (Enum.TryParse(key, true, out id)) return true;
            // The first entry met in the enumeration whose key or display name equals the text
            // wins.
            foreach (var kv in AbilitiesData.All)
            {
                var ability = kv.Value;
                if (ability == null) continue;
                if (string.Equals(ability.Key, key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ability.DisplayName, key, StringComparison.OrdinalIgnoreCase))
                {
                    id = kv.Key;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handles the prefixed token forms. Returns null when no form claims the token, which
        /// leaves it for the technique and alias checks in Resolve.
        /// </summary>
        private Gate ResolvePrefixed(string t)
        {
            // room:<scene> — the room has been entered (TravelUnlocks writes these tokens).
            if (t.StartsWith("room:", StringComparison.OrdinalIgnoreCase))
                return Gate.RoomGate(t.Substring(5).Trim());

            // A built-in Exact key inside item: resolves natively, so "item:swim" becomes the Swim
            // ability. Any other key becomes an item gate on that key.
            if (t.StartsWith("item:", StringComparison.OrdinalIgnoreCase))
            {
                var key = t.Substring(5).Trim();
                if (Exact.TryGetValue(key, out var f))
                {
                    NativeKeyTerms.Add(t);
                    Hit("item->mine");
                    return f();
                }
                Hit("item");
                return Gate.ItemGate(key);
            }

            // The key is the text before the last colon, and the count after it is not kept.
            // "count:Foo:3" becomes ItemGate("count:Foo") unless "Foo" is an Exact key.
            if (t.StartsWith("count:", StringComparison.OrdinalIgnoreCase))
            {
                var body = t.Substring(6).Trim();
                int colon = body.LastIndexOf(':');
                var key = colon > 0 ? body.Substring(0, colon) : body;
                if (Exact.TryGetValue(key, out var f))
                {
                    NativeKeyTerms.Add(t);
                    Hit("count->mine");
                    return f();
                }
                Hit("count");
                return Gate.ItemGate("count:" + key);
            }

            // Same pattern as count:, with no colon split: an Exact key resolves natively,
            // otherwise the full received: key becomes an item gate.
            if (t.StartsWith("received:", StringComparison.OrdinalIgnoreCase))
            {
                var key = t.Substring(9).Trim();
                if (Exact.TryGetValue(key, out var f))
                {
                    NativeKeyTerms.Add(t);
                    Hit("received->mine");
                    return f();
                }
                Hit("received");
                return Gate.ItemGate("received:" + key);
            }

            // Macro bodies that match none of these three cases fall through. A body like
            // "spike-pogo" then reaches the technique prefixes in Resolve after this method
            // returns null.
            if (t.StartsWith("macro:", StringComparison.OrdinalIgnoreCase))
            {
                var key = t.Substring(6).Trim();
                if (Exact.TryGetValue(key, out var f))
                {
                    NativeKeyTerms.Add(t);
                    Hit("macro->mine");
                    return f();
                }
                if (key.Equals("any-crest", StringComparison.OrdinalIgnoreCase))
                {
                    NativeKeyTerms.Add(t);
                    Hit("macro->crest");
                    return AnyCrestGate();
                }
                if (key.StartsWith("usable-", StringComparison.OrdinalIgnoreCase))
                {
                    AssumedAvailable.Add(t);
                    Hit("assume");
                    return Gate.And(Array.Empty<Gate>());
                }
            }

            // Only swim, ledge-grab, sprint and free are mapped here. "free" passes without being
            // recorded as assumed. Other bodies fall through and end up unmapped unless a later
            // check matches them.
            if (t.StartsWith("capability:", StringComparison.OrdinalIgnoreCase))
            {
                var cap = t.Substring(11).Trim();
                if (cap.Equals("swim", StringComparison.OrdinalIgnoreCase))
                {
                    NativeKeyTerms.Add(t);
                    Hit("capability");
                    return Gate.AbilityGate(AbilityId.Swim);
                }
                if (cap.Equals("ledge-grab", StringComparison.OrdinalIgnoreCase))
                {
                    NativeKeyTerms.Add(t);
                    Hit("capability");
                    return Gate.AbilityGate(AbilityId.LedgeGrab);
                }
                if (cap.Equals("sprint", StringComparison.OrdinalIgnoreCase))
                {
                    NativeKeyTerms.Add(t);
                    Hit("capability");
                    return Gate.AbilityGate(AbilityId.Dash);
                }
                if (cap.Equals("free", StringComparison.OrdinalIgnoreCase))
                {
                    Hit("assume");
                    return Gate.And(Array.Empty<Gate>());
                }
            }

            // Every combat: token passes as assumed, whatever its body.
            if (t.StartsWith("combat:", StringComparison.OrdinalIgnoreCase))
            {
                AssumedAvailable.Add(t);
                Hit("combat");
                return Gate.And(Array.Empty<Gate>());
            }

            // The body is not trimmed. A "mapper:act-" body is consumed by ResolveMapper, so the
            // mapper:act- branch below only sees tokens that ResolveMapper left behind.
            if (t.StartsWith("mapper:", StringComparison.OrdinalIgnoreCase))
            {
                var body = t.Substring(7);
                if (body.StartsWith("rosary-price", StringComparison.OrdinalIgnoreCase))
                {
                    AssumedAvailable.Add(t);
                    Hit("assume");
                    return Gate.And(Array.Empty<Gate>());
                }
                var mapped = ResolveMapper(body);
                if (mapped != null)
                {
                    Hit("mapper");
                    return mapped;
                }
                // A mapper: term with a difficulty suffix is answered here. ResolvePrefixed runs
                // before IsTechnique in Resolve, so such a term gets its technique level and
                // crest pairing here through TechniqueGateFromTerm.
                if (HasDifficultySuffix(body))
                {
                    Hit("tech");
                    return TechniqueGateFromTerm(body);
                }
            }

            // "state:act-2" passes "act-2" to ResolveAct. The "Act:" prose form is matched
            // case-sensitively, and "Act: 3" becomes "act-3".
            if (t.StartsWith("state:act-", StringComparison.OrdinalIgnoreCase))
                return ResolveAct(t.Substring(6));
            if (t.StartsWith("mapper:act-", StringComparison.OrdinalIgnoreCase))
                return ResolveAct(t.Substring(7));
            if (t.StartsWith("Act:", StringComparison.Ordinal))
                return ResolveAct("act-" + t.Substring(4).Trim());

            return null;
        }

        /// <summary>
        /// Body comparisons here are ordinal and case-sensitive, unlike most of the class. Returns
        /// null for bodies it does not know.
        /// </summary>
        private Gate ResolveMapper(string body)
        {
            // A direction-qualified ability: one side needs that side's permission,
            // "both" needs the ability or both sides, anything else either side.
            Gate DirectionGate(AbilityId ability, string permissionId, string dir)
            {
                // Examples: "cling-grip-direction:left" needs only the left Walljump permission.
                // With "both" it needs the ability, or else both sides. Any other direction, such
                // as "up", needs the ability or either side.
                if (dir == "left") return Gate.PermissionGate(permissionId, PermissionSide.Left);
                if (dir == "right") return Gate.PermissionGate(permissionId, PermissionSide.Right);
                var left = Gate.PermissionGate(permissionId, PermissionSide.Left);
                var right = Gate.PermissionGate(permissionId, PermissionSide.Right);
                if (dir == "both")
                    return Gate.Or(new[] { Gate.AbilityGate(ability), Gate.And(new[] { left, right }) });
                return Gate.Or(new[] { Gate.AbilityGate(ability), Gate.Or(new[] { left, right }) });
            }

            // Index 0 is excluded, so a name is required before "-direction:". Names other than
            // the three listed leave the switch and go on to the checks below. Ledge grab ignores
            // the direction.
            int di = body.IndexOf("-direction:", StringComparison.Ordinal);
            if (di > 0)
            {
                var what = body.Substring(0, di);
                var dir = body.Substring(di + "-direction:".Length).Trim();
                switch (what)
                {
                    case "cling-grip":
                        return DirectionGate(AbilityId.Walljump, "Walljump", dir);
                    case "ledge-grab":
                        return Gate.AbilityGate(AbilityId.LedgeGrab);
                    case "dash":
                    case "sprint":
                        return DirectionGate(AbilityId.Dash, "Dash", dir);
                }
            }

            // The side is matched as a prefix, so "clawline:left-high" needs only the left
            // HarpoonDash permission. Any other side needs the full ability.
            if (body.StartsWith("clawline:", StringComparison.Ordinal))
            {
                var side = body.Substring(9);
                if (side.StartsWith("left", StringComparison.Ordinal))
                    return Gate.PermissionGate("HarpoonDash", PermissionSide.Left);
                if (side.StartsWith("right", StringComparison.Ordinal))
                    return Gate.PermissionGate("HarpoonDash", PermissionSide.Right);
                return Gate.AbilityGate(AbilityId.HarpoonDash);
            }

            // Up, left and right each need their attack ability. Any other direction, such as
            // "down", passes as an empty And without being recorded as assumed.
            if (body.StartsWith("attack:", StringComparison.Ordinal))
            {
                var dir = body.Substring(7);
                if (dir == "up") return Gate.AbilityGate(AbilityId.AttackUp);
                if (dir == "left") return Gate.AbilityGate(AbilityId.AttackLeft);
                if (dir == "right") return Gate.AbilityGate(AbilityId.AttackRight);
                return Gate.And(Array.Empty<Gate>());
            }

            // Any body starting with "sharpdart:" needs the same ability, whatever follows the
            // colon.
            if (body.StartsWith("sharpdart:", StringComparison.Ordinal))
                return Gate.AbilityGate(AbilityId.SilkCharge);

            // Gauntlet act bodies are treated as assumed combat. This check runs before the
            // generic act branch so those bodies do not become act requirements.
            if (body.StartsWith("act-", StringComparison.Ordinal)
                && body.IndexOf("gauntlet", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                AssumedAvailable.Add("mapper:" + body);
                Hit("combat");
                return Gate.And(Array.Empty<Gate>());
            }

            if (body.StartsWith("act-", StringComparison.Ordinal))
                return ResolveAct(body);

            return null;
        }

        /// <summary>
        /// Matches on the token's ending or a bare digit. For example "act-2" or "2" needs all
        /// three melodies, act 1 is free, and act 3 needs the ActThree ability. Any other act
        /// becomes Never without being recorded as unknown.
        /// </summary>
        private Gate ResolveAct(string token)
        {
            if (token.EndsWith("act-1", StringComparison.OrdinalIgnoreCase) || token == "1")
                return Gate.And(Array.Empty<Gate>());
            if (token.EndsWith("act-2", StringComparison.OrdinalIgnoreCase) || token == "2")
                return Gate.And(new[]
                {
                    Gate.AbilityGate(AbilityId.MelodyConductor),
                    Gate.AbilityGate(AbilityId.MelodyLibrarian),
                    Gate.AbilityGate(AbilityId.MelodyArchitect),
                });
            if (token.EndsWith("act-3", StringComparison.OrdinalIgnoreCase) || token == "3")
                return Gate.AbilityGate(AbilityId.ActThree);
            return Gate.NeverGate();
        }

        /// <summary>
        /// An Or over the seven crest abilities, so holding any one crest satisfies it.
        /// </summary>
        private static Gate AnyCrestGate()
        {
            return Gate.Or(new[]
            {
                Gate.AbilityGate(AbilityId.CrestBeast),
                Gate.AbilityGate(AbilityId.CrestWitch),
                Gate.AbilityGate(AbilityId.CrestArchitect),
                Gate.AbilityGate(AbilityId.ShamanCrest),
                Gate.AbilityGate(AbilityId.CrestReaper),
                Gate.AbilityGate(AbilityId.CrestWanderer),
                Gate.AbilityGate(AbilityId.CrestHunter),
            });
        }

        /// <summary>
        /// True for the four difficulty endings. TechniqueGateBySuffix gives a level to each, and
        /// gives level 1 to terms with no suffix.
        /// </summary>
        private static bool HasDifficultySuffix(string t)
        {
            return t.EndsWith(":none", StringComparison.OrdinalIgnoreCase)
                || t.EndsWith(":easy", StringComparison.OrdinalIgnoreCase)
                || t.EndsWith(":medium", StringComparison.OrdinalIgnoreCase)
                || t.EndsWith(":hard", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The prefixes are compared ignoring case. The bare "Usable" prefix matches any token that
        /// starts with it.
        /// </summary>
        private bool IsTechnique(string t)
        {
            foreach (var prefix in TechniquePrefixes)
                if (t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The level comes from the suffix, and the first crest name found anywhere in the term is
        /// paired with it. "mapper:beast-crest-foo:medium" gives And(CrestBeast, Technique 2).
        /// Crests are checked in a fixed order, so a term naming two crests gets only the first
        /// one. With ":none" the crest is still required.
        /// </summary>
        private static Gate TechniqueGateFromTerm(string t)
        {
            var tech = TechniqueGateBySuffix(t);
            if (t.IndexOf("beast-crest", StringComparison.OrdinalIgnoreCase) >= 0)
                return Gate.And(new[] { Gate.AbilityGate(AbilityId.CrestBeast), tech });
            if (t.IndexOf("witch-crest", StringComparison.OrdinalIgnoreCase) >= 0)
                return Gate.And(new[] { Gate.AbilityGate(AbilityId.CrestWitch), tech });
            if (t.IndexOf("architect-crest", StringComparison.OrdinalIgnoreCase) >= 0)
                return Gate.And(new[] { Gate.AbilityGate(AbilityId.CrestArchitect), tech });
            if (t.IndexOf("shaman-crest", StringComparison.OrdinalIgnoreCase) >= 0)
                return Gate.And(new[] { Gate.AbilityGate(AbilityId.ShamanCrest), tech });
            if (t.IndexOf("reaper-crest", StringComparison.OrdinalIgnoreCase) >= 0)
                return Gate.And(new[] { Gate.AbilityGate(AbilityId.CrestReaper), tech });
            if (t.IndexOf("wanderer-crest", StringComparison.OrdinalIgnoreCase) >= 0)
                return Gate.And(new[] { Gate.AbilityGate(AbilityId.CrestWanderer), tech });
            if (t.IndexOf("hunter-crest", StringComparison.OrdinalIgnoreCase) >= 0)
                return Gate.And(new[] { Gate.AbilityGate(AbilityId.CrestHunter), tech });
            return tech;
        }

        /// <summary>
        /// ":none" passes as an empty And, ":hard" gives level 3 and ":medium" gives level 2.
        /// Everything else gets level 1.
        /// </summary>
        private static Gate TechniqueGateBySuffix(string t)
        {
            if (t.EndsWith(":none", StringComparison.OrdinalIgnoreCase)) return Gate.And(Array.Empty<Gate>());
            if (t.EndsWith(":hard", StringComparison.OrdinalIgnoreCase)) return Gate.TechniqueGate(3);
            if (t.EndsWith(":medium", StringComparison.OrdinalIgnoreCase)) return Gate.TechniqueGate(2);
            // ":easy" and unsuffixed terms.
            return Gate.TechniqueGate(1);
        }

        /// <summary>
        /// A missing key reads as 0, so the first hit stores 1.
        /// </summary>
        private void Hit(string key)
        {
            _policyHits.TryGetValue(key, out var c);
            _policyHits[key] = c + 1;
        }

        /// <summary>
        /// The first sighting of a term adds it to both sets. Repeats are ignored, so each term
        /// appears once however often it fails.
        /// </summary>
        private void Unknown(string t)
        {
            if (_unmapped.Contains(t)) return;
            _unmapped.Add(t);
            _unknown.Add(t);
        }

        /// <summary>
        /// Keys are matched ignoring case, and the values are factories that build a fresh gate per
        /// lookup. Adding a key that equals an existing one apart from case makes this static
        /// initializer throw the first time the class is used.
        /// </summary>
        private static readonly Dictionary<string, Func<Gate>> Exact = new Dictionary<string, Func<Gate>>(StringComparer.OrdinalIgnoreCase)
        {
            { "WINGS", () => Gate.AbilityGate(AbilityId.DoubleJump) },
            { "LEFTCLAW", () => Gate.PermissionGate("Walljump", PermissionSide.Left) },
            { "RIGHTCLAW", () => Gate.PermissionGate("Walljump", PermissionSide.Right) },
            { "MANTISCLAW", () => Gate.Or(new[] { Gate.AbilityGate(AbilityId.Walljump), Gate.And(new[] { Gate.PermissionGate("Walljump", PermissionSide.Left), Gate.PermissionGate("Walljump", PermissionSide.Right) }) }) },
            { "CLAW", () => Gate.AbilityGate(AbilityId.Walljump) },
            { "DASH", () => Gate.AbilityGate(AbilityId.Dash) },
            { "faydown-cloak", () => Gate.AbilityGate(AbilityId.Brolly) },
            { "drifters-cloak", () => Gate.AbilityGate(AbilityId.DoubleJump) },
            { "drifters-cloak-2", () => Gate.AbilityGate(AbilityId.DoubleJump) },
            { "silk-soar", () => Gate.AbilityGate(AbilityId.SuperJump) },
            { "cling-grip", () => Gate.AbilityGate(AbilityId.Walljump) },
            { "swift-step", () => Gate.AbilityGate(AbilityId.Dash) },
            { "silk-spear", () => Gate.AbilityGate(AbilityId.NeedleThrow) },
            { "needle-throw", () => Gate.AbilityGate(AbilityId.NeedleThrow) },
            { "parry", () => Gate.AbilityGate(AbilityId.Parry) },
            { "cross-stitch", () => Gate.AbilityGate(AbilityId.Parry) },
            { "pale-nails", () => Gate.AbilityGate(AbilityId.SilkBossNeedle) },
            { "sharpdart", () => Gate.AbilityGate(AbilityId.SilkCharge) },
            { "rune-rage", () => Gate.AbilityGate(AbilityId.SilkBomb) },
            { "thread-storm", () => Gate.AbilityGate(AbilityId.ThreadSphere) },
            { "thread-sphere", () => Gate.AbilityGate(AbilityId.ThreadSphere) },
            { "silk-charge", () => Gate.AbilityGate(AbilityId.SilkCharge) },
            { "elegy", () => Gate.AbilityGate(AbilityId.NeedolinMemory) },
            { "beastling-call", () => Gate.AbilityGate(AbilityId.Teleport) },
            { "swim", () => Gate.AbilityGate(AbilityId.Swim) },
            { "ledge-grab", () => Gate.AbilityGate(AbilityId.LedgeGrab) },
            { "progressive-swift-step-first", () => Gate.AbilityGate(AbilityId.Dash) },
            { "progressive-swift-step-full", () => Gate.AbilityGate(AbilityId.Dash) },
            { "progressive-drifter-cloak", () => Gate.AbilityGate(AbilityId.DoubleJump) },
            { "Faydown Cloak", () => Gate.AbilityGate(AbilityId.Brolly) },
            { "Drifter's Cloak", () => Gate.AbilityGate(AbilityId.DoubleJump) },
            { "Swift Step", () => Gate.AbilityGate(AbilityId.Dash) },
            { "Cling Grip", () => Gate.AbilityGate(AbilityId.Walljump) },
            { "Clawline", () => Gate.AbilityGate(AbilityId.HarpoonDash) },
            { "Silk Soar", () => Gate.AbilityGate(AbilityId.SuperJump) },
            { "Needolin", () => Gate.AbilityGate(AbilityId.Needolin) },
            { "Needle Strike", () => Gate.AbilityGate(AbilityId.ChargeSlash) },
            { "Capability: Swim", () => Gate.AbilityGate(AbilityId.Swim) },
            { "Capability: Sprint", () => Gate.AbilityGate(AbilityId.Dash) },
            { "Capability: Ledge Grab", () => Gate.AbilityGate(AbilityId.LedgeGrab) },
            { "Directional: Cling Grip Left", () => Gate.PermissionGate("Walljump", PermissionSide.Left) },
            { "Directional: Cling Grip Right", () => Gate.PermissionGate("Walljump", PermissionSide.Right) },
            { "Directional: Ledge Grab Left", () => Gate.AbilityGate(AbilityId.LedgeGrab) },
            { "Directional: Ledge Grab Right", () => Gate.AbilityGate(AbilityId.LedgeGrab) },
            { "Crest: Beast", () => Gate.AbilityGate(AbilityId.CrestBeast) },
            { "Crest: Witch", () => Gate.AbilityGate(AbilityId.CrestWitch) },
            { "Crest: Architect", () => Gate.AbilityGate(AbilityId.CrestArchitect) },
            { "Crest: Shaman", () => Gate.AbilityGate(AbilityId.ShamanCrest) },
            { "Crest: Reaper", () => Gate.AbilityGate(AbilityId.CrestReaper) },
            { "Crest: Wanderer", () => Gate.AbilityGate(AbilityId.CrestWanderer) },
            { "Crest: Hunter", () => Gate.AbilityGate(AbilityId.CrestHunter) },
            { "Melody: Conductor", () => Gate.AbilityGate(AbilityId.MelodyConductor) },
            { "Melody: Librarian", () => Gate.AbilityGate(AbilityId.MelodyLibrarian) },
            { "Melody: Architect", () => Gate.AbilityGate(AbilityId.MelodyArchitect) },
        };

        /// <summary>
        /// IsTechnique checks these prefixes only after ResolvePrefixed returns null. A mapper:
        /// entry here therefore applies only when ResolveMapper does not map it and the term has no
        /// difficulty suffix, since suffixed terms are handled in ResolvePrefixed.
        /// </summary>
        private static readonly string[] TechniquePrefixes =
        {
            "mapper:scuttlebrace", "mapper:flea-brew", "mapper:heal-stall", "mapper:plasmium",
            "mapper:voltvessels", "mapper:flintslate-stall", "mapper:elite-ball-knowledge",
            "mapper:beast-crest", "mapper:shaman-crest", "mapper:architect-crest", "mapper:hunter-crest",
            "mapper:reaper-crest", "mapper:witch-crest", "mapper:wanderer-crest", "mapper:shaman-scuttler",
            "mapper:enemy-pogo", "mapper:enemy-type-pogo", "mapper:proficient-movement",
            "mapper:proficient-combat", "mapper:hazard-respawn", "mapper:drill-crystal-pogo",
            "macro:spike-pogo", "macro:needle-strike", "macro:heal-stall",
            "Technique:", "Option:", "Path:", "Loadout:", "Usable",
        };

        /// <summary>
        /// One accepted policy line. Target always holds the third column, which may be empty.
        /// Reason is null when the line has only three columns.
        /// </summary>
        private sealed class PolicyEntry
        {
            public TermPolicy Policy;
            public string Target;
            public string Reason;
        }
    }
}
