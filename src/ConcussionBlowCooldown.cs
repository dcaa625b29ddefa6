/*
 * Keeps one cooldown per Character in a ConditionalWeakTable, so an entry goes away once its
 * Character is no longer referenced. TryConsume starts a window by setting ReadyAt to now plus the
 * cooldown. IsOnCooldown compares the clock against ReadyAt, and CollectEntry turns the time left
 * into a CooldownEntry for display. Time comes from ZNet's clock when ZNet.instance exists and
 * from Unity's Time.timeAsDouble otherwise.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin;

/// <summary>
/// 기절강타 쿨타임. ConditionalWeakTable 기반 — Dustback/Shout 쿨타임과 완전 독립.
/// 쿨타임 진행 중 SA 쿨타임 그리드에 표시되도록 CooldownEntry 노출 API도 제공한다.
/// </summary>
internal static class ConcussionBlowCooldown
{
    private static readonly ConditionalWeakTable<Character, State> _states = new();

    private sealed class State
    {
        public double ReadyAt;
        public float Duration;
        public Sprite? Icon;
    }

    internal static bool IsOnCooldown(Character c)
    {
        if (!_states.TryGetValue(c, out State state)) return false;
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        return now < state.ReadyAt;
    }

    internal static bool TryConsume(Character c, float cooldown, Sprite? icon = null)
    {
        // A zero or negative cooldown succeeds without creating any state, so IsOnCooldown keeps
        // returning false.
        if (cooldown <= 0f) return true;
        var state = _states.GetValue(c, _ => new State());
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        // While a window is still running this fails and leaves the earlier ReadyAt as it is,
        // without extending it.
        if (now < state.ReadyAt) return false;
        state.ReadyAt = now + cooldown;
        state.Duration = cooldown;
        state.Icon = icon;
        return true;
    }

    /// <summary>현재 쿨타임이 진행 중이면 남은 시간/지속시간/아이콘을 반환한다.</summary>
    internal static bool CollectEntry(Character c, out CooldownEntry entry)
    {
        entry = default;
        if (!_states.TryGetValue(c, out State state)) return false;
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        // For example, ReadyAt 100 and now 97.5 give 2.5. After expiry, Max clamps the value to 0
        // and no entry is produced.
        float remaining = (float)System.Math.Max(0, state.ReadyAt - now);
        if (remaining <= 0f) return false;
        entry = new CooldownEntry
        {
            Icon = state.Icon,
            Remaining = remaining,
            Duration = state.Duration,
        };
        return true;
    }
}
