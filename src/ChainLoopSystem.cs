/*
 * Lets long light-attack combos loop. A Harmony prefix and postfix on Attack.Update read the
 * attack's private in-attack flag before and after each update. When that flag turns from false to
 * true right after the last swing of a chain of three or more, the postfix rewrites the next chain
 * level so the combo continues at its second-to-last swing. Tick compares the player's block,
 * stagger and dodge flags and current weapon with values cached from its previous call, and on a
 * rising edge, on death or on a weapon change it zeroes the next chain level. All private fields
 * go through reflection handles cached when the type loads.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 연속 공격(Chain Attack) 반복 루프 시스템.
    /// Attack.Update 패치 → 관성(복귀) 구간 진입을 캡처 → 반복 루프 강제 주입.
    /// 플레이어가 언제든 피격/가드/회피로 리셋 가능.
    /// </summary>
    internal static class ChainLoopSystem
    {
        // ── Humanoid 상태 캐시 ──────────────────────────────────────────
        private static bool _lastBlocking;
        private static bool _lastStaggering;
        private static bool _lastDodging;
        /// <summary>
        /// Starts as null, so the first Tick only records the weapon; later, any change counts,
        /// including a switch to no weapon.
        /// </summary>
        private static ItemDrop.ItemData _lastWeapon;   // 교체 감지용

        // ── 리셋 로그 스팸 방지 ──────────────────────────────────────────
        private static double _lastResetLogTime;

        // ── 트리거: Player.Update Postfix에서 호출 ───────────────────────

        /// <summary>
        /// 피격·가드·회피·사망·무기 교체 감지 → 즉시 루프 리셋.
        /// 리셋 시 m_nextAttackChainLevel = 0 → Attack.Update가 ChainStop() 호출.
        /// </summary>
        internal static void Tick(Player player)
        {
            if (!Plugin.ClEnable.Value) return;
            if (player == null) return;

            var ch = (Character)player;
            bool blocking   = player.IsBlocking();
            bool staggering = ch.IsStaggering();   // 피격·넘어짐 전부 포함
            bool dodging    = ch.InDodge();
            bool dead       = ch.IsDead();
            var  weapon     = player.GetCurrentWeapon();

            // 리셋 이유 우선순위: 가드 > 피격 > 회피 > 사망 > 무기교체
            string reason = null;
            // Guard, stagger and dodge count only on their false-to-true edge, so holding block
            // resets once. Death counts on every call while it lasts, but ForceReset does nothing
            // once the level is already 0. Only one reason is picked per call.
            if (!_lastBlocking   && blocking)   reason = "가드";
            else if (!_lastStaggering && staggering) reason = "피격";
            else if (!_lastDodging  && dodging)  reason = "회피";
            else if (dead)                        reason = "사망";
            else if (_lastWeapon != null && weapon != _lastWeapon) reason = "교체";

            // The cache is updated whether or not a reset happens, so each edge is used up on the
            // call where it appears.
            _lastBlocking   = blocking;
            _lastStaggering = staggering;
            _lastDodging    = dodging;
            _lastWeapon     = weapon;

            if (reason != null)
                ForceReset(player, reason);
        }

        private static void ForceReset(Player player, string reason)
        {
            try
            {
                // The reset targets the humanoid's previous attack object; if either reflection
                // lookup failed, resets do nothing.
                if (_fPreviousAttack == null || _fNextLevel == null) return;
                var attack = _fPreviousAttack.GetValue(player) as Attack;
                if (attack == null) return;

                // A value that is not an int is treated as 0 and ends the reset.
                int currentNext = _fNextLevel.GetValue(attack) is int v ? v : 0;
                if (currentNext == 0) return;   // 이미 루프 중단 — 로그 불필요

                _fNextLevel.SetValue(attack, 0);

                // Every reset is applied, but the log is limited to one line per 0.5 seconds of
                // game time.
                if (Time.time - _lastResetLogTime >= 0.5)
                {
                    _lastResetLogTime = Time.time;
                    Plugin.Log.LogInfo($"[CL-DIAG] 리셋 — 이유({reason})");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[ChainLoop] 리셋 예외: {ex.Message}");
            }
        }

        // ── 핵심 로직: Attack.Update 패치에서 호출 ───────────────────────
        //
        // m_wasInAttack은 패치 진입 시점에 이전 프레임 값(Prefix에서 캡처),
        // 현재 값은 Update 실행 후 읽음. "false → true" 전환(관성 구간 진입)만 감지.

        /// <summary>
        /// Attack.Update Prefix에서 호출 — 호출 전 m_wasInAttack 값을 반환.
        /// </summary>
        internal static bool CaptureWasInAttack(Attack attack)
        {
            // Returns false when the field handle is missing; TryApplyLoop also exits in that
            // case, so no false edge is acted on.
            return _fWasInAttack != null
                && _fWasInAttack.GetValue(attack) is bool w && w;
        }

        /// <summary>
        /// Attack.Update Postfix에서 호출.
        /// wasInAttackBefore=false, 현재 m_wasInAttack=true (관성 구간 진입)일 때만 처리.
        /// </summary>
        internal static void TryApplyLoop(Attack attack, bool wasInAttackBefore)
        {
            try
            {
                if (!Plugin.ClEnable.Value) return;
                if (attack == null) return;
                if (_fWasInAttack == null || _fCurrentLevel == null
                    || _fNextLevel == null || _fChainLevels == null) return;

                // ① 로컬 플레이어
                var local = Player.m_localPlayer;
                if (local == null) return;

                // ② Attack 보유자가 로컬 플레이어인지 확인
                if (!(ValheimAccess.AttackCharacterField?.GetValue(attack) is Character attackChar)
                    || attackChar != local) return;

                // ③ 관성 구간 진입 감지: 이전=false → 현재=true
                bool isInAttackNow = _fWasInAttack.GetValue(attack) is bool b && b;
                // Acts only on the update where the flag rises; later updates with the flag still
                // true are ignored, so the level is rewritten once per transition.
                if (wasInAttackBefore || !isInAttackNow) return;

                // ④ 연속 수 게이트
                int chainLevels = (int)_fChainLevels.GetValue(attack);
                // This fixed minimum of 3 is separate from the configured minimum in
                // ChainLoopFilter, which can reject the attack further.
                if (chainLevels < 3) return;   // 1~2연속 무기 (창·칼 등) 스킵

                // ⑤ 마지막 베기 직후 관성에서만 루프 주입
                // currentCainLevel: 0-based 인덱스, 마지막 베기 = chainLevels-1
                int curLevel = (int)_fCurrentLevel.GetValue(attack);
                // For example, with chainLevels 3 the indices are 0, 1 and 2, so only the recovery
                // after swing 2 qualifies.
                if (curLevel != chainLevels - 1) return;

                // ⑥ Quad / SA 컨트롤러 활성 중이면 루프 미적용
                // (Quad 플러그인 PA 주입 / SA 버프 중 연속공격은 1회성으로 유지)
                var go = local.gameObject;
                var quad = go.GetComponent<QuadSlashController>();
                // Skipping here keeps a running Quad Slash from having its injected light attacks
                // looped.
                if (quad != null && quad.IsActive) return;
                var sa = go.GetComponent<SwordChainController>();
                if (sa != null && sa.IsActive) return;

                // ⑦ 필터 판정 (레벨 게이트 + 무기/스킬 제외)
                var weapon = local.GetCurrentWeapon();
                string weaponName = weapon?.m_dropPrefab != null
                    ? weapon.m_dropPrefab.name
                    : weapon?.m_shared?.m_name;
                // The weapon name falls back to the shared item name when there is no prefab, and
                // is used both as the log-once key and in the log text.
                if (!ChainLoopFilter.IsEligible(local, weapon, attack, out string ineligibleReason))
                {
                    ChainLoopFilter.LogIneligibleOnce(weaponName, ineligibleReason);
                    return;
                }

                // ⑧ 다음 사이클 단계로 되돌림 (0-based 인덱스 = chainLevels-2)
                int nextStartLevel = chainLevels - 2;
                // With 3 levels the next level becomes 1, so the combo replays swings 1 and 2,
                // arrives back here and loops until a Tick reset sets it to 0; with 4 levels it
                // cycles through 2 and 3.
                _fNextLevel.SetValue(attack, nextStartLevel);

                // Reading weapon.m_shared is safe here because IsEligible has already returned
                // false when it was null.
                Plugin.Log.LogInfo(
                    $"[CL-DIAG] 반복 — 무기={weaponName}, 스킬={weapon.m_shared.m_skillType}" +
                    $"(레벨 {local.GetSkillLevel(weapon.m_shared.m_skillType):F0}), 연속수={chainLevels}, " +
                    $"단계 {curLevel}→{nextStartLevel}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[ChainLoop] 반복 적용 예외: {ex.Message}");
            }
        }

        // ── 리플렉션 캐시 ────────────────────────────────────────────────
        private static readonly FieldInfo _fPreviousAttack = AccessTools.Field(typeof(Humanoid), "m_previousAttack");
        /// <summary>
        /// Each field is looked up once by name, and AccessTools.Field gives null for a name that
        /// is missing, which the null checks above turn into no-ops.
        /// </summary>
        private static readonly FieldInfo _fWasInAttack   = AccessTools.Field(typeof(Attack), "m_wasInAttack");
        private static readonly FieldInfo _fCurrentLevel  = AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");
        private static readonly FieldInfo _fNextLevel     = AccessTools.Field(typeof(Attack), "m_nextAttackChainLevel");
        private static readonly FieldInfo _fChainLevels   = AccessTools.Field(typeof(Attack), "m_attackChainLevels");
    }

    // ── Harmony 패치: Attack.Update ────────────────────────────────────────

    /// <summary>
    /// Attack.Update를 Prefix/Postfix로 패치 — 관성(복귀) 구간 진입 감지 및 루프 주입.
    /// Prefix: 이전 프레임의 m_wasInAttack 값 캡처.
    /// Postfix: "이전=false → 현재=true" 전환 감지 시 루프 주입.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "Update")]
    static class Patch_Attack_Update_ChainLoop
    {
        // __state: Prefix에서 캡처한 wasInAttack 이전 값
        static void Prefix(Attack __instance, out bool __state)
        {
            // The default false gives the postfix a defined value even if the capture throws;
            // Harmony passes __state from this prefix to the postfix of the same call.
            __state = false;
            try { __state = ChainLoopSystem.CaptureWasInAttack(__instance); }
            catch (Exception ex) { Plugin.Log.LogError($"[ChainLoop] Prefix 예외: {ex.Message}"); }
        }

        static void Postfix(Attack __instance, bool __state)
        {
            // No try block is needed here because TryApplyLoop catches and logs its own
            // exceptions.
            ChainLoopSystem.TryApplyLoop(__instance, __state);
        }
    }
}
