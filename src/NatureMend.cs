/*
 * Drives a healing skill for BepInEx/Harmony: a controller attached to the player watches the
 * attack animation and starts the heal once, and a session component then heals a list of
 * characters in timed ticks. While the controller is registered in NatureMendLock, the Harmony
 * patches replace the attack movement and rotation factors with its resolved values. They also
 * swallow the attack-trigger and hit animation events, turning them into the heal start. The
 * controller unregisters itself when destroyed. The session puts the caster in the active state
 * while it runs and into cooldown when it ends.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 공격 애니메이션 도중 로컬 플레이어에게 붙어 완료 시점을 감지합니다.
    /// </summary>
    internal sealed class NatureMendController : MonoBehaviour
    {
        /// <summary>
        /// Matched against the current state's tagHash so that only states tagged "attack" count as
        /// the attack animation.
        /// </summary>
        static readonly int AttackTagHash = ZSyncAnimation.GetHash("attack");
        /// <summary>
        /// The animator speed is clamped to these bounds before it divides the timeout, so a
        /// near-zero or extreme speed cannot make the wait unbounded or instant.
        /// </summary>
        const float MinAnimSpeedForTimeout = 0.2f;
        const float MaxAnimSpeedForTimeout = 5f;

        Player _player;
        Character _ch;
        ItemDrop.ItemData _weapon;
        float _level;
        float _eitrAmount;
        float _moveFactor;
        float _rotationFactor;
        float _startTime;
        bool _healStarted;
        /// <summary>
        /// Set once an attack-tagged state has been seen, so that leaving that state afterwards can
        /// be read as the animation finishing.
        /// </summary>
        bool _enteredAttackState;
        Animator _animator;

        internal float MoveFactor     { get { return _moveFactor; } }
        internal float RotationFactor { get { return _rotationFactor; } }

        /// <summary>
        /// Assumes player is non-null because it is dereferenced directly, and restarts the timeout
        /// clock at Time.time.
        /// </summary>
        internal void Initialize( Player player, ItemDrop.ItemData weapon, float level, float eitrAmount )
        {
            _player     = player;
            _ch         = player;
            _weapon     = weapon;
            _level      = level;
            _eitrAmount = eitrAmount;
            _startTime  = Time.time;
            _healStarted = false;
            _enteredAttackState = false;
            _animator   = player.GetComponentInChildren<Animator>();

            // The factors are resolved before the lock registration, so the speed-factor patches
            // never read unset values.
            RepulseMotionFactors.Resolve( out _moveFactor, out _rotationFactor );
            NatureMendLock.Add( _ch, this );
            enabled = true;
        }

        /// <summary>
        /// Runs on every destroy path, whether from the heal starting, death or a lost player, so
        /// the lock entry is always released.
        /// </summary>
        void OnDestroy()
        {
            if ( _ch != null )
                NatureMendLock.Unregister( _ch );
        }

        /// <summary>
        /// Whichever caller comes first wins, whether Update or one of the animation-event patches;
        /// every later call returns false and does nothing.
        /// </summary>
        internal bool TryStartHeal()
        {
            if ( _healStarted )
                return false;

            _healStarted = true;
            NatureMendSystem.StartHeal( _player, _weapon, _level, _eitrAmount );
            Object.Destroy( this );
            return true;
        }

        void Update()
        {
            if ( _healStarted )
                return;

            if ( _player == null || _ch == null )
            {
                Object.Destroy( this );
                return;
            }

            // A dead caster ends the controller without any heal.
            if ( _ch.IsDead() )
            {
                Object.Destroy( this );
                return;
            }

            // Being staggered, dodging or teleporting ends the wait early by starting the heal
            // rather than cancelling it.
            bool knockback = _ch.IsStaggering() || _ch.InDodge() || _ch.IsTeleporting();

            float animSpeed = GetAnimatorSpeed();
            float safeSpeed = Mathf.Clamp( animSpeed, MinAnimSpeedForTimeout, MaxAnimSpeedForTimeout );
            // For example, a 2s setting at speed 0.5 gives 4s, while speed 10 is clamped to 5 and
            // gives 0.4s; the setting itself is floored at 0.1s.
            float effectiveTimeout = Mathf.Max( 0.1f, Plugin.NmMotionTimeout.Value ) / safeSpeed;
            bool timeout = ( Time.time - _startTime ) >= effectiveTimeout;

            if ( knockback || timeout )
            {
                TryStartHeal();
                return;
            }

            if ( _animator != null )
            {
                AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo( 0 );
                // A zero fullPathHash is treated as no valid state.
                bool stateSeen = state.fullPathHash != 0 && state.tagHash == AttackTagHash;

                if ( stateSeen )
                    _enteredAttackState = true;
                else if ( _enteredAttackState )
                    TryStartHeal();
            }
        }

        /// <summary>
        /// Fetches the animator again if it was missing, and falls back to a speed of 1 when there
        /// is none.
        /// </summary>
        float GetAnimatorSpeed()
        {
            if ( _animator == null )
                _animator = _player?.GetComponentInChildren<Animator>();
            return _animator != null ? _animator.speed : 1f;
        }
    }

    /// <summary>
    /// 치유 진행 컴포넌트. 매 틱마다만 힐을 적용하므로 중간 중단이 안전합니다.
    /// </summary>
    internal sealed class NatureMendHealSession : MonoBehaviour
    {
        Character      _casterCh;
        List<Character> _targets;
        float          _perTickHeal;
        int            _totalTicks;
        float          _tickInterval;
        int            _ticksDone;
        float          _elapsed;
        float          _nextTickAt;
        Sprite         _icon;
        bool           _ended;

        /// <summary>
        /// Ticks are floored at 1 and the interval at 0.05s; with a total heal of 100 and 5 ticks,
        /// each tick heals 20 per target, and the active display lasts 5 × interval.
        /// </summary>
        internal void Initialize( Character caster, List<Character> targets,
            float totalHealPerTarget, int ticks, float tickInterval, Sprite icon )
        {
            _casterCh     = caster;
            _targets      = targets;
            _totalTicks   = Mathf.Max( 1, ticks );
            _tickInterval = Mathf.Max( 0.05f, tickInterval );
            _perTickHeal  = totalHealPerTarget / _totalTicks;
            _ticksDone    = 0;
            _elapsed      = 0f;
            // A zero start time makes the first tick land on the first Update.
            _nextTickAt   = 0f;
            _icon         = icon;
            _ended        = false;

            NatureMendHealLock.Add( _casterCh, this );
            NatureMendCooldown.StartActive( _casterCh, _totalTicks * _tickInterval, _icon );
            enabled = true;
        }

        void Update()
        {
            if ( _ended )
                return;

            if ( _casterCh == null )
            {
                End( "시전자 null" );
                return;
            }

            if ( _casterCh.IsDead() )
            {
                End( "시전자 사망" );
                return;
            }

            if ( _casterCh.IsTeleporting() )
            {
                End( "시전자 텔레포트" );
                return;
            }

            _elapsed += Time.deltaTime;
            // Catches up when a frame is long; with a 0.5s interval and a first frame of 1.2s, the
            // ticks at 0, 0.5 and 1.0 all run in that frame.
            while ( _ticksDone < _totalTicks && _elapsed >= _nextTickAt )
            {
                ApplyTick();
                _ticksDone++;
                // Tick times come from the tick count and not from a running sum, so they cannot
                // drift.
                _nextTickAt = _ticksDone * _tickInterval;
                if ( _ticksDone >= _totalTicks )
                {
                    End( "완료" );
                    return;
                }
            }
        }

        void ApplyTick()
        {
            // Walking backwards lets RemoveAt drop dead or null targets without skipping the next
            // one.
            for ( int i = _targets.Count - 1; i >= 0; i-- )
            {
                Character tgt = _targets[i];
                if ( tgt == null || tgt.IsDead() )
                {
                    _targets.RemoveAt( i );
                    continue;
                }

                tgt.Heal( _perTickHeal, true );
                NatureMendSystem.PlayTickVfx( tgt );
            }
        }

        /// <summary>
        /// Repeat calls do nothing; the cooldown starts only if the caster still exists, after its
        /// heal lock is released.
        /// </summary>
        internal void End( string reason )
        {
            if ( _ended )
                return;
            _ended = true;

            if ( _casterCh != null )
            {
                NatureMendHealLock.Unregister( _casterCh );
                NatureMendCooldown.StartCooldown( _casterCh, Plugin.NmCooldown.Value, _icon );
            }

            Object.Destroy( this );
        }
    }

    [HarmonyPatch( typeof( Humanoid ), "GetAttackSpeedFactorRotation" )]
    static class Patch_Humanoid_GetAttackSpeedFactorRotation_NatureMend
    {
        /// <summary>
        /// Overrides the rotation factor only while this character has a registered controller;
        /// otherwise the original result stands.
        /// </summary>
        static void Postfix( Humanoid __instance, ref float __result )
        {
            Character ch = __instance;
            if ( NatureMendLock.TryGet( ch, out NatureMendController ctrl ) )
                __result = ctrl.RotationFactor;
        }
    }

    [HarmonyPatch( typeof( Humanoid ), "GetAttackSpeedFactorMovement" )]
    static class Patch_Humanoid_GetAttackSpeedFactorMovement_NatureMend
    {
        static void Postfix( Humanoid __instance, ref float __result )
        {
            Character ch = __instance;
            if ( NatureMendLock.TryGet( ch, out NatureMendController ctrl ) )
                __result = ctrl.MoveFactor;
        }
    }

    [HarmonyPatch( typeof( CharacterAnimEvent ), "OnAttackTrigger" )]
    static class Patch_CharacterAnimEvent_OnAttackTrigger_NatureMend
    {
        /// <summary>
        /// Returning false skips the original attack trigger, so the event starts the heal instead
        /// of the attack.
        /// </summary>
        static bool Prefix( Character ___m_character )
        {
            if ( ___m_character == null )
                return true;

            if ( !NatureMendLock.TryGet( ___m_character, out NatureMendController ctrl ) )
                return true;

            ctrl.TryStartHeal();
            return false;
        }
    }

    [HarmonyPatch( typeof( CharacterAnimEvent ), "Hit" )]
    static class Patch_CharacterAnimEvent_Hit_NatureMend
    {
        /// <summary>
        /// Handles the Hit event the same way, so the animation cannot deal a hit while the
        /// controller is registered.
        /// </summary>
        static bool Prefix( Character ___m_character )
        {
            if ( ___m_character == null )
                return true;

            if ( !NatureMendLock.TryGet( ___m_character, out NatureMendController ctrl ) )
                return true;

            ctrl.TryStartHeal();
            return false;
        }
    }
}
