/*
 * Decides whether a secondary attack turns into the chained attack. TryInterceptSA checks, in
 * order, the toggle, the weapon filter, ownership, that the humanoid is a player, the special key,
 * the minimum Swords level, the cooldown, skill limits, and the secondary attack's stamina and
 * eitr. When all pass, it consumes the cooldown, plays the effect and starts the controller with a
 * hit count based on skill level. ExecuteIfQueued forwards each later trigger to the active
 * controller.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin;

/// <summary>
/// 사신의 쾌속 발동 진입점 + 공격 횟수 판정.
/// TryInterceptSA = SA 진입 직전 (EquipStaff 이전), ExecuteIfQueued = 보조공격 재생 이후.
/// </summary>
internal static class QuadSlashSystem
{
    /// <summary>
    /// SA 진입 직전 Harmony 프리픽스에서 호출. 사신의 쾌속 조건 충족 시 true 반환.
    /// </summary>
    internal static bool TryInterceptSA(Humanoid humanoid)
    {
        if (!Plugin.QsEnable.Value) return false;

        ItemDrop.ItemData? weapon = humanoid.GetCurrentWeapon();
        if (!QuadSlashFilter.Matches(weapon)) return false;

        Character character = humanoid;
        if (!character.IsOwner()) return false;

        Player? player = humanoid as Player;
        if (player == null) return false;

        // When a special key is configured, interception happens only while SpecialInput is
        // active. KeyCode.None removes this requirement.
        if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;

        if (Plugin.QsMinSkillLevel.Value > 0f)
        {
            float qsSkill = player.GetSkillLevel(Skills.SkillType.Swords);
            if (qsSkill < Plugin.QsMinSkillLevel.Value) return false;
        }

        if (QuadSlashCooldown.IsOnCooldown(character)) return false;
        if (SkillLimitSystem.ShouldBlock(character, "QuadSlash")) return false;

        Attack? qsAttack = weapon!.m_shared?.m_secondaryAttack;
        float stamina = qsAttack?.m_attackStamina ?? 0f;
        // Stamina and eitr are only checked here, not spent.
        if (stamina > 0f && !character.HaveStamina(stamina)) return false;
        float eitr = qsAttack?.m_attackEitr ?? 0f;
        if (eitr > 0f && !character.HaveEitr(eitr)) return false;

        Sprite? icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
        // The cooldown is consumed before the controller starts, so it stays spent even if the
        // chain stops early.
        if (!QuadSlashCooldown.TryConsume(character, Plugin.QsCooldown.Value, icon)) return false;

        SaVfx.PlayAdrenaline1(player.transform.position);

        int allowedHits = ComputeAllowedHits(player, weapon);
        QuadSlashController.Begin(humanoid, weapon, allowedHits);
        return true;
    }

    /// <summary>
    /// Thresholds are tested from highest to lowest. For example, with levels 20, 40 and 60 for 2,
    /// 3 and 4 hits, Swords 45 gives 3 hits and Swords 10 gives 1.
    /// </summary>
    private static int ComputeAllowedHits(Player player, ItemDrop.ItemData weapon)
    {
        float swordsLevel = SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Swords);
        if (swordsLevel >= Plugin.QsHitLevel4.Value) return 4;
        if (swordsLevel >= Plugin.QsHitLevel3.Value) return 3;
        if (swordsLevel >= Plugin.QsHitLevel2.Value) return 2;
        return 1;
    }

    /// <summary>SA 타이밍 윈도우 안에서 호출. 체인의 다음 베기로 진행한다.</summary>
    internal static void ExecuteIfQueued(Humanoid humanoid)
    {
        var ctrl = humanoid.GetComponent<QuadSlashController>();
        if (ctrl != null && ctrl.IsActive)
            ctrl.OnAttackTriggered();
    }
}
