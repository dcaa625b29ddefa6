/*
 * Decides once per session whether this plugin's Quickstep must stay off because another loaded
 * plugin already handles it. IsConflicting caches the result of two checks: whether the plugin
 * with ExternalQuickstepGuid is loaded, and, if not, whether the plugin with SecondaryAttacksGuid
 * is loaded with its Quickstep option on. That option is found by scanning that plugin's config
 * file line by line, and a failed read counts as a conflict.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using HarmonyX = HarmonyLib.Harmony;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Detects a competing standalone Quickstep mod, plus
    /// sighsorry.SecondaryAttacks's Quickstep setting (read from its BepInEx
    /// config file rather than taking a hard dependency on its config API).
    /// Evaluated once, cached for the rest of the session.
    /// </summary>
    internal static class QuickstepConflict
    {
        private const string ExternalQuickstepGuid = "shudnal.Quickstep";
        private const string SecondaryAttacksGuid = "sighsorry.SecondaryAttacks";
        private const string SecondaryAttacksConfigFile = "sighsorry.SecondaryAttacks.cfg";
        private const string SecondaryAttacksQuickstepKey = "Quickstep Enabled";

        private static bool _externalWarned = false;
        private static bool _secondaryAttacksWarned = false;
        /// <summary>
        /// _evaluated is set before the checks run, so every later call returns the cached
        /// _conflict even if the other plugin's config file changes mid-session.
        /// </summary>
        private static bool _evaluated = false;
        private static bool _conflict = false;

        internal static bool IsConflicting()
        {
            if (!_evaluated)
            {
                _evaluated = true;
                // The || short-circuits: when the external plugin is loaded, the second plugin's
                // config file is never read and its warning is never logged.
                _conflict = EvaluateExternalQuickstep() || EvaluateSecondaryAttacks();
            }
            return _conflict;
        }

        private static bool EvaluateExternalQuickstep()
        {
            bool loaded = Chainloader.PluginInfos.ContainsKey(ExternalQuickstepGuid);
            if (loaded && !_externalWarned)
            {
                _externalWarned = true;
                Plugin.Log.LogWarning("[QK] 독립 Quickstep 모드(shudnal.Quickstep)가 로드돼 있어 SpecialAttack Quickstep을 비활성화합니다(Player.UpdateDodge 중복 패치 방지).");
            }
            return loaded;
        }

        private static bool EvaluateSecondaryAttacks()
        {
            if (!Chainloader.PluginInfos.ContainsKey(SecondaryAttacksGuid)) return false;

            bool? sa = TryReadSecondaryAttacksQuickstepEnabled();
            if (sa == null)
            {
                // Plugin present but its config couldn't be read — fail safe
                // (treat as conflicting) rather than double-patching UpdateDodge.
                if (!_secondaryAttacksWarned)
                {
                    _secondaryAttacksWarned = true;
                    Plugin.Log.LogWarning("[QK] sighsorry.SecondaryAttacks가 로드돼 있지만 Quickstep 설정 값을 읽지 못해 안전하게 SpecialAttack Quickstep을 비활성화합니다.");
                }
                return true;
            }

            // A readable off value returns false without logging; only an on value or an
            // unreadable setting produces a warning.
            if (sa.Value && !_secondaryAttacksWarned)
            {
                _secondaryAttacksWarned = true;
                Plugin.Log.LogWarning("[QK] sighsorry.SecondaryAttacks의 Quickstep이 켜져 있어 SpecialAttack Quickstep을 비활성화합니다(Player.UpdateDodge 중복 패치 방지).");
            }
            return sa.Value;
        }

        /// <summary>
        /// Returns true or false only when a key line containing '=' is found; returns null when
        /// the file is missing, no line matches, or any exception occurs while reading.
        /// </summary>
        private static bool? TryReadSecondaryAttacksQuickstepEnabled()
        {
            try
            {
                string path = Path.Combine(Paths.ConfigPath, SecondaryAttacksConfigFile);
                if (!File.Exists(path)) return null;

                foreach (string rawLine in File.ReadLines(path))
                {
                    string line = rawLine.Trim();
                    // Lines are trimmed first so indented keys still match; comment lines starting
                    // with '#' fail this prefix test and are skipped.
                    if (!line.StartsWith(SecondaryAttacksQuickstepKey, StringComparison.OrdinalIgnoreCase)) continue;
                    int idx = line.IndexOf('=');
                    if (idx < 0) continue;
                    string value = line.Substring(idx + 1).Trim();
                    // The first matching line decides: for "Quickstep Enabled = on" the text after
                    // '=' trims to "on", which equals "On" ignoring case and gives true; any other
                    // value, such as "true" or "Off", gives false.
                    return value.Equals("On", StringComparison.OrdinalIgnoreCase);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
