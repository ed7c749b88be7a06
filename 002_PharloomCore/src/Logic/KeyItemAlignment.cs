/*
 * Builds a checklist of key-item thresholds, one Row each, by counting how many items in a given
 * pool can meet each threshold. Build first walks the ability table. In full-random mode,
 * AddDirectionPerms then replaces the four direction skills with per-side permission rows plus
 * four attack and heal rows. Named always closes the list with five named-item rows. Covered is
 * true when a row's pool count is above zero, and walljump rows are also covered at zero. The pool
 * is only read, and each call returns a new list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// ★ KeyItem 与 SIR_keyitems 对齐表。
    /// 每行 = 一条 SIR 门槛,校核三件事:
    ///   ① 引擎如何建模(能力 / 方向权限 / NamedItem / ItemKind.Cold);
    ///   ② 分区池里有多少件对应物品、门槛是否可覆盖;
    ///   ③ SirLimit(持有上限)。
    /// </summary>
    public static class KeyItemAlignment
    {
        /// <summary>对齐表一行。</summary>
        public class Row
        {
            /// <summary>SIR 门槛标识</summary>
            public string SirId;
            /// <summary>中文名</summary>
            public string Name;
            /// <summary>SIR 允许持有上限</summary>
            public int SirLimit;
            /// <summary>引擎建模描述(能力 X / 权限 X_Side / NamedItem X / ItemKind.Cold)</summary>
            public string Engine;
            /// <summary>本分区池内认得此 KeyItem 的物品数</summary>
            public int PoolCount;
            /// <summary>引擎是否能建模此门槛(池中有对应物品,或固定给=恒真)</summary>
            public bool Covered;
            /// <summary>仅固定给(不入池 → 门槛由固定物品恒真)</summary>
            public bool FixedOnly;
            /// <summary>备注(如「无方向,引擎以能力建模」)</summary>
            public string Note;
        }

        /// <summary>全随机模式下改由逐侧方向权限行表示的技能。</summary>
        private static readonly HashSet<string> DirectionSkills =
            new HashSet<string> { "hasDash", "hasHarpoonDash", "hasBrolly", "hasWalljump" };

        // 能力条目;@COLD = 抗寒(以 ItemKind.Cold 建模)。
        private static readonly (string ApId, string EngElem, string CH, bool FixedOnly)[] AllAbilities =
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
            ("HasSeenEvaHeal", AbilityId.EvaHeal.ToString(), "风铃摇", false),
            ("hasNeedolinMemoryPowerup", AbilityId.NeedolinMemory.ToString(), "深邃挽歌", false),
            ("hasFastTravelTeleport", AbilityId.Teleport.ToString(), "幻兽歌", false),
            ("HasMelodyConductor", AbilityId.MelodyConductor.ToString(), "旋律·指挥", false),
            ("HasMelodyLibrarian", AbilityId.MelodyLibrarian.ToString(), "旋律·司书", false),
            ("HasMelodyArchitect", AbilityId.MelodyArchitect.ToString(), "旋律·建筑师", false),
            ("SilkHeart", AbilityId.SilkHeart.ToString(), "丝之心", false),
            ("Journal", AbilityId.Journal.ToString(), "猎人日志", false),
            ("ColdResist", "@COLD", "寒冷抗性", false),
            ("Swim", AbilityId.Swim.ToString(), "游泳", false),
        };

        /// <summary>
        /// Marker in the ability table's engine column meaning the row is counted by item kind
        /// Cold, not by ability id. It must equal the string given for ColdResist there.
        /// </summary>
        private const string ColdKind = "@COLD";

        /// <summary>
        /// 由分区池计算对齐表。全随机模式下方向技能不按能力列出,改为逐侧方向权限行与无方向权限行;
        /// 末尾追加 5 项 NamedItem 门槛。
        /// </summary>
        public static List<Row> Build(List<Item> pool, bool fullRandomMode)
        {
            var rows = new List<Row>();

            // Rows follow table order. Without full-random mode all 24 entries produce rows, so a
            // call returns 24 + 5 = 29 rows; with it the total is 20 + 8 + 4 + 5 = 37.
            foreach (var (apId, engElem, ch, fixedOnly) in AllAbilities)
            {
                // Dash, HarpoonDash, Brolly and Walljump are dropped here because they reappear as
                // left and right rows, so they are never listed twice.
                if (fullRandomMode && DirectionSkills.Contains(apId)) continue; // →AddDirectionPerms
                // Walljump is the only ability treated as fixed-given here: its row is covered and
                // marked FixedOnly even when the pool holds no walljump item.
                bool wj = apId == "hasWalljump";
                // Abilities match by comparing the item's AbilityId text with the table string.
                // Both come from the same enum's ToString, so a pool with two Parry ability items
                // gives PoolCount 2 on the hasParry row.
                int cnt = engElem == ColdKind
                    ? pool.Count(i => i.Kind == ItemKind.Cold)
                    : pool.Count(i => i.Kind == ItemKind.Ability && i.AbilityId.ToString() == engElem);
                // SilkHeart allows holding 3; every other ability row allows 2.
                rows.Add(new Row
                {
                    SirId = apId,
                    Name = ch,
                    SirLimit = apId == "SilkHeart" ? 3 : 2,
                    Engine = engElem == ColdKind ? "ItemKind.Cold" : "能力 " + engElem,
                    PoolCount = cnt,
                    Covered = wj || cnt > 0, // 壁跳固定给 = 恒真
                    FixedOnly = wj,
                });
            }

            // Direction rows go after the ability rows and before the named-item rows.
            if (fullRandomMode) AddDirectionPerms(rows, pool);

            // 5 项 NamedItem 门槛,任何模式都追加。
            rows.Add(Named("virt:UnlockCrestSlot", "纹章槽位解锁器", 2, "CrestSocketUnlocker", pool));
            // The five named-item rows carry limits 2, 4, 1, 1, 1, so Simple Key is the only one
            // allowing more than two.
            rows.Add(Named("Simple Key", "简单钥匙", 4, "SimpleKey", pool));
            rows.Add(Named("virt:SlabKeyA", "怠惰之钥", 1, "SlabKeyA", pool));
            rows.Add(Named("virt:SlabKeyB", "异端之钥", 1, "SlabKeyB", pool));
            rows.Add(Named("virt:SlabKeyC", "叛教之钥", 1, "SlabKeyC", pool));

            return rows;
        }

        private static void AddDirectionPerms(List<Row> rows, List<Item> pool)
        {
            // Counts permission items per "ability_side" text built from the permission record;
            // for example, two Dash-left permissions give an entry with value 2. Items whose
            // PermissionId is absent from PermissionsData.All are not counted.
            var permCount = new Dictionary<string, int>();
            foreach (var it in pool)
            {
                if (it.Kind == ItemKind.Permission
                    && PermissionsData.All.TryGetValue(it.PermissionId, out var p))
                {
                    // This text must come out the same as the bucket built below from AbilityId
                    // and PermissionSide, or the later lookup finds no count.
                    string sk = p.BoundAbility + "_" + p.Side;
                    permCount[sk] = permCount.TryGetValue(sk, out var c) ? c + 1 : 1;
                }
            }

            // Each of the eight per-side rows allows holding one. Only the two walljump sides are
            // covered when their bucket is empty.
            foreach (var (id, ch, ability, side, wj) in new[]
            {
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
                string bucket = ability + "_" + side;
                // A side with no matching permission in the pool gets PoolCount 0 and, unless it
                // is a walljump side, Covered false.
                int n = permCount.TryGetValue(bucket, out int c) ? c : 0;
                rows.Add(new Row
                {
                    SirId = id,
                    Name = ch,
                    SirLimit = 1,
                    Engine = "权限 " + ability + "_" + side,
                    PoolCount = n,
                    Covered = wj || n > 0,
                    FixedOnly = wj,
                });
            }

            // Upward, left and right attack and heal have no side, so they are counted as plain
            // ability items with limit 2 and a note saying so.
            foreach (var (id, ch, ability) in new[]
            {
                ("perm:upward", "上劈权限", AbilityId.AttackUp),
                ("perm:left", "左劈权限", AbilityId.AttackLeft),
                ("perm:right", "右劈权限", AbilityId.AttackRight),
                ("perm:heal", "回血权限", AbilityId.Heal),
            })
            {
                int n = pool.Count(i => i.Kind == ItemKind.Ability && i.AbilityId == ability);
                rows.Add(new Row
                {
                    SirId = id,
                    Name = ch,
                    SirLimit = 2,
                    Engine = "能力 " + ability,
                    PoolCount = n,
                    Covered = n > 0,
                    Note = "无方向，引擎以能力建模",
                });
            }
        }

        /// <summary>
        /// Matches named items by exact, case-sensitive ItemName. Covered uses the same test as
        /// PoolCount, so it is true exactly when PoolCount is above zero.
        /// </summary>
        private static Row Named(string sirId, string name, int limit, string itemName, List<Item> pool)
        {
            return new Row
            {
                SirId = sirId,
                Name = name,
                SirLimit = limit,
                Engine = "NamedItem " + itemName,
                PoolCount = pool.Count(i => i.Kind == ItemKind.NamedItem && i.ItemName == itemName),
                Covered = pool.Any(i => i.Kind == ItemKind.NamedItem && i.ItemName == itemName),
            };
        }
    }
}
