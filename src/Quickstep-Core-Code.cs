/*
 * Decides whether the quick-dodge may fire and whether this plugin's version of it should stand
 * down, and gives that code a reflection layer over the player's private dodge, crouch, blocking
 * and equipment members. Reflected handles are resolved once, when the helper class is first used.
 * Each wrapper returns a fixed fallback (false, 0, a zero vector or null), or does nothing, when
 * its member is missing or the access throws, with one warning per session. Eligibility reads the
 * held item through those wrappers and per-type config toggles. The conflict check inspects loaded
 * plugins and another plugin's config file once, then caches the result.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    // [Quickstep] Reflection helpers. Vanilla members used by Quickstep are
    // read defensively: if a member is renamed or inaccessible, gameplay does not crash.
    internal static class QuickstepReflection
    {
        /// <summary>
        /// Shared by every member handle, so only the first failure of any member is logged; later
        /// failures, even of other members, stay silent for the rest of the session.
        /// </summary>
        private static bool _warningLogged;

        private static void WarnOnce(string detail)
        {
            if (_warningLogged) return;
            _warningLogged = true;
            Plugin.Log.LogWarning("[QK] vanilla 필드/메서드 리플렉션 접근 실패(이 세션에서 이후 동일 경고는 억제) — " + detail);
        }

        /// <summary>
        /// Reads the field and casts the value to T. A missing handle, a throwing read or a value
        /// that does not cast to T all return fallback instead, so callers never see an exception.
        /// </summary>
        private static T TryGet<T>(FieldInfo field, object target, string label, T fallback)
        {
            if (field == null) { WarnOnce(label + ": FieldInfo를 못 찾음"); return fallback; }
            try { return (T)field.GetValue(target); }
            catch (Exception e) { WarnOnce(label + " GetValue 실패: " + e.GetType().Name); return fallback; }
        }

        /// <summary>
        /// Writes a boxed value. A missing handle or a rejected value, such as a type mismatch, is
        /// warned about once and the write is skipped.
        /// </summary>
        private static void TrySet(FieldInfo field, object target, object value, string label)
        {
            if (field == null) { WarnOnce(label + ": FieldInfo를 못 찾음"); return; }
            try { field.SetValue(target, value); }
            catch (Exception e) { WarnOnce(label + " SetValue 실패: " + e.GetType().Name); }
        }

        /// <summary>
        /// Calls the method and casts its return value to T. Arguments are passed as given, and an
        /// empty args array suits the parameterless methods below; any failure yields fallback.
        /// </summary>
        private static T TryInvoke<T>(MethodInfo method, object target, string label, T fallback, params object[] args)
        {
            if (method == null) { WarnOnce(label + ": MethodInfo를 못 찾음"); return fallback; }
            try { return (T)method.Invoke(target, args); }
            catch (Exception e) { WarnOnce(label + " Invoke 실패: " + e.GetType().Name); return fallback; }
        }

        private static void TryInvokeVoid(MethodInfo method, object target, string label, params object[] args)
        {
            if (method == null) { WarnOnce(label + ": MethodInfo를 못 찾음"); return; }
            try { method.Invoke(target, args); }
            catch (Exception e) { WarnOnce(label + " Invoke 실패: " + e.GetType().Name); }
        }

        // --- Member handles ---
        private static readonly FieldInfo CrouchToggledField = AccessTools.Field(typeof(Player), "m_crouchToggled");
        /// <summary>
        /// Handles are looked up once in the static initializer. A name that is not found leaves a
        /// null handle, which makes its wrapper fall back on every call.
        /// </summary>
        private static readonly FieldInfo QueuedDodgeTimerField = AccessTools.Field(typeof(Player), "m_queuedDodgeTimer");
        private static readonly FieldInfo QueuedDodgeDirField = AccessTools.Field(typeof(Player), "m_queuedDodgeDir");
        private static readonly FieldInfo InDodgeField = AccessTools.Field(typeof(Player), "m_inDodge");
        private static readonly FieldInfo BeenHitWhileDodgingField = AccessTools.Field(typeof(Player), "m_beenHitWhileDodging");
        private static readonly FieldInfo DodgeInvincibleField = AccessTools.Field(typeof(Player), "m_dodgeInvincible");
        private static readonly FieldInfo DodgeInvincibleCachedField = AccessTools.Field(typeof(Player), "m_dodgeInvincibleCached");
        private static readonly FieldInfo InternalBlockingStateField = AccessTools.Field(typeof(Humanoid), "m_internalBlockingState");
        private static readonly FieldInfo NViewField = AccessTools.Field(typeof(Character), "m_nview");

        private static readonly MethodInfo GetDodgeStaminaUseMethod = AccessTools.Method(typeof(Player), "GetDodgeStaminaUse");
        private static readonly MethodInfo GetRightItemMethod = AccessTools.Method(typeof(Humanoid), "GetRightItem");
        private static readonly MethodInfo GetLeftItemMethod = AccessTools.Method(typeof(Humanoid), "GetLeftItem");
        private static readonly MethodInfo ClearActionQueueMethod = AccessTools.Method(typeof(Humanoid), "ClearActionQueue");
        private static readonly MethodInfo UpdateBodyFrictionMethod = AccessTools.Method(typeof(Character), "UpdateBodyFriction");
        /// <summary>
        /// The parameter list restricts the lookup to the SetCrouch overload that takes a single
        /// bool, which the wrapper below passes.
        /// </summary>
        private static readonly MethodInfo SetCrouchMethod = AccessTools.Method(typeof(Character), "SetCrouch", new Type[] { typeof(bool) });

        // --- Wrappers ---
        internal static bool GetCrouchToggled(Player p) => TryGet(CrouchToggledField, p, "m_crouchToggled", false);
        internal static void SetCrouchToggled(Player p, bool v) => TrySet(CrouchToggledField, p, v, "m_crouchToggled");

        internal static float GetQueuedDodgeTimer(Player p) => TryGet(QueuedDodgeTimerField, p, "m_queuedDodgeTimer", 0f);
        internal static void SetQueuedDodgeTimer(Player p, float v) => TrySet(QueuedDodgeTimerField, p, v, "m_queuedDodgeTimer");

        internal static Vector3 GetQueuedDodgeDir(Player p) => TryGet(QueuedDodgeDirField, p, "m_queuedDodgeDir", Vector3.zero);

        internal static void SetInDodge(Player p, bool v) => TrySet(InDodgeField, p, v, "m_inDodge");
        internal static void SetBeenHitWhileDodging(Player p, bool v) => TrySet(BeenHitWhileDodgingField, p, v, "m_beenHitWhileDodging");
        internal static bool GetDodgeInvincible(Player p) => TryGet(DodgeInvincibleField, p, "m_dodgeInvincible", false);
        internal static void SetDodgeInvincible(Player p, bool v) => TrySet(DodgeInvincibleField, p, v, "m_dodgeInvincible");
        internal static bool GetDodgeInvincibleCached(Player p) => TryGet(DodgeInvincibleCachedField, p, "m_dodgeInvincibleCached", false);
        internal static void SetDodgeInvincibleCached(Player p, bool v) => TrySet(DodgeInvincibleCachedField, p, v, "m_dodgeInvincibleCached");
        internal static void SetInternalBlockingState(Player p, bool v) => TrySet(InternalBlockingStateField, p, v, "m_internalBlockingState");

        internal static ZNetView GetNView(Character c) => TryGet(NViewField, c, "m_nview", (ZNetView)null);

        internal static float GetDodgeStaminaUse(Player p) => TryInvoke(GetDodgeStaminaUseMethod, p, "GetDodgeStaminaUse", 0f);

        internal static ItemDrop.ItemData GetRightItem(Humanoid h) => TryInvoke<ItemDrop.ItemData>(GetRightItemMethod, h, "GetRightItem", null);
        internal static ItemDrop.ItemData GetLeftItem(Humanoid h) => TryInvoke<ItemDrop.ItemData>(GetLeftItemMethod, h, "GetLeftItem", null);
        internal static void ClearActionQueue(Humanoid h) => TryInvokeVoid(ClearActionQueueMethod, h, "ClearActionQueue");
        internal static void UpdateBodyFriction(Character c) => TryInvokeVoid(UpdateBodyFrictionMethod, c, "UpdateBodyFriction");
        internal static void SetCrouch(Character c, bool value) => TryInvokeVoid(SetCrouchMethod, c, "SetCrouch", value);
    }

    // [Quickstep] 무기 종류별 발동 허용 여부.
    // Extra 프리팹 목록(QkWeaponExtraPrefabs)은 스킬/타입 판정보다 우선한다.
    internal static class QuickstepWeaponRules
    {
        // 현재 드는 무기 한 자루에 대해 Quickstep 발동을 허용할지 판정한다.
        internal static bool IsEligible(Player player)
        {
            // The right hand is checked first and the left item is consulted only when the right
            // hand is empty, so a right-hand weapon decides even while a shield is held in the
            // left.
            ItemDrop.ItemData weapon = QuickstepReflection.GetRightItem(player) ?? QuickstepReflection.GetLeftItem(player);
            ItemDrop.ItemData.SharedData shared = weapon != null ? weapon.m_shared : null;
            if (shared == null) return Plugin.QkWeaponBareHands.Value; // 맨손
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return false; // 방패는 항상 비허용
            // 추가 프리팹 목록: 아래 분류와 충돌해도 허용.
            string prefabName = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : (shared.m_name ?? string.Empty);
            // The shield check above runs first, so a shield named in the extra list is still
            // refused. The drop prefab's name is preferred, and shared.m_name is compared only
            // when the item has no drop prefab.
            if (IsExtraPrefab(prefabName)) return true;
            // Both two-handed item types count as two-handed; every other item type takes the 1H
            // toggle in the switch below.
            bool twoHanded = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                          || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            switch (shared.m_skillType)
            {
                case Skills.SkillType.Knives: return twoHanded ? Plugin.QkWeaponKnives2H.Value : Plugin.QkWeaponKnives1H.Value;
                case Skills.SkillType.Unarmed: return twoHanded ? Plugin.QkWeaponUnarmed2H.Value : Plugin.QkWeaponUnarmed1H.Value;
                case Skills.SkillType.Swords: return twoHanded ? Plugin.QkWeaponSwords2H.Value : Plugin.QkWeaponSwords1H.Value;
                case Skills.SkillType.Axes: return twoHanded ? Plugin.QkWeaponAxes2H.Value : Plugin.QkWeaponAxes1H.Value;
                case Skills.SkillType.Clubs: return twoHanded ? Plugin.QkWeaponClubs2H.Value : Plugin.QkWeaponClubs1H.Value;
                case Skills.SkillType.Polearms: return twoHanded ? Plugin.QkWeaponPolearms2H.Value : Plugin.QkWeaponPolearms1H.Value;
                case Skills.SkillType.Spears: return twoHanded ? Plugin.QkWeaponSpears2H.Value : Plugin.QkWeaponSpears1H.Value;
                case Skills.SkillType.Pickaxes: return twoHanded ? Plugin.QkWeaponPickaxes2H.Value : Plugin.QkWeaponPickaxes1H.Value;
                // Bows, crossbows and the two magic skills have one toggle each, regardless of
                // handedness.
                case Skills.SkillType.Bows: return Plugin.QkWeaponBows.Value;
                case Skills.SkillType.Crossbows: return Plugin.QkWeaponCrossbows.Value;
                case Skills.SkillType.ElementalMagic: return Plugin.QkWeaponElementalMagic.Value;
                case Skills.SkillType.BloodMagic: return Plugin.QkWeaponBloodMagic.Value;
                // Any skill not listed above uses the shared other-skills pair, still split by
                // handedness.
                default: return twoHanded ? Plugin.QkWeaponOtherSkills2H.Value : Plugin.QkWeaponOtherSkills1H.Value;
            }
        }

        // 컴마로 구분된 공백 제거 프리팹 이름 목록에 prefabName이 포함되는지 OrdinalIgnoreCase로 비교 → bool.
        private static bool IsExtraPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            // The config entry is read and split on every call, so its current value is what gets
            // matched.
            string list = Plugin.QkWeaponExtraPrefabs.Value;
            if (string.IsNullOrWhiteSpace(list)) return false;
            foreach (string entry in list.Split(new char[] { ',' }))
            {
                string trimmed = entry.Trim();
                if (trimmed.Length == 0) continue;
                // Example: the list "AxeA, ,knifeB" splits into "AxeA", " " and "knifeB"; the
                // blank entry is skipped, and a prefab named "KNIFEB" matches the last one.
                if (string.Equals(trimmed, prefabName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    // [Quickstep] 단일 책임: 외부 충돌 감지만. 독립 Quickstep 모드(welderel.Quickstep)가 로드돼 있거나
    // zenritor.SecondaryAttacks의 Quickstep이 켜져 있으면 Player.UpdateDodge 중복 패치를 피하도록
    // 충돌로 판정한다.
    internal static class QuickstepConflict
    {
        private const string ExternalQuickstepGuid = "welderel.Quickstep";
        private const string SecondaryAttacksGuid = "zenritor.SecondaryAttacks";
        /// <summary>
        /// Looked up in the BepInEx config folder; only the quickstep key line in it matters.
        /// </summary>
        private const string SecondaryAttacksConfigFile = "zenritor.SecondaryAttacks.cfg";
        private const string SecondaryAttacksQuickstepKey = "Quickstep Enabled";

        /// <summary>
        /// Keep each warning to one log line. Because IsConflicting caches its answer, each
        /// evaluation runs once anyway, and the second flag is shared by the unreadable case and
        /// the enabled case.
        /// </summary>
        private static bool _externalWarned;
        private static bool _secondaryAttacksWarned;
        /// <summary>
        /// _evaluated marks that _conflict holds the final answer; both are set together on the
        /// first IsConflicting call.
        /// </summary>
        private static bool _evaluated;
        private static bool _conflict;

        private static bool EvaluateExternalQuickstep()
        {
            // Presence alone counts as a conflict; that plugin's settings are not read.
            bool installed = Chainloader.PluginInfos.ContainsKey(ExternalQuickstepGuid);
            if (installed && !_externalWarned)
            {
                _externalWarned = true;
                Plugin.Log.LogWarning("[QK] 독립 Quickstep 모드(welderel.Quickstep)가 로드돼 있어 SpecialAttack Quickstep을 비활성화합니다(Player.UpdateDodge 중복 패치 방지).");
            }
            return installed;
        }

        // zenritor.SecondaryAttacks 설정파일의 "Quickstep Enabled" 값을 읽는다: "On"이면 true, 그 밖의 값이면 false.
        // 파일이 없거나 키를 찾지 못하거나 어떤 예외가 나든 null을 돌려준다.
        private static bool? TryReadSecondaryAttacksQuickstepEnabled()
        {
            try
            {
                string cfgPath = System.IO.Path.Combine(Paths.ConfigPath, SecondaryAttacksConfigFile);
                if (!System.IO.File.Exists(cfgPath)) return null;
                foreach (string rawLine in System.IO.File.ReadLines(cfgPath))
                {
                    string line = rawLine.Trim();
                    // Lines are trimmed before matching, so a commented line such as "# Quickstep
                    // Enabled = On" starts with '#' and is skipped, while "Quickstep Enabled = on"
                    // yields "on" and returns true. The first matching line that contains '='
                    // decides; a key line without '=' is passed over.
                    if (!line.StartsWith(SecondaryAttacksQuickstepKey, StringComparison.OrdinalIgnoreCase)) continue;
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    // Everything after the first '=' is the value. "Off", an empty value or
                    // anything other than On in any letter case gives false.
                    string value = line.Substring(eq + 1).Trim();
                    return value.Equals("On", StringComparison.OrdinalIgnoreCase);
                }
                return null;
            }
            catch { return null; }
        }

        // 설정 값을 읽지 못하면 안전하게 충돌로 본다.
        private static bool EvaluateSecondaryAttacks()
        {
            // When that plugin is not loaded, its config file is never read, even if the file
            // exists.
            if (!Chainloader.PluginInfos.ContainsKey(SecondaryAttacksGuid)) return false;
            bool? enabled = TryReadSecondaryAttacksQuickstepEnabled();
            if (!enabled.HasValue)
            {
                if (!_secondaryAttacksWarned)
                {
                    _secondaryAttacksWarned = true;
                    Plugin.Log.LogWarning("[QK] zenritor.SecondaryAttacks가 로드돼 있지만 Quickstep 설정 값을 읽지 못해 안전하게 SpecialAttack Quickstep을 비활성화합니다.");
                }
                return true;
            }
            if (enabled.Value && !_secondaryAttacksWarned)
            {
                _secondaryAttacksWarned = true;
                Plugin.Log.LogWarning("[QK] zenritor.SecondaryAttacks의 Quickstep이 켜져 있어 SpecialAttack Quickstep을 비활성화합니다(Player.UpdateDodge 중복 패치 방지).");
            }
            // Once the value is read, the result is the setting itself: On means conflict, and
            // anything else lets this plugin's quickstep run.
            return enabled.Value;
        }

        // 세션 중 외부 조건이 바뀌지 않으므로 첫 호출 시 1회 평가해 캐시한다.
        internal static bool IsConflicting()
        {
            if (!_evaluated)
            {
                _evaluated = true;
                // Short-circuits: when the standalone plugin is found, the second plugin's file is
                // not read and its warning cannot appear. The answer is fixed at the first call,
                // so it reflects only the plugins already registered with the chainloader by then.
                _conflict = EvaluateExternalQuickstep() || EvaluateSecondaryAttacks();
            }
            return _conflict;
        }
    }
}
