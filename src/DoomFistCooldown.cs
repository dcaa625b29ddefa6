/*
 * Keeps a per-character cooldown in a table keyed weakly by Character. TryConsume starts a
 * cooldown when none is running, and CollectEntry reports the time left, the full duration and the
 * icon. Both read network time when ZNet exists, otherwise local time.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin
{
    // 쿨다운 상태를 Character에 종속 — 캐릭터가 사라지면 함께 정리되도록 ConditionalWeakTable 사용
    internal static class DoomFistCooldown
    {
        private sealed class State
        {
            public double ReadyAt;
            public float Duration;
            public Sprite Icon;
        }

        private static readonly ConditionalWeakTable<Character, State> _states =
            new ConditionalWeakTable<Character, State>();

        // 쿨다운 중이면 false, 아니면 ReadyAt 갱신 후 true
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            // A cooldown of zero or less always succeeds and records nothing, so CollectEntry then
            // keeps returning false.
            if (cooldown <= 0f) return true;
            State s = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // Example: cooldown 10 at now 100 sets ReadyAt to 110; a call at 105 returns false and
            // leaves ReadyAt unchanged.
            if (now < s.ReadyAt) return false;
            s.ReadyAt = now + cooldown;
            s.Duration = cooldown;
            s.Icon = icon;
            return true;
        }

        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            if (!_states.TryGetValue(c, out State s)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            float remaining = (float)Math.Max(0.0, s.ReadyAt - now);
            // Example: at now 104 this reports 6 remaining of Duration 10; from 110 on, no entry
            // is reported.
            if (remaining <= 0f) return false;
            entry = new CooldownEntry { Icon = s.Icon, Remaining = remaining, Duration = s.Duration };
            return true;
        }
    }
}
