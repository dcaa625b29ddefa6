using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 소환 지팡이 화이트리스트 판정 — 무기 프리팹 이름을 설정의 화이트리스트와 대조한다.
    /// </summary>
    internal static class SummonBurstFilter
    {
        private static HashSet<string> ParseCsv(string csv)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null or blank setting yields an empty set, which matches no weapon.
            if (string.IsNullOrWhiteSpace(csv)) return set;
            foreach (string token in csv.Split(','))
            {
                string trimmed = token.Trim();
                if (trimmed.Length > 0) set.Add(trimmed);
            }
            return set;
        }

        /// <summary>
        /// 화이트리스트에 든 지팡이인가. 무기 프리팹 이름만으로 판정한다.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null || weapon.m_dropPrefab == null) return false;
            string prefabName = weapon.m_dropPrefab.name;
            if (string.IsNullOrEmpty(prefabName)) return false;
            // The CSV is parsed on every call, so setting changes apply at once; matching ignores
            // case and skips blank tokens.
            return ParseCsv(Plugin.SbWeapons.Value).Contains(prefabName);
        }
    }
}
