using System;
using System.Collections.Generic;
using System.Linq;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    public class PlacementSimulator
    {
        private readonly Region[] _regions;
        private readonly string _checkpointsPath;
        private readonly IEnumerable<string> _checkpointLines;
        private readonly IReadOnlyDictionary<string, Gate> _conditionsByKey;
        private readonly int _randomSlotCount;
        private readonly RoomGraph _roomGraph;
        private readonly bool _strictRoomGating;

        // Cached results — avoid expensive re-parsing on every simulation
        private List<ItemSlot> _cachedSlots;
        private List<Item> _cachedPool;
        /// <summary>
        /// Records which mode _cachedPool was built for.
        /// </summary>
        private bool _cachedPoolFullRandom;
        private Dictionary<ItemSlot, Item> _cachedFixed;

        public PlacementSimulator(Region[] regions, string checkpointsPath, int randomSlotCount = 0,
                                   IReadOnlyDictionary<string, Gate> conditionsByKey = null,
                                   RoomGraph roomGraph = null, bool strictRoomGating = false)
        {
            _regions = regions;
            _checkpointsPath = checkpointsPath;
            _randomSlotCount = randomSlotCount;
            _conditionsByKey = conditionsByKey;
            _roomGraph = roomGraph;
            _strictRoomGating = strictRoomGating;
        }

        /// <summary>
        /// Leaves the path null, so these lines are the slot source.
        /// </summary>
        public PlacementSimulator(Region[] regions, IEnumerable<string> checkpointLines, int randomSlotCount = 0,
                                   IReadOnlyDictionary<string, Gate> conditionsByKey = null,
                                   RoomGraph roomGraph = null, bool strictRoomGating = false)
        {
            _regions = regions;
            _checkpointLines = checkpointLines;
            _randomSlotCount = randomSlotCount;
            _conditionsByKey = conditionsByKey;
            _roomGraph = roomGraph;
            _strictRoomGating = strictRoomGating;
        }

        /// <summary>Door logic passed on to the sphere placement.</summary>
        public DoorLogicGraph DoorGraph { get; set; }

        /// <summary>Items the player starts with; passed on to placement and dead-seed detection.</summary>
        public List<Item> StartingGrants { get; } = new List<Item>();

        /// <summary>Technique tier used by placement and dead-seed detection.</summary>
        public int TechniqueTier { get; set; } = 3;

        /// <summary>True when a room graph is loaded.</summary>
        public bool RoomPrecision => _roomGraph != null;

        /// <summary>True when door gates should be enforced during placement.</summary>
        public bool StrictRoomGating => _strictRoomGating;

        /// <summary>Station entries are added to the item pool while this is on.</summary>
        public static bool StationItemsEnabled { get; set; } = true;

        /// <summary>
        /// Tube entries are added to the item pool while this is on. Independent of
        /// <see cref="StationItemsEnabled"/> so each can be turned off separately.
        /// </summary>
        public static bool TubeItemsEnabled { get; set; } = true;

        /// <summary>Tube unlock names added when <see cref="TubeItemsEnabled"/> is on.</summary>
        public static readonly string[] TubeUnlockBools = new[]
        {
            "UnlockedSongTube", "UnlockedUnderTube", "UnlockedCityBellwayTube",
            "UnlockedHangTube", "UnlockedEnclaveTube", "UnlockedArboriumTube",
        };

        /// <summary>Station unlock names added when <see cref="StationItemsEnabled"/> is on.</summary>
        public static readonly string[] StationUnlockBools = new[]
        {
            "UnlockedDocksStation", "UnlockedBoneforestEastStation",
            "UnlockedGreymoorStation", "UnlockedBelltownStation", "UnlockedCoralTowerStation", "UnlockedCityStation",
            "UnlockedPeakStation", "UnlockedShellwoodStation", "UnlockedShadowStation", "UnlockedAqueductStation",
        };

        /// <summary>
        /// Build the full slot list from the checkpoint lines, the checkpoints document,
        /// or synthetic slots when neither is given.
        /// </summary>
        /// <remarks>
        /// Results are cached after the first build.
        /// </remarks>
        public List<ItemSlot> BuildAllSlots()
        {
            // The first build wins for the life of this instance. Later calls never re-read the
            // lines or the document, so the checkpoint lines are enumerated only once.
            if (_cachedSlots != null) return _cachedSlots;

            List<ItemSlot> slots;
            // In-memory lines are checked first. Synthetic slots are used only when neither lines
            // nor a path was given.
            if (_checkpointLines != null)
            {
                // Lines already in memory.
                var source = new CheckpointSource(_regions, _conditionsByKey);
                slots = source.BuildSlots(_checkpointLines, randomize: true);
            }
            else if (_checkpointsPath == null)
            {
                // Synthetic fixture path (no checkpoints document loaded).
                slots = BuildSyntheticSlots();
            }
            else
            {
                var source = new CheckpointSource(_regions, _conditionsByKey);
                slots = source.BuildSlots(_checkpointsPath, randomize: true);
            }

            _cachedSlots = slots;
            return slots;
        }

        /// <summary>
        /// Gate for a full point key, or <c>null</c> if none is known.
        /// </summary>
        public Gate FindPointGate(string key)
        {
            if (key == null || _conditionsByKey == null) return null;
            // Keys are trimmed before lookup. A null key, or no condition map at all, yields null.
            return _conditionsByKey.TryGetValue(key.Trim(), out var gate) ? gate : null;
        }

        /// <summary>
        /// The fixed placements from <see cref="FixedAssignments"/>; built once and
        /// returned as a fresh copy on every call.
        /// </summary>
        public Dictionary<ItemSlot, Item> BuildFixedAssignments()
        {
            // A shallow copy: callers can add or remove entries without touching the cache, but
            // the slot and item objects are shared.
            if (_cachedFixed != null)
                return new Dictionary<ItemSlot, Item>(_cachedFixed);   // Return a copy; callers may mutate
            _cachedFixed = new FixedAssignments(_regions).All;
            return new Dictionary<ItemSlot, Item>(_cachedFixed);        // Copy to be safe
        }

        /// <summary>
        /// The full logical pool built from the ability/permission/cold/key/station/tube
        /// definition data.
        /// </summary>
        /// <remarks>Results are cached per mode.</remarks>
        public List<Item> BuildItemPool(bool fullRandomMode = false)
        {
            // Only one mode is cached at a time, so alternating modes rebuilds the pool on every
            // call. The cached list itself is returned, not a copy, so changes a caller makes to
            // it show up in later calls.
            if (_cachedPool != null && _cachedPoolFullRandom == fullRandomMode) return _cachedPool;
            var pool = new List<Item>();
            // Left out only in full-random mode.
            var noAbilities = new HashSet<AbilityId> { AbilityId.Dash, AbilityId.HarpoonDash, AbilityId.Brolly, AbilityId.Walljump };

            // Attack Up/Left/Right and Heal are excused in the default mode; in full-random
            // mode they go into the pool.
            var attackHealDefaultExcuse = new HashSet<AbilityId> { AbilityId.AttackUp, AbilityId.AttackLeft, AbilityId.AttackRight, AbilityId.Heal };

            // Excluded from the pool in both modes.
            var testTech3 = new System.Collections.Generic.HashSet<AbilityId>
            {
                AbilityId.SilkDash,
                AbilityId.ActThree,
                AbilityId.ArchitectChargeSlash,
                AbilityId.CrestHunter,
            };

            foreach (Ability ability in AbilitiesData.All.Values)
            {
                // Under the default mode, attack and heal abilities never enter the pool.
                // Full-random skips the four movement abilities instead. The test set is skipped
                // in both modes.
                if (!fullRandomMode && attackHealDefaultExcuse.Contains(ability.Id)) continue;  // default (locked) mode: excused
                if (fullRandomMode && noAbilities.Contains(ability.Id)) continue;  // full-random only: excuse these four
                if (testTech3.Contains(ability.Id)) continue;
                pool.Add(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id,
                    Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id }) });
                // SilkHeart goes into the pool two more times.
                if (ability.Id == AbilityId.SilkHeart)
                    pool.Add(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id,
                        Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id }) });
                // Together with the add above, SilkHeart ends up in the pool three times in all.
                if (ability.Id == AbilityId.SilkHeart)
                    pool.Add(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id,
                        Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Ability, AbilityId = ability.Id }) });
            }

            // One Cold item is added in both modes.
            pool.Add(new Item { Kind = ItemKind.Cold,
                Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Cold }) });

            // Permissions are added to the pool ONLY in full-random mode.
            if (fullRandomMode)
            {
                foreach (Permission permission in PermissionsData.All.Values)
                {
                    pool.Add(new Item { Kind = ItemKind.Permission, PermissionId = permission.Id, AbilityId = permission.BoundAbility,
                        Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.Permission, PermissionId = permission.Id, AbilityId = permission.BoundAbility }) });
                }
            }

            // Named key items, in both modes.
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyA",
                Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyA" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyB",
                Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyB" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyC",
                Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SlabKeyC" }) });
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "CrestSocketUnlocker",
                Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "CrestSocketUnlocker" }) });

            // Two copies of CrestSocketUnlocker, since every pool entry stands for one item to
            // place.
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "CrestSocketUnlocker",
                Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "CrestSocketUnlocker" }) });

            // Four copies of SimpleKey are added, one per call below.
            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey",
                Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey" }) });

            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey",
                Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey" }) });

            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey",
                Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey" }) });

            pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey",
                Priority = ItemTiers.Resolve(new Item { Kind = ItemKind.NamedItem, ItemName = "SimpleKey" }) });

            // Both toggles are static, so they apply to every simulator. They are read only when
            // the pool is built, and the pool is cached, so flipping one afterwards has no effect
            // until a call with the other mode forces a rebuild.
            if (StationItemsEnabled)
            {
                // Station and tube items use a fixed priority of 1 instead of a resolved one. With
                // both toggles on, they add 10 + 6 = 16 items.
                foreach (string b in StationUnlockBools)
                    pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = $"station.{b}", Priority = 1 });
            }
            if (TubeItemsEnabled)
            {
                foreach (string b in TubeUnlockBools)
                    pool.Add(new Item { Kind = ItemKind.NamedItem, ItemName = $"tube.{b}", Priority = 1 });
            }

            _cachedPool = pool;
            _cachedPoolFullRandom = fullRandomMode;
            return pool;
        }

        /// <summary>Fixed placements first, then the shuffled pool over the shuffled non-fixed slots.</summary>
        public Dictionary<ItemSlot, Item> Randomize(Random rng, List<ItemSlot> slots, List<Item> pool)
        {
            // Fixed entries go in first. Each is keyed to the matching slot instance from the
            // caller's list, so lookups by that instance hit. When no slot matches, the canonical
            // slot is kept as the key instead.
            var assignment = new Dictionary<ItemSlot, Item>();
            foreach (var kvp in BuildFixedAssignments())
                assignment[MatchFixedSlot(slots, kvp.Key) ?? kvp.Key] = kvp.Value;

            // Shuffles a copy so the pool passed in, which may be the cached one, keeps its order.
            var shuffledPool = new List<Item>(pool);
            Shuffle(rng, shuffledPool);
            var freeSlots = new List<ItemSlot>();
            foreach (var slot in slots)
                if (!slot.IsFixed) freeSlots.Add(slot);
            Shuffle(rng, freeSlots);

            // Stops at the shorter list. With 120 pool items and 100 free slots, the last 20
            // shuffled items are dropped. With more slots than items, the extra slots get no
            // entry.
            for (int i = 0; i < shuffledPool.Count && i < freeSlots.Count; i++)
                assignment[freeSlots[i]] = shuffledPool[i];

            return assignment;
        }

        /// <summary>
        /// Logic strictness for this generation, clamped to 0..3. Also sets
        /// <see cref="TechniqueTier"/> and is passed on to the placement.
        /// </summary>
        public int Difficulty
        {
            get => _difficulty;
            set
            {
                int d = value < 0 ? 0 : value > 3 ? 3 : value;
                _difficulty = d;
                // Difficulty 0 gives tier 1, 1 gives 2, and both 2 and 3 give 3. This overwrites
                // any TechniqueTier set earlier. If Difficulty is never set it stays 0 while
                // TechniqueTier keeps its default of 3.
                TechniqueTier = Math.Min(1 + d, 3);
            }
        }

        private int _difficulty;

        /// <summary>Why the last <see cref="TryPlaceActive"/> gave up; <c>null</c> if none / it succeeded.</summary>
        public string LastPlaceFailureReason { get; private set; }

        /// <summary>
        /// Place with a <see cref="SpherePlacement"/> configured from this simulator.
        /// Shared by <see cref="BuildAssignment"/> and <see cref="TryPlaceLive"/>.
        /// </summary>
        public bool TryPlaceActive(Random rng, List<ItemSlot> slots, List<Item> pool,
                                   out Dictionary<ItemSlot, Item> assignment, bool fullRandomMode = false)
        {
            // A new placement object is made on every call. DoorGraph and TechniqueTier are read
            // at this moment, so changes made between calls take effect.
            var place = new SpherePlacement(_regions, _roomGraph, _strictRoomGating,
                StartingGrants) { DoorGraph = DoorGraph, TechniqueTier = TechniqueTier };
            place.Difficulty = _difficulty;
            bool ok = place.TryPlace(slots, pool, out assignment, fullRandomMode, rng);
            // Cleared on success, so a stale reason never outlives a later good placement.
            LastPlaceFailureReason = ok ? null : place.LastFailureReason;
            return ok;
        }

        /// <summary>One full candidate assignment, or <c>null</c> if that seed won't place.</summary>
        public Dictionary<ItemSlot, Item> BuildAssignment(int seed, bool fullRandomMode = false)
        {
            // A fresh Random from the seed, over the cached slots and pool, means the same seed
            // and inputs repeat the same result.
            return TryPlaceActive(new Random(seed), BuildAllSlots(), BuildItemPool(fullRandomMode), out var assignment, fullRandomMode)
                ? assignment : null;
        }

        /// <summary>
        /// Repeated placement with dead-seed detection. Returns the first assignment that
        /// places and is not dead, or <c>null</c> if none did within the budget.
        /// </summary>
        public Dictionary<ItemSlot, Item> TryPlaceLive(Random rng, List<ItemSlot> slots,
                                                       List<Item> pool, int maxAttempts = 200, bool fullRandomMode = false)
        {
            // The detector is built once per call and takes TechniqueTier as it is now. The same
            // rng carries through every attempt, so each retry draws a different placement. A
            // failed placement and a dead seed each use up one attempt. If maxAttempts is 0 or
            // less, this returns null at once.
            var detector = new DeadSeedDetector(_regions, _roomGraph, slots, _strictRoomGating,
                StartingGrants) { TechniqueTier = TechniqueTier };
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                if (!TryPlaceActive(rng, slots, pool, out var candidate, fullRandomMode)) continue;
                if (!detector.Evaluate(candidate, fullRandomMode).IsDead) return candidate;
            }
            return null;
        }

        /// <summary>
        /// The slot instance a canonical fixed slot maps to in <paramref name="slots"/>,
        /// matched by id, or <c>null</c> if there is none.
        /// </summary>
        internal static ItemSlot MatchFixedSlot(List<ItemSlot> slots, ItemSlot fixedSlot)
        {
            // Only fixed slots are checked, and ids are compared ordinally, so case must match.
            // The first match wins.
            foreach (var slot in slots)
                if (slot.IsFixed && string.Equals(slot.Id, fixedSlot.Id, StringComparison.Ordinal))
                    return slot;
            return null;
        }

        /// <summary>Synthetic slot IDs with no real checkpoint document.</summary>
        private List<ItemSlot> BuildSyntheticSlots()
        {
            var slots = new List<ItemSlot>();
            // The fixed seed gives the synthetic slots the same regions on every build. If
            // _randomSlotCount is positive, _regions must be non-empty or the index throws.
            var rng = new Random(1);
            for (int i = 0; i < _randomSlotCount; i++)
                slots.Add(new ItemSlot { Id = $"Slot_{i}", Region = _regions[rng.Next(_regions.Length)] });
            // Fixed slots come after the numbered ones. This call also fills the fixed-assignment
            // cache.
            foreach (var kvp in BuildFixedAssignments())
                slots.Add(kvp.Key); // keep them in the slot list so FixedAssignments is consistent
            return slots;
        }

        private static void Shuffle<T>(Random rng, IList<T> list)
        {
            // Each position is swapped with a random index from 0 to i, including itself. Lists
            // with 0 or 1 elements are left as they are.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                T tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }

        /// <summary>Seed-based copy shuffle, exposed for callers outside this class.</summary>
        internal static List<T> Shuffled<T>(Random rng, IList<T> source)
        {
            // The source list is left in its original order.
            var copy = new List<T>(source);
            Shuffle(rng, copy);
            return copy;
        }
    }
}
