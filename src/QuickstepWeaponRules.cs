/*
 * Decides whether Quickstep may be used with the item the player holds. IsEligible takes the
 * right-hand item, else the left, and checks in order: an empty hand uses the bare-hands setting,
 * a shield is rejected, a name in the extra-prefab list is accepted, and otherwise the skill type
 * picks a config value.
 */
using System;
using HarmonyLib;
using HarmonyX = HarmonyLib.Harmony;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Decides whether Quickstep applies to the equipped item: one config
    /// bucket per skill type with a 1H/2H split, plus a comma-separated
    /// prefab list that is force-included regardless of skill type.
    /// </summary>
    internal static class QuickstepWeaponRules
    {
        internal static bool IsEligible(Player player)
        {
            // The right hand wins, so with only a shield in the left hand, data is the shield and
            // the result is false rather than the bare-hands value.
            ItemDrop.ItemData data = QuickstepReflection.GetRightItem(player) ?? QuickstepReflection.GetLeftItem(player);
            ItemDrop.ItemData.SharedData shared = (data != null) ? data.m_shared : null;

            // Empty hand: shared is null. BareHands has its own config key.
            if (shared == null)
                return Plugin.QkWeaponBareHands.Value;

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                return false; // shield — not a weapon

            // The drop prefab's name is preferred; without a prefab the shared m_name is compared
            // instead, and a null name becomes empty, which IsExtraPrefab rejects.
            string prefabName = data.m_dropPrefab != null ? data.m_dropPrefab.name : (shared.m_name ?? string.Empty);

            // This runs after the shield check, so a listed shield is still rejected, but before
            // the skill switch, so a listed item passes even when its skill bucket is off.
            if (IsExtraPrefab(prefabName))
                return true;

            // True for either two-handed item type; every other type takes the 1H value.
            bool dualWield = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

            // Bows, crossbows and both magic skills ignore dualWield and each have a single value;
            // unlisted skill types fall to the OtherSkills pair.
            return shared.m_skillType switch
            {
                Skills.SkillType.Knives       => dualWield ? Plugin.QkWeaponKnives2H.Value : Plugin.QkWeaponKnives1H.Value,
                Skills.SkillType.Unarmed      => dualWield ? Plugin.QkWeaponUnarmed2H.Value : Plugin.QkWeaponUnarmed1H.Value,
                Skills.SkillType.Swords       => dualWield ? Plugin.QkWeaponSwords2H.Value : Plugin.QkWeaponSwords1H.Value,
                Skills.SkillType.Axes         => dualWield ? Plugin.QkWeaponAxes2H.Value : Plugin.QkWeaponAxes1H.Value,
                Skills.SkillType.Clubs        => dualWield ? Plugin.QkWeaponClubs2H.Value : Plugin.QkWeaponClubs1H.Value,
                Skills.SkillType.Polearms     => dualWield ? Plugin.QkWeaponPolearms2H.Value : Plugin.QkWeaponPolearms1H.Value,
                Skills.SkillType.Spears       => dualWield ? Plugin.QkWeaponSpears2H.Value : Plugin.QkWeaponSpears1H.Value,
                Skills.SkillType.Pickaxes     => dualWield ? Plugin.QkWeaponPickaxes2H.Value : Plugin.QkWeaponPickaxes1H.Value,
                Skills.SkillType.Bows         => Plugin.QkWeaponBows.Value,
                Skills.SkillType.Crossbows    => Plugin.QkWeaponCrossbows.Value,
                Skills.SkillType.ElementalMagic => Plugin.QkWeaponElementalMagic.Value,
                Skills.SkillType.BloodMagic   => Plugin.QkWeaponBloodMagic.Value,
                _                              => dualWield ? Plugin.QkWeaponOtherSkills2H.Value : Plugin.QkWeaponOtherSkills1H.Value,
            };
        }

        /// <summary>
        /// Comma-separated prefab names force-included regardless of skill type.
        /// </summary>
        private static bool IsExtraPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;

            string raw = Plugin.QkWeaponExtraPrefabs.Value;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // The list is parsed on every call; with "SwordIron, ,AxeBronze" and prefab
            // "axebronze", the blank entry is skipped and the third entry matches ignoring case.
            foreach (string entry in raw.Split(new[] { ',' }))
            {
                string trimmed = entry.Trim();
                if (trimmed.Length == 0) continue;
                if (string.Equals(trimmed, prefabName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
