/*
 * Builds a diagnostic table that lines up each key-item requirement against the matching items in
 * a pool. Each row records a requirement ID, a display name, a per-requirement limit, the engine
 * representation, how many pool items match, and whether the requirement is covered. Abilities
 * come first, then per-side direction permissions in full random mode only, then named items. Each
 * count is a separate linear scan of the pool. The rows are only reported here; they do not change
 * the pool.
 */
using System.Collections.Generic;
using System.Linq;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 关键物品清单：把所有关键物品需求（含数量上限）与池内物品逐条对齐，产出诊断表。
    /// 能力条目按能力计数；全随机模式下方向技能改按左右权限逐边列出；
    /// 命名物品（钥匙、纹章槽位解锁器）按物品名计数。
    /// </summary>
    public static class KeyItemAlignment
    {
        /// <summary>
        /// One table row. Covered is true when the pool holds at least one match, or when the
        /// requirement is FixedOnly, meaning a fixed slot supplies it.
        /// </summary>
        public class Row
        {
            public string SirId;
            public string Name;
            public int SirLimit;      // Item Limit
            public string Engine;
            public int PoolCount;
            public bool Covered;
            public bool FixedOnly;     // 壁跳：由固定点提供
            public string Note;
        }

        /// <summary>
        /// 方向技能：全随机模式下不作为能力行，改由方向权限逐边列出。
        /// </summary>
        private static readonly HashSet<string> DirectionSkills = new HashSet<string>()
        {
            "hasDash", "hasHarpoonDash", "hasBrolly", "hasWalljump"
        };

        public static List<Row> Build(List<Item> pool, bool fullRandomMode)
        {
            var rows = new List<Row>();

            // —— 能力条目 ——
            foreach (var ab in AllAbilities)
            {
                string sirId = ab.Item1, eng = ab.Item2, name = ab.Item3;
                // In full random mode these skills appear as left and right permission rows
                // instead, so listing them here too would count them twice.
                if (fullRandomMode && DirectionSkills.Contains(sirId))
                {
                    continue;
                }
                // Walljump is always marked covered, even with a pool count of 0, because
                // FixedAssignments places it in a fixed slot.
                bool walljump = sirId == "hasWalljump";
                // The cold entry uses a marker string rather than an ability name, so it counts
                // ItemKind.Cold items. Every other entry counts Ability items whose AbilityId name
                // equals the stored string.
                int count = eng == ColdKind
                    ? pool.Count(i => i.Kind == ItemKind.Cold)
                    : pool.Count(i => i.Kind == ItemKind.Ability && i.AbilityId.ToString() == eng);
                rows.Add(new Row
                {
                    SirId = sirId, Name = name, SirLimit = sirId == "SilkHeart" ? 3 : 2,
                    Engine = eng == ColdKind ? "ItemKind.Cold" : "能力 " + eng,
                    PoolCount = count, Covered = walljump || count > 0, FixedOnly = walljump
                });
            }

            // —— 方向权限条目（仅 fullRandomMode）——
            if (fullRandomMode)
            {
                AddDirectionPerms(rows, pool);
            }

            // —— NamedItem ——
            rows.Add(Named("virt:UnlockCrestSlot", "纹章槽位解锁器", 2, "CrestSocketUnlocker", pool));
            rows.Add(Named("Simple Key", "简单钥匙", 4, "SimpleKey", pool));
            rows.Add(Named("virt:SlabKeyA", "怠惰之钥", 1, "SlabKeyA", pool));
            rows.Add(Named("virt:SlabKeyB", "异端之钥", 1, "SlabKeyB", pool));
            rows.Add(Named("virt:SlabKeyC", "叛教之钥", 1, "SlabKeyC", pool));

            return rows;
        }

        /// <summary>
        /// 方向权限逐边拆分比对：对每条方向权限按左右边产出 Limit=1 的独立行；
        /// 无方向的上劈/左劈/右劈/回血权限按能力计数。
        /// </summary>
        private static void AddDirectionPerms(List<Row> rows, List<Item> pool)
        {
            // Permissions whose ID is missing from PermissionsData.All are skipped. Tallies are
            // keyed by bound ability plus side, so several permission IDs for the same ability and
            // side add to one count.
            var counts = new Dictionary<string, int>();
            // 归一化 ID = 权限绑定能力 + "_" + 边
            foreach (var item in pool)
            {
                if ((item.Kind == ItemKind.Permission)
                    && PermissionsData.All.TryGetValue(item.PermissionId, out var perm))
                {
                    // This key must be built the same way as the lookup key in the next loop. For
                    // example, a pool permission bound to Dash on the left side must produce the
                    // same string that the perm:hasDash_L row looks up, or that row reads 0.
                    string key = perm.BoundAbility + "_" + perm.Side;
                    counts[key] = counts.TryGetValue(key, out int c) ? c + 1 : 1;
                }
            }

            // The tuple fields are: requirement ID, name, bound ability, side, and whether a fixed
            // slot supplies it. Only the two Walljump sides are fixed, so they stay covered with a
            // count of 0.
            foreach (var spec in new[] {
                ("perm:hasDash_L", "冲刺左", AbilityId.Dash, PermissionSide.Left, false),
                ("perm:hasDash_R", "冲刺右", AbilityId.Dash, PermissionSide.Right, false),
                ("perm:hasHarpoonDash_L", "飞针左", AbilityId.HarpoonDash, PermissionSide.Left, false),
                ("perm:hasHarpoonDash_R", "飞针右", AbilityId.HarpoonDash, PermissionSide.Right, false),
                ("perm:hasBrolly_L", "漂浮左", AbilityId.Brolly, PermissionSide.Left, false),
                ("perm:hasBrolly_R", "漂浮右", AbilityId.Brolly, PermissionSide.Right, false),
                ("perm:hasWalljump_L", "壁跳左", AbilityId.Walljump, PermissionSide.Left, true),
                ("perm:hasWalljump_R", "壁跳右", AbilityId.Walljump, PermissionSide.Right, true),
            })
            {
                string key = spec.Item3.ToString() + "_" + spec.Item4.ToString();
                int count = counts.TryGetValue(key, out int c) ? c : 0;
                rows.Add(new Row
                {
                    SirId = spec.Item1, Name = spec.Item2, SirLimit = 1,
                    Engine = "权限 " + spec.Item3.ToString() + "_" + spec.Item4.ToString(),
                    PoolCount = count, Covered = spec.Item5 || count > 0,
                    FixedOnly = spec.Item5
                });
            }

            // 无方向权限（上劈/左劈/右劈/回血）按能力条目计数
            foreach (var spec in new[] {
                ("perm:upward", "上劈权限", AbilityId.AttackUp),
                ("perm:left", "左劈权限", AbilityId.AttackLeft),
                ("perm:right", "右劈权限", AbilityId.AttackRight),
                ("perm:heal", "回血权限", AbilityId.Heal),
            })
            {
                AbilityId ability = spec.Item3;
                int count = pool.Count(i => i.Kind == ItemKind.Ability && i.AbilityId == ability);
                rows.Add(new Row
                {
                    SirId = spec.Item1, Name = spec.Item2, SirLimit = 2,
                    Engine = "能力 " + ability.ToString(),
                    PoolCount = count, Covered = count > 0,
                    Note = "无方向，引擎以能力建模"
                });
            }
        }

        /// <summary>
        /// Counts NamedItem entries whose name equals itemName exactly. Covered repeats the same
        /// test with Any, so it is true exactly when PoolCount is above 0.
        /// </summary>
        private static Row Named(string sirId, string name, int limit, string itemName, List<Item> pool)
        {
            return new Row
            {
                SirId = sirId, Name = name, SirLimit = limit,
                Engine = "NamedItem " + itemName,
                PoolCount = pool.Count(i => i.Kind == ItemKind.NamedItem && i.ItemName == itemName),
                Covered = pool.Any(i => i.Kind == ItemKind.NamedItem && i.ItemName == itemName)
            };
        }

        /// <summary>
        /// The tuple fields are: requirement ID, engine name, and display name, plus a flag that
        /// Build does not read. Engine names come from AbilityId.ToString, and they are compared as
        /// strings against each pool item's AbilityId.
        /// </summary>
        private static readonly (string, string, string, bool)[] AllAbilities = new[]
        {
            ("hasNeedleThrow", AbilityId.NeedleThrow.ToString(), "丝之矛", false),
            ("hasThreadSphere", AbilityId.ThreadSphere.ToString(), "灵丝风暴", false),
            ("hasSilkCharge", AbilityId.SilkCharge.ToString(), "丝刃标", false),
            ("hasSilkBomb", AbilityId.SilkBomb.ToString(), "符文之怒", false),
            ("hasSilkBossNeedle", AbilityId.SilkBossNeedle.ToString(), "苍白之爪", false),
            ("hasParry", AbilityId.Parry.ToString(), "格挡", false),
            ("hasHarpoonDash", AbilityId.HarpoonDash.ToString(), "飞针(方向技能)", true),
            ("hasNeedolin", AbilityId.Needolin.ToString(), "丝忆弦针", false),
            ("hasDash", AbilityId.Dash.ToString(), "疾风步(方向技能)", true),
            ("hasBrolly", AbilityId.Brolly.ToString(), "流浪者披风(方向技能)", true),
            ("hasDoubleJump", AbilityId.DoubleJump.ToString(), "雪绒披风(二段跳)", false),
            ("hasChargeSlash", AbilityId.ChargeSlash.ToString(), "蓄力斩", false),
            ("hasSuperJump", AbilityId.SuperJump.ToString(), "灵丝升腾", false),
            ("hasWalljump", AbilityId.Walljump.ToString(), "蛛攀术(方向技能)", true),
            ("HasSeenEvaHeal", AbilityId.EvaHeal.ToString(), "风铃摇·回血(方向技能)", true),
            ("hasNeedolinMemoryPowerup", AbilityId.NeedolinMemory.ToString(), "深邃挽歌", false),
            ("hasFastTravelTeleport", AbilityId.Teleport.ToString(), "幻兽歌", false),
            ("HasMelodyConductor", AbilityId.MelodyConductor.ToString(), "旋律·指挥", false),
            ("HasMelodyLibrarian", AbilityId.MelodyLibrarian.ToString(), "旋律·司书", false),
            ("HasMelodyArchitect", AbilityId.MelodyArchitect.ToString(), "旋律·建筑师", false),
            ("SilkHeart", AbilityId.SilkHeart.ToString(), "丝之心", false),
            ("Journal", AbilityId.Journal.ToString(), "猎人日志", false),
            ("ColdResist", ColdKind, "寒冷抗性", false),
            ("Swim", AbilityId.Swim.ToString(), "游泳", false),
        };

        /// <summary>
        /// A marker that no AbilityId name is expected to equal; it switches the count to
        /// ItemKind.Cold.
        /// </summary>
        private const string ColdKind = "@COLD";
    }
}
