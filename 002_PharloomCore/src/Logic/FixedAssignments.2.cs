/*
 * Builds the starting assignment for the fixed slots of the "Arborium" region. Three entries are
 * created: the Walljump ability and the left and right Walljump permissions. If no region has that
 * ID, the dictionary stays empty. DeadSeedDetector later compares slots that carry these IDs
 * against the same item shapes.
 */
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 固定放置：把所有固定点的初始布局预置进分配表。
    /// 固定点以常量 ID 精确匹配：
    ///  - 阿里亚德蛛攀术（ItemKind.Ability）：固定点 Arborium_Walljump；
    ///  - 壁跳左/右权限：固定点 Arborium_Walljump_L / _R。
    /// </summary>
    public class FixedAssignments
    {
        /// <summary>
        /// These IDs are matched exactly by DeadSeedDetector.MatchesFixed, so renaming one changes
        /// which slots it accepts.
        /// </summary>
        public const string ArboriumWalljumpSlot = "Arborium_Walljump";
        public const string ArboriumWalljumpLeftSlot = "Arborium_Walljump_L";
        public const string ArboriumWalljumpRightSlot = "Arborium_Walljump_R";

        public Dictionary<ItemSlot, Item> All { get; private set; }

        public FixedAssignments(Region[] regions)
        {
            All = new Dictionary<ItemSlot, Item>();
            Region arborium = FindRegion(regions, "Arborium");
            // Without an "Arborium" region, no fixed slot is created and All is left empty rather
            // than null.
            if (arborium == null)
                return;

            // 阿里亚德蛛攀术：原始位置放能力本身
            Add(ArboriumWalljumpSlot, arborium, new Item { Kind = ItemKind.Ability, AbilityId = AbilityId.Walljump });

            // 壁跳左/右权限：原始位置放对应方向的权限
            Add(ArboriumWalljumpLeftSlot, arborium, new Item
            {
                Kind = ItemKind.Permission,
                PermissionId = "Walljump_" + SideMapping.EngineSuffix(PermissionSide.Left),
                AbilityId = AbilityId.Walljump
            });
            Add(ArboriumWalljumpRightSlot, arborium, new Item
            {
                Kind = ItemKind.Permission,
                PermissionId = "Walljump_" + SideMapping.EngineSuffix(PermissionSide.Right),
                AbilityId = AbilityId.Walljump
            });
        }

        private void Add(string id, Region region, Item item)
        {
            // Each slot is marked IsFixed, which is the flag that makes DeadSeedDetector check it.
            ItemSlot slot = new ItemSlot { Id = id, Region = region, IsFixed = true };
            // The indexer overwrites, so adding an equal key twice keeps the last item instead of
            // throwing.
            All[slot] = item;
        }

        private static Region FindRegion(Region[] regions, string id)
        {
            // Returns the first region whose ID matches exactly, or null if none does.
            foreach (Region region in regions)
            {
                if (region.Id == id)
                    return region;
            }
            return null;
        }
    }
}
