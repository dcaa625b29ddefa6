/*
 * Decides whether a weapon activates NatureMend. Its drop prefab name must appear in the
 * comma-separated NmWeapons config list, trimmed and compared case-insensitively. The list is
 * re-parsed on every call, so config changes apply immediately.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin;

internal static class NatureMendFilter
{
    private static HashSet<string> ParseCsv(string csv)
    {
        var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(csv)) return set;
        foreach (var raw in csv.Split(','))
        {
            var t = raw.Trim();
            if (t.Length > 0) set.Add(t);
        }

        return set;
    }

    internal static bool Matches(ItemDrop.ItemData weapon)
    {
        if (weapon?.m_shared == null || weapon.m_dropPrefab == null) return false;
        var prefab = weapon.m_dropPrefab.name;
        if (string.IsNullOrEmpty(prefab)) return false;
        return ParseCsv(Plugin.NmWeapons.Value).Contains(prefab);
    }
}
