/*
 * Wires the spear-pin feature into the game through Harmony patches. Projectile.Setup hands each
 * fired projectile to SpearPinSystem for tagging. Projectile.OnHit reads that tag and either stops
 * the thrown item from respawning on a monster hit or arms a miss-drop watch. ItemDrop.DropItem
 * then matches that watch against the drop it spawned. Separately, any player hit on a character
 * carrying SpearPinEffect deals a scaled second hit.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 피해 보너스: 창이 박힌 몬스터가 플레이어에게 피해를 받으면 비율만큼 추가 피해를 준다.
    /// 추가 피해는 막기/회피/밀치기/경직/스킬 상승이 없고, _applying 가드로 재진입을 막는다.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class SpearPin_BonusDamage_Patch
    {
        /// <summary>
        /// Stays true only while the bonus hit is applied. The Postfix fired by that nested Damage
        /// call returns at once, so a bonus never spawns another bonus.
        /// </summary>
        private static bool _applying;

        private static void Postfix(Character __instance, HitData hit)
        {
            if (_applying) return;
            if (!Plugin.SpEnable.Value) return;
            var ratio = Plugin.SpBonusDamageRatio.Value;
            // A ratio of zero or less turns the bonus off.
            if (ratio <= 0f) return;
            if (__instance == null || __instance.IsPlayer() || __instance.IsDead()) return;

            var effect = __instance.GetComponent<SpearPinEffect>();
            if (effect == null) return;

            // A hit that carries no damage gets no bonus.
            var baseDamage = hit.m_damage.GetTotalDamage();
            if (baseDamage <= 0f) return;

            var attacker = hit.GetAttacker();
            if (attacker == null || !attacker.IsPlayer()) return;

            // Modify scales the damage by ratio. With a ratio of 0.25, a 40-damage hit gives a
            // bonus of about 10.
            var bonusDamage = hit.m_damage;
            bonusDamage.Modify(ratio);
            var bonusHit = new HitData();
            bonusHit.m_damage = bonusDamage;
            bonusHit.m_point = hit.m_point;
            bonusHit.m_dir = hit.m_dir;
            bonusHit.m_skill = hit.m_skill;
            // The bonus hit cannot be blocked or dodged, pushes nothing, adds no stagger and
            // raises no skill. Only its damage counts.
            bonusHit.m_blockable = false;
            bonusHit.m_dodgeable = false;
            bonusHit.m_pushForce = 0f;
            bonusHit.m_staggerMultiplier = 0f;
            bonusHit.m_skillRaiseAmount = 0f;
            // The player is recorded as attacker, so the bonus is credited to them.
            bonusHit.SetAttacker(attacker);
            _applying = true;
            try
            {
                __instance.Damage(bonusHit);
            }
            finally
            {
                // The guard is cleared in finally, so an exception inside Damage cannot leave the
                // bonus disabled for good.
                _applying = false;
            }
            // Adrenaline is granted once per bonus, after the guard is cleared.
            AdrenalineOnHit.Grant("SpearPin", attacker, __instance, 1f);
        }
    }

    /// <summary>
    /// 투사체 명중 직전: 비행 방향을 기록하고, 태그된 창이 몬스터에 맞으면 아이템 스폰을 막는다.
    /// 몬스터가 아닌 대상이면 드롭 감시를 등록한다.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class SpearPin_Patch_ProjectileOnHit_Prefix
    {
        /// <summary>
        /// Reads Projectile's private velocity field. If the field is not found, the lookup is null
        /// and the ?. below skips the direction update.
        /// </summary>
        private static readonly FieldInfo _projVelField = AccessTools.Field(typeof(Projectile), "m_vel");
        /// <summary>
        /// Shared with SpearPinSystem, which uses it to point the lodged spear visual. Projectiles
        /// keep overwriting it on every hit, and it starts as forward.
        /// </summary>
        internal static Vector3 LastImpactDir = Vector3.forward;

        /// <summary>
        /// High priority runs this before lower-priority OnHit prefixes, and before the original
        /// OnHit reads the spawn fields changed below.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Projectile __instance, Collider collider, bool water)
        {
            // A velocity with squared magnitude of 0.01 or less (speed 0.1 or less) keeps the
            // previous direction.
            if (_projVelField?.GetValue(__instance) is Vector3 vel && vel.sqrMagnitude > 0.01f)
                LastImpactDir = vel.normalized;
            if (water || collider == null) return;
            // TryGetTag only reads the tag. Consuming it is left to SpearPinSystem.
            if (!SpearPinSystem.TryGetTag(__instance, out var player, out var weapon)) return;

            var hitObject = Projectile.FindHitObject(collider);
            var target = hitObject?.GetComponentInParent<Character>();
            if (target == null || target.IsPlayer() || target.IsDead())
            {
                // A miss is a non-character, a player or a dead target. The watch lets the
                // DropItem postfix put a map marker on the dropped spear. With no thrower,
                // ZDOID.None is recorded.
                SpearPinSystem.ArmMissDropWatch(weapon, ((Character)player)?.GetZDOID() ?? ZDOID.None);
            }
            else
            {
                // On a live monster the projectile spawns no item, because the spear is
                // represented by the lodged visual instead.
                __instance.m_respawnItemOnHit = false;
                __instance.m_spawnItem = null;
                __instance.m_spawnOnTtl = false;
            }
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class Patch_ProjectileSetup_SpearPin
    {
        private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            SpearPinSystem.TryTagFiredProjectile(__instance, owner, item);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    internal static class SpearPin_Patch_ItemDropDropItem
    {
        /// <summary>
        /// __result is the drop instance created for item.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
        {
            SpearPinSystem.TryRegisterMissDrop(item, __result);
        }
    }
}
