/*
 * Drives the spiral thrust, extra delayed hits from a two-handed polearm's secondary attack.
 * OnSecondaryStarted checks the gates and spends the cooldown. It then swaps the animation trigger
 * and stores the swing in static pending fields. TryTrackHit schedules each damaged monster once
 * per swing on a tick controller placed on the local player. The controller's Update calls
 * ApplyTick on an interval. ApplyTick deals each hit under a guard so those hits are not tracked
 * again. OnSwingProcessed and CancelPending end tracking for the swing.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 나선 찌르기 대상 무기: Polearms 스킬의 양손 무기.
    /// </summary>
    internal static class SpiralThrustFilter
    {
        /// <summary>
        /// A null weapon or one without shared data never matches.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            var shared = weapon?.m_shared;
            if (shared == null) return false;
            return shared.m_skillType == Skills.SkillType.Polearms
                && shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        }
    }

    /// <summary>
    /// 나선 찌르기 모션 — Warfare 설치 시 설정된 트리거로 2차 공격 모션을 교체한다.
    /// 재생할 수 없으면 원래 모션을 그대로 두고 한 번만 경고한다.
    /// </summary>
    internal static class SpiralThrustAnim
    {
        private const string WarfareGuid = "Therzie.Warfare";
        /// <summary>
        /// Null until first checked, then caches whether the plugin is loaded.
        /// </summary>
        private static bool? _warfareLoaded;
        /// <summary>
        /// Makes the fallback warning appear at most once per session.
        /// </summary>
        private static bool _warnedFallback;
        /// <summary>
        /// Reflects a private field by its exact name. If it is missing, the chain level is read as
        /// 0.
        /// </summary>
        private static readonly FieldInfo _fCurrentChainLevel = AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");

        internal static void TryOverrideTrigger(Humanoid character, Attack attack)
        {
            if (!IsWarfareLoaded())
            {
                WarnFallback("Warfare 미설치");
                return;
            }
            var motion = Plugin.StMotionName.Value;
            if (string.IsNullOrEmpty(motion))
            {
                WarnFallback("StMotionName 설정값이 비어있음");
                return;
            }
            var zanim = ((Character)character).GetZAnim();
            var animator = character.GetComponentInChildren<Animator>();
            if (zanim == null || animator == null)
            {
                WarnFallback("ZSyncAnimation/Animator 컴포넌트 없음");
                return;
            }
            // The trigger the attack would normally fire is reset before the replacement is set.
            // Otherwise the animator could still play the original secondary.
            var natural = BuildNaturalTrigger(attack);
            if (!string.IsNullOrEmpty(natural)) animator.ResetTrigger(natural);
            zanim.SetTrigger(motion);
        }

        private static void WarnFallback(string reason)
        {
            if (_warnedFallback) return;
            _warnedFallback = true;
            Plugin.Log.LogWarning($"[ST] Warfare 워파이크 모션을 재생하지 못해 아트제 원래 2차 공격 모션으로 대체합니다 ({reason}).");
        }

        /// <summary>
        /// Rebuilds the attack's own trigger name. With animation "atk", three chain levels and
        /// current level 1, this gives "atk1". A single-level attack uses the name unchanged, and
        /// an empty name gives null.
        /// </summary>
        private static string BuildNaturalTrigger(Attack attack)
        {
            var anim = attack.m_attackAnimation;
            if (string.IsNullOrEmpty(anim)) return null;
            if (attack.m_attackChainLevels <= 1) return anim;
            var level = _fCurrentChainLevel != null ? (int)_fCurrentChainLevel.GetValue(attack) : 0;
            return anim + level;
        }

        private static bool IsWarfareLoaded()
        {
            if (_warfareLoaded.HasValue) return _warfareLoaded.Value;
            // Checked once against the chainloader's plugin list and cached from then on.
            _warfareLoaded = Chainloader.PluginInfos.ContainsKey(WarfareGuid);
            return _warfareLoaded.Value;
        }
    }

    /// <summary>
    /// 나선 찌르기 — 폴암 2차 공격이 적중한 몬스터에게 스킬 레벨에 따라 추가 타격을 예약한다.
    /// </summary>
    internal static class SpiralThrustSystem
    {
        /// <summary>
        /// The pending fields carry one swing's data from OnSecondaryStarted to TryTrackHit. Only
        /// _pending and _pendingWeapon are reset when the swing ends.
        /// </summary>
        private static bool _pending;
        private static ZDOID _pendingAttackerZdoid;
        private static ItemDrop.ItemData _pendingWeapon;
        private static int _pendingExtraHits;
        private static float _pendingStaggerMultiplier;
        /// <summary>
        /// Set while ApplyTick deals damage, so its own hits are not scheduled again.
        /// </summary>
        private static bool _isApplyingTick;
        /// <summary>
        /// Cleared at each swing start, so a monster is scheduled at most once per swing.
        /// </summary>
        private static readonly HashSet<Character> _scheduledThisSwing = new HashSet<Character>();

        internal static void OnSecondaryStarted(Humanoid humanoid, Attack attack)
        {
            if (!Plugin.StEnable.Value) return;
            if (attack == null) return;

            var weapon = humanoid.GetCurrentWeapon();
            if (!SpiralThrustFilter.Matches(weapon)) return;

            var owner = (Character)humanoid;
            if (!owner.IsOwner()) return;

            var player = humanoid as Player;
            if (player is null) return;

            // A minimum of 0 or less skips the skill check.
            if (Plugin.StMinSkillLevel.Value > 0f
                && player.GetSkillLevel(Skills.SkillType.Polearms) < Plugin.StMinSkillLevel.Value)
                return;

            // Checked before TryConsume, so a blocked attempt never starts the cooldown.
            if (SpiralThrustCooldown.IsOnCooldown(owner) || SkillLimitSystem.ShouldBlock(owner, "SpiralThrust")) return;

            var icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            if (!SpiralThrustCooldown.TryConsume(owner, Plugin.StCooldown.Value, icon)) return;

            // Changes the swing to a horizontal attack before the animation override.
            attack.m_attackType = Attack.AttackType.Horizontal;
            SpiralThrustAnim.TryOverrideTrigger(humanoid, attack);
            SaVfx.PlayAdrenaline1(player.transform.position);

            var level = SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Polearms);
            var extraHits = ComputeExtraHits(level);
            _scheduledThisSwing.Clear();
            _pending = true;
            _pendingAttackerZdoid = owner.GetZDOID();
            _pendingWeapon = weapon;
            _pendingExtraHits = extraHits;
            // The swing's stagger multiplier is reused by every scheduled tick.
            _pendingStaggerMultiplier = attack.m_staggerMultiplier;
        }

        /// <summary>
        /// Thresholds are tested from highest to lowest, and anything below StHitLevel2 still gets
        /// 1. With thresholds 20/40/60/80, level 55 gives 3.
        /// </summary>
        private static int ComputeExtraHits(float level)
        {
            if (level >= Plugin.StHitLevel5.Value) return 5;
            if (level >= Plugin.StHitLevel4.Value) return 4;
            if (level >= Plugin.StHitLevel3.Value) return 3;
            if (level >= Plugin.StHitLevel2.Value) return 2;
            return 1;
        }

        internal static void OnSwingProcessed()
        {
            _pending = false;
            _pendingWeapon = null;
        }

        internal static void CancelPending()
        {
            _pending = false;
            _pendingWeapon = null;
        }

        internal static void TryTrackHit(Character target, ref HitData hit)
        {
            if (_isApplyingTick) return;
            if (!Plugin.StEnable.Value || !_pending) return;
            if (_pendingExtraHits <= 0 || _pendingWeapon == null) return;
            // Only hits from the attacker that started the swing count.
            if (hit.m_attacker != _pendingAttackerZdoid) return;
            if (target == null || target.IsDead() || target.IsPlayer()) return;
            if (hit.m_damage.GetTotalDamage() <= 0f) return;
            // HashSet.Add returns false for a target already scheduled this swing.
            if (!_scheduledThisSwing.Add(target)) return;

            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            // The controller lives on the local player, not on the attacker found by ZDOID.
            var controller = SpiralThrustTickController.GetOrAdd(localPlayer);
            controller.ScheduleTarget(target, _pendingExtraHits, _pendingWeapon, _pendingStaggerMultiplier);
        }

        /// <summary>
        /// Damage is the weapon damage × StTickDamageMult × a random skill factor. A 60-damage
        /// weapon with mult 0.3 and factor 0.9 gives 16.2. The value returned is that total before
        /// the target's own reductions.
        /// </summary>
        internal static float ApplyTick(Player player, Character target, ItemDrop.ItemData weapon, float staggerMultiplier)
        {
            if (player == null || target == null || target.IsDead()) return 0f;

            var attacker = (Character)player;
            var damage = weapon.GetDamage();
            damage.Modify(Plugin.StTickDamageMult.Value * attacker.GetRandomSkillFactor(Skills.SkillType.Polearms));
            var total = damage.GetTotalDamage();

            var hit = new HitData();
            hit.m_damage = damage;
            hit.m_skill = Skills.SkillType.Polearms;
            // Unlike the spear-pin bonus, ticks can be blocked or dodged and carry the weapon's
            // push force.
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_pushForce = weapon.m_shared.m_attackForce;
            hit.m_staggerMultiplier = staggerMultiplier;
            hit.m_point = target.GetCenterPoint();
            var dir = target.GetCenterPoint() - attacker.transform.position;
            dir.y = 0f;
            // The direction is flattened to horizontal. If the target is almost directly above or
            // below the attacker, the attacker's facing is used instead.
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : attacker.transform.forward;
            hit.SetAttacker(attacker);

            _isApplyingTick = true;
            try
            {
                target.Damage(hit);
            }
            finally
            {
                // Reset in finally, so one failed tick cannot keep suppressing tracking.
                _isApplyingTick = false;
            }

            // Adrenaline comes from the weapon's secondary attack setting, or 0 if that is
            // missing.
            AdrenalineOnHit.Grant("SpiralThrust", attacker, target,
                weapon.m_shared?.m_secondaryAttack?.m_attackAdrenaline ?? 0f);
            weapon.m_shared?.m_hitEffect.Create(hit.m_point, Quaternion.LookRotation(hit.m_dir), target.transform, 1f, -1, default(ZDOID));
            return total;
        }
    }

    /// <summary>
    /// 예약된 추가 타격을 간격마다 적용하는 컴포넌트. 대상이 없어지면 스스로 제거된다.
    /// </summary>
    internal sealed class SpiralThrustTickController : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// A target hit by two swings gets two separate entries, each with its own count.
        /// </summary>
        private readonly List<TargetState> _targets = new List<TargetState>();

        private sealed class TargetState
        {
            public Character Target;
            public int HitsLeft;
            public float NextTime;
            public ItemDrop.ItemData Weapon;
            public float StaggerMultiplier;
        }

        internal static SpiralThrustTickController GetOrAdd(Player player)
        {
            var go = player.gameObject;
            // Reuses the existing component. The player reference is refreshed on each call.
            var controller = go.GetComponent<SpiralThrustTickController>() ?? go.AddComponent<SpiralThrustTickController>();
            controller._player = player;
            return controller;
        }

        internal void ScheduleTarget(Character target, int extraHits, ItemDrop.ItemData weapon, float staggerMultiplier)
        {
            _targets.Add(new TargetState
            {
                Target = target,
                HitsLeft = extraHits,
                NextTime = Time.time + Mathf.Max(0.05f, Plugin.StTickInterval.Value),
                Weapon = weapon,
                StaggerMultiplier = staggerMultiplier
            });
        }

        private void Update()
        {
            // The controller removes itself when its player is gone or dead, and the queued hits
            // are dropped.
            if (_player == null || ((Character)_player).IsDead())
            {
                Destroy(this);
                return;
            }

            // Iterates backward so RemoveAt does not skip the next entry.
            for (var i = _targets.Count - 1; i >= 0; i--)
            {
                var state = _targets[i];
                if (state.Target == null || state.Target.IsDead())
                {
                    _targets.RemoveAt(i);
                    continue;
                }
                if (Time.time < state.NextTime) continue;

                SpiralThrustSystem.ApplyTick(_player, state.Target, state.Weapon, state.StaggerMultiplier);
                state.HitsLeft--;
                // An entry with 2 hits left ticks now, then once more one interval later, then is
                // removed.
                if (state.HitsLeft <= 0)
                    _targets.RemoveAt(i);
                else
                    state.NextTime = Time.time + Mathf.Max(0.05f, Plugin.StTickInterval.Value);
            }

            // An empty controller destroys itself. GetOrAdd adds a new one on the next schedule.
            if (_targets.Count == 0) Destroy(this);
        }
    }
}
