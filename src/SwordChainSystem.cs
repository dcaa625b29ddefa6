/*
 * Runs the sword chain, which starts from a one-handed sword's secondary attack.
 * OnSecondaryStarted checks the gates and consumes the per-character cooldown. It then publishes a
 * one-shot damage multiplier together with the caster's ZDOID, and starts or reuses a
 * SwordChainController with a hit allowance based on skill. Later attacks go through
 * TryInjectChainLevel, which hands them to the controller only while it is active.
 * TryApplyChainDamage spends the multiplier on the caster's first sword hit that deals damage. The
 * pending multiplier and the attacker ZDOID are single static fields, so only one pending first
 * hit exists at a time across all casters.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 검 연격의 캐릭터별 쿨타임.
    /// </summary>
    internal static class SwordChainCooldown
    {
        // 쿨타임 표시용 아이콘/지속시간도 함께 보관.
        private sealed class State { public double ReadyAt; public float Duration; public Sprite Icon; }

        /// <summary>
        /// ConditionalWeakTable ties each state to its Character without keeping that character
        /// alive; the entry goes away with the character.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, State> _states = new ConditionalWeakTable<Character, State>();

        internal static bool IsOnCooldown(Character c)
        {
            var state = _states.TryGetValue(c, out var s) ? s : null;
            if (state == null)
            {
                return false;
            }

            // Uses network time when ZNet exists and local time otherwise. The same rule is used
            // in all three methods, so a ReadyAt and its later checks share one clock.
            var now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            return now < state.ReadyAt;
        }

        internal static bool TryConsume(Character c, float cooldown, UnityEngine.Sprite icon = null)
        {
            // A zero or negative cooldown always succeeds and records no state, so it never shows
            // in the cooldown list.
            if (cooldown <= 0f)
            {
                return true;
            }

            var state = _states.GetValue(c, _ => new State());
            var now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            if (now < state.ReadyAt)
            {
                return false;
            }

            // For example, consuming at time 100 with an 8-second cooldown sets ReadyAt to 108. A
            // TryConsume at 105 then returns false.
            state.ReadyAt = now + cooldown;
            state.Duration = cooldown;
            state.Icon = icon;
            return true;
        }

        // 쿨타임 UI 목록용. 쿨타임 중이 아니면 false.
        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            var state = _states.TryGetValue(c, out var s) ? s : null;
            if (state == null)
            {
                return false;
            }

            var now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // Clamped at zero, so an expired cooldown reports false and no entry.
            var remaining = (float)Math.Max(0.0, state.ReadyAt - now);
            if (remaining <= 0f)
            {
                return false;
            }

            entry = new CooldownEntry { Icon = state.Icon, Remaining = remaining, Duration = state.Duration };
            return true;
        }
    }

    internal static class SwordChainFilter
    {
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null)
            {
                return false;
            }

            var shared = weapon.m_shared;

            // 검: skill == Swords + itemType == OneHandedWeapon.
            if (!(shared.m_skillType == Skills.SkillType.Swords
                && shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon))
            {
                return false;
            }

            // 이름에 warpike가 들어간 무기 제외.
            var prefabName = weapon.m_dropPrefab?.name ?? string.Empty;
            if (prefabName.IndexOf("warpike", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// 검 2차 공격으로 시작하는 연격 시스템.
    /// </summary>
    internal static class SwordChainSystem
    {
        // 0 = 미발동, 양수 = 발동.
        internal static float PendingDamageMultiplier = 0f;

        // 체인 1차 타격 공격자 식별 — 시전 시점에 확정한 ZDOID와 HitData.m_attacker를 직접 대조한다.
        private static ZDOID _chainAttackerZdoid;

        /// <summary>
        /// 2차 공격 시작 시 호출. 조건을 통과하면 쿨타임을 소비하고 연격을 시작한다.
        /// </summary>
        internal static void OnSecondaryStarted(Humanoid humanoid, Attack currentAttack)
        {
            if (!Plugin.ScEnable.Value)
            {
                return;
            }

            if (currentAttack == null)
            {
                return;
            }

            var weapon = humanoid.GetCurrentWeapon();
            if (!SwordChainFilter.Matches(weapon))
            {
                return;
            }

            var character = (Character)humanoid;
            if (!character.IsOwner())
            {
                return;
            }

            if (!(humanoid is Player))
            {
                return;
            }

            // Only a positive minimum level is enforced; this check reads the player's sword skill
            // directly.
            if (Plugin.ScMinSkillLevel.Value > 0f)
            {
                var player = humanoid as Player;
                if (player != null && player.GetSkillLevel(Skills.SkillType.Swords) < Plugin.ScMinSkillLevel.Value)
                {
                    return;
                }
            }

            if (SwordChainCooldown.IsOnCooldown(character) || SkillLimitSystem.ShouldBlock(character, "SwordChain"))
            {
                return;
            }

            // Uses the weapon's first icon for the cooldown display, or none if it has no icons.
            var icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            // The cooldown has just been checked above; TryConsume here records the new ReadyAt.
            if (!SwordChainCooldown.TryConsume(character, Plugin.ScCooldown.Value, icon))
            {
                return;
            }

            // 시전 시점 이펙트 1회.
            SaVfx.PlayAdrenaline1(humanoid.transform.position);

            // 1차 타격 대미지 배수. TryApplyChainDamage에서 첫 유효 명중에 소비한다.
            PendingDamageMultiplier = Plugin.ScDamage1.Value;

            // 시전자 본인의 ZDOID를 시전 시점에 캡처한다.
            _chainAttackerZdoid = character.GetZDOID();

            var go = humanoid.gameObject;
            // An existing controller on the caster is reused instead of adding a second one.
            var controller = go.GetComponent<SwordChainController>() ?? go.AddComponent<SwordChainController>();
            controller.Begin(humanoid, weapon, ComputeAllowedHits(humanoid as Player, weapon));
        }

        /// <summary>
        /// Thresholds are checked from highest to lowest. With level-2 and level-3 thresholds of 30
        /// and 60, for example, a level of 45 allows 2 hits and 70 allows 3.
        /// </summary>
        private static int ComputeAllowedHits(Player player, ItemDrop.ItemData weapon)
        {
            // 검 숙련도에 따라 허용 타수를 정한다.
            var skillLevel = SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Swords);
            if (skillLevel >= Plugin.ScHitLevel3.Value)
            {
                return 3;
            }
            if (skillLevel >= Plugin.ScHitLevel2.Value)
            {
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// 활성 연격 컨트롤러가 있으면 다음 공격 주입을 맡긴다.
        /// </summary>
        internal static void TryInjectChainLevel(Humanoid humanoid, Attack attack, ref float timeSinceLastAttack)
        {
            var controller = humanoid?.GetComponent<SwordChainController>();
            if (controller == null || !controller.IsActive)
            {
                return;
            }

            controller.TryInject(humanoid, attack, ref timeSinceLastAttack);
        }

        /// <summary>
        /// 시전 시점에 게시된 PendingDamageMultiplier 배수를 시전자의 첫 유효 명중 1회에만 소비한다.
        /// </summary>
        internal static void TryApplyChainDamage(Character target, ref HitData hit)
        {
            // Zero means nothing is pending, so ordinary hits return immediately.
            if (PendingDamageMultiplier <= 0f)
            {
                return;
            }

            if (!Plugin.ScEnable.Value)
            {
                return;
            }

            if (target == null || target.IsPlayer())
            {
                return;
            }

            // Only sword-skill hits on non-player targets qualify.
            if (!(hit.m_skill == Skills.SkillType.Swords))
            {
                return;
            }

            // 시전자가 아닌 공격자의 타격은 걸러 배수를 보존한다.
            if (hit.m_attacker != _chainAttackerZdoid)
            {
                // Hits from any other attacker leave the multiplier untouched for the caster's own
                // hit.
                return;
            }

            // 실제 대미지가 있는 명중에만 배수를 소비한다.
            if (hit.m_damage.GetTotalDamage() <= 0f)
            {
                // Zero-damage hits, such as fully absorbed ones, do not use up the multiplier.
                return;
            }

            var mult = PendingDamageMultiplier;
            // Cleared before modifying the hit, so the multiplier applies to exactly one hit.
            PendingDamageMultiplier = 0f; // 1차 타격 1회 차감 완료

            // A multiplier of 1 leaves damage unchanged, so Modify is skipped.
            if (!Mathf.Approximately(mult, 1f))
            {
                hit.m_damage.Modify(mult);
            }

            // Push force is scaled even when the damage multiplier is 1, with negative settings
            // treated as 0.
            hit.m_pushForce *= Mathf.Max(0f, Plugin.ScChainPushMult.Value);
        }

        /// <summary>
        /// Drops the pending multiplier so a later sword hit is no longer boosted.
        /// </summary>
        internal static void ClearPending()
        {
            PendingDamageMultiplier = 0f;
        }
    }
}
