/*
 * Support for the hatchet hook: a per-character cooldown, a one-handed-axe check and a swap of the
 * attack animation trigger. The cooldown reads ZNet time when a ZNet instance exists and Unity
 * time otherwise. CollectEntry exposes the remaining time and icon for display.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    // 도끼 훅 전용 쿨타임 저장소
    internal static class HatchetHookCooldown
    {
        /// <summary>
        /// ReadyAt is the absolute time when the hook can be used again. Duration and Icon are kept
        /// only for display.
        /// </summary>
        private sealed class State
        {
            public double ReadyAt;
            public float Duration;
            public Sprite Icon;
        }
        /// <summary>
        /// A weak table is keyed by character so that cooldown state does not keep a removed
        /// character alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State> _states = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, State>();

        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            // A cooldown of zero or less always allows use and creates no state, so CollectEntry
            // then reports nothing.
            if (cooldown <= 0f) return true;
            State st = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)Time.timeAsDouble;
            // Example: a successful use at time 100 with cooldown 8 sets ReadyAt to 108. A call at
            // 105 fails and leaves the state unchanged. A call at 108 succeeds and starts a new
            // cooldown.
            if (now < st.ReadyAt) return false;
            st.ReadyAt = now + cooldown;
            st.Duration = cooldown;
            st.Icon = icon;
            return true;
        }

        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            // Returns false for a character that never used the hook or whose cooldown has ended.
            if (!_states.TryGetValue(c, out State st)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)Time.timeAsDouble;
            float remaining = (float)Math.Max(0.0, st.ReadyAt - now);
            if (remaining <= 0f) return false;
            entry = new CooldownEntry { Icon = st.Icon, Remaining = remaining, Duration = st.Duration };
            return true;
        }
    }

    // 한손 도끼 필터
    internal static class HatchetHookFilter
    {
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null) return false;
            var shared = weapon.m_shared;
            // Both checks must pass, so two-handed axes and one-handed weapons of other skills are
            // excluded.
            if (shared.m_skillType != Skills.SkillType.Axes) return false;
            return shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }
    }

    // spear_throw 애니메이션 트리거로 교체
    internal static class HatchetHookAnim
    {
        internal const string ThrowTrigger = "spear_throw";

        internal static void OverrideTrigger(Humanoid humanoid, Attack attack)
        {
            // Passes the swap to WeaponAttackTrigger and ignores its out value.
            WeaponAttackTrigger.OverrideTrigger(humanoid, attack, ThrowTrigger, out _);
        }
    }
}
