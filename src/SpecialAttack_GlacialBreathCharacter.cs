/*
 * Harmony patches that check GlacialBreathController.IsActive on every call. A prefix that returns
 * false skips the game's method entirely. Prefixes that take ref arguments or fields clear values
 * before the game reads them. Postfixes overwrite the result the game computed. When no breath is
 * active, every patch leaves the game's behavior unchanged.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 컨트롤러 활성 상태의 캐릭터 공통 차단:
    /// 이동속도 0, 점프/회피 차단, 이동 입력 차단, 마우스룩 차단,
    /// 공격 에이트르 비용 0, 투사체 발사 차단.
    /// </summary>

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorMovement))]
    internal static class Patch_Humanoid_GetAttackSpeedFactorMovement_GlacialBreath
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            // The game's computed movement factor is replaced after the fact, so any bonuses it
            // applied are ignored during the breath.
            if (GlacialBreathController.IsActive(__instance as Character)) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    internal static class Patch_Character_Jump_GlacialBreath
    {
        /// <summary>
        /// Returning false skips the original Jump.
        /// </summary>
        private static bool Prefix(Character __instance) => !GlacialBreathController.IsActive(__instance);
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class Patch_Player_SetControls_GlacialBreath
    {
        /// <summary>
        /// Both the incoming argument and the stored move direction are cleared, so neither new
        /// input nor a direction left from an earlier frame moves the player.
        /// </summary>
        private static void Prefix(Player __instance, ref Vector3 movedir, ref Vector3 ___m_moveDir)
        {
            if (!GlacialBreathController.IsActive(__instance)) return;
            movedir = Vector3.zero;
            ___m_moveDir = Vector3.zero;
        }
    }

    [HarmonyPatch(typeof(Player), "SetMouseLook")]
    internal static class Patch_Player_SetMouseLook_GlacialBreath
    {
        /// <summary>
        /// Skipping SetMouseLook keeps the view still, which matches the aim the controller locked
        /// at start.
        /// </summary>
        private static bool Prefix(Player __instance) => !GlacialBreathController.IsActive(__instance);
    }

    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    internal static class Patch_Player_UpdateDodge_GlacialBreath
    {
        private static void Prefix(Player __instance, ref float ___m_queuedDodgeTimer)
        {
            // Zeroing the queued timer throws away buffered dodge input before UpdateDodge can act
            // on it.
            if (GlacialBreathController.IsActive(__instance)) ___m_queuedDodgeTimer = 0f;
        }
    }

    /// <summary>
    /// The empty Type array selects the overload of GetAttackEitr that takes no parameters.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), new Type[] { })]
    internal static class Patch_Attack_GetAttackEitr_GlacialBreath
    {
        private static void Postfix(Humanoid ___m_character, ref float __result)
        {
            // Without a character the game's cost is left as it is.
            if (___m_character == null) return;
            if (GlacialBreathController.IsActive(___m_character)) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class Patch_Attack_FireProjectileBurst_GlacialBreath
    {
        /// <summary>
        /// A null character lets the original burst run. An active breath skips it, so the weapon
        /// fires no projectiles.
        /// </summary>
        private static bool Prefix(Humanoid ___m_character)
        {
            if (___m_character == null) return true;
            return !GlacialBreathController.IsActive(___m_character);
        }
    }
}
