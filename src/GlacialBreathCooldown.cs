/*
 * Tracks two timers per character, an active window and the cooldown after it, in a weak table so
 * an entry goes away with its character. StartActive opens the active window; StartCooldown closes
 * it and sets when the attack is ready again. CollectEntry reports whichever timer is running,
 * with the active window taking precedence, as an icon with remaining time and full duration.
 * IsOnCooldown looks only at the cooldown timer.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class GlacialBreathCooldown
    {
        private sealed class State
        {
            public double ReadyAt;
            public float CooldownDuration;
            public double ActiveUntil;
            public float ActiveDuration;
            public Sprite Icon;
        }

        private static readonly ConditionalWeakTable<Character, State> _states = new ConditionalWeakTable<Character, State>();

        /// <summary>
        /// Uses the network time from ZNet when it exists and falls back to Unity's
        /// double-precision clock, and every timestamp here is set and compared on this same clock.
        /// </summary>
        private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        internal static bool IsOnCooldown(Character c)
        {
            // A character that never started a timer has no state and counts as ready.
            if (!_states.TryGetValue(c, out var s)) return false;
            return Now() < s.ReadyAt;
        }

        internal static void StartActive(Character c, float duration, Sprite icon)
        {
            var s = _states.GetValue(c, _ => new State());
            s.ActiveUntil = Now() + duration;
            s.ActiveDuration = duration;
            s.Icon = icon;
        }

        internal static void StartCooldown(Character c, float cooldown, Sprite icon)
        {
            var s = _states.GetValue(c, _ => new State());
            // Zeroing ActiveUntil ends the active window, so CollectEntry reports the cooldown
            // from here on.
            s.ActiveUntil = 0;
            s.ReadyAt = Now() + cooldown;
            s.CooldownDuration = cooldown;
            s.Icon = icon;
        }

        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            if (!_states.TryGetValue(c, out var s)) return false;
            var now = Now();
            // For example, with ActiveUntil 110 and now 105, Remaining is 5 and Duration is
            // ActiveDuration, even while a cooldown is also pending.
            if (now < s.ActiveUntil)
            {
                var rem = (float)Math.Max(0, s.ActiveUntil - now);
                entry = new CooldownEntry { Icon = s.Icon, Remaining = rem, Duration = s.ActiveDuration };
                return true;
            }
            if (now < s.ReadyAt)
            {
                var rem = (float)Math.Max(0, s.ReadyAt - now);
                entry = new CooldownEntry { Icon = s.Icon, Remaining = rem, Duration = s.CooldownDuration };
                return true;
            }
            return false;
        }
    }
}
