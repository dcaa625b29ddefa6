/*
 * Keeps a separate repulse cooldown for each Character. Entries are held in a weak table, so they
 * do not keep a character alive. Time comes from ZNet network time when that exists and from local
 * Unity time otherwise. TryConsume starts a cooldown, IsOnCooldown checks it, and CollectEntry
 * reports the remaining time, duration and icon as a CooldownEntry.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SpecialAttackPlugin
{
    internal static class RepulseCooldown
    {
        // 반발 쿨다운: Character별 독립 상태(ConditionalWeakTable → Character GC 시 자동 정리)
        private sealed class State { public double ReadyAt; public float Duration; public Sprite Icon; }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State> _states =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, State>();

        internal static bool IsOnCooldown(Character c)
        {
            if (!_states.TryGetValue(c, out var st)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            return now < st.ReadyAt;
        }

        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            // A zero or negative cooldown always succeeds and records nothing, leaving any earlier
            // cooldown as it was.
            if (cooldown <= 0f) return true;
            var st = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // A call made while still cooling down returns false and does not extend ReadyAt.
            if (now < st.ReadyAt) return false;
            st.ReadyAt = now + cooldown;
            st.Duration = cooldown;
            st.Icon = icon;
            return true;
        }

        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            if (!_states.TryGetValue(c, out var st)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // For example, ReadyAt 105 and now 102 gives 3. Once now passes ReadyAt the value
            // clamps to 0, so no entry is produced.
            float rem = (float)Math.Max(0.0, st.ReadyAt - now);
            if (rem <= 0f) return false;
            entry = new CooldownEntry { Icon = st.Icon, Remaining = rem, Duration = st.Duration };
            return true;
        }
    }
}
