namespace SpecialAttackPlugin;

/// <summary>
/// 기절강타 발동 가능 무기 판정 — 둔기(Clubs) + 한손 무기만 허용.
/// </summary>
internal static class ConcussionBlowFilter
{
    /// <summary>
    /// 기절강타 발동 가능 무기 판정 — 둔기(Clubs) + 한손 무기만 허용.
    /// </summary>
    internal static bool Matches(ItemDrop.ItemData weapon)
    {
        // Requires both the club skill and the one-handed item type; two-handed clubs never match.
        if (weapon?.m_shared == null) return false;
        var shared = weapon.m_shared;
        return shared.m_skillType == Skills.SkillType.Clubs
            && shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
    }
}
