/*
 * Postfix on Projectile.Setup. If the owner has a burst opened by the FireProjectileBurst prefix,
 * the new projectile is tagged for that burst. Projectiles set up outside a burst are left alone,
 * and errors are logged and swallowed.
 */
using System;
using HarmonyLib;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 진행 중인 특수 연사가 있으면 새로 생성된 발사체에 태그를 붙인다.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class Patch_Projectile_Setup_StormField
    {
        private static void Postfix(Projectile __instance, Character owner)
        {
            try
            {
                StormFieldBurst burst = StormFieldBurstTracking.GetActive(owner);
                if (burst == null) return;
                StormFieldTagging.TagProjectile(burst, __instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Patch_Projectile_Setup_StormField 예외: {ex}");
            }
        }
    }
}
