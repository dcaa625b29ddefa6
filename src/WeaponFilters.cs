using System;
using System.Linq;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// [General] BowExcludeWeapons: weapons (prefab name, Clone suffix left out) that the shared
    /// bow test leaves out and whose secondary attack GrappleBlockSecondary blocks.
    /// </summary>
    internal static class ExcludedWeapons
    {
        internal static bool Contains(ItemDrop.ItemData weapon) => InList(weapon, Plugin.BowExcludeWeapons.Value);

        /// <summary>True when the weapon's prefab name is one of the comma-separated names (case ignored).</summary>
        internal static bool InList(ItemDrop.ItemData weapon, string csv)
        {
            if (weapon?.m_dropPrefab == null || string.IsNullOrWhiteSpace(csv)) return false;
            string name = SummonBurstNaming.StripClone(weapon.m_dropPrefab.name);
            return csv.Split(',').Any(t => string.Equals(t.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Impact Burst: two-handed axes (battle axes).</summary>
    internal static class ImpactBurstFilter
    {
        internal static bool Matches(ItemDrop.ItemData weapon)
            => weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Axes
               && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
    }

    /// <summary>Spear Pin: thrown spears (Spears skill).</summary>
    internal static class SpearPinFilter
    {
        internal static bool Matches(ItemDrop.ItemData weapon)
            => weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Spears;
    }

    /// <summary>Purifying Ward: the staffs named in [PurifyingWard] Weapons.</summary>
    internal static class PurifyingWardFilter
    {
        internal static bool Matches(ItemDrop.ItemData weapon) => ExcludedWeapons.InList(weapon, Plugin.PwWeapons.Value);
    }

    /// <summary>Smoke Vanish: knives.</summary>
    internal static class SmokeVanishFilter
    {
        internal static bool Matches(ItemDrop.ItemData weapon)
            => weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Knives;
    }

    /// <summary>The shared bow test (Hunter's Volley, ArrowEmbed): Bows skill, not in BowExcludeWeapons.</summary>
    internal static class HuntersVolleyFilter
    {
        internal static bool Matches(ItemDrop.ItemData weapon)
            => weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Bows && !ExcludedWeapons.Contains(weapon);
    }
}
