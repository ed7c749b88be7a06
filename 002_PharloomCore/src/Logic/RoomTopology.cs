/*
 * Holds the gate-free closure of one room graph, built by RoomReachability and cached per graph,
 * so one instance is returned on every call for that graph.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    public class RoomTopology
    {
        /// <summary>
        /// Holds only reached rooms that are Adjacency keys; ReachableRegionIds is filled even
        /// without a regions array.
        /// </summary>
        public HashSet<string> ReachableRooms { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> ReachableRegionIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        public List<Region> ReachableRegionObjects { get; } = new List<Region>();
        public List<string> ReachedRoomIds { get; } = new List<string>();
        public List<string> UnreachedRoomIds { get; } = new List<string>();
        public List<string> ReachedRegionIds { get; } = new List<string>();
        public List<string> UnreachedRegionIds { get; } = new List<string>();
        public int Steps { get; internal set; }
    }
}
