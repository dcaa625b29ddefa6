/*
 * Decides whether a finished light-attack combo may loop, checking in order a minimum chain
 * length, an excluded-skill list, an excluded-weapon-prefab list and a minimum skill level, all
 * read from plugin config on every call. The first failing check returns false and fills the
 * reason, and LogIneligibleOnce keeps a static set of weapon names so that each name is logged at
 * most once for the life of that set.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using static Skills;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 연속 공격 반복 발동 조건 판정.
    /// CSV 파싱 규칙: 트림 + 대소문자 무시 + 쉼표 구분.
    /// </summary>
    internal static class ChainLoopFilter
    {
        /// <summary>CSV 문자열 → 대소문자 무시 HashSet. 빈 값이면 빈 집합 반환.</summary>
        private static HashSet<string> ParseCsv(string csv)
        {
            // Ordinal ignore-case comparison folds "Sword" and "SWORD" into one entry and makes
            // later Contains lookups ignore case.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(csv)) return set;
            foreach (string raw in csv.Split(','))
            {
                string t = raw.Trim();
                // Blank pieces, such as those from "a,,b" or a trailing comma, are dropped.
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        /// <summary>SkillType용 CSV 파서 — ParseCsv 와 동일 규칙, 알 수 없는 이름은 무시.</summary>
        private static HashSet<SkillType> ParseSkillCsv(string csv)
        {
            var set = new HashSet<SkillType>();
            if (string.IsNullOrWhiteSpace(csv)) return set;
            foreach (string raw in csv.Split(','))
            {
                string t = raw.Trim();
                // TryParse with ignoreCase accepts any casing of a SkillType name, and an unknown
                // name is skipped instead of throwing, so one typo removes only that entry.
                if (t.Length > 0 && Enum.TryParse<SkillType>(t, true, out SkillType st)) set.Add(st);
            }
            return set;
        }

        /// <summary>
        /// 모든 반복 발동 조건(연속 공격 수 / 제외 필터 / 레벨 게이트)을 충족하는지 판정.
        /// 실패 시 <paramref name="ineligibleReason"/>에 원인을 채운다.
        /// </summary>
        internal static bool IsEligible(Player player, ItemDrop.ItemData weapon, Attack attack,
                                        out string ineligibleReason)
        {
            ineligibleReason = null;

            // This check fails first so that the later checks can read weapon.m_shared without
            // their own null tests.
            if (weapon?.m_shared == null || attack == null)
            {
                ineligibleReason = "무기/공격 데이터 없음";
                return false;
            }

            // ── 연속 공격 수 게이트 ──
            int minChain = Math.Max(1, ClMinChainLevelsValue());
            // The configured minimum is raised to at least 1, so a config value of 0 becomes 1; a
            // 3-level attack passes at a minimum of 3 and fails at 4.
            if (attack.m_attackChainLevels < minChain)
            {
                ineligibleReason = $"연속 공격 수 부족({attack.m_attackChainLevels} < {minChain})";
                return false;
            }

            // ── 스킬 제외 ──
            HashSet<SkillType> excludedSkills = ParseSkillCsv(Plugin.ClExcludeSkills.Value);
            // Skills are checked before prefabs, so a weapon on both lists reports the skill
            // reason; the list is parsed again on each call, so config edits apply at once.
            if (excludedSkills.Contains(weapon.m_shared.m_skillType))
            {
                ineligibleReason = $"제외 스킬({weapon.m_shared.m_skillType})";
                return false;
            }

            // ── 무기 프리팹명 제외 ──
            string prefabName = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : null;
            // A weapon with no drop prefab skips the name filter and goes straight to the level
            // gate.
            if (!string.IsNullOrEmpty(prefabName))
            {
                HashSet<string> excludedWeapons = ParseCsv(Plugin.ClExcludeWeapons.Value);
                if (excludedWeapons.Contains(prefabName))
                {
                    ineligibleReason = "제외 무기 목록";
                    return false;
                }
            }

            // ── 레벨 게이트 ──
            float skillLevel = player.GetSkillLevel(weapon.m_shared.m_skillType);
            // F0 rounds in the message, so a level of 24.6 against a minimum of 25 fails yet logs
            // as "25 < 25".
            if (skillLevel < Plugin.ClMinLevel.Value)
            {
                ineligibleReason = $"레벨 부족({skillLevel:F0} < {Plugin.ClMinLevel.Value:F0})";
                return false;
            }

            return true;
        }

        private static int ClMinChainLevelsValue() => Plugin.ClMinChainLevels.Value;

        // ── 조건 미달 진단 로그 — 무기당 1회만 출력 ────────────────────────

        private static readonly HashSet<string> _warnedIneligible =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void LogIneligibleOnce(string weaponName, string reason)
        {
            string key = weaponName ?? "(알수없음)";
            // Add returns false for a name already present, so only the first reason for each
            // weapon is logged and a null name shares the placeholder key.
            if (!_warnedIneligible.Add(key)) return;
            Plugin.Log.LogInfo($"[CL-DIAG] 반복 조건 미달 — 무기={key}, 사유={reason}");
        }
    }
}
