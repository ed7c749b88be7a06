/*
 * Produces item-to-slot assignments. BuildAllSlots gathers slots from checkpoint lines, a
 * checkpoint file or a synthetic set, and BuildItemPool assembles the items to place. Randomize
 * deals shuffled items onto non-fixed slots; TryPlaceActive hands placement to SpherePlacement,
 * and TryPlaceLive retries that until DeadSeedDetector reports a seed that is not dead. Slots,
 * pool and fixed assignments are cached per instance after their first build. Slots and pool come
 * back as the cached lists themselves, while fixed assignments come back as a new dictionary each
 * call. The caller's Random drives every shuffle, so it alone decides the order.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// Loads checkpoints, builds item pool, shuffles, calls Randomize and returns an
    /// assignment dictionary (ItemSlot -> Item). No Tuple usage.
    /// </summary>
    public class PlacementSimulator
    {
        /// <summary>
        /// Passed to CheckpointSource, FixedAssignments, SpherePlacement and DeadSeedDetector, and
        /// sampled for synthetic slot regions.
        /// </summary>
        private readonly Region[] _regions;
        private readonly string _checkpointsPath;
        /// <summary>
        /// Set only by the lines constructor; when non-null it takes precedence over
        /// _checkpointsPath in BuildAllSlots.
        /// </summary>
        private readonly IEnumerable<string> _checkpointLines;
        private readonly IReadOnlyDictionary<string, Gate> _conditionsByKey;
        /// <summary>
        /// Number of synthetic "Slot_i" entries, used only when neither checkpoint source is given.
        /// </summary>
        private readonly int _randomSlotCount;
        private readonly RoomGraph _roomGraph;

        // Precomputed once on first BuildAllSlots/BuildFixedAssignments/BuildItemPool call.
        private List<ItemSlot> _cachedSlots;
        /// <summary>
        /// The pool cache holds one mode at a time: asking for the other mode rebuilds the pool and
        /// replaces both fields.
        /// </summary>
        private List<Item> _cachedPool;
        private bool _cachedPoolFullRandom;
        private Dictionary<ItemSlot, Item> _cachedFixed;

        public PlacementSimulator(Region[] regions, string checkpointsPath, int randomSlotCount = 0,
            IReadOnlyDictionary<string, Gate> conditionsByKey = null, RoomGraph roomGraph = null)
        {
            _regions = regions;
            _checkpointsPath = checkpointsPath;
            _randomSlotCount = randomSlotCount;
            _conditionsByKey = conditionsByKey;
            _roomGraph = roomGraph;
        }

        /// <summary>Checkpoint source by lines (embedded JSON / tooling) instead of file path.</summary>
        public PlacementSimulator(Region[] regions, IEnumerable<string> checkpointLines, int randomSlotCount = 0,
            IReadOnlyDictionary<string, Gate> conditionsByKey = null, RoomGraph roomGraph = null)
        {
            _regions = regions;
            _checkpointLines = checkpointLines;
            _randomSlotCount = randomSlotCount;
            _conditionsByKey = conditionsByKey;
            _roomGraph = roomGraph;
        }

        public bool RoomPrecision
        {
            get { return _roomGraph != null; }
        }

        /// <summary>
        /// Whichever source is chosen, the first result is cached and that same list instance is
        /// returned from then on, so changes a caller makes to it persist across calls.
        /// </summary>
        public List<ItemSlot> BuildAllSlots()
        {
            if (_cachedSlots != null)
                return _cachedSlots;
            List<ItemSlot> slots;
            if (_checkpointLines != null)
            {
                var reader = new CheckpointSource(_regions, _conditionsByKey);
                slots = reader.BuildSlots(_checkpointLines, true);
            }
            else if (_checkpointsPath == null)
            {
                // Reached only through the path constructor called with a null path.
                slots = BuildSyntheticSlots();
            }
            else
            {
                var reader = new CheckpointSource(_regions, _conditionsByKey);
                slots = reader.BuildSlots(_checkpointsPath, true);
            }
            _cachedSlots = slots;
            return slots;
        }

        /// <summary>Resolve a point entry / exit key to its Gate, for CLI diagnostics.</summary>
        public Gate FindPointGate(string key)
        {
            // Returns null for a null key or when no condition map was supplied; the key is
            // trimmed before lookup.
            if (key == null || _conditionsByKey == null)
                return null;
            Gate gate;
            return _conditionsByKey.TryGetValue(key.Trim(), out gate) ? gate : null;
        }

        /// <summary>
        /// A new dictionary is returned on each call, so callers can add to or remove from it
        /// without touching the cache.
        /// </summary>
        public Dictionary<ItemSlot, Item> BuildFixedAssignments()
        {
            if (_cachedFixed != null)
                return new Dictionary<ItemSlot, Item>(_cachedFixed);
            _cachedFixed = new FixedAssignments(_regions).All;
            return new Dictionary<ItemSlot, Item>(_cachedFixed);
        }

        /// <summary>
        /// Pool contents: each ability twice, SilkHeart three times, Walljump never, then two Cold
        /// items and nine named items. With fullRandomMode on, the abilities in
        /// addCoreAbilitiesInStartingState are skipped and permission items are added. With it off,
        /// the rootExcluded abilities are skipped. For example, one ordinary ability in the data
        /// contributes 2 items, SilkHeart 3, and the fixed tail 11.
        /// </summary>
        public List<Item> BuildItemPool(bool fullRandomMode = false)
        {
            // A cache hit returns the cached list itself, so callers that reorder it must copy
            // first, as Randomize does through Shuffled.
            if (_cachedPool != null && _cachedPoolFullRandom == fullRandomMode)
                return _cachedPool;
            var addCoreAbilitiesInStartingState = new HashSet<AbilityId>
            {
                AbilityId.Dash, AbilityId.HarpoonDash, AbilityId.Brolly, AbilityId.Walljump, AbilityId.EvaHeal
            };
            // Only placed in full-random mode.
            var rootExcluded = new HashSet<AbilityId> { AbilityId.AttackUp, AbilityId.AttackLeft, AbilityId.AttackRight, AbilityId.Heal };

            var pool = new List<Item>();
            foreach (Ability ability in AbilitiesData.All.Values)
            {
                // Walljump is skipped in both modes even though it is also listed in the set
                // above; its Walljump_L and Walljump_R permissions are skipped further down as
                // well.
                if (ability.Id == AbilityId.Walljump)
                    continue;
                if (fullRandomMode && addCoreAbilitiesInStartingState.Contains(ability.Id))
                    continue;
                if (!fullRandomMode && rootExcluded.Contains(ability.Id))
                    continue;
                // ItemTiers.Resolve takes an Item, so a temporary Item with the same kind and id
                // is built just to compute the priority.
                pool.Add(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id,
                    Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id }) });
                pool.Add(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id,
                    Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id }) });
                if (ability.Id == AbilityId.SilkHeart)
                    pool.Add(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id,
                        Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id }) });
            }
            pool.Add(new Item { Kind = ItemKind.Cold, Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Cold }) });
            pool.Add(new Item { Kind = ItemKind.Cold, Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Cold }) });
            // Each permission item also carries its bound ability, so collecting it grants both
            // during reachability.
            if (fullRandomMode)
            {
                foreach (Permission p in PermissionsData.All.Values)
                {
                    if (p.Id == "Walljump_L" || p.Id == "Walljump_R")
                        continue;
                    pool.Add(new Item
                    {
                        Kind = ItemKind.Permission,
                        PermissionId = p.Id,
                        AbilityId = p.BoundAbility,
                        Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Permission, PermissionId = p.Id, AbilityId = p.BoundAbility })
                    });
                }
            }
            // These named items are added in both modes: three slab keys, two crest socket
            // unlockers and four simple keys.
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyA", Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyA" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyB", Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyB" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyC", Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyC" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "CrestSocketUnlocker", Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "CrestSocketUnlocker" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "CrestSocketUnlocker", Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "CrestSocketUnlocker" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey", Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey", Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey", Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey", Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey" }) });
            _cachedPool = pool;
            _cachedPoolFullRandom = fullRandomMode;
            return pool;
        }

        /// <summary>
        /// Fixed entries are written first. Non-fixed slots are then paired by position with a
        /// shuffled copy of the pool, and any leftovers on either side are dropped. For example, 5
        /// pool items and 3 active slots leave 2 items unplaced; 3 items and 5 slots leave 2 slots
        /// absent from the result. Active slots exclude fixed ones, so the second step never
        /// overwrites a fixed entry that was matched.
        /// </summary>
        public Dictionary<ItemSlot, Item> Randomize(Random rng, List<ItemSlot> slots, List<Item> pool)
        {
            var assignment = new Dictionary<ItemSlot, Item>();

            // Fixed slots always keep their item; each is matched to this run's slot by Id.
            foreach (KeyValuePair<ItemSlot, Item> fixedEntry in BuildFixedAssignments())
                assignment[MatchFixedSlot(slots, fixedEntry.Key) ?? fixedEntry.Key] = fixedEntry.Value;

            // Shuffled works on a copy, so the cached pool keeps its original order.
            var shuffledPool = Shuffled(rng, pool);
            var activeSlots = new List<ItemSlot>();
            foreach (ItemSlot s in slots)
                if (!s.IsFixed)
                    activeSlots.Add(s);
            // Shuffling the slots as well as the items means the slots left empty by truncation
            // are also random.
            Shuffle(rng, activeSlots);

            int count = Math.Min(shuffledPool.Count, activeSlots.Count);
            for (int i = 0; i < count; i++)
                assignment[activeSlots[i]] = shuffledPool[i];

            return assignment;
        }

        /// <summary>Sphere-based placement (main path).</summary>
        public bool TryPlaceActive(Random rng, List<ItemSlot> slots, List<Item> pool,
            out Dictionary<ItemSlot, Item> assignment, bool fullRandomMode = false)
        {
            // A new SpherePlacement is built for each call, so nothing carries over between
            // attempts except the Random's position.
            var placement = new SpherePlacement(_regions, _roomGraph);
            return placement.TryPlace(slots, pool, out assignment, fullRandomMode, rng);
        }

        /// <summary>One attempt with sphere-based placement (main path). Returns null on failure.</summary>
        public Dictionary<ItemSlot, Item> BuildAssignment(int seed, bool fullRandomMode = false)
        {
            Random rng = new Random(seed);
            List<ItemSlot> slots = BuildAllSlots();
            List<Item> pool = BuildItemPool(fullRandomMode);
            Dictionary<ItemSlot, Item> assignment;
            // Returns null when sphere placement fails.
            return TryPlaceActive(rng, slots, pool, out assignment, fullRandomMode) ? assignment : null;
        }

        /// <summary>Like TryPlaceActive, but also rejects seeds with dead endings. Returns null
        /// when no attempt succeeds.</summary>
        public Dictionary<ItemSlot, Item> TryPlaceLive(Random rng, List<ItemSlot> slots,
            List<Item> pool, int maxAttempts = 200, bool fullRandomMode = false)
        {
            // The same rng is passed to every attempt, so each retry draws a fresh sequence. A
            // maxAttempts of zero or less returns null without trying.
            var detector = new DeadSeedDetector(_regions, _roomGraph);
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                Dictionary<ItemSlot, Item> assignment;
                if (TryPlaceActive(rng, slots, pool, out assignment, fullRandomMode)
                    && !detector.Evaluate(assignment, fullRandomMode).IsDead)
                    return assignment;
            }
            return null;
        }

        /// <summary>
        /// In-place Fisher–Yates: walking i down from the last index, each element is swapped with
        /// a position j drawn from 0..i. For a list of 3, j is first drawn from {0,1,2} and then
        /// from {0,1}. Lists of length 0 or 1 are left unchanged.
        /// </summary>
        private static void Shuffle<T>(Random rng, IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                T temp = list[i];
                list[i] = list[j];
                list[j] = temp;
            }
        }

        /// <summary>Copy of <paramref name="source"/> permuted with the given RNG (Fisher–Yates).</summary>
        internal static List<T> Shuffled<T>(Random rng, IList<T> source)
        {
            var copy = new List<T>(source);
            Shuffle(rng, copy);
            return copy;
        }

        /// <summary>
        /// The fixed slot in this run's slot list whose Id matches the given fixed slot entry.
        /// Null when the run has no such slot.
        /// </summary>
        internal static ItemSlot MatchFixedSlot(List<ItemSlot> slots, ItemSlot fixedSlot)
        {
            // This is a linear scan that returns the first match, comparing Ids ordinally and so
            // case-sensitively. A non-fixed slot with the same Id is ignored.
            foreach (ItemSlot candidate in slots)
            {
                if (candidate.IsFixed
                    && string.Equals(candidate.Id, fixedSlot.Id, StringComparison.Ordinal))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// The fixed seed 1 gives the same region choices on every call. The slot count must be
        /// zero or _regions non-empty. For example, a count of 3 yields Slot_0, Slot_1 and Slot_2,
        /// followed by the fixed-assignment keys.
        /// </summary>
        private List<ItemSlot> BuildSyntheticSlots()
        {
            var slots = new List<ItemSlot>();
            var rng = new Random(1);
            for (int i = 0; i < _randomSlotCount; i++)
            {
                slots.Add(new ItemSlot
                {
                    Id = "Slot_" + i,
                    Region = _regions[rng.Next(_regions.Length)]
                });
            }
            foreach (KeyValuePair<ItemSlot, Item> e in BuildFixedAssignments())
                slots.Add(e.Key);
            return slots;
        }
    }
}
