/*
 * Keeps crossbow reloads alive across movement, and changes reload time and loaded state for
 * crossbows matched by TranquilizerBoltFilter. The prefix/postfix pairs on the jump, run and dodge
 * methods record why the action queue might be cleared. The ClearActionQueue patch uses that
 * reason to lift reload entries out before the clear and put them back afterwards, when the
 * Crossbows skill meets the configured level. Loading time is replaced by a level-based curve, and
 * a loaded state is stored in item custom data on unequip and restored on a successful equip.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    [HarmonyPatch(typeof(Player), "OnJump")]
    internal static class Patch_OnJump_CrossbowReloadTag
    {
        /// <summary>
        /// The reason is set only for the duration of the call, so a ClearActionQueue run outside
        /// these methods sees None and proceeds unchanged.
        /// </summary>
        private static void Prefix() => CrossbowReloadContext.Current = CrossbowReloadContext.Reason.MoveOrJump;
        private static void Postfix() => CrossbowReloadContext.Current = CrossbowReloadContext.Reason.None;
    }

    [HarmonyPatch(typeof(Player), "CheckRun")]
    internal static class Patch_CheckRun_CrossbowReloadTag
    {
        private static void Prefix() => CrossbowReloadContext.Current = CrossbowReloadContext.Reason.MoveOrJump;
        private static void Postfix() => CrossbowReloadContext.Current = CrossbowReloadContext.Reason.None;
    }

    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    internal static class Patch_UpdateDodge_CrossbowReloadTag
    {
        private static void Prefix() => CrossbowReloadContext.Current = CrossbowReloadContext.Reason.Dodge;
        private static void Postfix() => CrossbowReloadContext.Current = CrossbowReloadContext.Reason.None;
    }

    [HarmonyPatch(typeof(Player), "ClearActionQueue")]
    internal static class Patch_ClearActionQueue_PreserveCrossbowReload
    {
        /// <summary>
        /// Holds the extracted entries per player between prefix and postfix; the weak table does
        /// not keep a player object alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, System.Collections.Generic.List<object>> _saved
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Player, System.Collections.Generic.List<object>>();

        private static bool Prefix(Player __instance)
        {
            var reason = CrossbowReloadContext.Current;
            if (reason == CrossbowReloadContext.Reason.None) return true;

            ItemDrop.ItemData current = __instance.GetCurrentWeapon();
            if (!TranquilizerBoltFilter.Matches(current)) return true;

            // A threshold of 0 or less disables the level check for that reason.
            float threshold = reason == CrossbowReloadContext.Reason.Dodge
                ? Plugin.XbDodgeReloadLevel.Value
                : Plugin.XbMoveReloadLevel.Value;
            if (threshold > 0f && SkillLevelResolver.GetLevel(__instance, current, Skills.SkillType.Crossbows) < threshold) return true;

            var entries = CrossbowActionQueueAccess.ExtractReloadEntries(__instance);
            if (entries.Count > 0)
            {
                // Removes first because ConditionalWeakTable.Add throws on an existing key.
                _saved.Remove(__instance);
                _saved.Add(__instance, entries);
            }
            // The original clear always runs; only the reload entries were taken out beforehand.
            return true;
        }

        private static void Postfix(Player __instance)
        {
            if (_saved.TryGetValue(__instance, out List<object> entries))
            {
                _saved.Remove(__instance);
                CrossbowActionQueueAccess.ReinsertEntries(__instance, entries);
            }
            else if (CrossbowSwapSystem.HasPending(__instance) && !CrossbowActionQueueAccess.PeekHasReload(__instance))
            {
                // A pending swap is dropped only when nothing was saved and the queue holds no
                // reload to finish it.
                CrossbowSwapSystem.ClearPending(__instance, "ClearActionQueue-재장전끊김(이동/점프/회피)");
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
    internal static class Patch_GetWeaponLoadingTime_TwoPoint
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (!Plugin.XbReloadOverride.Value) return;
            if (!TranquilizerBoltFilter.Matches(__instance)) return;

            var player = Player.m_localPlayer;
            if (player == null) return;

            // Uses the local player's skill, clamped to 1–100, and floors both configured times at
            // 0.05 s so that the ratio stays positive.
            float level = Mathf.Clamp(SkillLevelResolver.GetLevel(player, __instance, Skills.SkillType.Crossbows), 1f, 100f);
            float lv1 = Mathf.Max(0.05f, Plugin.XbReloadTimeLv1.Value);
            float lv100 = Mathf.Max(0.05f, Plugin.XbReloadTimeLv100.Value);

            float t = (level - 1f) / 99f;
            // Interpolates geometrically. With 4 s at level 1 and 1 s at level 100, level 50.5
            // gives t = 0.5, and 4 × 0.25^0.5 = 2 s.
            __result = lv1 * Mathf.Pow(lv100 / lv1, t);
        }
    }

    internal static class CrossbowReloadPersistence
    {
        private const string KeyLoaded = "xb_loaded";

        internal static void SaveOnUnequip(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !TranquilizerBoltFilter.Matches(item)) return;

            // Runs from an UnequipItem prefix, while the item is still the current weapon, which
            // this check needs.
            bool wasLoaded = player.IsWeaponLoaded() && player.GetCurrentWeapon() == item;
            if (!wasLoaded)
            {
                item.m_customData.Remove(KeyLoaded);
                return;
            }

            bool tranqLoaded = CrossbowBoltState.IsTranq(item);
            // A threshold of 0 or less keeps any loaded state, and a loaded tranquilizer bolt
            // keeps it regardless of level.
            bool levelMet = Plugin.XbKeepLoadedLevel.Value <= 0f
                         || SkillLevelResolver.GetLevel(player, item, Skills.SkillType.Crossbows) >= Plugin.XbKeepLoadedLevel.Value;

            if (tranqLoaded || levelMet) item.m_customData[KeyLoaded] = "1";
            else item.m_customData.Remove(KeyLoaded);
        }

        internal static void RestoreOnEquip(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !TranquilizerBoltFilter.Matches(item)) return;
            if (!item.m_customData.TryGetValue(KeyLoaded, out string flag) || flag != "1") return;

            // The flag is cleared before reloading, so a single equip consumes it.
            item.m_customData.Remove(KeyLoaded);
            CrossbowReloadAccess.ForceSetLoaded(player, item);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class Patch_UnequipItem_CrossbowReloadPersistence
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance is Player p) CrossbowReloadPersistence.SaveOnUnequip(p, item);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class Patch_EquipItem_CrossbowReloadPersistence
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result) return;
            if (__instance is Player p) CrossbowReloadPersistence.RestoreOnEquip(p, item);
        }
    }
}
