/*
 * A MonoBehaviour that lives on a monster hit by a thrown spear. Initialize records the monster's
 * original walk and run speeds and, if allowed, scales them down. Update then counts toward
 * PinDuration and, on expiry or when the monster is gone or dead, drops the spear where its visual
 * last was. StartPull, driven from outside, removes the visual, returns the spear to the puller
 * (or drops it at their feet) and lets Update ease the speed back. Every live instance is listed
 * in ActiveList.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 창이 박힌 몬스터의 지속 효과: 이동속도를 SpeedFactor배로 낮추고 박힌 창 비주얼을 남긴다.
    /// PinDuration이 지나면 창이 아이템으로 떨어지고, [E]로 뽑으면 창이 플레이어에게 돌아오며
    /// 이동속도가 PullRestoreTime 동안 점진적으로 회복된다. 보스에게 허용되지 않으면 감속은 생략한다.
    /// </summary>
    internal sealed class SpearPinEffect : MonoBehaviour
    {
        /// <summary>
        /// Kept in step by OnEnable, OnDisable and OnDestroy.
        /// </summary>
        internal static readonly List<SpearPinEffect> ActiveList = new List<SpearPinEffect>();

        private Character _target;
        private GameObject _visual;
        private ItemDrop.ItemData _weapon;
        private ZDOID _throwerZdoid;
        private float _duration;
        private float _speedFactor = 1f;
        private float _restoreTime;
        private float _originalSpeed;
        private float _originalRunSpeed;
        private float _elapsed;
        private float _restoreElapsed;
        private bool _slowApplied;
        private bool _recovered;
        private Vector3 _lastVisualWorldPos;

        internal bool IsBeingPulled { get; private set; }

        internal void Initialize(Character target, float duration, float speedFactor, GameObject visual, ItemDrop.ItemData weapon,
            float restoreTime, bool applySlow, ZDOID throwerZdoid)
        {
            _target = target;
            _duration = duration;
            _visual = visual;
            _weapon = weapon;
            _restoreTime = restoreTime;
            _throwerZdoid = throwerZdoid;
            // Originals are taken before the slow so SetSpeedFactor can always scale from the
            // unslowed values.
            _originalSpeed = target.m_speed;
            _originalRunSpeed = target.m_runSpeed;
            // SpeedFactor is documented as 0.1 to 1.0.
            _speedFactor = Mathf.Clamp(speedFactor, 0.1f, 1f);
            // Only the owning client changes the speeds. _slowApplied then gates every later speed
            // write. Example: speed 5 with factor 0.4 becomes 2.
            if (applySlow && target.IsOwner())
            {
                target.m_speed *= _speedFactor;
                target.m_runSpeed *= _speedFactor;
                _slowApplied = true;
            }
            if (_visual != null) _lastVisualWorldPos = _visual.transform.position;
        }

        private void OnEnable() => ActiveList.Add(this);
        private void OnDisable() => ActiveList.Remove(this);

        private void Update()
        {
            if (_target == null || _target.IsDead())
            {
                Drop();
                Destroy(this);
                return;
            }
            // Refreshed each frame so a drop lands where the visual was, even after the visual is
            // gone.
            if (_visual != null) _lastVisualWorldPos = _visual.transform.position;

            if (IsBeingPulled)
            {
                // Speed climbs back linearly from the pinned value to the original over the restore time.
                _restoreElapsed += Time.deltaTime;
                // Example: factor 0.4 and a restore time of 2 s give 0.7 of the original speed
                // after 1 s. A restore time of 0 or less restores at once.
                float t = _restoreTime > 0f ? Mathf.Clamp01(_restoreElapsed / _restoreTime) : 1f;
                SetSpeedFactor(Mathf.Lerp(_speedFactor, 1f, t));
                if (t >= 1f) Destroy(this);
                return;
            }

            _elapsed += Time.deltaTime;
            if (_elapsed < _duration) return;
            // Pin expired: the spear falls off as an item and the speed comes back at once.
            SetSpeedFactor(1f);
            Drop();
            Destroy(this);
        }

        private void SetSpeedFactor(float factor)
        {
            // Does nothing when this client never applied the slow.
            if (!_slowApplied || _target == null || _target.IsDead()) return;
            _target.m_speed = _originalSpeed * factor;
            _target.m_runSpeed = _originalRunSpeed * factor;
        }

        private void Drop()
        {
            RemoveVisual();
            // _recovered allows only one drop or return per spear.
            if (_recovered) return;
            _recovered = true;
            var dropId = ImpactBurstSystem.DropWeaponItem(_weapon, _lastVisualWorldPos);
            // The dropped item is registered for a map marker tied to the thrower's id.
            WeaponMapMarker.RegisterDropped(dropId, _weapon, _throwerZdoid, Skills.SkillType.Spears, Plugin.SpDropMarkerLevel.Value);
        }

        private void RemoveVisual()
        {
            if (_visual == null) return;
            Destroy(_visual);
            _visual = null;
        }

        /// <summary>
        /// [E]로 창을 뽑아 인벤토리에 돌려준다(공간이 없으면 발밑에 드롭). 이후 이동속도가 점진 회복된다.
        /// </summary>
        internal void StartPull(Player puller)
        {
            // Repeated pull requests are ignored once a pull has started.
            if (IsBeingPulled) return;
            IsBeingPulled = true;
            RemoveVisual();
            bool added = false;
            // An exception from AddItem is logged and counts as not added, so the spear is dropped
            // instead.
            try { added = puller.GetInventory().AddItem(_weapon); }
            catch (Exception ex) { Plugin.Log.LogWarning("[SP] 창 반환 실패: " + ex.Message); }
            // Set before the fallback drop so a later Drop, such as from the target dying during
            // the restore, cannot drop the spear a second time.
            _recovered = true;
            if (!added)
            {
                var dropId = ImpactBurstSystem.DropWeaponItem(_weapon, puller.transform.position);
                WeaponMapMarker.RegisterDropped(dropId, _weapon, _throwerZdoid, Skills.SkillType.Spears, Plugin.SpDropMarkerLevel.Value);
            }
        }

        private void OnDestroy()
        {
            ActiveList.Remove(this);
            // Full speed comes back however the component ends, including mid-restore.
            SetSpeedFactor(1f);
            RemoveVisual();
        }
    }
}
