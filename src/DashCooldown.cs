/*
 * Tracks one dash cooldown per character in a weak table, storing when it ends, how long it lasts
 * and the icon to display. Time comes from the network clock when ZNet exists and from Unity's
 * clock otherwise.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class DashCooldown
    {
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            // Returns true on every path. A non-positive cooldown records nothing, and a positive
            // one overwrites any cooldown still running.
            if (cooldown <= 0f) return true;

            var state = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            state.ReadyAt = now + cooldown;
            state.Duration = cooldown;
            state.Icon = icon;

            return true;
        }

        internal static bool IsOnCooldown(Character c)
        {
            if (!_states.TryGetValue(c, out State state)) return false;

            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            return now < state.ReadyAt;
        }

        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            if (!_states.TryGetValue(c, out State state)) return false;

            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // For example, a 5 s cooldown started at 100 gives Remaining 3 and Duration 5 at time
            // 102; after 105 no entry is produced.
            float remaining = (float)Math.Max(0, state.ReadyAt - now);
            if (remaining <= 0f) return false;

            entry = new CooldownEntry { Icon = state.Icon, Remaining = remaining, Duration = state.Duration };
            return true;
        }

        private static readonly ConditionalWeakTable<Character, State> _states = new ConditionalWeakTable<Character, State>();

        private sealed class State
        {
            public double ReadyAt;
            public float Duration;
            public Sprite Icon;
        }
    }
}
