/*
 * Cancels a melee attack in progress when block is pressed. UpdateInput runs per player. While the
 * player is not attacking, it records each animator layer's current state as a baseline. During an
 * attack, a block press with a melee weapon, plus enough Blocking skill when a minimum is set,
 * leads to CancelAttack. CancelAttack aborts the Attack and cross-fades every attack-tagged layer
 * back to its baseline. It then resets the attack's trigger, fires attack_abort, clears the queued
 * attack timers and stops other technique controllers. The prefix at the end skips OnAttackTrigger
 * for aborted attacks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class GuardCancelSystem
    {
        // 근접 공격 중 Block 버튼을 누르면 진행 중인 공격을 캔슬합니다.

        private static readonly int _attackTagHash = Animator.StringToHash("attack");
        /// <summary>
        /// Baseline state hashes per player, one per animator layer. Each array is reused and
        /// replaced only when the layer count changes.
        /// </summary>
        private static readonly Dictionary<Player, int[]> _baselineHashes = new Dictionary<Player, int[]>();
        /// <summary>
        /// If a reflected field is not found it stays null. The null-conditional calls and the
        /// IsAborted check then skip it.
        /// </summary>
        private static readonly FieldInfo _fQueuedAttackTimer = AccessTools.Field(typeof(Player), "m_queuedAttackTimer");
        private static readonly FieldInfo _fQueuedSecondAttackTimer = AccessTools.Field(typeof(Player), "m_queuedSecondAttackTimer");
        private static readonly FieldInfo _fAbortAttack = AccessTools.Field(typeof(Attack), "m_abortAttack"); // OnAttackTrigger 차단 여부 판단용

        /// <summary>
        /// Length of the cross-fade out of the attack state, in seconds.
        /// </summary>
        private const float ExitTransitionDuration = 0.08f;

        internal static bool IsAborted(Attack attack) => attack != null && _fAbortAttack != null && (bool)_fAbortAttack.GetValue(attack);

        private static bool IsMeleeWeapon(ItemDrop.ItemData weapon)
        {
            // Only the listed skill types count as melee. Any other type, or a missing item,
            // returns false.
            if (weapon?.m_shared == null) return false;
            switch (weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                    return true;
            }
            return false;
        }

        /// <summary>현재 재생 중인 애니메이션 해시를 기록합니다. 이 기록은 공격 레이어 강제 이동 시의 안전 fallback입니다.</summary>
        private static void RecordBaseline(Player player, Animator animator)
        {
            if (animator == null) return;
            int count = animator.layerCount;
            // A fresh array starts as zeros. A zero means no baseline for that layer, and
            // ForceExitAttackLayers leaves such layers alone.
            if (!_baselineHashes.TryGetValue(player, out int[] hashes) || hashes.Length != count)
            {
                hashes = new int[count];
                _baselineHashes[player] = hashes;
            }
            for (int i = 0; i < count; i++)
            {
                if (animator.IsInTransition(i)) continue; // 도착 전 상태를 무기 기본 상태로 기록하지 않습니다.
                hashes[i] = animator.GetCurrentAnimatorStateInfo(i).fullPathHash;
            }
        }

        private static bool LayerHasAttackTag(Animator animator, int layer)
        {
            // During a transition the destination state's tag is checked, so a layer blending into
            // an attack also counts.
            int tagHash = animator.IsInTransition(layer)
                ? animator.GetNextAnimatorStateInfo(layer).tagHash
                : animator.GetCurrentAnimatorStateInfo(layer).tagHash;
            return tagHash == _attackTagHash;
        }

        internal static void UpdateInput(Player player)
        {
            if (!Plugin.GcEnable.Value) return;
            if (player == null) return;
            Character ch = player;
            Animator animator = player.GetComponentInChildren<Animator>();

            // The baseline is refreshed every frame outside attacks, so it holds the last
            // non-attack state before the swing began.
            if (!ch.InAttack())
            {
                RecordBaseline(player, animator);
                return;
            }
            // GetButtonDown reacts only on the frame the button is pressed, so holding block does
            // not keep cancelling.
            if (!ZInput.GetButtonDown("Block") && !ZInput.GetButtonDown("JoyBlock")) return;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (!IsMeleeWeapon(weapon)) return;

            // 방어 스킬 레벨 제한 (0 이하이면 제한 없음)
            if (Plugin.GcBlockLevel.Value > 0f && SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Blocking) < Plugin.GcBlockLevel.Value)
                return;

            Attack attack = ValheimAccess.GetCurrentAttack(player);
            if (attack == null) return;

            CancelAttack(player, ch, attack, weapon, animator);
        }

        private static void CancelAttack(Player player, Character ch, Attack attack, ItemDrop.ItemData weapon, Animator animator)
        {
            // 1) 진행 중인 공격 중단
            attack.Abort();

            // Layers are moved back before the trigger reset and the abort trigger.
            ForceExitAttackLayers(player, animator);

            if (animator != null)
            {
                // 2) 현재 공격의 트리거만 초기화합니다.
                string triggerName = WeaponAttackTrigger.BuildNaturalTrigger(attack);
                if (!string.IsNullOrEmpty(triggerName)) animator.ResetTrigger(triggerName);
            }

            // 3) 캔슬 트리거 발화
            ZSyncAnimation zAnim = ch.GetZAnim();
            zAnim?.SetTrigger("attack_abort");

            // 4) 공격 큐 타이머 및 특수기법 컨트롤러 정리
            _fQueuedAttackTimer?.SetValue(player, 0f);
            _fQueuedSecondAttackTimer?.SetValue(player, 0f);
            GuardCancelCleanup.CleanupTechniques(player);
        }

        private static void ForceExitAttackLayers(Player player, Animator animator)
        {
            if (animator == null) return;
            _baselineHashes.TryGetValue(player, out int[] hashes);
            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                if (!LayerHasAttackTag(animator, layer)) continue;
                if (hashes != null && layer < hashes.Length && hashes[layer] != 0)
                    animator.CrossFadeInFixedTime(hashes[layer], ExitTransitionDuration, layer, 0f);
            }
        }
    }

    internal static class GuardCancelCleanup
    {
        /// <summary>
        /// Stops every technique that could outlive the cancelled swing. QuadSlash has its
        /// coroutines stopped and ForceCleanup run before removal. The chain and spin controllers
        /// are removed only when active. Pending Concussion Blow and Spiral Thrust are always
        /// cancelled, and a Crescent Wave controller is told to cancel whatever remains, whether
        /// active or not.
        /// </summary>
        internal static void CleanupTechniques(Player player)
        {
            GameObject go = player.gameObject;

            QuadSlashController quad = go.GetComponent<QuadSlashController>();
            if (quad != null && quad.IsActive)
            {
                quad.StopAllCoroutines();
                quad.ForceCleanup();
                UnityEngine.Object.Destroy(quad);
            }

            SwordChainController chain = go.GetComponent<SwordChainController>();
            if (chain != null && chain.IsActive)
                UnityEngine.Object.Destroy(chain);

            SpinningSweepController spin = go.GetComponent<SpinningSweepController>();
            if (spin != null && spin.IsActive)
                UnityEngine.Object.Destroy(spin);

            ConcussionBlowSystem.CancelPending();
            SpiralThrustSystem.CancelPending();

            CrescentWaveController cw = go.GetComponent<CrescentWaveController>();
            if (cw != null)
                cw.CancelRemaining("GuardCancel캔슬");
        }
    }

    /// <summary>
    /// 중단된 공격의 OnAttackTrigger 실행을 막아 공격 판정이 생성되지 않게 합니다.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class GuardCancel_Patch_AttackOnAttackTrigger
    {
        /// <summary>
        /// Returning false for an aborted attack skips OnAttackTrigger, so the cancelled swing
        /// creates no hit.
        /// </summary>
        private static bool Prefix(Attack __instance) => !GuardCancelSystem.IsAborted(__instance);
    }
}
