/*
 * Carries the outcome of one reachability run: the final player state, reached and unreached
 * region or room ids, and slots that were reached but whose gate stayed unmet.
 */
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    public class ReachabilityResult
    {
        public PlayerState State { get; set; }
        public bool RoomMode { get; set; }

        public bool AllReached
        {
            // The room engine sets RoomMode, so a room run is judged by its room lists and a
            // region run by its region lists.
            get => RoomMode ? UnreachedRoomIds.Count == 0 : UnreachedRegionIds.Count == 0;
        }

        public bool AllPointsAccessible
        {
            get => BlockedSlotIds.Count == 0;
        }

        public int StepCount { get; set; }
        public int CheckTermTrue { get; set; }
        public int Steps { get => StepCount; set => StepCount = value; }

        public List<string> ReachedRegionIds { get; } = new List<string>();
        public List<string> UnreachedRegionIds { get; } = new List<string>();
        public List<string> BlockedSlotIds { get; } = new List<string>();
        public List<string> ReachedRoomIds { get; } = new List<string>();
        public List<string> UnreachedRoomIds { get; } = new List<string>();
        public List<string> CheckMismatch { get; } = new List<string>();
    }
}
