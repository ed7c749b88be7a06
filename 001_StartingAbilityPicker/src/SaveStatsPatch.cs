/*
 * Hides the game's completion percentage unless Plugin reports forced completion display. The
 * percentage string becomes empty, the unlocked-rate flag becomes false and completion counting is
 * skipped. PlayMaker actions that write the "Completion Percentage Str" variable have it blanked.
 * Each patch changes nothing when Plugin.Instance is null.
 */
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace StartingAbilityPicker
{
    [HarmonyPatch(typeof(SaveStats), "GetCompletionPercentage")]
    public static class SaveStats_GetCompletionPercentage_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ref string __result)
        {
            var plugin = Plugin.Instance;
            if (plugin == null)
                return;
            if (!plugin.GetForceCompletionDisplay())
            {
                __result = "";
            }
        }
    }

    [HarmonyPatch(typeof(SaveStats), "get_UnlockedCompletionRate")]
    public static class SaveStats_UnlockedCompletionRate_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            var plugin = Plugin.Instance;
            if (plugin == null)
                return;
            if (!plugin.GetForceCompletionDisplay())
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerData), "CountGameCompletion")]
    public static class PlayerData_CountGameCompletion_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            var plugin = Plugin.Instance;
            if (plugin == null)
                return true;
            if (plugin.GetForceCompletionDisplay())
                return true;
            // Returning false skips the game's CountGameCompletion while display is not forced.
            return false;
        }
    }

    [HarmonyPatch(typeof(ConvertFloatToString), "OnEnter")]
    public static class ConvertFloatToString_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ConvertFloatToString __instance)
        {
            var plugin = Plugin.Instance;
            if (plugin == null)
                return;
            if (plugin.GetForceCompletionDisplay())
                return;
            // Matching by variable name clears only the completion string and leaves other
            // conversions alone; as a postfix it runs after OnEnter has written the value.
            if (__instance.stringVariable != null && __instance.stringVariable.Name == "Completion Percentage Str")
            {
                __instance.stringVariable.Value = "";
            }
        }
    }

    [HarmonyPatch(typeof(BuildString), "OnEnter")]
    public static class BuildString_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(BuildString __instance)
        {
            var plugin = Plugin.Instance;
            if (plugin == null)
                return;
            if (plugin.GetForceCompletionDisplay())
                return;
            // Same name check as the float conversion patch, for strings assembled by BuildString.
            if (__instance.storeResult != null && __instance.storeResult.Name == "Completion Percentage Str")
            {
                __instance.storeResult.Value = "";
            }
        }
    }
}
