/*
 * Harmony patches that take effect only while RepulseLock holds a controller for the character.
 * The postfixes replace the attack movement and rotation factors with the controller's values. The
 * prefixes on CharacterAnimEvent turn the animation's damage events into the repulse impact and
 * skip the original methods; without a lock, every patch leaves the game's behaviour unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorRotation")]
    internal static class Patch_Humanoid_GetAttackSpeedFactorRotation_Repulse
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            var ch = __instance as Character;
            if (RepulseLock.TryGet(ch, out var ctrl))
                __result = ctrl.RotationFactor;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement")]
    internal static class Patch_Humanoid_GetAttackSpeedFactorMovement_Repulse
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            var ch = __instance as Character;
            if (RepulseLock.TryGet(ch, out var ctrl))
                __result = ctrl.MoveFactor;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "OnAttackTrigger")]
    internal static class Patch_CharacterAnimEvent_OnAttackTrigger_Repulse
    {
        private static bool Prefix(Character ___m_character)
        {
            if (___m_character == null) return true;
            if (!RepulseLock.TryGet(___m_character, out var ctrl)) return true;

            // Repurpose the animation's damage frame as our impact frame; suppress the real Hit.
            ctrl.TryFireImpact();
            // Returning false keeps the original method from running, even when the impact has
            // already fired.
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Hit")]
    internal static class Patch_CharacterAnimEvent_Hit_Repulse
    {
        private static bool Prefix(Character ___m_character)
        {
            if (___m_character == null) return true;
            if (!RepulseLock.TryGet(___m_character, out var ctrl)) return true;

            // Both events route here, and TryFireImpact's flag makes sure only one impact happens.
            ctrl.TryFireImpact();
            return false;
        }
    }
}
