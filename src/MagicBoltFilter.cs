/*
 * Decides whether a weapon counts for the magic bolt by matching its drop prefab name against the
 * configured comma-separated list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 매직 볼트 대상 무기 필터.
    /// 설정의 무기 prefab 이름 목록(쉼표 구분)과 대소문자 무시로 비교한다.
    /// </summary>
    internal static class MagicBoltFilter
    {
        private static HashSet<string> ParseCsv(string csv)
        {
            // Case-insensitive, and blank entries are dropped, so "Staff, ,Wand " gives {Staff,
            // Wand}.
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(csv)) return set;
            string[] parts = csv.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string t = parts[i].Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null || weapon.m_dropPrefab == null)
                return false;

            string name = weapon.m_dropPrefab.name;
            if (string.IsNullOrEmpty(name)) return false;
            // The list is parsed again on every call, so config edits apply right away.
            return ParseCsv(Plugin.MbWeapons.Value).Contains(name);
        }
    }
}
