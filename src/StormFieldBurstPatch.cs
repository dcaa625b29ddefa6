using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Attack.FireProjectileBurst 패치.
    /// Prefix에서 스펠충전 무기면 버스트 추적을 시작하고, Postfix에서 발동 처리(특수차지 해제·쿨다운·연출)를 한다.
    /// 실제 투사체는 Projectile.Setup Postfix에서 이 추적을 조회하여 StormFieldTag를 부착한다.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class Patch_Attack_FireProjectileBurst_StormField
    {
        /// <summary>
        /// Runs before the original so that the Projectile.Setup postfix, called while the burst
        /// fires, already sees an active burst for this owner.
        /// </summary>
        private static void Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            try
            {
                StormFieldBurstTracking.BeginIfSpecial(___m_character, ___m_weapon);
            }
            catch (System.Exception e)
            {
                // Exceptions are logged and swallowed so a fault here never aborts the game's own
                // projectile burst.
                Plugin.Log.LogError($"Patch_Attack_FireProjectileBurst_StormField Prefix 예외: {e}");
            }
        }

        private static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            try
            {
                // Projectiles created during the burst are tagged only while tracking is active,
                // so Consume must run after the original method has spawned them.
                if (___m_character == null) return;
                Character owner = ___m_character as Character;
                StormFieldBurst burst = StormFieldBurstTracking.Consume(owner);
                // A burst that tagged nothing leaves the special charge, cooldown and effect
                // untouched, so a failed attack does not spend the charge of an earlier one.
                if (burst == null || burst.TaggedCount == 0) return;

                // 태그(투사체)를 소비한 뒤에만 제거한다. 이 공격이 유효하지 않았다면
                // tagged==0일 수 있고, 그때 제거하면 이전 공격의 특수차지까지 소실된다.
                burst.Weapon = ___m_weapon;
                StormFieldChamberState.SetSpecial(___m_weapon, false);
                StormFieldWeaponCooldown.TryConsume(___m_weapon, Plugin.SfCooldown.Value);
                SaVfx.PlayAdrenaline1(owner.transform.position);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Patch_Attack_FireProjectileBurst_StormField Postfix 예외: {e}");
            }
        }
    }

    /// <summary>
    /// Projectile.Setup Postfix에서 투사체 생성 감지 → 공격자의 활성 버스트 매칭 → StormFieldTag 부착.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class Patch_Projectile_Setup_StormField
    {
        private static void Postfix(Projectile __instance, Character owner)
        {
            try
            {
                // Setup is matched to a burst only by owner; any projectile this owner spawns
                // while the burst is active gets tagged.
                StormFieldBurst burst = StormFieldBurstTracking.GetActive(owner);
                if (burst == null) return;
                StormFieldTagging.TagProjectile(burst, __instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Patch_Projectile_Setup_StormField 예외: {e}");
            }
        }
    }

    /// <summary>
    /// Projectile.OnHit Postfix. StormFieldTag가 붙은 투사체가 실제로 명중하면
    /// 명중 대상 캐릭터와 위치로 StormFieldSystem.OnFirstHit를 호출한다.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class Patch_Projectile_OnHit_StormField
    {
        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool ___m_didHit)
        {
            try
            {
                // 실제 명중일 때만 판정한다.
                if (!___m_didHit)
                    return;

                StormFieldTag tag = __instance.GetComponent<StormFieldTag>();
                if (tag == null) return;

                // hitChar may stay null for terrain or static objects; OnFirstHit still receives
                // the hit point.
                GameObject hit = collider != null ? Projectile.FindHitObject(collider) : null;
                Character hitChar = hit != null ? hit.GetComponentInParent<Character>() : null;

                StormFieldSystem.OnFirstHit(tag, __instance, hitChar, hitPoint);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Patch_Projectile_OnHit_StormField 예외: {e}");
            }
        }
    }
}
