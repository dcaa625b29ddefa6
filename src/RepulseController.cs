/*
 * Lives on the player for the span of one repulse and links the pieces together. Initialize stores
 * the attack data, resolves the motion factors and registers the component in RepulseLock; the
 * Harmony patches then read its factors and route animation hit events to TryFireImpact. Update
 * destroys the component on death, stagger, dodge, teleport or timeout, or once the animator has
 * entered and then left an attack-tagged state. OnDestroy removes the lock.
 */
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal sealed class RepulseController : MonoBehaviour
    {
        /// <summary>
        /// Clamping the animator speed stops extreme values from making the timeout vanishingly
        /// short or very long.
        /// </summary>
        private const float MinAnimSpeedForTimeout = 0.2f;
        private const float MaxAnimSpeedForTimeout = 5f;

        private static readonly int AttackTagHash = ZSyncAnimation.GetHash("attack");

        private Player          _player;
        private Character       _ch;
        private ItemDrop.ItemData _weapon;
        private float _level;
        private float _eitrCost;
        private float _moveFactor;
        private float _rotationFactor;
        private float _startTime;

        private bool _impactApplied;
        private bool _enteredAttackState;

        private Animator _animator;

        internal float MoveFactor     => _moveFactor;
        internal float RotationFactor => _rotationFactor;

        /// <summary>
        /// Must be called right after AddComponent, before the first Update reads these fields.
        /// </summary>
        internal void Initialize(
            Player player, ItemDrop.ItemData weapon,
            float level, float eitrCost)
        {
            _player    = player;
            _ch        = player as Character;
            _weapon    = weapon;
            _level     = level;
            _eitrCost  = eitrCost;
            _startTime = Time.time;

            _impactApplied      = false;
            _enteredAttackState = false;

            _animator = player.GetComponentInChildren<Animator>();

            RepulseMotionFactors.Resolve(out _moveFactor, out _rotationFactor);

            RepulseLock.Add(_ch, this);
            enabled = true;
        }

        private void OnDestroy()
        {
            if (_ch != null) RepulseLock.Unregister(_ch);
        }

        internal bool TryFireImpact()
        {
            // Both the attack-trigger and the hit events can arrive, but the flag allows only one
            // impact per controller.
            if (_impactApplied) return false;
            _impactApplied = true;

            RepulseSystem.ApplyImpact(_player, _weapon, _level, _eitrCost);
            return true;
        }

        private void Update()
        {
            float elapsed = Time.time - _startTime;
            float animSpeed = GetAnimatorSpeed();

            if (_player == null || _ch == null) { Destroy(this); return; }
            if (_ch.IsDead())            { Destroy(this); return; }
            if (_ch.IsStaggering())      { Destroy(this); return; }
            if (_ch.InDodge())           { Destroy(this); return; }
            if (_ch.IsTeleporting())     { Destroy(this); return; }

            float speedForCalc = Mathf.Clamp(animSpeed, MinAnimSpeedForTimeout, MaxAnimSpeedForTimeout);
            // For example, a 2 s limit at animator speed 1.5 times out after about 1.33 s, while a
            // speed of 0.1 is clamped to 0.2 and gives 10 s.
            float dynamicMax   = Mathf.Max(0.1f, Plugin.RpLockMaxDuration.Value) / speedForCalc;
            if (elapsed >= dynamicMax) { Destroy(this); return; }

            if (_animator != null)
            {
                var state   = _animator.GetCurrentAnimatorStateInfo(0);
                // The lock ends only after an attack state was entered and then left, so it
                // survives the frames before the animation starts.
                bool inAtk  = state.fullPathHash != 0 && state.tagHash == AttackTagHash;
                if (inAtk) { _enteredAttackState = true; }
                else if (_enteredAttackState) { Destroy(this); return; }
            }
        }

        /// <summary>
        /// Looks for the animator again if it was missing, and treats speed as 1 when there is
        /// none.
        /// </summary>
        private float GetAnimatorSpeed()
        {
            if (_animator == null)
                _animator = _player?.GetComponentInChildren<Animator>();
            return _animator != null ? _animator.speed : 1f;
        }
    }
}
