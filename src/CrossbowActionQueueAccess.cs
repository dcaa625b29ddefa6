/*
 * Reads and edits the player's private action queue by reflection to pull out, put back or detect
 * reload entries. The queue field, the nested MinorActionData type, its m_type field and the
 * Reload value of its nested ActionType enum are resolved once, when the type initializes. If any
 * of them is missing, every method does nothing and returns an empty list or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SpecialAttackPlugin
{
    internal static class CrossbowActionQueueAccess
    {
        private static readonly FieldInfo _fActionQueue =
            AccessTools.Field(typeof(Player), "m_actionQueue");
        private static readonly Type _tMinorActionData =
            typeof(Player).GetNestedType("MinorActionData", BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo _fActionType =
            _tMinorActionData != null ? AccessTools.Field(_tMinorActionData, "m_type") : null;
        /// <summary>
        /// Declared after the fields it depends on, because static field initializers run in
        /// textual order.
        /// </summary>
        private static readonly object _reloadEnumValue = ResolveReloadEnumValue();

        private static object ResolveReloadEnumValue()
        {
            Type enumType = _tMinorActionData?.GetNestedType("ActionType", BindingFlags.NonPublic | BindingFlags.Public);
            if (enumType == null) return null;
            try { return Enum.Parse(enumType, "Reload"); }
            catch (Exception e) { Plugin.Log.LogWarning("ActionType.Reload 열거값 해석 실패: " + e.Message); return null; }
        }

        internal static List<object> ExtractReloadEntries(Player player)
        {
            var result = new List<object>();
            if (_fActionQueue == null || _fActionType == null || _reloadEnumValue == null) return result;

            var queue = _fActionQueue.GetValue(player) as IList;
            if (queue == null) return result;

            // Walks backwards so that RemoveAt does not shift entries not yet visited; as a
            // result, the list holds reload entries last-first.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                object e = queue[i];
                if (e == null) continue;
                object type = _fActionType.GetValue(e);
                if (Equals(type, _reloadEnumValue))
                {
                    result.Add(e);
                    queue.RemoveAt(i);
                }
            }
            return result;
        }

        internal static void ReinsertEntries(Player player, List<object> entries)
        {
            if (entries == null || entries.Count == 0) return;
            if (_fActionQueue == null) return;

            var queue = _fActionQueue.GetValue(player) as IList;
            if (queue == null) return;

            // Entries are appended behind whatever the queue holds now.
            foreach (var e in entries) queue.Add(e);
        }

        internal static bool PeekHasReload(Player player)
        {
            if (_fActionQueue == null || _fActionType == null || _reloadEnumValue == null) return false;

            var queue = _fActionQueue.GetValue(player) as IList;
            if (queue == null) return false;

            foreach (object e in queue)
            {
                if (e != null && Equals(_fActionType.GetValue(e), _reloadEnumValue)) return true;
            }
            return false;
        }
    }
}
