using UnityEngine;

namespace SpecialAttackPlugin;

/// <summary>
/// 기절강타(ConcussionBlow) 시스템.
///
/// SA 발동(OnSecondaryStarted)이 일어나면 pending 을 세우고,
/// 이후 대미지가 적용될 때 TryApply 가 호출되어
/// Stagger + 기절(Concussion) 버프를 부여한다.
///
/// pending 은 1회 스윙 분량만 유효하고 OnSwingProcessed 에서 항상 초기화된다.
/// </summary>
internal static class ConcussionBlowSystem
{
    // ─── 내부 상태 ────────────────────────────────────────────────────────────

    private static bool _pending;
    /// <summary>
    /// Hits from any other attacker are ignored while a blow is pending.
    /// </summary>
    private static ZDOID _pendingAttacker;
    private static bool _appliedAny;

    // ─── 공개 API ─────────────────────────────────────────────────────────────

    /// <summary>
    /// SA 발동 시 호출.
    /// 플레이어의 무기가 ConcussionBlowFilter 를 통과하고 스킬 조건·쿨타임 충족 시 pending 을 세운다.
    /// </summary>
    internal static void OnSecondaryStarted(Humanoid humanoid, Attack attack)
    {
        if (!Plugin.CbEnable.Value) return;
        ItemDrop.ItemData? weapon = humanoid.GetCurrentWeapon();
        if (!ConcussionBlowFilter.Matches(weapon)) return;

        // 스킬 레벨 가드
        if (humanoid is Player plCb
            && Plugin.CbMinSkillLevel.Value > 0f
            && plCb.GetSkillLevel(Skills.SkillType.Clubs) < Plugin.CbMinSkillLevel.Value)
            return;

        Character attackerChar = humanoid;
        if (ConcussionBlowCooldown.IsOnCooldown(attackerChar)) return;
        if (SkillLimitSystem.ShouldBlock(attackerChar, "ConcussionBlow")) return;

        // Pending covers one swing only and holds a single attacker at a time.
        _pending         = true;
        _pendingAttacker = attackerChar.GetZDOID();
        _appliedAny      = false;
    }

    /// <summary>
    /// 스윙 처리 완료 후 호출.
    /// pending 을 항상 초기화 — 1회 스윙 분량만 유효.
    /// 기절 히트가 있었다면 쿨타임을 소모하고 전투 이펙트를 표시한다.
    /// </summary>
    internal static void OnSwingProcessed()
    {
        // Cooldown is spent only if at least one hit actually stunned; a missed swing costs
        // nothing.
        if (_pending && _appliedAny)
        {
            Player? pl = Player.m_localPlayer;
            if (pl != null)
            {
                Character plChar = pl;
                ItemDrop.ItemData? wp = ((Humanoid)pl).GetCurrentWeapon();
                Sprite? icon = (wp?.m_shared?.m_icons?.Length > 0) ? wp.m_shared.m_icons[0] : null;
                ConcussionBlowCooldown.TryConsume(plChar, Plugin.CbCooldown.Value, icon);
                SaVfx.PlayAdrenaline1(pl!.transform.position);
            }
        }
        // Always cleared, so a pending blow never carries into the next swing.
        _pending         = false;
        _pendingAttacker = ZDOID.None;
        _appliedAny      = false;
    }

    /// <summary>
    /// 히트 없이 종료될 때 pending 을 강제 초기화.
    /// </summary>
    internal static void CancelPending()
    {
        _pending         = false;
        _pendingAttacker = ZDOID.None;
        _appliedAny      = false;
    }

    /// <summary>
    /// 대미지 적용 시 호출.
    /// 기절강타 대상이면 Stagger + 기절 스테이터스이펙트를 부여한다.
    /// </summary>
    internal static void TryApply(Character target, ref HitData hit)
    {
        if (!Plugin.CbEnable.Value || !_pending) return;
        // Ties the stun to the swing that set pending.
        if (hit.m_attacker != _pendingAttacker) return;
        if (target == null || target.IsDead()) return;
        // Blocked or zero-damage hits never stun.
        if (hit.m_damage.GetTotalDamage() <= 0f) return;

        Player? localPlayer = Player.m_localPlayer;
        if (localPlayer == null) return;
        if (target == localPlayer)                                return;

        // 보스 불가 판정 — 다른 SA와 동일 체계(CreatureClassification) 사용.
        if (CreatureClassification.Classify(target) == CreatureTier.Boss) return;

        // 레벨 판정 — 몹의 요구 스킬 레벨을 플레이어 둔기 레벨이 충족해야 발동.
        ItemDrop.ItemData? weapon   = ((Humanoid)localPlayer).GetCurrentWeapon();
        // The target's required level must be met by the player's club level, else the hit lands
        // without a stun.
        float              required = CreatureClassification.GetRequiredLevel(target);
        float              bluntLevel = SkillLevelResolver.GetLevel(localPlayer, weapon, Skills.SkillType.Clubs);
        if (bluntLevel < required)
        {
            return;
        }

        // Stagger — 네이티브 엔진 기능 사용
        target.Stagger(hit.m_dir);
        // Stagger comes first, then the stun effect; marking applied lets the swing end spend the
        // cooldown.
        ConcussionBlowStun.Apply(target);
        _appliedAny = true;
    }

}
