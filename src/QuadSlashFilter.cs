/*
 * Decides whether the held weapon gets Quad Slash by matching its drop prefab name, ignoring case,
 * against exact names, name prefixes and one substring; a weapon without shared data or a prefab
 * never matches.
 */
using System;
using BepInEx;

namespace SpecialAttackPlugin
{
    /// <summary>Quad Slash 무기 판정 — 프리팹명 일치/접두/부분 일치(대소문자 무시).</summary>
    internal static class QuadSlashFilter
    {
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null || weapon.m_dropPrefab == null) return false;
            string name = weapon.m_dropPrefab.name;
            return name.Equals("THSwordKrom", StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("claymore", StringComparison.OrdinalIgnoreCase) >= 0
                || name.StartsWith("THSwordGold",   StringComparison.OrdinalIgnoreCase)
                || name.Equals("THSwordWood",        StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("THSwordSlayer",  StringComparison.OrdinalIgnoreCase);
        }
    }
}
