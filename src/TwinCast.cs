/*
 * Adds a chance-based extra shot after a primary-attack projectile burst from a weapon that
 * MagicBoltFilter accepts. A Harmony postfix on Attack.FireProjectileBurst passes each attack to
 * TwinCastSystem. TwinCastSystem checks that the shooter is the owning Player, rolls a chance from
 * skill level, can charge eitr, and reads hit data, ammo, speed and gravity from the projectile
 * just spawned. It stores these on a TwinCastDelayedShot component added to the player, which
 * waits the configured delay, fires one new projectile along the camera's aim and then removes
 * itself.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// TwinCast: 보조 입력이 아닌 주공격으로 원거리 무기 발사 시 일정 확률로 추가 1발.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    static class Patch_Attack_FireProjectileBurst_TwinCast
    {
        static void Postfix(Attack __instance)
        {
            TwinCastSystem.OnFireProjectileBurst(__instance);
        }
    }

    static class TwinCastSystem
    {
        internal static void OnFireProjectileBurst(Attack attack)
        {
            if (!Plugin.TcEnable.Value) return;

            ItemDrop.ItemData weapon = ValheimAccess.GetWeapon(attack);
            if (!MagicBoltFilter.Matches(weapon)) return;

            Humanoid humanoid = ValheimAccess.GetCharacter(attack);
            Player player = humanoid as Player;
            if (player == null) return;
            Character c = player;
            if (!c.IsOwner()) return;
            if (ValheimAccess.GetCurrentAttackIsSecondary(humanoid)) return;

            // 방금 만들어진 투사체만 대상
            GameObject justSpawned = weapon.m_lastProjectile;
            Projectile proj = justSpawned != null ? justSpawned.GetComponent<Projectile>() : null;
            if (proj == null) return;

            // There are two gates. The level must reach TcMinLevel, and Random.value, drawn from 0
            // to 1, must fall below the chance.
            float level = SkillLevelResolver.GetLevel(player, weapon, weapon.m_shared.m_skillType);
            float chance = ComputeChance(level);
            bool shouldFire = level >= Plugin.TcMinLevel.Value && Random.value < chance;
            if (!shouldFire)
                return;

            // Eitr is checked here but only spent once the shot is certain to be scheduled. A zero
            // or missing attack cost skips both the check and the charge.
            float eitrNeeded = 0f;
            if (Plugin.TcCostsEitr.Value)
            {
                eitrNeeded = weapon.m_shared?.m_attack?.m_attackEitr ?? 0f;
                if (eitrNeeded > 0f && !c.HaveEitr(eitrNeeded))
                    return;
            }

            // A clone of the original hit data, or null when none is found, becomes the template
            // for the extra shot.
            HitData baseHit = ProjectileAccess.GetOriginalHitData(proj)?.Clone() ?? null;
            ItemDrop.ItemData ammo = ProjectileAccess.GetAmmo(proj);
            float speed = ProjectileAccess.GetVelocity(proj).magnitude;
            float gravity = ProjectileAccess.GetGravity(proj);

            if (eitrNeeded > 0f)
                c.UseEitr(eitrNeeded);

            GameObject hostObj = c.gameObject;
            // The pending shot lives on the player's GameObject, so it is lost if that object is
            // destroyed first. Overlapping successful rolls add one component each.
            var extra = hostObj.AddComponent<TwinCastDelayedShot>();
            extra.Initialize(player, weapon, ammo, baseHit, speed, gravity, Plugin.TcDelay.Value);
        }

        /// <summary>
        /// Interpolates linearly in percent from TcChanceAtMin at TcMinLevel to TcChanceAt100 at
        /// level 100, then converts to 0..1. Example: min level 50, chances 10 and 30, level 75
        /// gives t = 25/50 = 0.5, which is 20 percent, returned as 0.2. The 0.01 floor on range
        /// keeps a min level of 100 or more from dividing by zero.
        /// </summary>
        private static float ComputeChance(float level)
        {
            float minLv = Plugin.TcMinLevel.Value;
            float range = Mathf.Max(0.01f, 100f - minLv);
            if (level < minLv) return 0f;
            float t = Mathf.Clamp01((level - minLv) / range);
            float chancePercent = Mathf.Lerp(Plugin.TcChanceAtMin.Value, Plugin.TcChanceAt100.Value, t);
            return Mathf.Clamp01(chancePercent / 100f);
        }
    }

    internal sealed class TwinCastDelayedShot : MonoBehaviour
    {
        private Player _player;
        private ItemDrop.ItemData _weapon;
        private ItemDrop.ItemData _ammo;
        private HitData _baseHit;
        private float _speed;
        private float _gravity;
        private float _fireAt;

        internal void Initialize(Player player,
            ItemDrop.ItemData weapon,
            ItemDrop.ItemData ammo,
            HitData baseHit,
            float speed,
            float gravity,
            float delay)
        {
            _player = player;
            _weapon = weapon;
            _ammo = ammo;
            _baseHit = baseHit;
            _speed = speed;
            _gravity = gravity;
            // _fireAt is an absolute Time.time. A negative delay counts as zero, so the shot goes
            // out on the first Update.
            _fireAt = Time.time + Mathf.Max(0f, delay);
            enabled = true;
        }

        private void Update()
        {
            if (_player == null)
            {
                Destroy(this);
                return;
            }
            Character c = _player;
            if (c == null || c.IsDead())
            {
                Destroy(this);
                return;
            }
            if (Time.time < _fireAt) return;

            Fire(c);
            Destroy(this);
        }

        private void Fire(Character ch)
        {
            GameObject projPrefab = _weapon?.m_shared?.m_attack?.m_attackProjectile;
            if (projPrefab == null) return;

            // The extra shot aims where the camera looks, not along the original projectile's
            // path. With no camera it uses the character's facing. It spawns 0.6 units ahead of
            // the eye point.
            Vector3 aimDir = GameCamera.instance != null
                ? GameCamera.instance.transform.forward
                : ch.transform.forward;

            Vector3 spawn = ch.GetEyePoint() + aimDir * 0.6f;
            GameObject go = Object.Instantiate(projPrefab, spawn, Quaternion.LookRotation(aimDir));
            Projectile proj = go.GetComponent<Projectile>();
            if (proj == null)
            {
                // A prefab without a Projectile component is removed through ProjectileCleanup
                // instead of being left in the world.
                ProjectileCleanup.DestroyProjectileObject(go);
                return;
            }

            HitData hit = _baseHit?.Clone();
            // Velocity is the aim direction times the original projectile's speed. Gravity is set
            // again afterwards from the stored value.
            ProjectileAccess.CallSetup(proj, ch, aimDir * _speed, -1f, hit, _weapon, _ammo);
            ProjectileAccess.SetGravity(proj, _gravity);
        }
    }
}
