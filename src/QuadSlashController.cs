/*
 * Runs one Quad Slash as a temporary component on the character. Begin attaches or reuses it, and
 * Setup saves the animator speed, applies the trail effect and starts the first light attack one
 * frame later. Each OnAttackTriggered call counts down the hits, sets the next hit's speed and
 * waits to fire the next attack, until the last call runs Finish, which restores state and
 * destroys the component. While it is active, Update and two postfixes on CharacterAnimEvent keep
 * writing the current hit's configured speed, and OverrideAnimTrigger and InjectAnimOverride swap
 * swing triggers and hold the attack timer at zero.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Quad Slash 다중 타격 컨트롤러.
    /// 타수별 Animator 속도 유지, 다음 PA 주입, 타수별 애니메이션 트리거 교체, 트레일 VFX 적용/복원.
    /// </summary>
    internal sealed class QuadSlashController : MonoBehaviour
    {
        // ── 리플렉션 캐시 ─────────────────────────────────────────────
        private static readonly FieldInfo _fChainLevels  = AccessTools.Field(typeof(Attack), "m_attackChainLevels");
        private static readonly FieldInfo _fCurrentLevel = AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");
        private static readonly FieldInfo _fAnimBase     = AccessTools.Field(typeof(Attack), "m_attackAnimation");
        private static readonly FieldInfo _fAnimChain    = AccessTools.Field(typeof(CharacterAnimEvent), "m_chain");

        // ── 인스턴스 ──────────────────────────────────────────────────
        private Humanoid   _humanoid;
        private ItemDrop.ItemData _weapon;
        private Animator   _animator;
        private CharacterAnimEvent _animEvent;
        private float      _savedAnimSpeed;

        /// <summary>
        /// The animator is taken from ZSyncAnimation through this handle when that component
        /// exists; otherwise the first child Animator is used.
        /// </summary>
        private static readonly FieldInfo _fZsyncAnimator = AccessTools.Field(typeof(ZSyncAnimation), "m_animator");
        private int        _hitsLeft;
        private int        _currentHit;   // 0-indexed: 방금 완료한 타
        /// <summary>
        /// Set only around the chained StartAttack call in FireNextPA, and cleared again by
        /// ForceCleanup.
        /// </summary>
        internal bool      IsFiringNext;

        // Trail VFX 상태
        private Material[]  _savedTrailMats;
        private Renderer[]  _trailRenderers;

        /// <summary>
        /// Active while hits remain; Setup clamps the count to 1–4, and reaching 0 ends the slash.
        /// </summary>
        internal bool IsActive   => _hitsLeft > 0;
        internal int  CurrentHit => _currentHit;

        // ── 팩토리 ───────────────────────────────────────────────────

        internal static QuadSlashController Begin(
            Humanoid humanoid, ItemDrop.ItemData weapon, int maxHits)
        {
            var go = humanoid.gameObject;
            var existing = go.GetComponent<QuadSlashController>();
            if (existing != null)
            {
                // Reusing a controller first stops its pending fire coroutines and restores its
                // speed and materials, so Setup saves the restored speed rather than a boosted one
                // and no second component is added.
                existing.StopAllCoroutines();
                existing.ForceCleanup();
            }
            var ctrl = existing ?? go.AddComponent<QuadSlashController>();
            ctrl.Setup(humanoid, weapon, maxHits);
            return ctrl;
        }

        private void Setup(Humanoid humanoid, ItemDrop.ItemData weapon, int maxHits)
        {
            _humanoid  = humanoid;
            _weapon    = weapon;
            // A request of 0 becomes 1 hit, and a request of 7 becomes 4.
            _hitsLeft  = Mathf.Clamp(maxHits, 1, 4);
            _currentHit = 0;

            var zsync = humanoid.GetComponentInChildren<ZSyncAnimation>();
            _animator = (zsync != null && _fZsyncAnimator != null)
                        ? _fZsyncAnimator.GetValue(zsync) as Animator
                        : humanoid.GetComponentInChildren<Animator>();
            _animEvent = humanoid.GetComponentInChildren<CharacterAnimEvent>();

            if (_animator != null)
            {
                // The saved speed is written back by RestoreAnimSpeed only if it is above 0.
                _savedAnimSpeed = _animator.speed;
                _animator.speed = GetSpeed(0);
            }

            QuadSlashVfx.Apply(humanoid, out _savedTrailMats, out _trailRenderers);
            StartCoroutine(FireFirstPA());
        }

        /// <summary>
        /// Any hit index of 3 or more uses the fourth speed.
        /// </summary>
        private float GetSpeed(int hit) => hit switch
        {
            0 => Plugin.QsAnimSpeed1.Value,
            1 => Plugin.QsAnimSpeed2.Value,
            2 => Plugin.QsAnimSpeed3.Value,
            _ => Plugin.QsAnimSpeed4.Value,
        };

        private IEnumerator FireFirstPA()
        {
            // Waits one frame, then starts a light attack only if hits still remain.
            yield return null;
            if (_humanoid != null && _hitsLeft > 0 && !((Character)_humanoid).StartAttack(null, false))
                Finish();
        }

        internal void OnAttackTriggered()
        {
            if (_hitsLeft <= 0) return;
            // For example, starting with 4 hits, the first three calls leave 3, 2 and 1 hits and
            // fire attacks at speeds 2, 3 and 4; the fourth call reaches 0 and finishes.
            _hitsLeft--;
            _currentHit++;

            if (_hitsLeft > 0)
            {
                float nextSpeed = GetSpeed(_currentHit);
                if (_animator != null) _animator.speed = nextSpeed;

                StartCoroutine(FireNextPA());
            }
            else
            {
                Finish();
            }
        }

        private IEnumerator FireNextPA()
        {
            var ch = (Character)_humanoid;
            // Gives up after 2 seconds of game time, or as soon as the character dies, without
            // firing.
            float timeout = Time.time + 2f;

            while (ch != null && !ch.IsDead() && Time.time < timeout)
            {
                // When no attack is running, the next attack starts at once instead of waiting for
                // a chain window.
                if (!ch.InAttack())
                {
                    // 컨트롤러가 이미 종료 상태면 중단
                    if (!(_humanoid != null && _hitsLeft > 0))
                    {
                        break;
                    }
                    // idle 상태 — 강제 주입
                    if (ch.StartAttack(null, false)) yield break;
                    break;
                }

                // The anim event's private chain flag is read every frame, and the next attack
                // starts on the first frame it reads true; until then the loop yields.
                bool canChain = _animEvent != null && _fAnimChain != null
                                && (bool)_fAnimChain.GetValue(_animEvent);
                if (canChain && _humanoid != null && _hitsLeft > 0)
                {
                    IsFiringNext = true;
                    bool started = ch.StartAttack(null, false);
                    IsFiringNext = false;
                    if (started) yield break;
                    break;
                }

                yield return null;
            }

            Finish();
        }

        /// <summary>
        /// 공격 간격 타이머를 0으로 고정 — 타격 구간 내내 pre-attack 창을 유지.
        /// </summary>
        internal void InjectAnimOverride(Attack attack, ref float timeSinceLastAttack)
        {
            // The attack argument is not used; only the timer passed by ref is changed.
            timeSinceLastAttack = 0f;                    // Always in pre-attack window (hold lock)
        }

        /// <summary>
        /// 현재 타수에 맞춰 Animator 트리거를 교체.
        /// 마지막 타는 배틀액스 마지막 단계 트리거, 그 외에는 재매핑된 체인 인덱스 트리거 사용.
        /// </summary>
        internal void OverrideAnimTrigger(Attack attack)
        {
            if (_animator == null) return;
            string animBase = _fAnimBase != null ? (string)_fAnimBase.GetValue(attack) : attack.m_attackAnimation;
            int chainLevels  = _fChainLevels  != null ? (int)_fChainLevels.GetValue(attack)  : 0;
            int curLevel    = _fCurrentLevel != null ? (int)_fCurrentLevel.GetValue(attack) : 0;

            if (string.IsNullOrEmpty(animBase)) return;

            // This rebuilds the trigger name for the current chain level; for example, a 3-level
            // attack with base "swing" at level 1 gives "swing1".
            string originalTrigger = chainLevels > 1
                ? animBase + curLevel
                : animBase;

            string finalTrigger;
            if (_currentHit == 3)
            {
                // 마지막 타(4/4) — 배틀액스 마지막 단계 트리거 우선, 없으면 현재 무기의 마지막 체인 트리거.
                var battleaxeLast = GetBattleaxeLastTrigger();
                // When the battleaxe trigger is not found, the fallback is this weapon's last
                // level, so with chainLevels 3 the base name gets "2".
                finalTrigger      = battleaxeLast ?? (animBase + (chainLevels > 1 ? (chainLevels - 1).ToString() : ""));
            }
            else
            {
                // chain==1 인 무기는 순서 제어 불가 — 원본 트리거 유지.
                if (chainLevels <= 1)
                {
                    Plugin.Log.LogWarning(
                        $"[QS-Anim] chainLevels={chainLevels} ≤ 1, 애니메이션 순서 제어 불가 (베기 {_currentHit + 1})");
                    return;
                }
                // _currentHit 3 never reaches this switch; with chainLevels 3, hits 0, 1 and 2 map
                // to clips 1, 0 and 1.
                int clipIdx = _currentHit switch
                {
                    0 => Mathf.Min(1, chainLevels - 1),   // 1베기
                    1 => 0,                               // 2베기
                    2 => Mathf.Min(1, chainLevels - 1),   // 3베기
                    _ => chainLevels - 1                  // 4베기
                };
                finalTrigger = animBase + clipIdx.ToString();
            }

            // When the names match, nothing changes; otherwise the existing trigger is cleared
            // before the new one is set, so the two are not both pending.
            if (originalTrigger == finalTrigger) return;
            _animator.ResetTrigger(originalTrigger);
            _animator.SetTrigger(finalTrigger);
        }

        private static string _cachedBattleaxeTrigger;
        private static bool   _battleaxeTriggerSearched;

        /// <summary>
        /// 배틀액스(BattleaxeDvergr_TW) 프리팹의 마지막 타 트리거를 반환 — 프리팹을 찾은 뒤 결과를 캐시.
        /// </summary>
        private static string GetBattleaxeLastTrigger()
        {
            if (_battleaxeTriggerSearched) return _cachedBattleaxeTrigger;

            // ZNetScene.GetPrefab으로 BattleaxeDvergr_TW 확보
            var prefab = ZNetScene.instance?.GetPrefab("BattleaxeDvergr_TW");
            // A missing prefab returns null without marking the search done, so later calls retry;
            // once the prefab is found, the result is cached, even when it is null.
            if (prefab == null) return null;

            _battleaxeTriggerSearched = true;

            var itemDrop = prefab?.GetComponent<ItemDrop>();
            var attack   = itemDrop?.m_itemData?.m_shared?.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                Plugin.Log.LogWarning("[QS-Anim] BattleaxeDvergr_TW m_attack 미발견 — 배틀액스 AA4 스킵");
                return null;
            }

            int    chainLevels = _fChainLevels  != null ? (int)_fChainLevels.GetValue(attack)  : 0;
            string animBase     = _fAnimBase     != null ? (string)_fAnimBase.GetValue(attack) : attack.m_attackAnimation;
            // Uses the same naming rule as originalTrigger: the base name plus the last level
            // index when there are two or more levels.
            _cachedBattleaxeTrigger = chainLevels > 1
                ? animBase + (chainLevels - 1)
                : animBase;
            return _cachedBattleaxeTrigger;
        }

        /// <summary>복원할 트리거 오버라이드 상태 없음 — 정리 단계의 빈 훅.</summary>
        internal void RestoreAnimOverride()
        {
        }

        private void Update()
        {
            if (!IsActive || _animator == null) return;
            // Writes the current hit's speed again on every frame while the slash is active, so a
            // speed set elsewhere lasts at most until the next Update.
            _animator.speed = GetSpeed(_currentHit);
        }

        private void Finish()
        {
            ForceCleanup();
            // Destroy also leads to OnDestroy, so cleanup runs a second time; that pass finds null
            // material arrays and writes the same saved speed again.
            Destroy(this);
        }

        // ── Mono 생명 ────────────────────────────────────────────────

        private void OnDestroy() => ForceCleanup();

        /// <summary>QS 상태를 정리하고 Animator speed와 트레일 머티리얼을 복원합니다.</summary>
        internal void ForceCleanup()
        {
            IsFiringNext = false;
            RestoreAnimSpeed();
            RestoreAnimOverride();
            QuadSlashVfx.Restore(_savedTrailMats, _trailRenderers);
            // Clearing the arrays makes any later cleanup skip the material restore.
            _savedTrailMats = null;
            _trailRenderers = null;
        }

        internal void RestoreAnimSpeed()
        {
            if (_animator != null && _savedAnimSpeed > 0f)
                _animator.speed = _savedAnimSpeed;
        }

        internal float GetCurrentSpeed() => GetSpeed(_currentHit);
    }

    // ── CA 패치 전용 속도 복원 헬퍼 ─────────────────────────────────────

    internal static class QuadSlash_CharAnimHelper
    {
        internal static readonly FieldInfo FAnimator = AccessTools.Field(typeof(CharacterAnimEvent), "m_animator");
        internal static void RestoreSpeed(CharacterAnimEvent instance)
        {
            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            // Only anim events under the local player are changed, and the controller is looked up
            // on the local player object.
            if (instance.GetComponentInParent<Character>() != (Character)localPlayer) return;
            var controller = localPlayer.GetComponent<QuadSlashController>();
            if (controller == null || !controller.IsActive) return;
            var anim = FAnimator?.GetValue(instance) as Animator;
            // Replaces whatever speed the patched method left with the controller's current
            // per-hit speed.
            if (anim != null) anim.speed = controller.GetCurrentSpeed();
        }
    }

    // ── CustomFixedUpdate / Speed Postfixes ───

    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    static class QuadSlash_Patch_CharAnimFixedUpdate
    {
        /// <summary>
        /// Runs after the anim event's fixed update, so the per-hit speed is what remains
        /// afterward.
        /// </summary>
        static void Postfix(CharacterAnimEvent __instance)
            => QuadSlash_CharAnimHelper.RestoreSpeed(__instance);
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    static class QuadSlash_Patch_CharAnimSpeed
    {
        /// <summary>
        /// The same speed overwrite is applied after the Speed method runs.
        /// </summary>
        static void Postfix(CharacterAnimEvent __instance)
            => QuadSlash_CharAnimHelper.RestoreSpeed(__instance);
    }
    
}
