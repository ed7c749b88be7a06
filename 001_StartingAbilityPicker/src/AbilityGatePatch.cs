/*
 * Harmony patches on the hero and water controllers gate healing, double jump, the frost tick and
 * entering surface water behind flags read from SharedRuntimeSettings. Each gate does nothing
 * while its own *GateEnabled flag is false. The RefillHealthToMax prefix and postfix bracket that
 * call with _systemRefilling, so AddHealth calls made during a refill bypass the heal gate. The
 * frost prefix and postfix share _savedDoubleJump and _inFrostTick to swap
 * playerData.hasDoubleJump for one TickFrostEffect call and then restore it.
 */
using System;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;

namespace StartingAbilityPicker {
    [HarmonyPatch]
    public static class AbilityGatePatch {
        private static bool _systemRefilling = false;
        private static bool _inFrostTick = false;
        private static bool _savedDoubleJump = false;

        [HarmonyPatch(typeof(HeroController), "RefillHealthToMax")]
        [HarmonyPrefix]
        private static void Prefix_RefillHealthToMax() {
            _systemRefilling = true;
        }
        [HarmonyPatch(typeof(HeroController), "RefillHealthToMax")]
        [HarmonyPostfix]
        private static void Postfix_RefillHealthToMax() {
            _systemRefilling = false;
        }

        [HarmonyPatch(typeof(HeroController), "AddHealth")]
        [HarmonyPrefix]
        private static bool Prefix_AddHealth() {
            // Returning false from a Harmony prefix skips the original AddHealth, so with the gate
            // on and AllowHeal false no health is added, except during a refill.
            if (!SharedRuntimeSettings.HealGateEnabled) return true;
            if (_systemRefilling) return true;
            return SharedRuntimeSettings.AllowHeal;
        }

        [HarmonyPatch(typeof(HeroController), "CanDoubleJump")]
        [HarmonyPostfix]
        private static void Postfix_CanDoubleJump(ref bool __result) {
            // This can only turn a true result into false, so the gate withholds double jump but
            // never grants it.
            if (!__result) return;
            if (!SharedRuntimeSettings.JumpGateEnabled) return;
            if (!SharedRuntimeSettings.DoubleJumpOwned)
                __result = false;
        }

        [HarmonyPatch(typeof(HeroController), "TickFrostEffect")]
        [HarmonyPrefix]
        private static void Prefix_TickFrostEffect(HeroController __instance) {
            if (!SharedRuntimeSettings.ColdResistGateEnabled) return;

            // For the length of TickFrostEffect, hasDoubleJump equals ColdResistOwned; the real
            // value is kept here for the postfix.
            _savedDoubleJump = __instance.playerData.hasDoubleJump;
            __instance.playerData.hasDoubleJump = SharedRuntimeSettings.ColdResistOwned;
            _inFrostTick = true;
        }

        [HarmonyPatch(typeof(HeroController), "TickFrostEffect")]
        [HarmonyPostfix]
        private static void Postfix_TickFrostEffect(HeroController __instance) {
            // The restore runs only when the prefix actually swapped the value, so with the cold
            // gate off hasDoubleJump is left untouched.
            if (!_inFrostTick) return;
            _inFrostTick = false;
            __instance.playerData.hasDoubleJump = _savedDoubleJump;
        }

        [HarmonyPatch(typeof(HeroWaterController), "EnterWaterRegion")]
        [HarmonyPrefix]
        private static bool Prefix_EnterWaterRegion(HeroWaterController __instance, SurfaceWaterRegion surfaceWater) {
            if (!SharedRuntimeSettings.SwimGateEnabled) return true;
            if (SharedRuntimeSettings.SwimOwned) return true;

            // 拿游泳前：不让本体 EnterWaterRegion 执行，改为对角色造成一次伤害。
            var hero = HeroController.instance;
            // No damage is dealt while the hero is in a hazard death, a hazard respawn or
            // invincible, but returning false still skips EnterWaterRegion.
            if (hero == null || hero.cState.hazardDeath || hero.cState.hazardRespawning || hero.playerData.isInvincible)
                return false;

            var sourceObj = surfaceWater != null ? surfaceWater.gameObject : null;
            try {
                hero.TakeDamage(sourceObj, GlobalEnums.CollisionSide.other, 1,
                    GlobalEnums.HazardType.ACID, GlobalEnums.DamagePropertyFlags.None);
            } catch (Exception ex) {
                Plugin.Log.LogError($"[AbilityGate] 游泳陷阱伤害异常: {ex}");
            }
            return false;
        }
    }
}
