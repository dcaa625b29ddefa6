using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    // 둠비진권 공격 중 애니메이션 속도 배율을 매 FixedUpdate마다 다시 적용
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    internal static class Patch_CharacterAnimEvent_DoomFistSpeed
    {
        /// <summary>
        /// The animator speed is applied again every tick while the attack lasts.
        /// </summary>
        private static void Postfix(Character ___m_character, Animator ___m_animator)
        {
            DoomFistSystem.ApplyFixedUpdateOverride(___m_character, ___m_animator);
        }
    }
}
