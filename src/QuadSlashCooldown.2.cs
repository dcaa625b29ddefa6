using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin;

/// <summary>
/// 사신의 쾌속 전용 쿨타임 — Dustback/Shout 쿨타임과 완전 독립적으로 동작한다.
/// ConditionalWeakTable 로 Character별 상태를 저장해 SA 쿨타임과 동일한 패턴이다.
/// 쿨타임 진행 중 SA 쿨타임 그리드에 표시되도록 CooldownEntry 노출 API도 제공한다.
/// </summary>
internal static class QuadSlashCooldown
{
    /// <summary>
    /// Keyed weakly by Character, so an entry goes away with its character and no cleanup is needed
    /// on despawn.
    /// </summary>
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
        // Uses network time when a session exists so the cooldown follows server time, else local
        // Unity time.
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        return now < state.ReadyAt;
    }

    internal static bool TryConsume(Character c, float cooldown, Sprite? icon = null)
    {
        // A zero or negative cooldown never starts a timer and never blocks.
        if (cooldown <= 0f) return true;
        var state = _states.GetValue(c, _ => new State());
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        // Refuses while still cooling; the state is left untouched so the running timer is kept.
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
        // Clamped at zero so an expired timer yields no entry rather than a negative remaining
        // time.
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
