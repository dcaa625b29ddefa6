/*
 * Tracks per-character cooldowns for special attacks and reports the time left to a HUD.
 * CharacterCooldown keeps a small state record for each Character in a weak table, so a record
 * does not keep its character alive. TryConsume starts a cooldown when the attack is ready, and
 * CollectEntry reads the time remaining. Each of the four static wrappers owns its own
 * CharacterCooldown, so the four cooldowns run independently.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Per-character cooldown store shared by the special attacks whose cooldown class only
    /// starts a cooldown and reports it to the HUD (same rules as SpinningSweepCooldown).
    /// </summary>
    internal sealed class CharacterCooldown
    {
        private sealed class State
        {
            /// <summary>
            /// Absolute clock time at which the attack may fire again.
            /// </summary>
            public double ReadyAt;
            public float Duration;
            public Sprite Icon;
        }

        private readonly ConditionalWeakTable<Character, State> _states = new ConditionalWeakTable<Character, State>();

        /// <summary>
        /// Uses the network clock when ZNet exists, otherwise Unity's clock; both methods read this
        /// same source, so ReadyAt and its checks share one timeline.
        /// </summary>
        private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        internal bool TryConsume(Character c, float cooldown, Sprite icon)
        {
            // A zero or negative cooldown always succeeds and records nothing, so CollectEntry
            // reports nothing for it.
            if (cooldown <= 0f) return true;
            var state = _states.GetValue(c, _ => new State());
            double now = Now;
            // A refused attempt leaves ReadyAt unchanged, so pressing early does not extend the
            // wait.
            if (now < state.ReadyAt) return false;
            // For example, at now 100 with cooldown 5, ReadyAt becomes 105.
            state.ReadyAt = now + cooldown;
            state.Duration = cooldown;
            state.Icon = icon;
            return true;
        }

        internal bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default(CooldownEntry);
            if (c == null || !_states.TryGetValue(c, out var state)) return false;
            // At now 103 with ReadyAt 105 this gives 2 seconds left of a Duration of 5; past 105
            // it clamps to 0.
            float remaining = (float)Math.Max(0.0, state.ReadyAt - Now);
            // Once expired, no entry is produced, so the HUD shows nothing for this attack.
            if (remaining <= 0f) return false;
            entry = new CooldownEntry { Icon = state.Icon, Remaining = remaining, Duration = state.Duration };
            return true;
        }
    }

    internal static class ImpactBurstCooldown
    {
        /// <summary>
        /// Holds this attack's own store, separate from the other wrappers' stores.
        /// </summary>
        private static readonly CharacterCooldown _cooldown = new CharacterCooldown();
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null) => _cooldown.TryConsume(c, cooldown, icon);
        internal static bool CollectEntry(Character c, out CooldownEntry entry) => _cooldown.CollectEntry(c, out entry);
    }

    internal static class SpearPinCooldown
    {
        private static readonly CharacterCooldown _cooldown = new CharacterCooldown();
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null) => _cooldown.TryConsume(c, cooldown, icon);
        internal static bool CollectEntry(Character c, out CooldownEntry entry) => _cooldown.CollectEntry(c, out entry);
    }

    internal static class SmokeVanishCooldown
    {
        private static readonly CharacterCooldown _cooldown = new CharacterCooldown();
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null) => _cooldown.TryConsume(c, cooldown, icon);
        internal static bool CollectEntry(Character c, out CooldownEntry entry) => _cooldown.CollectEntry(c, out entry);
    }

    internal static class HuntersVolleyCooldown
    {
        private static readonly CharacterCooldown _cooldown = new CharacterCooldown();
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null) => _cooldown.TryConsume(c, cooldown, icon);
        internal static bool CollectEntry(Character c, out CooldownEntry entry) => _cooldown.CollectEntry(c, out entry);
    }
}
