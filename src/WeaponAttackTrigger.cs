/*
 * Swaps the animation trigger an attack would fire for a different one. BuildNaturalTrigger uses
 * reflection to read Attack's animation name, chain-level count and current chain level, and
 * rebuilds the trigger name from them. OverrideTrigger resets that natural trigger on the
 * character's Animator and then sets the requested trigger through GetZAnim. It reports the
 * natural name back through naturalTrigger.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 공격 애니메이션 트리거 교체 유틸.
    /// </summary>
    internal static class WeaponAttackTrigger
    {
        static readonly FieldInfo _fAnimBase = AccessTools.Field(typeof(Attack), "m_attackAnimation");
        static readonly FieldInfo _fChainLevels = AccessTools.Field(typeof(Attack), "m_attackChainLevels");
        static readonly FieldInfo _fCurrentChainLevel = AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");

        internal static string BuildNaturalTrigger(Attack attack)
        {
            if (attack == null) return null;

            string baseName = _fAnimBase?.GetValue(attack) as string;
            if (string.IsNullOrEmpty(baseName)) return null;

            int chainLevels = _fChainLevels != null ? (int)_fChainLevels.GetValue(attack) : 0;
            // Single-stage attacks use the base name unchanged. Chained attacks append the current
            // level, so base "atk" at chain level 2 gives "atk2".
            if (chainLevels <= 1) return baseName;

            int currentChain = _fCurrentChainLevel != null ? (int)_fCurrentChainLevel.GetValue(attack) : 0;
            return baseName + currentChain;
        }

        internal static void OverrideTrigger(Humanoid humanoid, Attack attack, string desiredTrigger, out string naturalTrigger)
        {
            naturalTrigger = null;

            var c = (Character)humanoid;
            var zanim = c.GetZAnim();
            var animator = humanoid.GetComponentInChildren<Animator>();
            if (zanim == null || animator == null) return;

            naturalTrigger = BuildNaturalTrigger(attack);
            if (!string.IsNullOrEmpty(naturalTrigger))
                animator.ResetTrigger(naturalTrigger);
            zanim.SetTrigger(desiredTrigger);
        }
    }
}
