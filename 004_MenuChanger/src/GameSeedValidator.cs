/*
 * Decides whether a seed can be completed: it builds one PharloomCore lazily, fits its scene graph
 * to the room-randomizer setting, and then asks it for a verdict. The simulated checks
 * (IsSimulatedLive, ScoreSeed) hand PharloomCore only the seed. IsGameLive has
 * SilksongItemRandomizer generate the real mapping, turns each key into a region and each reward
 * into an Item, and has the core's detector judge that assignment. FindLiveSeed runs both checks
 * on derived candidate seeds. All state is static and shared, and SyncSceneConnections runs before
 * every core evaluation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using PharloomCore.Data;
using PharloomCore.Logic;
using PharloomCore.Model;
using StartingAbilityPicker;
using SilksongItemRandomizer;
using UnityEngine;

namespace MenuChanger {
    /// <summary>
    /// 种子"是否真的能通关"的判定，评分交给 PharloomCore。
    /// 游戏侧奖励字符串 → PharloomCore.Model.Item 的解析在 <see cref="ParseGameItem"/>。
    /// </summary>
    public static class GameSeedValidator {
        /// <summary>
        /// Stays null when the constructor threw, and every public entry point checks it before
        /// use.
        /// </summary>
        private static PharloomCore.PharloomCore _core;
        /// <summary>
        /// Set before the construction attempt, so a failed construction is never retried and _core
        /// stays null from then on.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Holds the message of the latest failure from initialization, evaluation or scene sync;
        /// success never clears it.
        /// </summary>
        private static string _lastError;

        public static string LastError => _lastError;

        public static bool IsReady {
            // Reading IsReady triggers initialization as a side effect.
            get { EnsureInit(); return _core != null; }
        }

        private static void EnsureInit() {
            if (_initialized) return;
            _initialized = true;
            try {
                _core = new PharloomCore.PharloomCore();
                Debug.Log($"[MenuChanger] GameSeedValidator 初始化成功: {_core.Regions.Length} 区域");
            } catch (Exception ex) {
                _lastError = ex.Message;
                Debug.LogWarning($"[MenuChanger] GameSeedValidator 初始化失败: {ex}");
            }
        }

        /// <summary>模拟可通关判定；PharloomCore 未就绪或异常时返回 false。</summary>
        public static bool IsSimulatedLive(int seed) {
            EnsureInit();
            if (_core == null) return false;
            try {
                // 先按房间随机化设置同步场景图，再交给 PharloomCore 判定。
                SyncSceneConnections();
                return _core.IsSeedLive(seed, IsFullRandomEnabled());
            }
            catch (Exception ex) {
                _lastError = ex.Message;
                return false;
            }
        }

        /// <summary>候选种子评分；PharloomCore 未就绪或异常时返回 int.MaxValue。</summary>
        public static int ScoreSeed(int seed) {
            EnsureInit();
            if (_core == null) {
                Debug.LogWarning($"[MenuChanger] ScoreSeed: PharloomCore 初始化失败: {_lastError}");
                // Failure returns int.MaxValue, the same value as the exception path below, so a
                // failed seed scores as high as an int allows.
                return int.MaxValue;
            }
            try {
                SyncSceneConnections();
                return _core.ScoreSeed(seed, IsFullRandomEnabled());
            }
            catch (Exception ex) {
                _lastError = ex.Message;
                Debug.LogWarning($"[MenuChanger] ScoreSeed({seed}) 评分异常: {ex}");
                return int.MaxValue;
            }
        }

        private static bool IsFullRandomEnabled() {
            // Any exception while reading the setting counts as full random being off.
            try { return SharedRuntimeSettings.FullRandomMode; } catch { return false; }
        }

        /// <summary>
        /// 实际接入 SilksongItemRandomizer 生成映射后判定：区域可解析且奖励可解析的键才进入 assignment；
        /// 判定为死种时输出诊断日志。
        /// </summary>
        public static bool IsGameLive(int seed) {
            EnsureInit();
            if (_core == null) return false;
            try {
                // The seed is set before the map is reset and re-initialized, so the mappings read
                // next belong to this seed.
                SilksongItemRandomizerAPI.SetSeed(seed);
                PreGeneratedMap.Reset();
                PreGeneratedMap.Initialize();

                var mappings = SilksongItemRandomizer.Plugin.SaveData.PreGeneratedMappings;
                // An empty or missing mapping counts as dead and logs nothing.
                if (mappings == null || mappings.Count == 0) return false;

                // 场景图得先装上：FindPointGate 与之后的 Evaluate 都用到它。
                SyncSceneConnections();

                var assignment = new Dictionary<ItemSlot, Item>();
                int unresolvedRegion = 0, nullReward = 0;
                // Keys whose region or reward cannot be resolved are counted and left out, not
                // treated as failures; a repeated ItemSlot key overwrites the earlier entry
                // through the indexer.
                foreach (var kv in mappings) {
                    Region region = ResolveRegion(kv.Key);
                    if (region == null) { unresolvedRegion++; continue; }
                    Item item = ParseGameItem(kv.Value);
                    if (item == null) { nullReward++; continue; }
                    assignment[new ItemSlot { Id = kv.Key, Region = region, AccessGate = _core.FindPointGate(kv.Key) }] = item;
                }

                // The verdict covers only the keys that made it into assignment.
                SeedVerdict verdict = _core.Detector.Evaluate(assignment, IsFullRandomEnabled());
                if (verdict.IsDead) {
                    int total = mappings.Count;
                    var sb = new StringBuilder();
                    sb.Append("[GameSeedValidator] 种子 ").Append(seed).Append(" 真实映射判定为死种。总键="
                        ).Append(total).Append(", 区域解析忽略=").Append(unresolvedRegion
                        ).Append(", 奖励解析失败=").Append(nullReward).Append(", 入assignment=").Append(assignment.Count
                        ).Append(", 死因=").Append(verdict.Reason ?? "(无)").Append(", 未达区域=").Append(verdict.UnreachedRegions.Count
                        ).Append(" -> ").Append(string.Join(",", verdict.UnreachedRegions)).Append(", 阻塞点位=").Append(verdict.BlockedSlotIds.Count);

                    // 诊断：拣出"被忽略的能力/权限奖励"样本——它们正是可能撑起路径的候选
                    var ignoredAbility = new List<string>();
                    // Second pass over all keys; it gathers up to 8 keys with unresolved regions
                    // whose reward still parses as an ability or permission, stopping once 8 are
                    // found.
                    foreach (var kv in mappings) {
                        if (ResolveRegion(kv.Key) != null) continue;
                        Item it = ParseGameItem(kv.Value);
                        if (it == null) continue;
                        if (it.Kind == ItemKind.Ability || it.Kind == ItemKind.Permission)
                            ignoredAbility.Add(kv.Key + "=" + kv.Value);
                        if (ignoredAbility.Count >= 8) break;
                    }
                    if (ignoredAbility.Count > 0)
                        sb.Append("  [忽略键含能力/权限]: ").Append(string.Join(",", ignoredAbility));

                    // 诊断：两类被忽略/解析失败的样本
                    if (unresolvedRegion > 0 || nullReward > 0) {
                        var ignoredSample = new List<string>();
                        var unparsedSample = new List<string>();
                        foreach (var kv in mappings) {
                            // Because of the else-if, once ignoredSample holds 8 entries an
                            // unresolved key reaches the second test and fails its region check,
                            // so it is never put into unparsedSample.
                            if (ignoredSample.Count < 8 && ResolveRegion(kv.Key) == null)
                                ignoredSample.Add(kv.Key);
                            else if (unparsedSample.Count < 8 && ResolveRegion(kv.Key) != null && ParseGameItem(kv.Value) == null)
                                unparsedSample.Add(kv.Key + "=" + kv.Value);
                            if (ignoredSample.Count >= 8 && unparsedSample.Count >= 8) break;
                        }
                        if (ignoredSample.Count > 0)
                            sb.Append("  [区域解析忽略示例]: ").Append(string.Join(",", ignoredSample));
                        if (unparsedSample.Count > 0)
                            sb.Append("  [奖励解析失败示例]: ").Append(string.Join(",", unparsedSample));
                    }
                    Debug.LogWarning(sb.ToString());
                }
                // Live means the detector did not mark the assignment dead.
                return !verdict.IsDead;
            }
            catch (Exception ex) {
                _lastError = ex.Message;
                Debug.LogWarning($"[MenuChanger] 验证种子 {seed} 失败: {ex}");
                return false;
            }
        }

        /// <summary>由时间基准与序号派生候选种子（非负，为 0 时取 1）。</summary>
        public static int NextDynamicSeed(long baseTicks, int tickCount, int index) {
            // The cast binds to baseTicks + index, keeping its low 32 bits; that is XORed with
            // tickCount and the sign bit is cleared. Example: low bits 5 and tickCount 3 give 5 ^
            // 3 = 6.
            int seed = unchecked((int)(baseTicks + index) ^ tickCount) & int.MaxValue;
            // After the mask the value cannot be negative, so this only replaces 0 with 1.
            return seed <= 0 ? 1 : seed;
        }

        /// <summary>最多尝试 2000 个候选，返回首个模拟与真实映射都判定可通关的种子；找不到或未就绪时返回 -1。</summary>
        public static int FindLiveSeed() {
            EnsureInit();
            if (_core == null) return -1;
            long baseTicks = DateTime.UtcNow.Ticks;
            int tickCount = Environment.TickCount;
            // Both values are read once, so candidates differ only by index. The && runs the
            // slower real-mapping check only on seeds the simulation already accepts.
            for (int i = 0; i < 2000; i++) {
                int seed = NextDynamicSeed(baseTicks, tickCount, i);
                if (IsSimulatedLive(seed) && IsGameLive(seed)) return seed;
            }
            return -1;
        }

        // 房间随机化写出的场景连接文件，位于插件目录。
        private const string ConnectionsFileName = "roomrando_connections.txt";

        /// <summary>
        /// Last successfully applied switch state, file fingerprint, and whether any sync has
        /// happened yet.
        /// </summary>
        private static bool _connEnabled;
        private static string _connSig;
        private static bool _connSynced; // 区分首次加载与已加载状态

        /// <summary>
        /// 按当前房间随机化开关装配场景图：开且连接文件存在 → 合并随机连接；否则 → 纯原生连接。
        /// 开关与连接文件指纹不变时直接返回。
        /// </summary>
        private static void SyncSceneConnections() {
            if (_core == null) return;

            bool roomRandomEnabled = false;
            try { roomRandomEnabled = HKSilksong_Randomizer.HKSilksong_RandomizerAPI.IsSceneRandomEnabled(); }
            catch (Exception ex) {
                // 开关读取失败保守按关闭处理。
                Debug.LogWarning($"[MenuChanger] 读取房间随机化开关失败: {ex.Message}");
            }

            string connPath = Path.Combine(Paths.PluginPath, ConnectionsFileName);
            // The file is looked at only when room randomization is on; when it is off, sig stays
            // null.
            bool connFound = roomRandomEnabled && File.Exists(connPath);
            // 以修改时间与大小作为连接文件指纹。
            string sig = null;
            if (connFound) {
                FileInfo fi = new FileInfo(connPath);
                // Fingerprint is "writeTicks:length", so a rewrite is noticed only if the write
                // time or the size changes.
                sig = fi.LastWriteTimeUtc.Ticks + ":" + fi.Length;
            }
            // With the switch off both fingerprints are null, so repeated calls return here after
            // the first sync.
            if (_connSynced && roomRandomEnabled == _connEnabled && sig == _connSig) return;
            // The new state is recorded before it is applied; the catch below clears _connSynced
            // so a failed apply is tried again.
            _connSynced = true;
            _connEnabled = roomRandomEnabled;
            _connSig = sig;

            try {
                if (!connFound) {
                    // 房间随机化关闭 / 文件不存在 → 回退原生连接
                    _core.RestoreNativeSceneConnections();
                    Debug.Log($"[MenuChanger] 场景图: 原生连接（房间随机化未启用或连接文件缺失）");
                } else {
                    // 合并随机连接
                    _core.MergeSceneConnections(File.ReadAllLines(connPath));
                    Debug.Log($"[MenuChanger] 场景图: 随机连接已合并（txt 覆盖的出口用随机目标，其余走原生）");
                }
            } catch (Exception ex) {
                _lastError = ex.Message;
                _connSynced = false; // 允许下次重试
                Debug.LogWarning($"[MenuChanger] 场景连接切换失败，回退原生连接: {ex.Message}");
                // The fallback restore swallows its own exception, so SyncSceneConnections never
                // throws.
                try { _core.RestoreNativeSceneConnections(); } catch { }
            }
        }

        /// <summary>物品映射键 → 场景名 → PharloomCore 区域；无法解析时返回 null。</summary>
        private static Region ResolveRegion(string key) {
            string scene = null;
            // Example: "lore:SceneA:k" splits into ["lore","SceneA","k"], giving scene "SceneA".
            if (key.StartsWith("lore:") || key.StartsWith("event:")) {
                string[] fields = key.Split(':');
                if (fields.Length >= 2) scene = fields[1];                 // lore:<scene>:<key>
            } else if (key.StartsWith("shop:")) {
                // The scene is the longest '_'-delimited prefix that the resolver recognises, so
                // scene names that themselves contain '_' stay whole.
                string shopPart = key.Substring("shop:".Length);
                // Example: shopPart "A_B_item" tries "A_B_item", then LastIndexOf('_', 7) = 3
                // gives "A_B", then index 1 gives "A", then -1 ends the loop. An empty shopPart
                // skips the loop and returns null.
                for (int prefixEnd = shopPart.Length; prefixEnd > 0; prefixEnd = shopPart.LastIndexOf('_', prefixEnd - 1)) {
                    Region r = _core.Resolver.Resolve(shopPart.Substring(0, prefixEnd));
                    if (r != null) return r;
                }
                return null;
            } else if (key.StartsWith("check:")) {
                // A check key missing from CheckSceneMap leaves scene null, and the method returns
                // null.
                PreGeneratedMap.CheckSceneMap.TryGetValue(key, out scene);
            } else if (key.StartsWith("heart:") || key.StartsWith("spool:") || key.StartsWith("moss:")
                       || key.StartsWith("flower:")) {
                // Everything after the first colon is taken as the scene name.
                scene = key.Substring(key.IndexOf(':') + 1);
            } else if (key.StartsWith("flea:")) {
                // A non-numeric flea index leaves scene null.
                if (int.TryParse(key.Substring("flea:".Length), out int idx))
                    scene = FleaSceneMap.IndexToScene(idx);
            } else {
                // 默认：<场景>_<s>_<x>_<y>
                string[] parts = key.Split('_');
                // Example: "Room_A_0_12.5_3" splits into five parts, and its last three parse as
                // numbers, giving scene "Room_A". Fewer than four parts, or a non-numeric tail,
                // yields null.
                if (parts.Length < 4 || !float.TryParse(parts[parts.Length - 1], out _)
                                      || !float.TryParse(parts[parts.Length - 2], out _)
                                      || !float.TryParse(parts[parts.Length - 3], out _)) return null;
                scene = string.Join("_", parts, 0, parts.Length - 3);
            }
            // The resolver's result, possibly null, is returned as is.
            return string.IsNullOrEmpty(scene) ? null : _core.Resolver.Resolve(scene);
        }

        /// <summary>
        /// 物品映射值（reward:...）→ PharloomCore.Model.Item；
        /// perm:*_R / perm:*_L 映射为权限。非 reward: 前缀的值返回 null。
        /// </summary>
        private static Item ParseGameItem(string reward) {
            // Null, empty, or non-"reward:" values are what IsGameLive counts as reward parse
            // failures.
            if (string.IsNullOrEmpty(reward) || !reward.StartsWith("reward:")) return null;
            string rewardBody = reward.Substring("reward:".Length);

            if (rewardBody.StartsWith("perm:")) {
                string name = rewardBody.Substring("perm:".Length);
                // Example: "reward:perm:hasDash_R" gives name "hasDash_R", then
                // BuildPermission("hasDash", Right), which yields a Permission with PermissionId
                // "Dash_R" and ability Dash.
                if (name.EndsWith("_R")) return BuildPermission(name.Substring(0, name.Length - 2), PermissionSide.Right);
                if (name.EndsWith("_L")) return BuildPermission(name.Substring(0, name.Length - 2), PermissionSide.Left);
                // The whole body, "perm:" prefix included, is matched, so only ability keys that
                // themselves start with "perm:" can match.
                return BuildAttackAbility(rewardBody);                 // 其余 perm: 按能力键反查
            }
            if (rewardBody.StartsWith("virt:")) return new Item { Kind = ItemKind.Virtual, ItemName = rewardBody.Substring("virt:".Length) }; // 虚拟物品

            // 奖励名与某个能力键相同 → 能力
            foreach (var ab in AbilitiesData.All.Values)
                if (ab.Key == rewardBody) return new Item { Kind = ItemKind.Ability, AbilityId = ab.Id };
            // 其余按真实物品处理
            return new Item { Kind = ItemKind.NamedItem, ItemName = rewardBody };
        }

        /// <summary>按能力键在 AbilitiesData 中反查能力；找不到返回 null。</summary>
        private static Item BuildAttackAbility(string abilityKey) {
            foreach (var ab in AbilitiesData.All.Values)
                if (ab.Key == abilityKey) return new Item { Kind = ItemKind.Ability, AbilityId = ab.Id };
            return null;
        }

        /// <summary>权限映射名（skillField）+ 侧 → Item；未知技能返回 null。</summary>
        private static Item BuildPermission(string skillField, PermissionSide side) {
            string skill;
            switch (skillField) {
                // Attack directions and heal become plain abilities, and the side is dropped.
                case "upward": return new Item { Kind = ItemKind.Ability, AbilityId = AbilityId.AttackUp };
                case "left":   return new Item { Kind = ItemKind.Ability, AbilityId = AbilityId.AttackLeft };
                case "right":  return new Item { Kind = ItemKind.Ability, AbilityId = AbilityId.AttackRight };
                case "heal":   return new Item { Kind = ItemKind.Ability, AbilityId = AbilityId.Heal };      // heal=治疗权限
                default: skill = skillField.StartsWith("has") ? skillField.Substring(3) : skillField; break; // hasX → 本体键 X
            }

            // Built from the stripped skill name, so "hasWalljump" with Left gives "Walljump_L".
            string itemName = $"{skill}_{(side == PermissionSide.Right ? "R" : "L")}";
            AbilityId ability;
            switch (skill) {
                case "Dash":           ability = AbilityId.Dash; break;
                case "HarpoonDash":    ability = AbilityId.HarpoonDash; break;
                case "Brolly":         ability = AbilityId.Brolly; break;
                case "Walljump":       ability = AbilityId.Walljump; break;
                case "SuperJump":      ability = AbilityId.SuperJump; break;
                // An unknown skill returns null, which IsGameLive counts as a reward parse
                // failure.
                default: return null;
            }
            return new Item { Kind = ItemKind.Permission, PermissionId = itemName, AbilityId = ability };
        }
    }
}
