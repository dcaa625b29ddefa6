/*
 * Keeps one Quad Slash cooldown per character in a ConditionalWeakTable, so entries go away with
 * their character without manual removal. TryConsume starts a cooldown when none is running,
 * IsOnCooldown tests it, and CollectEntry reports the remaining time for display; all three take
 * the time from the network clock when it exists, and from Time.timeAsDouble otherwise.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>Quad Slash 전용 쿨다운 상태 (ConditionalWeakTable로 캐릭터 수거 시 auto-collect).</summary>
    internal static class QuadSlashCooldown
    {
        private static readonly ConditionalWeakTable<Character, State> _states =
            new ConditionalWeakTable<Character, State>();

        private sealed class State
        {
            public double  ReadyAt;
            public float   Duration;
            public Sprite  Icon;
        }

        /// <summary>현재 쿨다운이 남아 있으면 true.</summary>
        internal static bool IsOnCooldown(Character c)
        {
            if (!_states.TryGetValue(c, out var st)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            return now < st.ReadyAt;
        }

        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            // A zero or negative cooldown passes without creating any state, so IsOnCooldown stays
            // false.
            if (cooldown <= 0f) return true;   // 쿨다운 없음 → 항상 통과

            var st = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // For example, a cooldown of 8 taken at time 100 sets ReadyAt to 108, and calls before
            // 108 fail without changing the state.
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
            float remaining = (float)System.Math.Max(0, st.ReadyAt - now);
            // An expired entry stays in the table but is reported as absent.
            if (remaining <= 0f) return false;

            entry = new CooldownEntry { Icon = st.Icon, Remaining = remaining, Duration = st.Duration };
            return true;
        }
    }
}
