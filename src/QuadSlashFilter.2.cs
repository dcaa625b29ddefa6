namespace SpecialAttackPlugin;

/// <summary>
/// 사신의 쾌속 발동 가능 무기 판별.
/// 프리팹명(m_dropPrefab.name)을 대소문자 무시로 매칭한다.
/// </summary>
internal static class QuadSlashFilter
{
    /// <summary>
    /// 사신의 쾌속을 보조공격으로 사용할 수 있는 무기인지 판별한다.
    /// </summary>
    internal static bool Matches(ItemDrop.ItemData weapon)
    {
        // Matching is by drop prefab name, so an item without a prefab never qualifies.
        if (weapon?.m_shared == null || weapon.m_dropPrefab == null) return false;
        string name = weapon.m_dropPrefab.name;
        // 검류: THSwordKrom, "claymore" 포함,
        //       THSwordGold 계열, THSwordWood
        bool isSword = name.Equals("THSwordKrom", System.StringComparison.OrdinalIgnoreCase)
                    || name.IndexOf("claymore", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || name.StartsWith("THSwordGold", System.StringComparison.OrdinalIgnoreCase)
                    || name.Equals("THSwordWood", System.StringComparison.OrdinalIgnoreCase);
        // THSwordSlayer 계열(파생 포함)
        bool isOneHandedAxe = name.StartsWith("THSwordSlayer",
            System.StringComparison.OrdinalIgnoreCase);
        return isSword || isOneHandedAxe;
    }
}
