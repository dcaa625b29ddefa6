/*
 * Runs the unarmed special attack in two phases that share one static pending slot. When a
 * secondary attack starts, OnSecondaryStarted checks the weapon, owner and skill, starts the
 * cooldown, swaps the animation trigger and stores the attack. It also sets the animation speed,
 * which the CustomFixedUpdate postfix reapplies until the attack ends. ExecuteIfQueued, called
 * with that same Attack object, hits every valid target in a sphere ahead of the player, raises
 * the Unarmed skill once and spawns a scaled effect. ShouldBlockForCooldown repeats the activation
 * checks to tell whether a secondary attack should be blocked while the cooldown or the skill
 * limit applies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SpecialAttackPlugin
{
    internal static class DoomFistFilter
    {
        // Unarmed 스킬 무기만 대상.
        internal static bool Matches(ItemDrop.ItemData weapon) =>
            weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Unarmed;
    }

    /// <summary>
    /// Cooldown per character in a weak table, so state goes away with the character and never has
    /// to be removed.
    /// </summary>
    internal static class DoomFistCooldown
    {
        private sealed class State
        {
            /// <summary>
            /// In ZNet seconds, or Time.timeAsDouble when ZNet is not running.
            /// </summary>
            public double    ReadyAt;
            public float     Duration;
            public Sprite    Icon;
        }

        private static readonly ConditionalWeakTable<Character, State> _states
            = new ConditionalWeakTable<Character, State>();

        /// <summary>
        /// A cooldown of 0 or less always succeeds and records nothing. While cooling it returns
        /// false and changes nothing. Example: now 100 with cooldown 5 sets ReadyAt 105.
        /// </summary>
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            if (cooldown <= 0f) return true;
            State s = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            if (now < s.ReadyAt) return false;
            s.ReadyAt  = now + cooldown;
            s.Duration = cooldown;
            s.Icon     = icon;
            return true;
        }

        /// <summary>
        /// True only while time remains. A character with no state gets no entry created here.
        /// </summary>
        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            if (!_states.TryGetValue(c, out State s)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            float  remaining = (float)Math.Max(0.0, s.ReadyAt - now);
            if (remaining <= 0f) return false;
            entry = new CooldownEntry { Icon = s.Icon, Remaining = remaining, Duration = s.Duration };
            return true;
        }
    }

    // 공격 애니메이션 트리거를 `knife_secondary`로 교체.
    internal static class DoomFistAnim
    {
        internal const string Trigger = "knife_secondary";

        internal static void OverrideTrigger(Humanoid humanoid, Attack attack)
        {
            // The out result of the override is discarded.
            WeaponAttackTrigger.OverrideTrigger(humanoid, attack, Trigger, out _);
        }
    }

    internal static class DoomFistSystem
    {
        /// <summary>
        /// Filled lazily; 0 means the mask has not been built yet.
        /// </summary>
        private static int _maskChars;

        // 대기 중인 범위 공격 정보.
        private static bool _pending;
        private static Attack _pendingAttack;
        private static Player _pendingPlayer;
        private static ItemDrop.ItemData _pendingWeapon;
        private static float _pendingLevel;
        private static float _pendingCooldown;

        /// <summary>
        /// Animation speed state for one player at a time; the fixed-update hook reads it and
        /// clears it once the attack ends.
        /// </summary>
        private static Player _speedPlayer;
        private static ZSyncAnimation _speedZanim;
        private static bool _speedApplied;
        /// <summary>
        /// Limits the missing-effect warning to one log line.
        /// </summary>
        private static bool _vfxWarningLogged;

        private static int GetMaskChars()
        {
            if (_maskChars == 0) _maskChars = LayerMask.GetMask(
                "character", "character_net", "character_ghost", "hitbox", "character_noenv");
            return _maskChars;
        }

        /// <summary>
        /// True only when the special would otherwise fire: the feature is on, the weapon is
        /// unarmed, the owner is a player, the key condition holds and the skill is high enough.
        /// Then the cooldown or SkillLimitSystem decides. Every other case returns false, so
        /// ordinary attacks go ahead.
        /// </summary>
        internal static bool ShouldBlockForCooldown(Humanoid humanoid)
        {
            if (!Plugin.DfEnable.Value) return false;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!DoomFistFilter.Matches(weapon)) return false;
            Character c = humanoid;
            if (!c.IsOwner()) return false;
            if (!(humanoid is Player player)) return false;
            // With no special key set, the check applies to every unarmed secondary attack;
            // otherwise it applies only while SpecialInput.Active is set.
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;
            if (Plugin.DfMinSkillLevel.Value > 0f
                && player.GetSkillLevel(Skills.SkillType.Unarmed) < Plugin.DfMinSkillLevel.Value) return false;
            return DoomFistCooldown.CollectEntry(c, out _) || SkillLimitSystem.ShouldBlock(c, "DoomFist");
        }

        /// <summary>
        /// Turns a started unarmed secondary attack into the queued area attack. Nothing is queued
        /// if any check fails or the cooldown cannot be consumed.
        /// </summary>
        internal static void OnSecondaryStarted(Humanoid humanoid, Attack attack)
        {
            if (!Plugin.DfEnable.Value) return;
            if (attack == null) return;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!DoomFistFilter.Matches(weapon)) return;
            Character c = humanoid;
            if (!c.IsOwner()) return;
            if (!(humanoid is Player player)) return;
            if (Plugin.DfMinSkillLevel.Value > 0f && player.GetSkillLevel(Skills.SkillType.Unarmed) < Plugin.DfMinSkillLevel.Value) return;

            // The level is clamped to 1..100 so ComputeCooldown's t stays between 0 and 1.
            float level = Mathf.Clamp(SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Unarmed), 1f, 100f);
            float cooldown = ComputeCooldown(level);
            Sprite icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            // The CollectEntry check leaves early while cooling, before TryConsume records a new
            // cooldown.
            if (DoomFistCooldown.CollectEntry(c, out _) || !DoomFistCooldown.TryConsume(c, cooldown, icon)) return;

            attack.m_attackType = Attack.AttackType.None;
            DoomFistAnim.OverrideTrigger(humanoid, attack);
            // A single slot: a second start before ExecuteIfQueued runs overwrites the first.
            _pending = true;
            _pendingAttack = attack;
            _pendingPlayer = player;
            _pendingWeapon = weapon;
            _pendingLevel = level;
            _pendingCooldown = cooldown;
            ApplyAnimSpeed(player);
        }

        // 공격 애니메이션 속도를 ZSyncAnimation으로 설정.
        private static void ApplyAnimSpeed(Player player)
        {
            _speedZanim = ((Character)player).GetZAnim();
            _speedPlayer = player;
            _speedApplied = true;
            _speedZanim?.SetSpeed(Plugin.DfAnimationSpeed.Value);
        }

        // CharacterAnimEvent.CustomFixedUpdate Postfix — 공격 중에는 매 프레임 Animator.speed 재설정.
        internal static void ApplyFixedUpdateOverride(Character character, Animator animator)
        {
            // Only the player stored by ApplyAnimSpeed is affected. The override clears itself
            // once that player dies or leaves the attack.
            if (!_speedApplied || _speedPlayer == null) return;
            if (!ReferenceEquals(character, _speedPlayer)) return;
            if (character.IsDead() || !character.InAttack())
            {
                _speedApplied = false;
                _speedPlayer = null;
                _speedZanim = null;
                return;
            }
            float desiredSpeed = Plugin.DfAnimationSpeed.Value;
            if (animator != null) animator.speed = desiredSpeed;
            _speedZanim?.SetSpeed(desiredSpeed);
        }

        /// <summary>
        /// Geometric interpolation between the level 1 and level 100 cooldowns. Example: 10 and 2.5
        /// at level 50.5 give t 0.5 and 10 × 0.5 = 5 seconds; both ends are at least 0.1.
        /// </summary>
        private static float ComputeCooldown(float level)
        {
            float hi = Mathf.Max(0.1f, Plugin.DfCooldownLv1.Value);
            float lo = Mathf.Max(0.1f, Plugin.DfCooldownLv100.Value);
            float t = (level - 1f) / 99f;
            return hi * Mathf.Pow(lo / hi, t);
        }

        internal static void ExecuteIfQueued(Humanoid humanoid, Attack attack)
        {
            // Only the exact Attack instance queued by OnSecondaryStarted triggers the area hit.
            if (!_pending || !ReferenceEquals(attack, _pendingAttack)) return;
            // The slot is cleared before the checks below, so a failed run leaves no stale
            // references.
            _pending = false;
            _pendingAttack = null;

            Player player = _pendingPlayer;
            ItemDrop.ItemData weapon = _pendingWeapon;
            float level = _pendingLevel;
            float cooldown = _pendingCooldown;
            _pendingPlayer = null;
            _pendingWeapon = null;

            if (player == null || weapon == null) return;
            Character attacker = player;
            if (attacker == null || attacker.IsDead()) return;

            Vector3 forward = attacker.transform.forward;
            forward.y = 0f;
            // Falls back to world forward when the flattened facing is almost zero.
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();

            Vector3 center = attacker.transform.position + forward * Mathf.Max(0f, Plugin.DfImpactDistance.Value);
            // The impact point sits DfImpactDistance ahead and snaps to ground found up to 8 m
            // below the attacker-relative start; with no ground it takes the attacker's height.
            if (Physics.Raycast(center + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 10f, _groundMask))
                center.y = ground.point.y;
            else center.y = attacker.transform.position.y;

            float skillFactor = attacker.GetRandomSkillFactor(Skills.SkillType.Unarmed);
            HitData.DamageTypes damage = weapon.GetDamage();
            // Weapon damage is scaled by a random skill factor times DfDamageMult, clamped at 0.
            damage.Modify(skillFactor * Mathf.Max(0f, Plugin.DfDamageMult.Value));

            float attackForce = weapon.m_shared?.m_attackForce ?? 0f;
            float pushForce = attackForce * Mathf.Max(0f, Plugin.DfKnockbackMult.Value);

            int hit = 0;
            int bossHit = 0;
            // One character can have several colliders, so each hit object is counted once.
            HashSet<GameObject> seen = new HashSet<GameObject>();
            // The 32-slot buffer caps the colliders checked per attack; any beyond 32 are not
            // returned.
            int n = Physics.OverlapSphereNonAlloc(center, Mathf.Max(0.1f, Plugin.DfRadius.Value), _hitBuf,
                GetMaskChars(), QueryTriggerInteraction.UseGlobal);
            for (int i = 0; i < n; i++)
            {
                Collider cd = _hitBuf[i];
                if (cd == null) continue;
                GameObject go = Projectile.FindHitObject(cd);
                if (go == null || !seen.Add(go)) continue;
                Character target = go.GetComponentInParent<Character>();
                if (target == null) continue;
                if (target == attacker || target.IsDead()) continue;

                bool targetIsEnemy = BaseAI.IsEnemy(attacker, target)
                    || (target.GetBaseAI() != null && target.GetBaseAI().IsAggravatable());
                // Without PVP only enemies or aggravatable creatures are hit; with PVP every
                // living non-self character in range is hit.
                if (!attacker.IsPVPEnabled() && !targetIsEnemy) continue;

                bool boss = target.IsBoss();
                // Bosses take the damage but no push.
                ApplyHit(attacker, target, damage, boss ? 0f : pushForce, center, attack);
                hit++;
                if (boss) bossHit++;
            }

            // 하나 이상 적중 시 공격의 스킬 상승량만큼 Unarmed 스킬 상승.
            if (hit > 0)
                attacker.RaiseSkill(Skills.SkillType.Unarmed, attack != null ? attack.m_raiseSkillAmount : 1f);
            // The effect spawns whether or not anything was hit.
            SpawnImpactVfx(center, forward);
        }

        /// <summary>
        /// Builds an unblockable, undodgeable hit pushed outward from the impact center and grants
        /// adrenaline for each target.
        /// </summary>
        private static void ApplyHit(Character attacker, Character target, HitData.DamageTypes dmg,
            float pushForce, Vector3 origin, Attack attack)
        {
            HitData hit = new HitData();
            hit.m_damage = dmg;
            hit.m_skill = Skills.SkillType.Unarmed;
            hit.m_staggerMultiplier = attack != null ? attack.m_staggerMultiplier : 1f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            // 개별 적중으로는 스킬이 오르지 않도록 0.
            hit.m_skillRaiseAmount = 0f;
            hit.m_point = target.GetCenterPoint();
            Vector3 kdir = target.GetCenterPoint() - origin;
            kdir.y = 0f;
            // Falls back to the attacker's forward when the target is almost at the center.
            hit.m_dir = kdir.sqrMagnitude > 0.001f ? kdir.normalized : attacker.transform.forward;
            hit.m_pushForce = pushForce;
            hit.SetAttacker(attacker);
            target.Damage(hit);
            AdrenalineOnHit.Grant("DoomFist", attacker, target, attack != null ? attack.m_attackAdrenaline : 0f);
        }

        /// <summary>
        /// Spawns the first prefab from _vfxNames that the scene has, scaled by DfRadius / AsRadius
        /// (example: 6 / 4 = 1.5). A warning is logged once if no prefab is found.
        /// </summary>
        private static void SpawnImpactVfx(Vector3 origin, Vector3 forward)
        {
            float scale = Mathf.Max(0.01f, Plugin.DfRadius.Value) / Mathf.Max(0.01f, Plugin.AsRadius.Value);
            Quaternion rot = forward.sqrMagnitude > 0.001f ? Quaternion.LookRotation(forward) : Quaternion.identity;

            if (ZNetScene.instance != null)
            {
                foreach (string name in _vfxNames)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab == null) continue;
                    GameObject fx = UnityEngine.Object.Instantiate(prefab, origin, rot);
                    fx.transform.localScale = Vector3.one * scale;
                    ScaleParticleSystems(fx, scale);
                    // The copy's own Aoe components are destroyed, so all damage comes from
                    // ExecuteIfQueued.
                    foreach (Aoe aoe in fx.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.Destroy(aoe);
                    foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                        ps.gameObject.SetActive(_allowedSubVfx.Contains(ps.gameObject.name));
                    return;
                }
            }

            if (!_vfxWarningLogged)
            {
                _vfxWarningLogged = true;
                Plugin.Log.LogWarning("[DF] 범위공격 이펙트 프리팹을 찾지 못함(Aftershock 공용 이펙트 미탐색)");
            }
        }

        // 파티클 크기·속도·형태를 배율만큼 조정.
        private static void ScaleParticleSystems(GameObject obj, float scale)
        {
            // At a scale of 1 nothing changes, so the loop is skipped.
            if (Mathf.Approximately(scale, 1f)) return;
            foreach (ParticleSystem ps in obj.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                if (main.startSize3D)
                {
                    main.startSizeX = ScaleCurve(main.startSizeX, scale);
                    main.startSizeY = ScaleCurve(main.startSizeY, scale);
                    main.startSizeZ = ScaleCurve(main.startSizeZ, scale);
                }
                else
                {
                    main.startSize = ScaleCurve(main.startSize, scale);
                }
                main.startSpeed = ScaleCurve(main.startSpeed, scale);

                ParticleSystem.ShapeModule shape = ps.shape;
                if (shape.enabled)
                {
                    shape.radius *= scale;
                    shape.scale *= scale;
                    shape.position *= scale;
                }

                ParticleSystem.TrailModule trails = ps.trails;
                if (trails.enabled) trails.widthOverTrail = ScaleCurve(trails.widthOverTrail, scale);

                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    renderer.lengthScale *= scale;
                    renderer.velocityScale *= scale;
                }
            }
        }

        /// <summary>
        /// MinMaxCurve is a struct, so the scaled copy is returned and has to be assigned back, as
        /// ScaleParticleSystems does. Constant modes multiply the values; curve modes multiply
        /// curveMultiplier.
        /// </summary>
        private static ParticleSystem.MinMaxCurve ScaleCurve(ParticleSystem.MinMaxCurve curve, float scale)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    curve.constant *= scale;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= scale;
                    curve.constantMax *= scale;
                    break;
                case ParticleSystemCurveMode.Curve:
                case ParticleSystemCurveMode.TwoCurves:
                    curve.curveMultiplier *= scale;
                    break;
            }
            return curve;
        }

        /// <summary>
        /// Shared by every call; ExecuteIfQueued reads only the first n entries.
        /// </summary>
        private static readonly Collider[] _hitBuf = new Collider[32];
        private static readonly int _groundMask = LayerMask.GetMask(
            "terrain", "Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        /// <summary>
        /// Order sets preference: the first name the scene has is used.
        /// </summary>
        private static readonly string[] _vfxNames = { "vfx_sledge_iron_hit", "sledge_aoe", "fx_goblinbrute_groundslam" };
        private static readonly HashSet<string> _allowedSubVfx = new HashSet<string>
        {
            "Cloud", "vfx_troll_rock_destroyed", "waves"
        };
    }

    // 공격 애니메이션 속도를 매 프레임 재적용.
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    internal static class Patch_CharacterAnimEvent_DoomFistSpeed
    {
        /// <summary>
        /// Harmony fills the ___ parameters from the private fields of the same names on the
        /// CharacterAnimEvent instance.
        /// </summary>
        private static void Postfix(Character ___m_character, Animator ___m_animator)
        {
            DoomFistSystem.ApplyFixedUpdateOverride(___m_character, ___m_animator);
        }
    }
}
