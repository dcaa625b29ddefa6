/*
 * Runs one frost breath for a player as a component on the player object. Initialize fixes the aim
 * from the camera once. It then fires the motion trigger, starts the active timer and registers
 * the character in GlacialBreathLock. Last, it spawns wings, the breath effect and a looping trail
 * sound. Each Update checks the end conditions, moves the effects to the hand and re-fires the
 * motion trigger when no layer is in an attack state. It also runs damage ticks on a fixed
 * schedule. FixedUpdate pushes the player backwards against the aim. End runs once: it unregisters
 * the lock, aborts the animation, destroys the effects, starts the cooldown and removes the
 * component.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal sealed class GlacialBreathController : MonoBehaviour
    {
        private Player _player;
        private Character _ch;
        private ItemDrop.ItemData _weapon;
        /// <summary>
        /// _tickDamage is fixed once at start and reused for every tick, so changing the config
        /// mid-breath has no effect on it.
        /// </summary>
        private float _level, _eitrConsumed, _tickDamage;
        private Vector3 _lockedDir;
        private float _startTime, _nextTickAt;
        private int _tickCount;
        private Rigidbody _body;
        private GameObject _wings;
        private GameObject _breathVfx, _trailSfx;
        private string _motionTrigger;
        private Animator _animator;
        private bool _ended;
        /// <summary>
        /// Targets already given adrenaline during this breath. The set lives and dies with the
        /// component, so each target counts once per breath.
        /// </summary>
        private readonly HashSet<Character> _adrenalineGranted = new HashSet<Character>();

        internal static bool IsActive(Character ch) => GlacialBreathLock.TryGet(ch, out _);

        internal void Initialize(Player player, ItemDrop.ItemData weapon, float level, float eitrConsumed)
        {
            _player = player;
            _ch = player;
            _weapon = weapon;
            _level = level;
            _eitrConsumed = eitrConsumed;
            // Worked example: 30 eitr consumed with GbDamagePerEitr 0.5 gives 15 frost damage per
            // tick. A negative config value clamps to 0 damage.
            _tickDamage = eitrConsumed * Mathf.Max(0f, Plugin.GbDamagePerEitr.Value);
            _startTime = Time.time;
            // Setting the first tick time to the start time makes the first Update that passes the
            // end checks deal damage at once.
            _nextTickAt = Time.time;
            _tickCount = 0;
            _ended = false;

            // The direction is taken once and never updated. Mouse look is blocked while the
            // breath is active, so the aim stays fixed for the whole breath.
            _lockedDir = (GameCamera.instance != null) ? GameCamera.instance.transform.forward : _ch.transform.forward;
            // A near-zero camera forward would make Normalize and LookRotation useless, so the
            // body's forward is used instead.
            if (_lockedDir.sqrMagnitude < 0.0001f) _lockedDir = _ch.transform.forward;
            _lockedDir.Normalize();

            _body = player.GetComponent<Rigidbody>();
            _animator = player.GetComponentInChildren<Animator>();

            _motionTrigger = GlacialBreathSystem.ResolveMotionTrigger(weapon);
            if (!string.IsNullOrEmpty(_motionTrigger)) _ch.GetZAnim()?.SetTrigger(_motionTrigger);

            Sprite sprite = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            GlacialBreathCooldown.StartActive(_ch, Mathf.Max(0.1f, Plugin.GbDuration.Value), sprite);

            // Registering here makes IsActive true from this point, which switches on the
            // movement, jump, dodge and projectile blocks in the Character patches.
            GlacialBreathLock.Add(_ch, this);
            enabled = true;

            _wings = GlacialBreathWings.TryCreate(player);

            Vector3 vfxOrigin = GetVfxOrigin();
            _breathVfx = GlacialBreathVfx.CreateInstance(vfxOrigin, _lockedDir);
            GlacialBreathVfx.PlayStartSfxOnce(vfxOrigin);
            _trailSfx = GlacialBreathVfx.CreateTrailSfx(vfxOrigin);
        }

        private Vector3 GetMuzzleOrigin()
        {
            Humanoid h = _player;
            VisEquipment ve = h.GetVisEquipment();
            // Uses the right-hand bone when visual equipment is present, otherwise the eye point.
            return ve != null && ve.m_rightHand != null ? ve.m_rightHand.position : _ch.GetEyePoint();
        }

        /// <summary>
        /// The offset is clamped to non-negative, so the effects never start behind the hand.
        /// </summary>
        private Vector3 GetVfxOrigin() => GetMuzzleOrigin() + _lockedDir * Mathf.Max(0f, Plugin.GbVfxForwardOffset.Value);

        /// <summary>
        /// Safe to call more than once, because End returns early after its first run.
        /// </summary>
        internal void CancelByReinput() => End("취소");

        private static bool IsSpecialKeyHeld()
        {
            // A configured key takes priority. KeyCode.None falls back to the keyboard or gamepad
            // secondary-attack buttons.
            if (Plugin.SpecialKey.Value != KeyCode.None)
                return Input.GetKey(Plugin.SpecialKey.Value);
            return ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack");
        }

        private void Update()
        {
            if (_player == null || _ch == null) { Destroy(this); return; }
            if (_ch.IsDead()) { End("사망"); return; }
            if (_ch.IsTeleporting()) { End("텔레포트"); return; }
            if (_ch.IsAttached() || _ch.IsRiding()) { End("탑승"); return; }

            Humanoid h = _player;
            if (h.GetCurrentWeapon() != _weapon) { End("무기교체"); return; }

            // The duration is clamped to at least 0.1 s. The time limit is checked before the key,
            // so a breath that has run out always ends on time, even with the key still held.
            float duration = Mathf.Max(0.1f, Plugin.GbDuration.Value);
            if (Time.time - _startTime >= duration) { End("시간종료"); return; }
            if (!IsSpecialKeyHeld()) { End("키해제"); return; }

            Vector3 vfxOrigin = GetVfxOrigin();
            GlacialBreathVfx.UpdateTransform(_breathVfx, vfxOrigin, _lockedDir);
            GlacialBreathVfx.UpdateTransform(_trailSfx, vfxOrigin, _lockedDir);
            GlacialBreathWings.UpdateBodyRelativeRotation(_wings, _player.transform);

            // 모션 트리거 재발화: 어느 레이어도 공격 태그 상태가 아니면 다시 발화
            if (!string.IsNullOrEmpty(_motionTrigger) && _animator != null && !IsAnyLayerAttackTagged(_animator))
                _ch.GetZAnim()?.SetTrigger(_motionTrigger);

            // The next tick time is advanced by the interval rather than reset from the current
            // time, so the schedule does not drift. Example: start 10.0 and interval 0.25 give
            // ticks at 10.0, 10.25 and 10.5. At most one tick runs per frame, so a slow frame's
            // missed ticks are made up over the next frames.
            if (Time.time >= _nextTickAt)
            {
                // The interval is clamped to at least 0.02 s.
                _nextTickAt += Mathf.Max(0.02f, Plugin.GbTickInterval.Value);
                DoTick();
            }
        }

        /// <summary>
        /// Only the current state of each layer is checked, not the state a transition is heading
        /// into.
        /// </summary>
        private static bool IsAnyLayerAttackTagged(Animator anim)
        {
            for (int i = 0; i < anim.layerCount; i++)
                if (anim.GetCurrentAnimatorStateInfo(i).IsTag("attack")) return true;
            return false;
        }

        private void FixedUpdate()
        {
            // Once End has run, recoil stops while the component waits to be destroyed.
            if (_ended) return;
            // Recoil is horizontal only. Example: aiming straight down makes the backward vector
            // zero, so no recoil is applied.
            Vector3 back = -_lockedDir;
            back.y = 0f;
            Vector3 v = (back.sqrMagnitude > 0.0001f) ? back.normalized * Mathf.Max(0f, Plugin.GbRecoil.Value) : Vector3.zero;
            // Vertical velocity is kept from the rigidbody so gravity and falling still work while
            // horizontal speed is overridden.
            v.y = (_body != null) ? _body.linearVelocity.y : 0f;
            _ch.SetVelocity(v); // 추가 힘(AddForce)이 아닌 직접 속도 지정
        }

        private void DoTick()
        {
            Vector3 muzzle = GetMuzzleOrigin();
            // Range and width are each clamped to at least 0.1 before searching from the muzzle
            // along the locked aim.
            List<Character> candidates = GlacialBreathSystem.FindCandidates(
                _ch, muzzle, _lockedDir, Mathf.Max(0.1f, Plugin.GbRange.Value), Mathf.Max(0.1f, Plugin.GbWidth.Value));

            // The adrenaline amount comes from the weapon's attack data, or 0 when any part of
            // that chain is missing.
            float gainedAdrenaline = _weapon?.m_shared?.m_attack?.m_attackAdrenaline ?? 0f;

            foreach (Character target in candidates)
            {
                HitData hit = new HitData();
                hit.m_damage.m_frost = _tickDamage;
                hit.m_staggerMultiplier = Mathf.Max(0f, Plugin.GbStaggerMult.Value);
                hit.m_pushForce = 0f;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                hit.m_point = target.GetCenterPoint();
                Vector3 toT = target.transform.position - muzzle;
                // The hit points from the muzzle to the target. If the target sits at the muzzle,
                // it falls back to the aim direction.
                hit.m_dir = toT.sqrMagnitude > 0.0001f ? toT.normalized : _lockedDir;
                hit.SetAttacker(_ch);
                target.Damage(hit);

                // 대상별로 브레스 1회당 한 번만 아드레날린 획득
                if (gainedAdrenaline > 0f && _adrenalineGranted.Add(target))
                    AdrenalineOnHit.Grant("GlacialBreath", _ch, target, gainedAdrenaline);
            }
            _tickCount++;
        }

        private void End(string reason)
        {
            // This guard makes End idempotent. The component can be ended by cancel, death or
            // timeout without cleaning up twice.
            if (_ended) return;
            _ended = true;

            if (_ch != null) GlacialBreathLock.Unregister(_ch);
            _ch?.GetZAnim()?.SetTrigger("attack_abort");
            if (_wings != null)
            {
                // Networked wings are removed through ProjectileCleanup. Local-only wings are
                // simply destroyed.
                if (_wings.GetComponent<ZNetView>() != null) ProjectileCleanup.DestroyProjectileObject(_wings);
                else Destroy(_wings);
            }
            GlacialBreathVfx.DestroyInstance(_breathVfx);
            GlacialBreathVfx.DestroyInstance(_trailSfx);

            Sprite sprite = _weapon?.m_shared?.m_icons?.Length > 0 ? _weapon.m_shared.m_icons[0] : null;
            // The cooldown starts at the end of the breath whatever the reason. Its length is
            // clamped to non-negative.
            if (_ch != null) GlacialBreathCooldown.StartCooldown(_ch, Mathf.Max(0f, Plugin.GbCooldown.Value), sprite);

            Destroy(this);
        }
    }
}
