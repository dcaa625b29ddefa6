/*
 * Postfix on Projectile.OnHit that acts only when the game recorded a real hit (m_didHit) and the
 * projectile carries a StormFieldTag. It resolves the collider to a parent Character, using null
 * when the collider or character is missing, and passes tag, projectile, target and hit point to
 * StormFieldSystem.OnFirstHit.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 태깅된 발사체가 실제로 명중하면 맞은 캐릭터(없을 수 있음)와 명중 지점을 넘겨 첫 명중을 처리한다.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class Patch_Projectile_OnHit_StormField
    {
        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool ___m_didHit)
        {
            try
            {
                if (!___m_didHit) return;
                StormFieldTag tag = __instance.GetComponent<StormFieldTag>();
                if (tag == null) return;
                GameObject hitObject = collider != null ? Projectile.FindHitObject(collider) : null;
                Character target = hitObject != null ? hitObject.GetComponentInParent<Character>() : null;
                StormFieldSystem.OnFirstHit(tag, __instance, target, hitPoint);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Patch_Projectile_OnHit_StormField 예외: {ex}");
            }
        }
    }
}
