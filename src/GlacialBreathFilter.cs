/*
 * Decides whether a weapon is configured for the special attack by matching its drop-prefab name,
 * ignoring case, against the comma-separated list in GbWeapons. The list is parsed again on every
 * call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class GlacialBreathFilter
    {
        private static HashSet<string> ParseCsv(string csv)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(csv))
                return set;
            // For example, " A, ,b " gives {"A", "b"}, because blank entries are dropped after
            // trimming.
            foreach (var part in csv.Split(','))
            {
                var name = part.Trim();
                if (name.Length > 0)
                    set.Add(name);
            }
            return set;
        }

        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            // A weapon with no shared data or no drop prefab never matches.
            if (weapon?.m_shared == null || weapon.m_dropPrefab == null)
                return false;

            var name = weapon.m_dropPrefab.name;
            if (string.IsNullOrEmpty(name))
                return false;

            return ParseCsv(Plugin.GbWeapons.Value).Contains(name);
        }
    }
}
