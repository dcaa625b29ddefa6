/*
 * Harmony postfixes and a prefix on Player link crossbow loading to the tranquilizer-bolt swap
 * flow and scale crossbow skill gain. When a matching weapon finishes loading, any pending swap is
 * consumed: it decides whether the bolt state becomes tranquilizer or normal, plays an effect and
 * grants swap XP, and each such load also grants reload XP. Cancelling a reload clears the pending
 * swap.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    [HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
    internal static class Patch_SetWeaponLoaded_Crossbow
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData weapon)
        {
            // While this suppress flag is set the postfix does nothing at all, so neither the swap
            // state nor either XP grant is touched.
            if (CrossbowReloadAccess.SuppressSwapPostfix) return;
            if (weapon == null)
            {
                // A null weapon means the loaded state was cleared, so any pending swap is dropped
                // rather than left for a later load.
                CrossbowSwapSystem.ClearPending(__instance, "SetWeaponLoaded(null)-발사/리셋");
                return;
            }

            if (!TranquilizerBoltFilter.Matches(weapon)) return;

            // Reports whether a swap was pending for this player and weapon, and through toTranq
            // which direction it was going.
            bool wasPendingSwap = CrossbowSwapSystem.TryConsume(__instance, weapon, out bool toTranq);
            if (wasPendingSwap && toTranq)
            {
                Sprite icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
                // The cooldown is charged when the swap completes; a failed charge is only logged
                // and the swap still goes ahead.
                if (!TranquilizerBoltCooldown.TryConsume(__instance, Plugin.TbCooldown.Value, icon))
                    Plugin.Log.LogWarning("TranquilizerBolt: 교체 완료 시점 쿨타임 소비 실패(드문 경합) — 플레이어=" + __instance.GetPlayerName());
                CrossbowBoltState.SetTranq(weapon, true);
                SaVfx.PlayAdrenaline1(__instance.transform.position);
                CrossbowXp.GrantSwap(__instance);
            }
            else if (wasPendingSwap)
            {
                CrossbowBoltState.SetTranq(weapon, false);
                SaVfx.PlayTinted(__instance.transform.position, Plugin.TbRevertEffectColor.Value);
                CrossbowXp.GrantSwap(__instance);
            }
            else
            {
                CrossbowBoltState.SetTranq(weapon, false);
            }

            CrossbowXp.GrantReload(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "CancelReloadAction")]
    internal static class Patch_CancelReloadAction_CrossbowSwapCleanup
    {
        private static void Postfix(Player __instance)
        {
            CrossbowSwapSystem.ClearPending(__instance, "CancelReloadAction 호출(무기교체/홀스터 등)");
        }
    }

    [HarmonyPatch(typeof(Player), "RaiseSkill")]
    internal static class Patch_RaiseSkill_CrossbowXp
    {
        private static void Prefix(Skills.SkillType skill, ref float value)
        {
            if (skill != Skills.SkillType.Crossbows) return;
            // Negative multipliers clamp to zero. For example, a gain of 2 with a multiplier of
            // 1.5 becomes 3, and a multiplier of -1 gives 0.
            value = value * Mathf.Max(0f, Plugin.XbSkillXpMultiplier.Value);
        }
    }
}
