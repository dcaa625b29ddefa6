/*
 * Turns a staff attack into a repulse burst and resolves what the burst does. TryIntercept decides
 * whether the attack becomes a repulse, and its return value says whether the normal attack is
 * swallowed. TriggerNow faces the player along the flattened camera direction, plays the
 * "staff_shield" trigger and attaches a RepulseController, which registers itself in RepulseLock.
 * When the controller's impact fires, ApplyImpact pushes and damages non-player, untamed
 * characters inside a sphere and plays an outward ring of hit effects. RepulseMotionFactors
 * supplies the slowdown used while the lock holds, and the static _hitBuf and _hitSet buffers are
 * reused by every impact.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Maps each character to the controller of its current repulse; ConditionalWeakTable holds
    /// keys weakly, so an entry does not keep a character alive.
    /// </summary>
    internal static class RepulseLock
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, RepulseController>
            _active = new();

        internal static void Add(Character ch, RepulseController ctrl)
        {
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first and a newer controller replaces the older one.
            _active.Remove(ch);
            _active.Add(ch, ctrl);
        }

        internal static void Unregister(Character ch) => _active.Remove(ch);

        internal static bool TryGet(Character ch, out RepulseController ctrl)
        {
            ctrl = null;
            // The null check comes first because ConditionalWeakTable rejects a null key.
            return ch != null && _active.TryGetValue(ch, out ctrl);
        }
    }

    // Facteurs de mouvement repris de l'attaque StaffShield, sauf si la config les impose.
    internal static class RepulseMotionFactors
    {
        private const float FallbackMove = 0.20f;
        private const float FallbackRotation = 0.20f;
        private const string StaffShieldPrefabName = "StaffShield";

        /// <summary>
        /// These hold the fallback values until the StaffShield prefab can be read.
        /// </summary>
        private static float _staffMove = FallbackMove;
        private static float _staffRotation = FallbackRotation;
        private static bool _loaded;

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            var prefab = ObjectDB.instance?.GetItemPrefab(StaffShieldPrefabName);
            var attack = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
            // _loaded is set only when the attack data was found, so calls made before ObjectDB is
            // ready use the fallbacks and try loading again next time.
            if (attack != null)
            {
                _staffMove = attack.m_speedFactor;
                _staffRotation = attack.m_speedFactorRotation;
                _loaded = true;
            }
        }

        internal static void Resolve(out float move, out float rotation)
        {
            EnsureLoaded();
            // A negative config value means no override; for example -1 keeps StaffShield's own
            // factor, while 0.5 forces 0.5.
            bool moveOverridden = Plugin.RpMoveSpeedFactor.Value >= 0f;
            bool rotOverridden = Plugin.RpRotationSpeedFactor.Value >= 0f;
            move = moveOverridden ? Plugin.RpMoveSpeedFactor.Value : _staffMove;
            rotation = rotOverridden ? Plugin.RpRotationSpeedFactor.Value : _staffRotation;
        }
    }

    internal static class RepulseSystem
    {
        private static int _maskChars;

        /// <summary>
        /// Returns false only when this is not a repulse attempt, so the normal attack runs. Once
        /// the weapon, owner, player and input checks pass, every failure still returns true and
        /// swallows the attack.
        /// </summary>
        internal static bool TryIntercept(Humanoid humanoid)
        {
            if (!Plugin.RpEnable.Value) return false;

            var weapon = humanoid.GetCurrentWeapon();
            if (!MagicBoltFilter.Matches(weapon)) return false;
            var ch = humanoid as Character;
            if (!ch.IsOwner()) return false;
            if (humanoid is not Player player) return false;
            // With a special key configured the input must be held; with KeyCode.None every
            // matching attack tries to repulse.
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;

            if (ch.InAttack()) return true;
            if (RepulseCooldown.IsOnCooldown(ch)) return true;
            if (SkillLimitSystem.ShouldBlock(ch, "Repulse")) return true;

            float level = SkillLevelResolver.GetLevel(player, weapon, weapon.m_shared.m_skillType);
            if (level < Plugin.RpMinLevel.Value) return true;

            // The cost is the weapon's own attack eitr times a multiplier clamped at zero; for
            // example 20 eitr with a multiplier of 1.5 costs 30, and a negative multiplier makes
            // it free.
            float eitrCost = (weapon.m_shared?.m_attack?.m_attackEitr ?? 0f) * Mathf.Max(0f, Plugin.RpEitrMult.Value);
            if (eitrCost > 0f && !ch.HaveEitr(eitrCost)) return true;

            var weaponIcon = weapon.m_shared?.m_icons is { Length: > 0 }
                ? weapon.m_shared.m_icons[0]
                : null;
            // Eitr is checked before the cooldown is taken but spent only after it succeeds, so a
            // refused cooldown costs nothing.
            if (!RepulseCooldown.TryConsume(ch, Plugin.RpCooldown.Value, weaponIcon)) return true;

            if (eitrCost > 0f) ch.UseEitr(eitrCost);
            TriggerNow(player, weapon, level, eitrCost);
            return true;
        }

        private static void TriggerNow(Player player, ItemDrop.ItemData weapon, float level, float eitrCost)
        {
            var ch = player as Character;
            Vector3 fwd = GameCamera.instance != null
                ? GameCamera.instance.transform.forward
                : ch.transform.forward;
            // Flattening to the ground plane keeps the character upright; a camera looking
            // straight up or down leaves almost nothing, so the character's own forward is used.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = ch.transform.forward;
            fwd.Normalize();
            ch.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);

            var anim = ch.GetZAnim();
            anim?.SetTrigger("staff_shield");

            SaVfx.PlayAdrenaline1(ch.transform.position);

            var go       = player.gameObject;
            // A new controller is added on every trigger; RepulseLock then points at the newest
            // one.
            var ctrl = go.AddComponent<RepulseController>();
            ctrl.Initialize(player, weapon, level, eitrCost);
        }

        private static int GetMaskChars()
        {
            // Zero doubles as the "not yet computed" marker for the cached layer mask.
            if (_maskChars == 0)
                _maskChars = LayerMask.GetMask(
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv");
            return _maskChars;
        }

        internal static void ApplyImpact(Player player, ItemDrop.ItemData weapon, float level, float eitrCost)
        {
            var attacker = player as Character;
            if (attacker == null || attacker.IsDead()) return;

            var origin = attacker.transform.position;
            // The radius is at least 0.1 and is used both for the overlap sphere and for the
            // ring's reach.
            float rings      = Mathf.Max(0.1f, Plugin.RpRadius.Value);
            float pushForce  = ComputeKnockback(level, out string tierName);
            float damageMult = Mathf.Max(0f, Plugin.RpDamageMult.Value);
            float staggerMult = Mathf.Max(0f, Plugin.RpStaggerMult.Value);
            // With a zero multiplier the damage stays all zero, so each target gets a push-only
            // hit.
            var baseDamage   = default(HitData.DamageTypes);
            if (damageMult > 0f)
            {
                baseDamage = weapon.GetDamage();
                baseDamage.Modify(damageMult);
            }
            float adrenaline = weapon.m_shared?.m_attack?.m_attackAdrenaline ?? 0f;

            PlayRingVfx(origin, weapon, rings);

            // One character can have several colliders; the set lets each hit object be processed
            // once. The buffer holds 64 colliders and any beyond that are not seen.
            _hitSet.Clear();
            int count = Physics.OverlapSphereNonAlloc(origin, rings, _hitBuf, GetMaskChars(), QueryTriggerInteraction.UseGlobal);
            for (int i = 0; i < count; i++)
            {
                var col = _hitBuf[i];
                if (col == null) continue;
                var go  = Projectile.FindHitObject(col);
                if (go == null) continue;
                if (!_hitSet.Add(go)) continue;

                var target = go.GetComponentInParent<Character>();
                if (target == null) continue;
                if (target == attacker || target.IsDead()) continue;
                if (target.IsPlayer()) continue;
                if (target.IsTamed()) continue;

                // Bosses take damage but no push.
                float effPush = CreatureClassification.Classify(target) == CreatureTier.Boss ? 0f : pushForce;
                float effDmg = ApplyEffect(attacker, target, origin, effPush, baseDamage, staggerMult);
                // Adrenaline is granted only for hits that carried damage.
                if (effDmg > 0f) AdrenalineOnHit.Grant("Repulse", attacker, target, adrenaline);
            }
        }

        /// <summary>
        /// Each tier overwrites the previous one once the level reaches it, so with ascending tiers
        /// the highest reached wins. For example, with tiers 30/50/70 a level of 55 gives the Lv50
        /// knockback, and a level below tier 1 gives 0.
        /// </summary>
        private static float ComputeKnockback(float level, out string tier)
        {
            float push = 0f;
            tier = "Lv30";
            if (level >= Plugin.RpLevelTier1.Value) { push = Plugin.RpKnockbackLv30.Value; tier = "Lv30"; }
            if (level >= Plugin.RpLevelTier2.Value) { push = Plugin.RpKnockbackLv50.Value; tier = "Lv50"; }
            if (level >= Plugin.RpLevelTier3.Value) { push = Plugin.RpKnockbackLv70.Value; tier = "Lv70"; }
            return push;
        }

        private static float ApplyEffect(
            Character attacker, Character target, Vector3 origin, float pushForce,
            HitData.DamageTypes baseDmg, float staggerMult)
        {
            // The push points horizontally away from the burst centre; a target standing exactly
            // at the centre is pushed along the attacker's forward.
            Vector3 dir = target.transform.position - origin;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = attacker.transform.forward;
            dir.Normalize();

            float totalDmg = baseDmg.GetTotalDamage();
            // Each target gets its own clone of the damage. Without damage the stagger multiplier
            // is zeroed too, and the hit can neither be blocked nor dodged.
            var hit = new HitData
            {
                m_damage           = totalDmg > 0f ? baseDmg.Clone() : default,
                m_pushForce        = pushForce,
                m_staggerMultiplier = totalDmg > 0f ? staggerMult : 0f,
                m_blockable        = false,
                m_dodgeable        = false,
                m_skillRaiseAmount = 0f,
                m_point            = target.GetCenterPoint(),
                m_dir              = dir
            };
            hit.SetAttacker(attacker);
            target.Damage(hit);
            // Returns the total before any resistances, which the caller only uses to decide on
            // adrenaline.
            return totalDmg;
        }

        /// <summary>
        /// All effects spawn at the centre, and RepulseRingController slides them outward to the
        /// radius. With 8 points they sit 45 degrees apart.
        /// </summary>
        private static void PlayRingVfx(Vector3 center, ItemDrop.ItemData weapon, float radius)
        {
            int   points   = Mathf.Max(1, Plugin.RpRingPoints.Value);
            float duration = Mathf.Max(0.05f, Plugin.RpRippleDuration.Value);

            var ringHolder = new GameObject("SA_RepulseRing");
            var ctrl = ringHolder.AddComponent<RepulseRingController>();
            bool anySpawned = false;

            for (int i = 0; i < points; i++)
            {
                float angle = 360f / points * i;
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                Vector3 targetPos = center + dir * radius;
                Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir) : Quaternion.identity;

                foreach (var go in SpawnHitEffectOrFallback(weapon, center, rot))
                {
                    if (go == null) continue;
                    ctrl.AddPoint(go, center, targetPos);
                    anySpawned = true;
                }
            }

            // With nothing spawned the empty holder is destroyed at once; otherwise the ring
            // controller destroys it when the motion ends.
            if (anySpawned) ctrl.Begin(duration);
            else Object.Destroy(ringHolder);
        }

        // Hit effects of the weapon's projectile, with fixed prefabs as fallback when it has none.
        private static readonly string[] _fallbackVfxNames =
        {
            "vfx_sledge_iron_hit",
            "sledge_aoe",
            "fx_goblinbrute_groundslam"
        };

        private static GameObject GetHitEffectPrefab(ItemDrop.ItemData weapon)
            => weapon != null ? weapon.m_shared?.m_attack?.m_attackProjectile : null;

        /// <summary>
        /// Uses the hit effects of the weapon's projectile when it has any. Otherwise it takes the
        /// first fallback prefab that ZNetScene knows, with its Aoe components stripped so the
        /// visual deals no damage. Returns an empty array when neither exists.
        /// </summary>
        private static GameObject[] SpawnHitEffectOrFallback(ItemDrop.ItemData weapon, Vector3 pos, Quaternion rot)
        {
            var projGo = GetHitEffectPrefab(weapon);
            var proj = projGo != null ? projGo.GetComponent<Projectile>() : null;
            if (proj != null && proj.m_hitEffects != null && proj.m_hitEffects.HasEffects())
                return proj.m_hitEffects.Create(pos, rot, null, 1f);

            if (ZNetScene.instance != null)
            {
                foreach (var name in _fallbackVfxNames)
                {
                    var prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab == null) continue;
                    var go = Object.Instantiate(prefab, pos, rot);
                    foreach (var aoe in go.GetComponentsInChildren<Aoe>(true))
                        Object.Destroy(aoe);
                    return new[] { go };
                }
            }
            return System.Array.Empty<GameObject>();
        }

        private static readonly Collider[] _hitBuf = new Collider[64];
        private static readonly HashSet<GameObject> _hitSet = new();
    }
}
