namespace SpecialAttackPlugin
{
    // 둠비진권 판정: 스킬 타입이 Unarmed(11)인 무기 전부 (비무장포함)
    internal static class DoomFistFilter
    {
        /// <summary>
        /// Any weapon whose skill is Unarmed counts, including bare fists; a null weapon or null
        /// shared data does not.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData weapon)
            => weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Unarmed;
    }
}
