/*
 * Tracks the spiral thrust cooldown per character in memory, keyed weakly by the Character object.
 * TryConsume starts the cooldown, IsOnCooldown checks it, and CollectEntry supplies the HUD with
 * the icon, remaining time and duration.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 나선 찌르기 — 캐릭터별 쿨다운.
    /// 발동이 실제로 성공한 시점에만 쿨다운을 소비한다. ConditionalWeakTable이라 세이브에 남지 않는다.
    /// </summary>
    internal static class SpiralThrustCooldown
    {
        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            // A character that has never consumed has no state and shows no entry.
            if (!_states.TryGetValue(c, out var st)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            var r = (float)Math.Max(0.0, st.ReadyAt - now);
            if (r <= 0f) return false;
            entry = new CooldownEntry { Icon = st.Icon, Remaining = r, Duration = st.Duration };
            return true;
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State> _states
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, State>();

        private sealed class State
        {
            public double ReadyAt;
            public float Duration;
            public Sprite Icon;
        }

        internal static bool IsOnCooldown(Character c)
        {
            if (!_states.TryGetValue(c, out var st)) return false;
            var now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            return now < st.ReadyAt;
        }

        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            // A cooldown of 0 or less always succeeds and records nothing.
            if (cooldown <= 0f) return true;
            // The state is created on first use and reused afterward.
            var st = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // While still cooling down, it returns false and leaves the current ready time and
            // icon unchanged.
            if (now < st.ReadyAt) return false;
            st.ReadyAt = now + cooldown;
            st.Duration = cooldown;
            st.Icon = icon;
            return true;
        }
    }
}
