/*
 * Holds a dictionary of fixed slot-to-item assignments; the constructor creates All as an empty
 * dictionary and puts no entries into it.
 */
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 「固定不轮换」口径的固定给物品合集(物品槽 → 固定物品)。
    /// </summary>
    public class FixedAssignments
    {
        /// <summary>固定给物品条目:物品槽 → 物品。</summary>
        public Dictionary<ItemSlot, Item> All { get; }

        /// <param name="regions">分区表。</param>
        public FixedAssignments(Region[] regions)
        {
            All = new Dictionary<ItemSlot, Item>();
        }
    }
}
