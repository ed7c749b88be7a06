using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>Outcome of one reachability pass.</summary>
    public class ReachabilityResult
    {
        /// <summary>Final accumulated player state (abilities, reachable regions, checkpoint counters).</summary>
        public PlayerState State { get; set; }

        /// <summary>True when the result comes from the room-precision analysis.</summary>
        public bool RoomMode { get; set; }

        public List<string> ReachedRegionIds { get; } = new List<string>();
        public List<string> UnreachedRegionIds { get; } = new List<string>();
        /// <summary>Slots holding placed items whose access gate was still unmet at the end.</summary>
        public List<string> BlockedSlotIds { get; } = new List<string>();
        public List<string> ReachedRoomIds { get; } = new List<string>();
        public List<string> UnreachedRoomIds { get; } = new List<string>();

        /// <summary>True when every slot was reachable.</summary>
        public bool AllPointsAccessible
        {
            // Only slots in reached regions can be blocked, so this can be true while regions stay
            // unreached.
            get { return BlockedSlotIds.Count == 0; }
        }

        /// <summary>True when the analysis reached every region, or every room in room mode (no soft-lock).</summary>
        public bool AllReached
        {
            // RoomMode selects which list counts, so the region lists are ignored in room mode.
            get { return RoomMode ? UnreachedRoomIds.Count == 0 : UnreachedRegionIds.Count == 0; }
        }

        public int StepCount { get; set; }

        /// <summary>Alias of <see cref="StepCount"/>.</summary>
        public int Steps
        {
            get { return StepCount; }
            set { StepCount = value; }
        }
    }
}
