using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpecialAttackPlugin
{
    internal sealed class TranquilizerSleepController : MonoBehaviour
    {
        /// <summary>
        /// Set by the RPC_Damage prefix and read and cleared by its postfix, so waking happens only
        /// after the damage call has run.
        /// </summary>
        internal bool PendingWakeCheck;
        private Character _ch;
        private GameObject _corpseDisplay;
        private bool _isRagdollDisplay;
        /// <summary>
        /// Holds only the renderers this component turned off, so Wake re-enables just those and
        /// leaves ones that were already hidden alone.
        /// </summary>
        private Renderer[] _hiddenRenderers;
        private Behaviour _ai;
        private Coroutine _routine;
        /// <summary>
        /// Tranquilizer hits that land during the delay bank extra time here, capped at the max
        /// duration. EnterSleep adds it to the base duration.
        /// </summary>
        private float _pendingExtraSleep;

        private RectTransform _timerRect;
        private TextMeshProUGUI _timerText;

        /// <summary>
        /// This is the ragdoll body picked by SelectTorsoBone, or the clone root. It anchors the
        /// body follow, the hit sphere, the ground probes and the label.
        /// </summary>
        private Transform _torsoBone;
        private Collider[] _disabledColliders;
        private bool _rbWasKinematic;
        /// <summary>
        /// Makes the restore run at most once, since both Wake and OnDestroy call it.
        /// </summary>
        private bool _collidersRestored;

        private Vector3 _sleepStartPos;
        private Vector3 _lastValidPosition;
        private bool _hasValidPosition;
        /// <summary>
        /// True when the latest probe found no ground under the torso. LateUpdate then anchors the
        /// label at the last valid position instead of the torso.
        /// </summary>
        private bool _clippedThroughTerrain;
        private Coroutine _groundTrackRoutine;

        /// <summary>
        /// If the reflected field is not found this is null, and FixedUpdate's null-conditional
        /// call then skips the write.
        /// </summary>
        private static readonly FieldInfo _fMaxAirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        /// <summary>
        /// NameToLayer returns -1 for an unknown layer, so every use checks for a non-negative
        /// value first.
        /// </summary>
        private static readonly int _ghostLayer = LayerMask.NameToLayer("character_ghost");
        private static readonly int _groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

        private static readonly string[] _torsoBoneKeywords = { "hip", "pelvis", "spine", "chest", "torso", "stomach", "belly" };

        private GameObject _hitSphereGo;
        private Rigidbody _hitSphereRb;

        internal bool IsAsleep { get; private set; }
        internal float RemainingSleep { get; private set; }

        /// <summary>해당 캐릭터가 잠든 중이면 true. 다른 패치에서 행동을 막는 데 사용한다.</summary>
        internal static bool IsCharacterAsleep(Character ch)
        {
            if (ch == null) return false;
            // Returns false when the character has no controller, so callers need no separate
            // check.
            TranquilizerSleepController c = ch.gameObject.GetComponent<TranquilizerSleepController>();
            return c != null && c.IsAsleep;
        }

        /// <summary>
        /// The coroutine handle is kept so OnDestroy can stop the sequence if the component is
        /// removed early.
        /// </summary>
        internal void BeginSequence(Character ch)
        {
            _ch = ch;
            _routine = StartCoroutine(RunSequence());
        }

        private IEnumerator RunSequence()
        {
            yield return new WaitForSeconds(Mathf.Max(0f, Plugin.TbSleepDelay.Value));
            // If the character is gone after the delay, the component removes itself without ever
            // entering sleep.
            if (_ch == null) { Destroy(this); yield break; }
            EnterSleep();
            // The loop also stops if IsAsleep was cleared elsewhere, for example by Wake after a
            // hit. The check below then skips a second wake.
            while (RemainingSleep > 0f && IsAsleep)
            {
                RemainingSleep -= Time.deltaTime;
                UpdateTimerLabel();
                yield return null;
            }
            if (IsAsleep) Wake("시간만료");
        }

        internal void ApplyTranqHit()
        {
            // When asleep, the time extends up to the cap. For example, with a 10 s duration, a 30
            // s cap and 25 s left, the result is 30. Before sleep starts the same amount is banked
            // instead.
            float add = Mathf.Max(0f, Plugin.TbSleepDuration.Value);
            float cap = Mathf.Max(0f, Plugin.TbMaxSleepDuration.Value);
            if (IsAsleep)
            {
                RemainingSleep = Mathf.Min(cap, RemainingSleep + add);
                UpdateTimerLabel();
            }
            else
            {
                _pendingExtraSleep = Mathf.Min(cap, _pendingExtraSleep + add);
            }
        }

        private void InterruptCurrentAttack()
        {
            Humanoid h = _ch as Humanoid;
            if (h == null) return;
            Attack a = ValheimAccess.GetCurrentAttack(h);
            if (a != null) a.Abort();
        }

        private void EnterSleep()
        {
            IsAsleep = true;
            InterruptCurrentAttack();
            // For example, a duration of 10, 10 banked and a cap of 30 give 20 s. If the cap is 0,
            // RemainingSleep is 0, the loop never runs and the creature wakes at once.
            RemainingSleep = Mathf.Min(
                Mathf.Max(0f, Plugin.TbMaxSleepDuration.Value),
                Mathf.Max(0.1f, Plugin.TbSleepDuration.Value) + _pendingExtraSleep);
            _pendingExtraSleep = 0f;

            // Measured before the real colliders are disabled below, because a disabled collider
            // reports empty bounds.
            float hitRadius = ComputeHitSphereRadius();

            _corpseDisplay = CreateRagdollDisplay();
            _isRagdollDisplay = _corpseDisplay != null;
            if (_corpseDisplay == null) _corpseDisplay = CreateCloneDisplay();

            if (_isRagdollDisplay) CreateHitSphere(hitRadius);

            // Only colliders that were enabled are recorded, so restoring them never turns on a
            // collider that was off before sleep.
            Collider[] realColliders = _ch.gameObject.GetComponentsInChildren<Collider>(true);
            List<Collider> disabled = new List<Collider>();
            foreach (Collider col in realColliders)
            {
                if (col != null && col.enabled) { col.enabled = false; disabled.Add(col); }
            }
            _disabledColliders = disabled.ToArray();

            // Zeroing the velocity and making the body kinematic keeps physics from moving it. The
            // original kinematic flag is saved for the restore.
            Rigidbody realRb = _ch.gameObject.GetComponent<Rigidbody>();
            if (realRb != null)
            {
                realRb.linearVelocity = Vector3.zero;
                realRb.angularVelocity = Vector3.zero;
                _rbWasKinematic = realRb.isKinematic;
                realRb.isKinematic = true;
            }

            Renderer[] renderers = _ch.gameObject.GetComponentsInChildren<Renderer>(true);
            List<Renderer> hidden = new List<Renderer>();
            foreach (Renderer r in renderers)
            {
                if (r != null && r.enabled) { r.enabled = false; hidden.Add(r); }
            }
            _hiddenRenderers = hidden.ToArray();

            // The AI is stored as a Behaviour so it can be toggled off here and back on in Wake.
            _ai = _ch.gameObject.GetComponent<BaseAI>();
            if (_ai != null) _ai.enabled = false;

            _sleepStartPos = _torsoBone != null ? _torsoBone.position : _ch.transform.position;
            _lastValidPosition = _sleepStartPos;
            _hasValidPosition = true;
            _clippedThroughTerrain = false;

            // The ground is re-probed every 0.25 s for as long as the sleep lasts.
            _groundTrackRoutine = StartCoroutine(GroundTrackLoop());

            if (Plugin.TbShowTimer.Value) CreateTimerLabel();
        }

        private void CreateTimerLabel()
        {
            // With no HUD root no label is made. _timerText stays null, and the update calls
            // return early.
            if (Hud.instance == null || Hud.instance.m_rootObject == null) return;
            GameObject go = new GameObject("TB_SleepTimer");
            go.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            _timerRect = go.AddComponent<RectTransform>();
            _timerRect.sizeDelta = new Vector2(100f, 36f);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            // The font and material are borrowed from existing HUD text so the label matches it.
            // If none is found, the TextMeshPro defaults stay.
            TMP_Text source = CooldownHud.ResolveFontSource();
            if (source != null)
            {
                text.font = source.font;
                text.fontSharedMaterial = source.fontSharedMaterial;
            }
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = 24f;
            text.fontStyle = FontStyles.Bold;
            text.color = Color.white;
            text.raycastTarget = false;
            Shadow shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(1f, -1f);
            _timerText = text;
            // The label starts hidden, and LateUpdate shows it only while its anchor is on screen.
            go.SetActive(false);
            UpdateTimerLabel();
        }

        private void UpdateTimerLabel()
        {
            if (_timerText == null) return;
            // Seconds are rounded up, so 2.1 s left shows "3"; negative values show "0".
            _timerText.text = Mathf.CeilToInt(Mathf.Max(0f, RemainingSleep)).ToString();
        }

        private void FixedUpdate()
        {
            if (!IsAsleep) return;

            if (_hitSphereRb != null && _torsoBone != null)
            {
                _hitSphereRb.MovePosition(_torsoBone.position);
            }

            if (_torsoBone != null && _ch != null && _ch.IsOwner())
            {
                Vector3 followPos = ComputeLiveFollowPosition();
                Rigidbody realRb = _ch.gameObject.GetComponent<Rigidbody>();
                if (realRb != null) realRb.position = followPos;
                _ch.transform.position = followPos;
                // This keeps the reflected air-altitude field equal to the follow height after
                // each move.
                _fMaxAirAltitude?.SetValue(_ch, followPos.y);
            }
        }

        /// <summary>
        /// Over liquid the torso point is used as is. Otherwise the ground under the torso is used
        /// with no drop limit, unlike UpdateGroundTracking. With no ground the last valid spot is
        /// used, then the torso.
        /// </summary>
        private Vector3 ComputeLiveFollowPosition()
        {
            Vector3 torsoPos = _torsoBone.position;

            if (IsOverLiquid(torsoPos))
            {
                return torsoPos;
            }

            if (TryFindGroundBelow(torsoPos, out Vector3 liveGroundPos))
            {
                return liveGroundPos;
            }

            return _hasValidPosition ? _lastValidPosition : torsoPos;
        }

        private void LateUpdate()
        {
            if (_timerRect == null || _ch == null) return;
            Camera cam = Camera.main;
            if (cam == null) { _timerRect.gameObject.SetActive(false); return; }
            Vector3 basePos;
            if (_clippedThroughTerrain && _hasValidPosition) basePos = _lastValidPosition;
            else if (_torsoBone != null) basePos = _torsoBone.position;
            else if (_corpseDisplay != null) basePos = _corpseDisplay.transform.position;
            else basePos = _ch.transform.position;
            Vector3 head = basePos + Vector3.up * 1.6f;
            Vector3 screen = cam.WorldToScreenPoint(head);
            // A positive z means the point is in front of the camera. The label is hidden once the
            // point leaves the screen rectangle.
            bool visible = screen.z > 0f && screen.x >= 0f && screen.x <= Screen.width && screen.y >= 0f && screen.y <= Screen.height;
            _timerRect.gameObject.SetActive(visible);
            if (visible) _timerRect.position = screen;
        }

        private void DestroyTimerLabel()
        {
            if (_timerRect != null) Destroy(_timerRect.gameObject);
            _timerRect = null;
            _timerText = null;
        }

        /// <summary>
        /// For example, a capsule of radius 0.5 with scale (2, 1, 1.5) gives 1.0, which is then
        /// multiplied by the config scale. The scale is floored at 0.01 and the result at 0.05.
        /// Without any collider, 0.5 is used.
        /// </summary>
        private float ComputeHitSphereRadius()
        {
            float characterRadius;
            CapsuleCollider cap = _ch.gameObject.GetComponentInChildren<CapsuleCollider>();
            if (cap != null)
            {
                Vector3 s = cap.transform.lossyScale;
                characterRadius = cap.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            }
            else
            {
                Collider col = _ch.gameObject.GetComponentInChildren<Collider>();
                characterRadius = col != null ? Mathf.Max(col.bounds.extents.x, col.bounds.extents.z) : 0.5f;
            }
            return Mathf.Max(0.05f, characterRadius * Mathf.Max(0.01f, Plugin.TbHitSphereScale.Value));
        }

        private void CreateHitSphere(float radius)
        {
            if (_torsoBone == null || _corpseDisplay == null) return;

            _hitSphereGo = new GameObject("TB_HitSphere");
            if (_ghostLayer >= 0) _hitSphereGo.layer = _ghostLayer;
            _hitSphereGo.transform.SetParent(_corpseDisplay.transform, false);
            _hitSphereGo.transform.position = _torsoBone.position;

            SphereCollider sc = _hitSphereGo.AddComponent<SphereCollider>();
            sc.radius = radius;
            sc.isTrigger = false;

            _hitSphereRb = _hitSphereGo.AddComponent<Rigidbody>();
            _hitSphereRb.isKinematic = true;
            _hitSphereRb.useGravity = false;

            TranquilizerCorpseForward fwd = _hitSphereGo.AddComponent<TranquilizerCorpseForward>();
            fwd.Target = _ch;

            Collider[] displayCols = _corpseDisplay.GetComponentsInChildren<Collider>(true);
            foreach (Collider dc in displayCols)
            {
                if (dc != null && dc != sc) Physics.IgnoreCollision(sc, dc, true);
            }

            Collider[] charCols = _ch.gameObject.GetComponentsInChildren<Collider>(true);
            foreach (Collider cc in charCols)
            {
                if (cc != null) Physics.IgnoreCollision(sc, cc, true);
            }
        }

        private void SelectTorsoBone(GameObject ragdollRoot)
        {
            Rigidbody[] allRbs = ragdollRoot.GetComponentsInChildren<Rigidbody>(true);
            if (allRbs == null || allRbs.Length == 0)
            {
                _torsoBone = ragdollRoot.transform;
                return;
            }

            // Keywords are tried in list order across all bodies, so a "hip" body wins over a
            // "spine" body even if the spine comes first in the hierarchy.
            foreach (string kw in _torsoBoneKeywords)
            {
                foreach (Rigidbody rb in allRbs)
                {
                    if (rb == null) continue;
                    if (rb.name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _torsoBone = rb.transform;
                        return;
                    }
                }
            }

            // With no keyword match the heaviest body is used; on equal mass the first one found
            // is kept.
            Rigidbody heaviest = null;
            foreach (Rigidbody rb in allRbs)
            {
                if (rb == null) continue;
                if (heaviest == null || rb.mass > heaviest.mass) heaviest = rb;
            }
            _torsoBone = heaviest != null ? heaviest.transform : ragdollRoot.transform;
        }

        private IEnumerator GroundTrackLoop()
        {
            WaitForSeconds wait = new WaitForSeconds(0.25f);
            while (IsAsleep)
            {
                yield return wait;
                // The loop exits once sleep ends or the torso object is destroyed, so the probe
                // never reads a missing bone.
                if (!IsAsleep || _torsoBone == null) yield break;
                UpdateGroundTracking();
            }
        }

        private void UpdateGroundTracking()
        {
            Vector3 torsoPos = _torsoBone.position;

            // Over water or lava the torso point itself counts as valid, since no ground raycast
            // is needed there.
            if (IsOverLiquid(torsoPos))
            {
                _lastValidPosition = torsoPos;
                _hasValidPosition = true;
                _clippedThroughTerrain = false;
                return;
            }

            if (TryFindGroundBelow(torsoPos, out Vector3 groundPos))
            {
                // A ground point is recorded only if it is within the allowed drop from the start
                // height. For example, with a start y of 10 and a max drop of 3, ground at y 6 is
                // a drop of 4 and is not recorded, though the clip flag still clears.
                if (_sleepStartPos.y - groundPos.y <= Mathf.Max(0f, Plugin.TbWakeMaxDrop.Value))
                {
                    _lastValidPosition = groundPos;
                    _hasValidPosition = true;
                }
                _clippedThroughTerrain = false;
            }
            else
            {
                _clippedThroughTerrain = true;
            }
        }

        private static bool IsOverLiquid(Vector3 pos)
        {
            // A level above -9999 is treated as liquid being present at this point.
            return Floating.GetLiquidLevel(pos, 1f, LiquidType.All) > -9999f;
        }

        private bool TryFindGroundBelow(Vector3 pos, out Vector3 groundPos, float maxDistance = 50f)
        {
            groundPos = pos;
            // The ray starts 2 m above the point and is 2 m longer, so it covers maxDistance below
            // the point. For a point at y 5 it casts from 7 down to -45. The result keeps the
            // point's x and z.
            Vector3 origin = pos + Vector3.up * 2f;
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, maxDistance + 2f, _groundMask))
            {
                groundPos = new Vector3(pos.x, hit.point.y, pos.z);
                return true;
            }
            return false;
        }

        private Vector3 DetermineWakePosition(out string reason)
        {
            // This uses the same order as the ground tracking: liquid, then ground within the drop
            // limit, then the last valid spot, then the sleep start position.
            Vector3 torsoPos = _torsoBone != null ? _torsoBone.position : _ch.transform.position;

            if (IsOverLiquid(torsoPos))
            {
                reason = "물/용암위-그자리";
                return torsoPos;
            }

            if (TryFindGroundBelow(torsoPos, out Vector3 groundPos))
            {
                float drop = _sleepStartPos.y - groundPos.y;
                float maxDrop = Mathf.Max(0f, Plugin.TbWakeMaxDrop.Value);
                if (drop <= maxDrop)
                {
                    reason = "몸통아래지면";
                    return groundPos;
                }

                reason = $"낙차초과{drop:F1}m-마지막정상위치";
                return _hasValidPosition ? _lastValidPosition : _sleepStartPos;
            }

            reason = _hasValidPosition ? "지면못찾음-마지막정상위치" : "지면못찾음-잠든위치";
            return _hasValidPosition ? _lastValidPosition : _sleepStartPos;
        }

        private void RestoreRealCollidersAndRigidbody()
        {
            // The flag is set before any work, so a second call from OnDestroy after Wake does
            // nothing.
            if (_collidersRestored) return;
            _collidersRestored = true;
            if (_disabledColliders != null)
            {
                foreach (Collider col in _disabledColliders)
                {
                    if (col != null) col.enabled = true;
                }
                _disabledColliders = null;
            }
            if (_ch != null)
            {
                Rigidbody realRb = _ch.gameObject.GetComponent<Rigidbody>();
                if (realRb != null) realRb.isKinematic = _rbWasKinematic;
            }
        }

        private GameObject CreateRagdollDisplay()
        {
            GameObject ragdollPrefab;
            // If no ragdoll prefab is available this returns null, and EnterSleep falls back to
            // the clone.
            if (!CorpseCheck.TryGetRagdollPrefab(_ch, out ragdollPrefab) || ragdollPrefab == null) return null;
            GameObject staging = null;
            try
            {
                staging = new GameObject("TB_RagdollStaging");
                // The copy is built under an inactive parent so its components do not wake up
                // before the network, sync, ragdoll and drop components are stripped with
                // DestroyImmediate.
                staging.SetActive(false);
                GameObject display = UnityEngine.Object.Instantiate(ragdollPrefab, _ch.transform.position, _ch.transform.rotation, staging.transform);
                if (display == null) return null;
                foreach (ZNetView zv in display.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(zv);
                foreach (ZSyncTransform zs in display.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(zs);
                foreach (Ragdoll rg in display.GetComponentsInChildren<Ragdoll>(true)) UnityEngine.Object.DestroyImmediate(rg);
                foreach (CharacterDrop cd in display.GetComponentsInChildren<CharacterDrop>(true)) UnityEngine.Object.DestroyImmediate(cd);
                display.transform.SetParent(null, true);
                display.name = "TranquilizerRagdollDisplay";
                ApplyGhostLayer(display);
                display.SetActive(true);
                SelectTorsoBone(display);
                TranquilizerCorpseForward fwd = display.AddComponent<TranquilizerCorpseForward>();
                fwd.Target = _ch;
                return display;
            }
            catch (Exception e)
            {
                // Any exception becomes null so the clone fallback runs.
                Plugin.Log.LogWarning("TranquilizerBolt: 랙돌 표시 생성 실패(클론 폴백으로 전환) — 대상=" + _ch.name + " " + e.Message);
                return null;
            }
            finally
            {
                if (staging != null) Destroy(staging);
            }
        }

        private GameObject CreateCloneDisplay()
        {
            GameObject staging = null;
            try
            {
                staging = new GameObject("TB_CloneStaging");
                staging.SetActive(false);
                // This copies the live character, then strips its character, AI, physics and
                // collider components so the copy is purely visual.
                GameObject display = UnityEngine.Object.Instantiate(_ch.gameObject, _ch.transform.position, _ch.transform.rotation, staging.transform);
                foreach (ZNetView zv in display.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(zv);
                foreach (ZSyncTransform zs in display.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(zs);
                foreach (Character ch2 in display.GetComponentsInChildren<Character>(true)) UnityEngine.Object.DestroyImmediate(ch2);
                foreach (BaseAI ai in display.GetComponentsInChildren<BaseAI>(true)) UnityEngine.Object.DestroyImmediate(ai);
                foreach (CharacterDrop cd in display.GetComponentsInChildren<CharacterDrop>(true)) UnityEngine.Object.DestroyImmediate(cd);
                foreach (Rigidbody rb in display.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                foreach (Collider col in display.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
                // A fixed capsule, 1.5 tall with radius 0.4 and centred at 0.75, replaces the
                // stripped colliders and carries the forward component.
                CapsuleCollider cap = display.AddComponent<CapsuleCollider>();
                cap.height = 1.5f;
                cap.radius = 0.4f;
                cap.center = new Vector3(0f, 0.75f, 0f);
                TranquilizerCorpseForward fwd = display.AddComponent<TranquilizerCorpseForward>();
                fwd.Target = _ch;
                display.transform.SetParent(null, true);
                display.name = "TranquilizerCorpseDisplay";
                // A 90 degree turn about the local X axis lays the upright copy on its side.
                display.transform.Rotate(90f, 0f, 0f, Space.Self);
                ApplyGhostLayer(display);
                display.SetActive(true);
                // The clone has no bones to choose from, so its root is used as the torso.
                _torsoBone = display.transform;
                return display;
            }
            finally
            {
                // Unlike the ragdoll path there is no catch here, so an exception reaches
                // EnterSleep.
                if (staging != null) Destroy(staging);
            }
        }

        private static void ApplyGhostLayer(GameObject go)
        {
            if (go == null || _ghostLayer < 0) return;
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            // This covers every descendant, including inactive ones; nothing changes if the ghost
            // layer does not exist.
            foreach (Transform t in all) t.gameObject.layer = _ghostLayer;
        }

        internal void Wake(string reason)
        {
            // A call when the creature is not asleep only removes the component.
            if (!IsAsleep) { Destroy(this); return; }
            IsAsleep = false;
            if (_ch.IsOwner())
            {
                string wakeReason;
                // The owner moves the body to the wake spot before its colliders are re-enabled.
                // The reason string is produced but not used here.
                Vector3 wakePos = DetermineWakePosition(out wakeReason);
                Rigidbody realRb = _ch.gameObject.GetComponent<Rigidbody>();
                if (realRb != null) realRb.position = wakePos;
                _ch.transform.position = wakePos;
            }
            RestoreRealCollidersAndRigidbody();
            _hitSphereGo = null;
            _hitSphereRb = null;
            if (_corpseDisplay != null) Destroy(_corpseDisplay);
            _corpseDisplay = null;
            DestroyTimerLabel();
            if (_hiddenRenderers != null) { foreach (Renderer r in _hiddenRenderers) { if (r != null) r.enabled = true; } _hiddenRenderers = null; }
            if (_ai != null) _ai.enabled = true;
            // Destroying the component triggers OnDestroy, whose restore step is skipped by the
            // flag.
            Destroy(this);
        }

        private void OnDestroy()
        {
            // This cleanup runs when the component is removed by any path, including Wake, and
            // stops both coroutines.
            if (_routine != null) StopCoroutine(_routine);
            if (_groundTrackRoutine != null) StopCoroutine(_groundTrackRoutine);
            RestoreRealCollidersAndRigidbody();
            _hitSphereGo = null;
            _hitSphereRb = null;
            if (_corpseDisplay != null) Destroy(_corpseDisplay);
            DestroyTimerLabel();
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class Patch_ProjectileSetup_Tranquilizer
    {
        private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            // Deciding whether a bolt is a tranquilizer is left to TranquilizerBoltSystem.
            TranquilizerBoltSystem.TryTagProjectile(__instance, owner, item);
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class Patch_ProjectileOnHit_TranquilizerPre
    {
        private static void Prefix(Projectile __instance, Collider collider, bool water)
        {
            // The hit is marked before OnHit deals damage, so the RPC_Damage prefix can tell that
            // this damage came from the tranquilizer bolt.
            TranquilizerBoltSystem.MarkPendingTranqHit(__instance, collider, water);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Patch_RPC_Damage_Tranquilizer
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            TranquilizerSleepController sc = __instance.gameObject.GetComponent<TranquilizerSleepController>();
            // The tranquilizer bolt's own damage consumes its mark and returns before the wake
            // flag is set, so that bolt never wakes the target.
            if (TranquilizerBoltSystem.TryConsumePendingTranqHit(__instance))
            {
                return;
            }
            if (sc == null || !sc.IsAsleep) return;
            // Damage the creature deals to itself neither raises the bonus nor wakes it.
            if (hit.GetAttacker() == __instance) return;
            float bs = hit.m_backstabBonus;
            // For example, a backstab bonus of 3 multiplies every damage type by 3 here, and the
            // bonus is then set to 1.
            if (bs > 1f)
            {
                hit.ApplyModifier(bs);
                hit.m_backstabBonus = 1f;
            }
            sc.PendingWakeCheck = true;
        }

        private static void Postfix(Character __instance)
        {
            TranquilizerSleepController sc = __instance.gameObject.GetComponent<TranquilizerSleepController>();
            // The flag is cleared even when waking on damage is turned off in config.
            if (sc == null || !sc.PendingWakeCheck) return;
            sc.PendingWakeCheck = false;
            if (sc.IsAsleep && Plugin.TbWakeOnDamage.Value) sc.Wake("피격");
        }
    }

    [HarmonyPatch(typeof(Character), "CanMove")]
    internal static class Patch_CharacterCanMove_Tranquilizer
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            // This only turns a true result into false and never allows movement that the game
            // denied.
            if (__result && TranquilizerSleepController.IsCharacterAsleep(__instance)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "StartAttack")]
    internal static class Patch_CharacterStartAttack_Tranquilizer
    {
        private static bool Prefix(Character __instance, ref bool __result)
        {
            // Skips the original method and reports that no attack started.
            if (TranquilizerSleepController.IsCharacterAsleep(__instance))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }
}
