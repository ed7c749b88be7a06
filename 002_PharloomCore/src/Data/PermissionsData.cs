/*
 * Builds a static table of permissions split by side, keyed by an id made of a base ability name,
 * an underscore and the side's engine suffix from SideMapping. Four base ids are registered, each
 * once for Left and once for Right, and every entry records its bound ability and side. Helpers
 * build and recognise "_Full" ids and split a sided id back into its base and side.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Data
{
    /// <summary>按左右分项的权限表。</summary>
    public static class PermissionsData
    {
        /// <summary>
        /// Copied into SidesSplit on every entry Add creates.
        /// </summary>
        public const bool DefaultSidesSplit = true;

        private static Dictionary<string, Permission> Build()
        {
            // Id = 基底 ID + "_" + 侧后缀
            var d = new Dictionary<string, Permission>();
            Add(d, "Dash", AbilityId.Dash, PermissionSide.Left);
            Add(d, "Dash", AbilityId.Dash, PermissionSide.Right);
            Add(d, "HarpoonDash", AbilityId.HarpoonDash, PermissionSide.Left);
            Add(d, "HarpoonDash", AbilityId.HarpoonDash, PermissionSide.Right);
            Add(d, "Brolly", AbilityId.Brolly, PermissionSide.Left);
            Add(d, "Brolly", AbilityId.Brolly, PermissionSide.Right);
            Add(d, "Walljump", AbilityId.Walljump, PermissionSide.Left);
            Add(d, "Walljump", AbilityId.Walljump, PermissionSide.Right);
            return d;
        }

        private static void Add(Dictionary<string, Permission> d, string id, AbilityId ability, PermissionSide side)
        {
            // The same computed string serves as both dictionary key and Id, so a lookup by
            // Permission.Id hits that entry. Adding the same id and side again overwrites it.
            d[id + "_" + SideMapping.EngineSuffix(side)] = new Permission
            {
                Id = id + "_" + SideMapping.EngineSuffix(side),
                BoundAbility = ability,
                Side = side,
                SidesSplit = DefaultSidesSplit,
            };
        }

        private static string SideSuffix(PermissionSide side)
            => SideMapping.EngineSuffix(side);

        /// <summary>全款 ID：基底 ID + _Full。</summary>
        public static string FullId(string baseId) => baseId + "_Full";
        /// <summary>
        /// Ordinal, case-sensitive test of the suffix only.
        /// </summary>
        public static bool IsFull(string id) => id.EndsWith("_Full", StringComparison.Ordinal);
        public static string ParseSide(string id, out PermissionSide side)
        {
            side = SideMapping.FromEngineSuffix(id);
            // Drops the last two characters. This returns the base id only when Add appended a
            // one-character suffix after the underscore. An id shorter than two characters throws.
            return id.Substring(0, id.Length - 2);
        }

        /// <summary>权限表 Id → 权限。</summary>
        public static readonly Dictionary<string, Permission> All = Build();
    }
}
