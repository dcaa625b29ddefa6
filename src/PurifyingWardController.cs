/*
 * Holds a pending ward cast until the cast animation reaches its hit point, then fires it exactly
 * once. Activation comes from whichever happens first: the attack-trigger or hit animation event,
 * leaving the attack-tagged animator state after entering it, a stagger, dodge or teleport, or a
 * timeout scaled by animator speed. Both animation events are intercepted, so the staff's own
 * attack handling is skipped while a ward is pending. TryActivate's started flag turns later
 * triggers into no-ops, and the component destroys itself, which clears its lock-table entry.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal sealed class PurifyingWardController : MonoBehaviour
    {
        private const float MotionTimeoutSeconds = 2.0f;
        private const float MinAnimSpeedForTimeout = 0.2f;
        private const float MaxAnimSpeedForTimeout = 5.0f;

        private Player _player;
        private Character _ch;
        private float _staminaCost;
        private float _eitrCost;
        private float _healthCost;
        private float _level;
        private bool _startEffectPlayed;
        /// <summary>
        /// Compared against the tag hash of the current animator state to detect the attack motion.
        /// </summary>
        private static readonly int AttackTagHash = ZSyncAnimation.GetHash("attack");
        private float _startTime;
        private bool _started;
        private bool _enteredAttackState;

        internal void Initialize(Player player, float staminaCost, float eitrCost, float healthCost, float level, bool startEffectPlayed)
        {
            _player = player;
            _ch = player;
            _staminaCost = staminaCost;
            _eitrCost = eitrCost;
            _healthCost = healthCost;
            _level = level;
            _startEffectPlayed = startEffectPlayed;
            _startTime = Time.time;
            _started = false;
            _enteredAttackState = false;
            _animator = player.GetComponentInChildren<Animator>();
            PurifyingWardLock.Add(_ch, this);
            enabled = true;
        }

        private Animator _animator;

        private void OnDestroy()
        {
            if (_ch != null) PurifyingWardLock.Unregister(_ch);
        }

        internal bool TryActivate()
        {
            if (_started) return false;
            _started = true;
            PurifyingWardSystem.Activate(_player, _staminaCost, _eitrCost, _healthCost, _level, _startEffectPlayed);
            // Destroying the component runs OnDestroy, which unregisters the lock so a new cast
            // can begin.
            Destroy(this);
            return true;
        }

        private void Update()
        {
            if (_started) return;
            if (_player == null || _ch == null) { Destroy(this); return; }

            if (_ch.IsDead()) { Destroy(this); return; }

            // An interruption still completes the cast rather than cancelling it, so the costs and
            // the cooldown apply.
            bool cancelled = _ch.IsStaggering() || _ch.InDodge() || _ch.IsTeleporting();

            float animSpeed = GetAnimatorSpeed();
            float clampedSpeed = Mathf.Clamp(animSpeed, MinAnimSpeedForTimeout, MaxAnimSpeedForTimeout);
            // A speed of 0.5 gives 4 seconds and a speed of 2 gives 1 second. The clamp keeps the
            // timeout between 0.4 and 10 seconds.
            float motionTimeout = MotionTimeoutSeconds / clampedSpeed;
            bool timedOut = Time.time - _startTime >= motionTimeout;

            if (cancelled || timedOut)
            {
                TryActivate();
                return;
            }

            if (_animator != null)
            {
                var state = _animator.GetCurrentAnimatorStateInfo(0);
                // Leaving the attack state counts only after that state has been seen, so the
                // frames before the trigger takes hold do not fire the cast early.
                bool inAttackState = state.fullPathHash != 0 && state.tagHash == AttackTagHash;
                if (inAttackState) _enteredAttackState = true;
                else if (_enteredAttackState) TryActivate();
            }
        }

        private float GetAnimatorSpeed()
        {
            if (_animator == null) _animator = _player?.GetComponentInChildren<Animator>();
            return _animator != null ? _animator.speed : 1f;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "OnAttackTrigger")]
    internal static class Patch_CharacterAnimEvent_OnAttackTrigger_PurifyingWard
    {
        /// <summary>
        /// Returning false skips the game's attack-trigger handling for this character and fires
        /// the pending ward instead.
        /// </summary>
        private static bool Prefix(Character ___m_character)
        {
            if (___m_character == null) return true;
            if (!PurifyingWardLock.TryGet(___m_character, out var ctrl)) return true;

            ctrl.TryActivate();
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Hit")]
    internal static class Patch_CharacterAnimEvent_Hit_PurifyingWard
    {
        /// <summary>
        /// Same hand-off for the hit event, whichever of the two arrives first.
        /// </summary>
        private static bool Prefix(Character ___m_character)
        {
            if (___m_character == null) return true;
            if (!PurifyingWardLock.TryGet(___m_character, out var ctrl)) return true;

            ctrl.TryActivate();
            return false;
        }
    }
}
