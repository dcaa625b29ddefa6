/*
 * Gates and starts Quad Slash when the special attack is intercepted. The feature switch, weapon
 * filter, owned-player check, key state, sword level, cooldown, skill limit, stamina and eitr must
 * all pass before the cooldown is taken, an effect plays and the controller begins. A true return
 * means the special attack was taken over, and ExecuteIfQueued forwards each later light-attack
 * trigger to an active controller.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Quad Slash 오케스트레이터 — SA 키 인터셉터에서 발동 시 진입.
    /// 쿨다운 판정·비용 확인·발동·연속 체인 진행을 담당.
    /// </summary>
    internal static class QuadSlashSystem
    {
        /// <summary>SA 키 인터셉터에서 호출. SA를 가로채 QS 발동 시도.</summary>
        internal static bool TryInterceptSA(Humanoid humanoid)
        {
            if (!Plugin.QsEnable.Value) return false;

            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!QuadSlashFilter.Matches(weapon)) return false;

            var ch = (Character)humanoid;
            if (!ch.IsOwner()) return false;
            var player = humanoid as Player;
            if (player == null) return false;

            // 키보드 Special Key가 실제로 눌린 경우에만 가로챔 — 캐릭터 컨트롤러 SA(modifier) 패스스루
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;
            if (Plugin.QsMinSkillLevel.Value > 0f
             && player.GetSkillLevel(Skills.SkillType.Swords) < Plugin.QsMinSkillLevel.Value) return false;

            if (QuadSlashCooldown.IsOnCooldown(ch)) return false;
            if (SkillLimitSystem.ShouldBlock(ch, "QuadSlash")) return false;
            Attack sa = weapon.m_shared?.m_secondaryAttack;
            float stamCost = sa?.m_attackStamina ?? 0f;
            // Stamina and eitr costs come from the weapon's secondary attack and are only checked
            // here, not spent.
            if (stamCost > 0f && !ch.HaveStamina(stamCost)) return false;
            float eitrCost = sa?.m_attackEitr ?? 0f;
            if (eitrCost > 0f && !ch.HaveEitr(eitrCost)) return false;

            Sprite icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            // The cooldown is taken only after every other check has passed, so a refused attempt
            // does not start it.
            if (!QuadSlashCooldown.TryConsume(ch, Plugin.QsCooldown.Value, icon)) return false;

            SaVfx.PlayAdrenaline1(player.transform.position);
            QuadSlashController.Begin(humanoid, weapon, ComputeAllowedHits(player, weapon));
            return true;
        }

        /// <summary>무기 스킬 레벨 → 허용 타수(1~4).</summary>
        private static int ComputeAllowedHits(Player player, ItemDrop.ItemData weapon)
        {
            float level = SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Swords);
            // Thresholds are checked from the highest down; for example, with thresholds of 20, 40
            // and 60, a level of 45 gives 3 hits.
            if (level >= Plugin.QsHitLevel4.Value) return 4;
            if (level >= Plugin.QsHitLevel3.Value) return 3;
            if (level >= Plugin.QsHitLevel2.Value) return 2;
            return 1;
        }

        /// <summary>라이트 어택(PA) 시스템 진입 시 대기 중인 연속 체인 진행.</summary>
        internal static void ExecuteIfQueued(Humanoid humanoid)
        {
            var controller = humanoid.gameObject.GetComponent<QuadSlashController>();
            if (controller != null && controller.IsActive)
                controller.OnAttackTriggered();
        }
    }
}
