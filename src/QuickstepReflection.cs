/*
 * Wraps reflective access to non-public Player, Humanoid and Character members behind typed
 * helpers. Each member is looked up once by name when the class initializes. The accessors pass
 * that handle, a label and a fallback to one of four helpers, which check for a missing handle,
 * catch any exception from the get, set or call, and route failures through WarnOnce. On failure
 * the getters return the fallback, while the setters and void calls do nothing.
 */
using System;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using HarmonyX = HarmonyLib.Harmony;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// All vanilla private field / method access for Quickstep is routed
    /// through this file. On any access failure the getters return a safe
    /// default, log a warning once per session, and the affected feature
    /// degrades to vanilla behavior instead of throwing.
    /// </summary>
    internal static class QuickstepReflection
    {
        /// <summary>
        /// One flag is shared by every accessor, so after the first failure of any kind, later
        /// failures of other members are not logged at all.
        /// </summary>
        private static bool _warningLogged = false;

        private static void WarnOnce(string detail)
        {
            if (_warningLogged) return;
            _warningLogged = true;
            Plugin.Log.LogWarning("[QK] vanilla 필드/메서드 리플렉션 접근 실패(이 세션에서 이후 동일 경고는 억제) — " + detail);
        }

        /// <summary>
        /// The unchecked cast turns a type mismatch into an InvalidCastException, and a null value
        /// read for a value-type T into a NullReferenceException; both are caught and yield the
        /// fallback.
        /// </summary>
        private static T TryGet<T>(FieldInfo field, object target, string label, T fallback)
        {
            if (field == null) { WarnOnce(label + ": FieldInfo를 못 찾음"); return fallback; }
            try
            {
                return (T)field.GetValue(target);
            }
            catch (Exception ex)
            {
                WarnOnce(label + " GetValue 실패: " + ex.GetType().Name);
                return fallback;
            }
        }

        /// <summary>
        /// Failures are swallowed, so the field keeps its old value and the caller gets no sign
        /// that the write was skipped.
        /// </summary>
        private static void TrySet(FieldInfo field, object target, object value, string label)
        {
            if (field == null) { WarnOnce(label + ": FieldInfo를 못 찾음"); return; }
            try
            {
                field.SetValue(target, value);
            }
            catch (Exception ex)
            {
                WarnOnce(label + " SetValue 실패: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Exceptions thrown inside the invoked method arrive wrapped in TargetInvocationException,
        /// so that type name, not the inner one, is what the warning shows.
        /// </summary>
        private static T TryInvoke<T>(MethodInfo method, object target, string label, T fallback, params object[] args)
        {
            if (method == null) { WarnOnce(label + ": MethodInfo를 못 찾음"); return fallback; }
            try
            {
                return (T)method.Invoke(target, args);
            }
            catch (Exception ex)
            {
                WarnOnce(label + " Invoke 실패: " + ex.GetType().Name);
                return fallback;
            }
        }

        /// <summary>
        /// Used for methods whose return value is discarded; it has the same missing-handle and
        /// exception handling as TryInvoke.
        /// </summary>
        private static void TryInvokeVoid(MethodInfo method, object target, string label, params object[] args)
        {
            if (method == null) { WarnOnce(label + ": MethodInfo를 못 찾음"); return; }
            try
            {
                method.Invoke(target, args);
            }
            catch (Exception ex)
            {
                WarnOnce(label + " Invoke 실패: " + ex.GetType().Name);
            }
        }

        // ------------------ Player fields ------------------

        private static readonly FieldInfo CrouchToggledField       = AccessTools.Field(typeof(Player), "m_crouchToggled");
        /// <summary>
        /// AccessTools.Field yields null when a name is not found, and each helper checks for that
        /// before use; these lookups run once, at type initialization.
        /// </summary>
        private static readonly FieldInfo QueuedDodgeTimerField    = AccessTools.Field(typeof(Player), "m_queuedDodgeTimer");
        private static readonly FieldInfo QueuedDodgeDirField      = AccessTools.Field(typeof(Player), "m_queuedDodgeDir");
        private static readonly FieldInfo InDodgeField              = AccessTools.Field(typeof(Player), "m_inDodge");
        private static readonly FieldInfo BeenHitWhileDodgingField = AccessTools.Field(typeof(Player), "m_beenHitWhileDodging");
        private static readonly FieldInfo DodgeInvincibleField     = AccessTools.Field(typeof(Player), "m_dodgeInvincible");
        private static readonly FieldInfo DodgeInvincibleCachedField = AccessTools.Field(typeof(Player), "m_dodgeInvincibleCached");

        // Humanoid / Character fields.
        private static readonly FieldInfo InternalBlockingStateField = AccessTools.Field(typeof(Humanoid), "m_internalBlockingState");
        /// <summary>
        /// Looked up on Character, so GetNView works for any Character, including a Player.
        /// </summary>
        private static readonly FieldInfo NViewField = AccessTools.Field(typeof(Character), "m_nview");

        // ------------------ Player methods ------------------

        private static readonly MethodInfo GetDodgeStaminaUseMethod = AccessTools.Method(typeof(Player), "GetDodgeStaminaUse");

        // ------------------ Humanoid / Character methods ------------------

        private static readonly MethodInfo GetRightItemMethod      = AccessTools.Method(typeof(Humanoid), "GetRightItem");
        private static readonly MethodInfo GetLeftItemMethod       = AccessTools.Method(typeof(Humanoid), "GetLeftItem");
        private static readonly MethodInfo ClearActionQueueMethod  = AccessTools.Method(typeof(Humanoid), "ClearActionQueue");
        private static readonly MethodInfo UpdateBodyFrictionMethod = AccessTools.Method(typeof(Character), "UpdateBodyFriction");
        /// <summary>
        /// The explicit parameter list selects the SetCrouch overload taking a single bool, so the
        /// lookup stays unambiguous if other overloads exist.
        /// </summary>
        private static readonly MethodInfo SetCrouchMethod         = AccessTools.Method(typeof(Character), "SetCrouch", new Type[] { typeof(bool) });

        // ------------------ Accessors ------------------

        internal static bool GetCrouchToggled(Player p) => TryGet(CrouchToggledField, p, "m_crouchToggled", false);
        internal static void SetCrouchToggled(Player p, bool v) => TrySet(CrouchToggledField, p, v, "m_crouchToggled");

        /// <summary>
        /// On failure the timer reads as 0 and, below, the direction reads as Vector3.zero.
        /// </summary>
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

        /// <summary>
        /// Returns null on failure, so callers must null-check the view before using it.
        /// </summary>
        internal static ZNetView GetNView(Character c) => TryGet<ZNetView>(NViewField, c, "m_nview", null);

        /// <summary>
        /// A failed call returns 0 here and null for the item getters below;
        /// QuickstepWeaponRules.IsEligible treats two null items as an empty hand.
        /// </summary>
        internal static float GetDodgeStaminaUse(Player p) => TryInvoke(GetDodgeStaminaUseMethod, p, "GetDodgeStaminaUse", 0f);

        internal static ItemDrop.ItemData GetRightItem(Humanoid h) => TryInvoke<ItemDrop.ItemData>(GetRightItemMethod, h, "GetRightItem", null);
        internal static ItemDrop.ItemData GetLeftItem(Humanoid h) => TryInvoke<ItemDrop.ItemData>(GetLeftItemMethod, h, "GetLeftItem", null);

        internal static void ClearActionQueue(Humanoid h) => TryInvokeVoid(ClearActionQueueMethod, h, "ClearActionQueue");
        internal static void UpdateBodyFriction(Character c) => TryInvokeVoid(UpdateBodyFrictionMethod, c, "UpdateBodyFriction");
        /// <summary>
        /// The bool travels in the params array as the single argument matching the overload chosen
        /// at lookup.
        /// </summary>
        internal static void SetCrouch(Character c, bool value) => TryInvokeVoid(SetCrouchMethod, c, "SetCrouch", value);
    }
}
