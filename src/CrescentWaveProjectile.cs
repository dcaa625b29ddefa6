/*
 * Moves a crescent wave in a straight line at a fixed 30 units per second for up to 30 units. Each
 * physics step sweeps a box over the path and damages the enemy non-player characters it overlaps,
 * each at most once. Initialize must supply the attacker, damage, direction, push force, weapon
 * and material before the first FixedUpdate; a null attacker makes the object destroy itself. Each
 * hit applies unblockable, undodgeable damage, grants adrenaline and plays visual, sound and
 * optional slash effects through the helper classes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal sealed class CrescentWaveProjectile : MonoBehaviour
    {
        private static int _maskChars;

        private static int GetMaskChars()
        {
            if (_maskChars == 0)
                _maskChars = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
            return _maskChars;
        }

        /// <summary>
        /// Shared by all projectiles; at most 32 overlapping colliders are examined per step.
        /// </summary>
        private static readonly Collider[] _hitBuf = new Collider[32];

        private Character _attacker;
        private HitData.DamageTypes _damage;
        private Vector3 _direction;
        private float _pushForce;
        private float _traveled;
        private float _lastHitSoundTime = float.NegativeInfinity;
        /// <summary>
        /// Holds the characters this projectile has already damaged, so one wave cannot hit the
        /// same target again on a later step.
        /// </summary>
        private readonly HashSet<Character> _hitTargets = new HashSet<Character>();
        private ItemDrop.ItemData _weapon;
        private Material _material;

        internal void Initialize(Character attacker, HitData.DamageTypes damage, Vector3 direction,
            float pushForce, ItemDrop.ItemData weapon, Material material)
        {
            _attacker = attacker;
            _damage = damage;
            _direction = direction;
            _pushForce = pushForce;
            _weapon = weapon;
            _material = material;
            _traveled = 0f;
        }

        private void FixedUpdate()
        {
            if (_attacker == null)
            {
                Destroy(gameObject);
                return;
            }

            float range = Mathf.Max(0f, 30f);
            float speed = Mathf.Max(0.01f, 30f);
            // The last step is clipped to the remaining range. With a 0.02 s fixed step, each move
            // is 0.6 units, so 50 steps cover the 30 units exactly.
            float step = Mathf.Min(speed * Time.fixedDeltaTime, range - _traveled);
            if (step <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            Vector3 prevPos = transform.position;
            Vector3 nextPos = prevPos + _direction * step;
            // Hits are checked before moving, so the box covers the segment from the old position
            // to the new one.
            CheckHits(prevPos, nextPos, step);

            transform.position = nextPos;
            _traveled += step;

            if (_traveled >= range)
                Destroy(gameObject);
        }

        private void CheckHits(Vector3 prevPos, Vector3 nextPos, float step)
        {
            Vector3 center = (prevPos + nextPos) * 0.5f;
            // The box is 4 units wide and as tall as the configured height. It is as deep as the
            // step plus 0.1 at each end; for a 0.6 step the half-depth is 0.4.
            Vector3 halfExtents = new Vector3(Mathf.Max(0.1f, 4f) * 0.5f,
                Mathf.Max(0.1f, Plugin.CwHitHeight.Value) * 0.5f, step * 0.5f + 0.1f);
            Quaternion rotation = Quaternion.LookRotation(_direction);

            int count = Physics.OverlapBoxNonAlloc(center, halfExtents, _hitBuf, rotation,
                GetMaskChars(), QueryTriggerInteraction.UseGlobal);

            for (int i = 0; i < count; i++)
            {
                Collider col = _hitBuf[i];
                if (col == null) continue;
                Character c = col.GetComponentInParent<Character>();
                if (c == null || c == _attacker || c.IsDead()) continue;
                if (c.IsPlayer()) continue;
                if (!BaseAI.IsEnemy(_attacker, c)) continue;
                // Dodging or debug-flying targets are skipped before they are recorded, so they
                // can still be hit on a later step.
                if (c.InDodge() || c.IsDebugFlying()) continue;
                if (!_hitTargets.Add(c)) continue;
                ApplyHit(c, center);
            }
        }

        private void ApplyHit(Character target, Vector3 origin)
        {
            HitData hit = new HitData();
            hit.m_damage = _damage.Clone();
            hit.m_skill = Skills.SkillType.Swords;
            hit.m_pushForce = _pushForce;
            hit.m_staggerMultiplier = 1f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_skillRaiseAmount = 0f;
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = _direction;
            hit.SetAttacker(_attacker);
            target.Damage(hit);

            AdrenalineOnHit.Grant("CrescentWave", _attacker, target,
                _weapon?.m_shared?.m_secondaryAttack?.m_attackAdrenaline ?? 0f);

            CrescentWaveHitEffects.PlayWeaponHitVisualOnly(hit.m_point, _weapon);
            // Limits the crit sound to one per 0.05 s per projectile, so a wave passing through a
            // group plays one sound per interval rather than one per target.
            if (Time.time - _lastHitSoundTime >= 0.05f)
            {
                _lastHitSoundTime = Time.time;
                CrescentWaveHitEffects.PlayStaggerCritSoundOnly(target, hit.m_point);
            }

            if (Plugin.CwHitSlashEnable.Value)
            {
                CrescentWaveVisual.SpawnHitSlash(hit.m_point, _direction, _material);
            }
        }
    }
}
