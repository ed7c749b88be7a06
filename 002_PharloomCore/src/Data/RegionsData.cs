/*
 * Defines the fixed list of map regions and the gates on entry to some of them. All is filled once
 * from Build. Build creates each Region with an id, a display name and its scene-name prefixes,
 * appends them in declaration order, and then assigns entry gates made from ability gates and
 * one-sided permission gates. Tut is the only region created as a start region, and Memory is the
 * only one marked as a dream.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Data
{
    public static class RegionsData
    {
        /// <summary>
        /// Built once when the class is first used. The array order follows the calls in Build,
        /// with Tut first.
        /// </summary>
        public static readonly Region[] All = Build();

        private static Region NewRegion(string id, string name, params string[] prefixes)
        {
            return NewRegion(id, name, false, prefixes);
        }

        /// <summary>
        /// Only this overload can set IsStart; the shorter overload passes false.
        /// </summary>
        private static Region NewRegion(string id, string name, bool isStart, params string[] prefixes)
        {
            var r = new Region { Id = id, DisplayName = name, IsStart = isStart };
            r.ScenePrefixes.AddRange(prefixes);
            return r;
        }

        private static Gate Ability(AbilityId id) { return Gate.AbilityGate(id); }
        /// <summary>
        /// Takes a raw base id. The literals passed below equal the PermissionIds constants that
        /// PointConditionLoader uses, so both sources name the same permissions.
        /// </summary>
        private static Gate Perm(string baseId, PermissionSide side) { return Gate.PermissionGate(baseId, side); }

        /// <summary>
        /// These are properties, not fields, so each use calls Gate.Or or Gate.And again. BrollyAny
        /// wraps the two brolly sides in Gate.Or, and the other two wrap both sides in Gate.And.
        /// </summary>
        private static Gate BrollyAny { get { return Gate.Or(Perm("Brolly", PermissionSide.Left), Perm("Brolly", PermissionSide.Right)); } }
        private static Gate WallJumpBoth { get { return Gate.And(Perm("Walljump", PermissionSide.Left), Perm("Walljump", PermissionSide.Right)); } }
        private static Gate HarpoonBoth { get { return Gate.And(Perm("HarpoonDash", PermissionSide.Left), Perm("HarpoonDash", PermissionSide.Right)); } }

        private static Region[] Build()
        {
            var list = new List<Region>();

            // Creates a non-start region and appends it, so declaration order below is array
            // order. Tut is added by hand because it needs the start flag.
            Func<string, string, string[], Region> add = (id, name, prefixes) =>
            {
                var r = NewRegion(id, name, prefixes);
                list.Add(r);
                return r;
            };

            var tut = NewRegion("Tut", "苔藓洞穴(起点)", true, "Tut", "Mosstown");
            list.Add(tut);
            var bone = add("Bone", "骸底镇", new[] { "Bone", "Bonetown", "Bonegrave" });
            var boneEast = add("BoneEast", "骸底镇东区", new[] { "Bone_East" });
            var greymoor = add("Greymoor", "灰沼", new[] { "Greymoor", "Halfway" });
            var belltown = add("Belltown", "钟心镇", new[] { "Belltown", "Bellshrine", "Bellway" });
            var slab = add("Slab", "罪石牢狱", new[] { "Slab" });
            var abyss = add("Abyss", "深渊", new[] { "Abyss" });
            var shellwood = add("Shellwood", "壳木林", new[] { "Shellwood", "Shellgrave" });
            var cradle = add("Cradle", "摇篮圣所", new[] { "Cradle" });
            add("Arborium", "甲木林(暂定)", new[] { "Arborium" });
            var dock = add("Dock", "码头区", new[] { "Dock" });
            dock.EntryGate = Gate.Or(Perm("Dash", PermissionSide.Right), Ability(AbilityId.SuperJump), Ability(AbilityId.DoubleJump));
            var dream = add("Memory", "赤红忆境/忆廊", new[] { "Memory" });
            dream.IsDream = true;
            add("Under", "地下工事", new[] { "Under" });
            add("Dust", "罪途/迷瘴", new[] { "Dust" });
            add("Organ", "废鸣管风琴", new[] { "Organ" });
            add("Aqueduct", "腐殖渠", new[] { "Aqueduct" });
            add("Coral", "卡拉卡沙川(待确认)", new[] { "Coral" });
            add("Weave", "阿特拉织巢", new[] { "Weave" });
            add("Cog", "机枢核心", new[] { "Cog" });
            add("Library", "低语书库", new[] { "Library" });
            add("Ward", "白愈厅", new[] { "Ward" });
            add("Hang", "高庭", new[] { "Hang" });
            add("Song", "圣咏殿", new[] { "Song" });
            add("Ant", "蚁巢(待确认)", new[] { "Ant" });
            add("Clover", "三叶草区(待确认)", new[] { "Clover" });
            add("Crawl", "爬行区(待确认)", new[] { "Crawl" });
            add("Shadow", "阴影区(待确认)", new[] { "Shadow" });
            add("Peak", "峰区(待确认)", new[] { "Peak" });
            add("Wisp", "灵灯区(待确认)", new[] { "Wisp" });
            var roomRegion = add("Room", "杂项房间", new[] { "Room" });
            add("Tube", "管道枢纽", new[] { "Tube" });
            add("Chapel", "小教堂", new[] { "Chapel" });
            add("Sprintmaster", "疾风大师", new[] { "Sprintmaster" });
            add("Aspid", "阿斯皮德", new[] { "Aspid" });
            add("Abandoned", "废弃镇", new[] { "Abandoned" });

            // Tut's exits are emptied before any entry gates are assigned.
            tut.Exits.Clear();

            bone.EntryGate = Ability(AbilityId.NeedleThrow);
            roomRegion.EntryGate = Gate.Or(Ability(AbilityId.AttackLeft), Ability(AbilityId.AttackRight));
            // Gate.Or over six options, three of them right-side permissions (Dash, HarpoonDash
            // and Brolly).
            boneEast.EntryGate = Gate.Or(Perm("Dash", PermissionSide.Right), Ability(AbilityId.SuperJump), Perm("HarpoonDash", PermissionSide.Right), Ability(AbilityId.DoubleJump), Ability(AbilityId.SilkDash), Perm("Brolly", PermissionSide.Right));
            greymoor.EntryGate = Gate.Or(BrollyAny, Ability(AbilityId.DoubleJump));
            belltown.EntryGate = WallJumpBoth;
            // SuperJump alone, or both wall-jump sides together with DoubleJump.
            slab.EntryGate = Gate.Or(Ability(AbilityId.SuperJump), Gate.And(WallJumpBoth, Ability(AbilityId.DoubleJump)));
            // Four parts in Gate.And: both wall-jump sides, DoubleJump, either brolly side, and
            // SuperJump or both harpoon sides.
            abyss.EntryGate = Gate.And(WallJumpBoth, Ability(AbilityId.DoubleJump), BrollyAny, Gate.Or(Ability(AbilityId.SuperJump), HarpoonBoth));
            // AnyAbilityExcept with nine excluded abilities.
            shellwood.EntryGate = Gate.AnyAbilityExcept(AbilityId.Needolin, AbilityId.EvaHeal, AbilityId.NeedolinMemory, AbilityId.Teleport, AbilityId.SilkCharge, AbilityId.ThreadSphere, AbilityId.SilkBomb, AbilityId.SilkBossNeedle, AbilityId.ChargeSlash);
            cradle.EntryGate = Gate.And(Gate.Or(Ability(AbilityId.SuperJump), Ability(AbilityId.DoubleJump)), WallJumpBoth);

            return list.ToArray();
        }
    }
}
