/*
 * A per-cast component holds the game's own summon-staff attack back while the caster's attack
 * motion plays, then starts a chain of summon detonations. Initialize registers the controller in
 * SummonBurstLock. While it is registered, the two Harmony prefixes on CharacterAnimEvent call
 * TryStartBurst and skip the original method. Update starts the burst early on interruption or
 * timeout, or when the attack-tagged state is left. TryStartBurst runs only once: it hands the
 * target list to SummonBurstSystem.StartChain, which attaches a SummonBurstChainRunner. That
 * runner detonates one target per interval.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Lives on the caster's GameObject for a single cast. Destroying it, by any path, releases the
    /// lock through OnDestroy.
    /// </summary>
    internal sealed class SummonBurstController : MonoBehaviour
    {
        /// <summary>
        /// Base timeout at animator speed 1. Update divides it by the clamped speed, so speed 2
        /// gives 1 second, and speed 0.1, clamped to 0.2, gives 10 seconds.
        /// </summary>
        private const float MotionTimeoutSeconds = 2f;

        private const float MinAnimSpeedForTimeout = 0.2f;

        /// <summary>
        /// Upper clamp: at speed 10 the timeout becomes 2 / 5 = 0.4 seconds instead of 0.2.
        /// </summary>
        private const float MaxAnimSpeedForTimeout = 5f;

        private Player _player;

        private Character _ch;

        private string _staffName;

        private List<Character> _targets;

        private float _startTime;

        /// <summary>
        /// Set by the first TryStartBurst call. Destroy only takes effect after the current frame,
        /// so this flag is what stops a second chain when several triggers arrive in the same
        /// frame.
        /// </summary>
        private bool _started;

        /// <summary>
        /// True from the first frame the animator is seen in an attack-tagged state. Leaving that
        /// state afterwards starts the burst.
        /// </summary>
        private bool _enteredAttackState;

        private static readonly int AttackTagHash = ZSyncAnimation.GetHash("attack");

        private Animator _animator;

        internal void Initialize(Player player, string staffName, List<Character> targets)
        {
            _player = player;
            // The same object typed as Character, used for the lock key and the state queries.
            _ch = player;
            _staffName = staffName;
            _targets = targets;
            _startTime = Time.time;
            _started = false;
            _enteredAttackState = false;
            // May be null here; GetAnimatorSpeed retries the lookup each frame until an animator
            // is found.
            _animator = player.GetComponentInChildren<Animator>();

            // 발동 동안 게임의 1차 투사체/AoE 발동을 차단한다(잠금).
            SummonBurstLock.Add(_ch, this);

            enabled = true;
        }

        private void OnDestroy()
        {
            if (_ch != null)
            {
                // 연쇄 폭발 정상 완료 여부와 관계없이 잠금을 반드시 해제한다.
                SummonBurstLock.Unregister(_ch);
            }
        }

        /// <summary>
        /// Returns true only for the call that actually starts the chain. The controller then
        /// removes itself, and OnDestroy drops the lock once the frame ends.
        /// </summary>
        internal bool TryStartBurst()
        {
            if (_started)
            {
                return false;
            }

            _started = true;
            SummonBurstSystem.StartChain(_player, _staffName, _targets);
            Destroy(this);
            return true;
        }

        private void Update()
        {
            if (_started)
            {
                return;
            }

            // A missing or dead caster ends the cast without any detonation, though OnDestroy
            // still releases the lock.
            if (_player == null || _ch == null)
            {
                Destroy(this);
                return;
            }

            if (_ch.IsDead())
            {
                Destroy(this);
                return;
            }

            // 상태이상/회피/순간이동: 모션이 무력화될 수 있으니 그 프레임에 폭발시킨다.
            var interrupted = _ch.IsStaggering() || _ch.InDodge() || _ch.IsTeleporting();

            var animSpeed = GetAnimatorSpeed();
            var clampedSpeed = Mathf.Clamp(animSpeed, MinAnimSpeedForTimeout, MaxAnimSpeedForTimeout);
            var timeoutSeconds = MotionTimeoutSeconds / clampedSpeed;
            // Elapsed time is measured from Initialize, so a motion that never begins still ends
            // in a burst.
            var timedOut = Time.time - _startTime >= timeoutSeconds;

            if (interrupted || timedOut)
            {
                TryStartBurst();
                return;
            }

            // 모션 시작 대기 — 캐스터의 실제 애니메이터가 'attack' 태그 상태에 들어가는지만 본다.
            if (_animator != null)
            {
                var st = _animator.GetCurrentAnimatorStateInfo(0);
                // A fullPathHash of zero is treated as no valid state, so an uninitialized layer
                // never counts as attacking.
                var inAttack = st.fullPathHash != 0 && st.tagHash == AttackTagHash;
                if (inAttack)
                {
                    _enteredAttackState = true;
                }
                else if (_enteredAttackState)
                {
                    // Fires on the first frame after the attack state ends. This covers motions
                    // that finish without raising either animation event.
                    TryStartBurst();
                }
            }
        }

        private float GetAnimatorSpeed()
        {
            if (_animator == null)
            {
                _animator = _player?.GetComponentInChildren<Animator>();
            }

            // Without an animator the speed defaults to 1, giving the plain 2-second timeout.
            return _animator != null ? _animator.speed : 1f;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "OnAttackTrigger")]
    internal static class Patch_CharacterAnimEvent_OnAttackTrigger_SummonBurst
    {
        /// <summary>
        /// Harmony injects the private m_character field. Returning false skips the original
        /// OnAttackTrigger, so while this caster holds the lock the game's own primary projectile
        /// or area effect is not spawned.
        /// </summary>
        private static bool Prefix(Character ___m_character)
        {
            if (___m_character == null)
            {
                return true;
            }

            if (!SummonBurstLock.TryGet(___m_character, out var controller))
            {
                return true;
            }

            // 게임의 1차 공격 투사체 발사 시점 → 완충 없이 즉시 연쇄 시작.
            controller.TryStartBurst();

            // 게임의 원본 투사체·AoE 발동을 막아 이중 발동을 없앤다(잠금 활성 중에만 스킵).
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Hit")]
    internal static class Patch_CharacterAnimEvent_Hit_SummonBurst
    {
        /// <summary>
        /// Same interception as the OnAttackTrigger prefix, for attacks that fire through Hit.
        /// </summary>
        private static bool Prefix(Character ___m_character)
        {
            if (___m_character == null)
            {
                return true;
            }

            // Hit()으로 직접 발사되는 공격도 잠금 중이면 똑같이 가로채고 원본을 막는다.
            if (!SummonBurstLock.TryGet(___m_character, out var controller))
            {
                return true;
            }

            controller.TryStartBurst();
            return false;
        }
    }

    /// <summary>
    /// Detonates the targets one per interval in list order, which CollectTargets sorted
    /// nearest-first. It removes itself after the last target or when the caster is gone.
    /// </summary>
    internal sealed class SummonBurstChainRunner : MonoBehaviour
    {
        private Player _caster;

        private List<Character> _targets;

        private int _index;

        private float _nextAt;

        private float _interval;

        internal void Initialize(Player caster, List<Character> targets, float interval)
        {
            _caster = caster;
            _targets = targets;
            _index = 0;
            // The floor keeps _nextAt strictly ahead of the current time after each detonation; at
            // most one target is detonated per frame either way.
            _interval = Mathf.Max(0.01f, interval);
            // Starting at the current time makes the first detonation happen on the first Update.
            // With 3 targets and a 0.5 s interval, they go off at about 0, 0.5 and 1.0 seconds.
            _nextAt = Time.time;
            enabled = true;
        }

        private void Update()
        {
            if (_caster == null)
            {
                Destroy(this);
                return;
            }

            // An empty list ends the runner without detonating anything.
            if (_index >= _targets.Count)
            {
                Destroy(this);
                return;
            }

            if (Time.time < _nextAt)
            {
                return;
            }

            // Detonate catches its own exceptions, so one failing target does not stop the rest of
            // the chain.
            SummonBurstSystem.Detonate(_caster, _targets[_index]);
            _index++;
            _nextAt = Time.time + _interval;

            if (_index >= _targets.Count)
            {
                Destroy(this);
            }
        }
    }
}
