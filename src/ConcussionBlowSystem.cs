/*
 * Runs the Concussion Blow for one-handed clubs as a swing-level state machine held in static
 * fields. OnSecondaryStarted arms a pending swing for one attacker after the setting, weapon,
 * skill and cooldown checks. TryApply is called for each hit: when the hit comes from that
 * attacker and the target qualifies, it staggers and stuns the target. OnSwingProcessed then
 * consumes the cooldown only if at least one hit landed, and it or CancelPending disarms the
 * state. Because the state is static, only one swing is tracked at a time, and arming again
 * replaces it.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    // Concussion Blow 전용 쿨다운 상태
    internal static class ConcussionBlowCooldown
    {
        /// <summary>
        /// Same record as Quad Slash's, in its own table, so the two cooldowns run independently
        /// for the same character.
        /// </summary>
        private sealed class State
        {
            public double ReadyAt;
            public float Duration;
            public Sprite Icon;
        }
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State> _states = new();

        internal static bool IsOnCooldown(Character c)
        {
            if (!_states.TryGetValue(c, out var s)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            return now < s.ReadyAt;
        }

        /// <summary>
        /// A zero or negative cooldown always succeeds and stores nothing; otherwise it fails until
        /// the stored ReadyAt time has passed.
        /// </summary>
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            if (cooldown <= 0f) return true;
            var state = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            if (now < state.ReadyAt) return false;
            state.ReadyAt = now + cooldown;
            state.Duration = cooldown;
            state.Icon = icon;
            return true;
        }

        /// <summary>
        /// Returns the remaining time only while it is above zero, for example 2.5 of a Duration of
        /// 10.
        /// </summary>
        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            if (!_states.TryGetValue(c, out var s)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            float rem = (float)System.Math.Max(0, s.ReadyAt - now);
            if (rem <= 0f) return false;
            entry = new CooldownEntry { Icon = s.Icon, Remaining = rem, Duration = s.Duration };
            return true;
        }
    }

    internal static class ConcussionBlowFilter
    {
        /// <summary>
        /// Matches any weapon whose skill is Clubs and whose item type is one-handed; two-handed
        /// clubs and other skills are excluded.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null) return false;
            var shared = weapon.m_shared;
            return shared.m_skillType == Skills.SkillType.Clubs
                && shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }
    }

    internal static class ConcussionBlowSystem
    {
        /// <summary>
        /// Pending-swing state: _pending arms TryApply, _pendingAttacker limits it to hits from
        /// that attacker, and _appliedAny records whether any hit took effect.
        /// </summary>
        private static bool _pending;
        private static ZDOID _pendingAttacker = ZDOID.None;
        private static bool _appliedAny;

        internal static void OnSecondaryStarted(Humanoid humanoid, Attack attack)
        {
            if (!Plugin.CbEnable.Value) return;
            var weapon = humanoid.GetCurrentWeapon();
            if (!ConcussionBlowFilter.Matches(weapon)) return;
            var player = humanoid as Player;
            // Humanoids that are not players skip the skill gate, and a minimum of 0 or below
            // turns it off.
            if (player != null && Plugin.CbMinSkillLevel.Value > 0f && player.GetSkillLevel(Skills.SkillType.Clubs) < Plugin.CbMinSkillLevel.Value) return;
            var character = (Character)humanoid;
            // The cooldown is only checked here; it is consumed later in OnSwingProcessed and only
            // if a target was affected, so a swing that misses costs nothing.
            if (ConcussionBlowCooldown.IsOnCooldown(character) || SkillLimitSystem.ShouldBlock(character, "ConcussionBlow")) return;

            _pending = true;
            _pendingAttacker = character.GetZDOID();
            _appliedAny = false;
        }

        internal static void OnSwingProcessed()
        {
            // One swing consumes the cooldown once, however many targets it affected.
            if (_pending && _appliedAny)
            {
                // The cooldown is charged to the local player, not to the character that armed the
                // swing.
                var character = Player.m_localPlayer;
                if (character != null)
                {
                    var humanoid = (Humanoid)character;
                    var weapon = humanoid.GetCurrentWeapon();
                    Sprite icon = weapon?.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
                    ConcussionBlowCooldown.TryConsume(character, Plugin.CbCooldown.Value, icon);
                    SaVfx.PlayAdrenaline1(character.transform.position);
                }
            }

            // The pending state is always cleared, whether or not anything was applied.
            _pending = false;
            _pendingAttacker = ZDOID.None;
            _appliedAny = false;
        }

        internal static void CancelPending()
        {
            _pending = false;
            _pendingAttacker = ZDOID.None;
            _appliedAny = false;
        }

        /// <summary>
        /// Applies only to hits from the armed attacker on a living target other than the local
        /// player that deal more than zero damage.
        /// </summary>
        internal static void TryApply(Character target, ref HitData hit)
        {
            if (!Plugin.CbEnable.Value) return;
            if (!_pending) return;
            if (hit.m_attacker != _pendingAttacker) return;
            if (target == null || target.IsDead()) return;
            if (hit.m_damage.GetTotalDamage() <= 0f) return;

            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            if ((object)target == (object)localPlayer) return;
            // 보스(Boss tier)는 CB 효과 없음
            var cb_tier = CreatureClassification.Classify(target);
            // Targets classified as Boss are never affected.
            if (cb_tier == CreatureTier.Boss) return;

            var weapon = ((Humanoid)localPlayer).GetCurrentWeapon();
            float requiredLevel = CreatureClassification.GetRequiredLevel(target);
            float level = SkillLevelResolver.GetLevel(localPlayer, weapon, Skills.SkillType.Clubs);
            // The player's club skill must reach the level the target's classification requires.
            if (level < requiredLevel) return;

            // 스태거(타격 경직)·스턴 적용.
            target.Stagger(hit.m_dir);
            ConcussionBlowStun.Apply(target);
            // Marks the swing as successful so OnSwingProcessed starts the cooldown.
            _appliedAny = true;
        }
    }
}
