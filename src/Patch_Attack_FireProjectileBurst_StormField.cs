/*
 * Harmony patch around Attack.FireProjectileBurst that brackets one burst. The prefix opens burst
 * tracking for the attacking character when the weapon qualifies, and the Projectile.Setup postfix
 * tags projectiles created while that burst is active. The postfix closes the burst. If at least
 * one projectile was tagged, it clears the weapon's special chamber state, starts the weapon
 * cooldown from SfCooldown and plays an effect at the character.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 특수 장전된 무기의 발사체 연사를 추적한다. 태깅된 발사체가 있으면
    /// 특수 장전을 해제하고 무기 쿨타임을 소모한 뒤 이펙트를 재생한다.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class Patch_Attack_FireProjectileBurst_StormField
    {
        private static void Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            try
            {
                StormFieldBurstTracking.BeginIfSpecial(___m_character, ___m_weapon);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the original burst still fires.
                Plugin.Log.LogError($"Patch_Attack_FireProjectileBurst_StormField Prefix 예외: {ex}");
            }
        }

        private static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            try
            {
                if (___m_character == null) return;
                Character character = ___m_character;
                StormFieldBurst burst = StormFieldBurstTracking.Consume(character);
                // A burst that tagged nothing leaves the chamber state and cooldown unchanged.
                if (burst == null || burst.TaggedCount == 0) return;
                burst.Weapon = ___m_weapon;
                StormFieldChamberState.SetSpecial(___m_weapon, false);
                StormFieldWeaponCooldown.TryConsume(___m_weapon, Plugin.SfCooldown.Value);
                SaVfx.PlayAdrenaline1(character.transform.position);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Patch_Attack_FireProjectileBurst_StormField Postfix 예외: {ex}");
            }
        }
    }
}
