/*
 * Rescales the velocity and gravity of thrown spear and axe projectiles by multipliers
 * interpolated from the thrower's skill level. The private Projectile fields m_vel and m_gravity
 * are read and written by reflection. A Harmony Postfix on Attack.FireProjectileBurst runs the
 * spear path, while ApplyAxeThrow gets its projectile straight from the caller. Both paths stop
 * when TrEnable is off.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// If a field lookup fails, reads return zero and writes are skipped.
    /// </summary>
    internal static class ThrowProjectileAccess
    {
        private static readonly FieldInfo VelField =
            AccessTools.Field(typeof(Projectile), "m_vel");
        private static readonly FieldInfo GravityField =
            AccessTools.Field(typeof(Projectile), "m_gravity");

        internal static Vector3 GetVelocity(Projectile p) =>
            VelField != null ? (Vector3)VelField.GetValue(p) : Vector3.zero;
        internal static void SetVelocity(Projectile p, Vector3 v) =>
            VelField?.SetValue(p, v);

        internal static float GetGravity(Projectile p) =>
            GravityField != null ? (float)GravityField.GetValue(p) : 0f;
        internal static void SetGravity(Projectile p, float v) =>
            GravityField?.SetValue(p, v);
    }


    internal static class ThrowTuningSystem
    {
        // 스킬 레벨 1~100 사이에서 설정값(레벨 1/레벨 100)을 선형 보간.
        private static float SpeedMultiplier(bool isSpear, float level)
        {
            // Maps level 1 to 0 and level 100 to 1, clamping outside that range. With settings 0.8
            // and 1.5, level 50.5 gives t 0.5 and a multiplier of 1.15.
            float t = Mathf.Clamp01((level - 1f) / 99f);
            return isSpear ? Mathf.Lerp(Plugin.TrSpearSpeedLv1.Value, Plugin.TrSpearSpeedLv100.Value, t)
                           : Mathf.Lerp(Plugin.TrAxeSpeedLv1.Value, Plugin.TrAxeSpeedLv100.Value, t);
        }

        private static float GravityMultiplier(bool isSpear, float level)
        {
            float t = Mathf.Clamp01((level - 1f) / 99f);
            return isSpear ? Mathf.Lerp(Plugin.TrSpearGravityLv1.Value, Plugin.TrSpearGravityLv100.Value, t)
                           : Mathf.Lerp(Plugin.TrAxeGravityLv1.Value, Plugin.TrAxeGravityLv100.Value, t);
        }

        // 창 투척 전용.
        internal static void OnFireProjectileBurst(Attack attack)
        {
            if (!Plugin.TrEnable.Value) return;

            ItemDrop.ItemData weapon = ValheimAccess.GetWeapon(attack);
            if (weapon?.m_shared == null ||
                weapon.m_shared.m_skillType != Skills.SkillType.Spears) return;

            Humanoid humanoid = ValheimAccess.GetCharacter(attack);
            // Only players are tuned, since the level comes from Player.GetSkillLevel.
            if (!(humanoid is Player player)) return;

            // Only the projectile in the weapon's m_lastProjectile is adjusted. Nothing is changed
            // if it is missing or has no Projectile component.
            GameObject lastProjObj = weapon.m_lastProjectile;
            Projectile proj = lastProjObj != null ? lastProjObj.GetComponent<Projectile>() : null;
            if (proj == null) return;

            float level = player.GetSkillLevel(Skills.SkillType.Spears);
            float speedMul = SpeedMultiplier(true, level);
            float gravityMul = GravityMultiplier(true, level);

            Vector3 vel = ThrowProjectileAccess.GetVelocity(proj);
            // Multiplies the velocity already set on the projectile, so direction is kept and only
            // speed changes.
            ThrowProjectileAccess.SetVelocity(proj, vel * speedMul);

            float grav = ThrowProjectileAccess.GetGravity(proj);
            ThrowProjectileAccess.SetGravity(proj, grav * gravityMul);
        }

        // 도끼 투척 전용.
        internal static void ApplyAxeThrow(Player player, Projectile proj)
        {
            if (!Plugin.TrEnable.Value || proj == null || player == null) return;

            // Uses the raw Axes skill level, interpolated with the axe settings.
            float level = player.GetSkillLevel(Skills.SkillType.Axes);
            float speedMul = SpeedMultiplier(false, level);
            float gravityMul = GravityMultiplier(false, level);

            Vector3 vel = ThrowProjectileAccess.GetVelocity(proj);
            ThrowProjectileAccess.SetVelocity(proj, vel * speedMul);

            float grav = ThrowProjectileAccess.GetGravity(proj);
            ThrowProjectileAccess.SetGravity(proj, grav * gravityMul);
        }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class Patch_Attack_FireProjectileBurst_ThrowTuning
    {
        /// <summary>
        /// Runs after the original burst, so the projectile has already been created and given its
        /// starting velocity.
        /// </summary>
        private static void Postfix(Attack __instance)
        {
            ThrowTuningSystem.OnFireProjectileBurst(__instance);
        }
    }
}
