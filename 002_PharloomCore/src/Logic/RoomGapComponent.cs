using System.Collections.Generic;

namespace PharloomCore.Logic
{
    /// <summary>
    /// Result of <see cref="RoomReachability.AnalyzeStuckComponents"/>: a connected set of rooms
    /// that stays unreachable, with the regions it touches and its slot count.
    /// </summary>
    public class RoomGapComponent
    {
        public List<string> Rooms { get; } = new List<string>();
        public List<string> RegionIds { get; } = new List<string>();
        public int SlotCount { get; set; }
        /// <summary>
        /// Count is the number of rooms in the component, not the number of slots.
        /// </summary>
        public int Count { get { return Rooms.Count; } }
    }
}
