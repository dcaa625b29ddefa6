/*
 * Decides whether a staff attack turns into a ward cast and carries out the cast when the
 * animation reaches its hit. TryIntercept runs the gate checks in order: false lets the normal
 * attack proceed, and true swallows it. On a pass, it fires the weapon's animation trigger, plays
 * the start effect and attaches a controller. The controller later calls Activate, which pays the
 * costs, plays the trigger effect, starts the cooldown and wards the caster and friendly
 * characters in range. A weak table maps each character to its pending controller for the
 * duplicate-cast check and the animation patches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class PurifyingWardLock
    {
        /// <summary>
        /// A ConditionalWeakTable does not keep characters alive, so entries for destroyed
        /// characters can be collected even without an explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, PurifyingWardController> _active =
            new ConditionalWeakTable<Character, PurifyingWardController>();

        internal static void Add(Character ch, PurifyingWardController ctrl)
        {
            // Add throws when the key already exists, so any older entry is removed first and the
            // newest controller replaces it.
            _active.Remove(ch);
            _active.Add(ch, ctrl);
        }

        internal static void Unregister(Character ch) => _active.Remove(ch);

        internal static bool TryGet(Character ch, out PurifyingWardController ctrl)
        {
            ctrl = null;
            return ch != null && _active.TryGetValue(ch, out ctrl);
        }
    }

    internal static class PurifyingWardSystem
    {
        /// <summary>
        /// Shared by all casts. Each query fills at most 64 colliders, so colliders beyond that in
        /// range are not seen.
        /// </summary>
        private static readonly Collider[] _hitBuf = new Collider[64];
        private static int _maskChars;
        private static double _lastMismatchLogTime;

        private static int GetMaskChars()
        {
            // Built on first use and cached; 0 means it has not been built yet.
            if (_maskChars == 0)
                _maskChars = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
            return _maskChars;
        }

        /// <summary>
        /// Logs only while the special input is active and the refused weapon uses BloodMagic, at
        /// most once per half second, so the log explains the refusal without being flooded.
        /// </summary>
        private static void LogWeaponMismatchIfRelevant(ItemDrop.ItemData weapon)
        {
            if (!SpecialInput.Active) return;
            if (weapon?.m_shared == null) return;
            if (weapon.m_shared.m_skillType != Skills.SkillType.BloodMagic) return;
            if (Time.time - _lastMismatchLogTime < 0.5) return;
            _lastMismatchLogTime = Time.time;
            Plugin.Log.LogInfo($"[PW-DIAG] 발동 거부 — 무기 '{weapon.m_dropPrefab?.name}'(BloodMagic)가 [PurifyingWard] Weapons 목록('{Plugin.PwWeapons.Value}')에 없음. F1 설정 또는 cfg 파일에서 Weapons 값에 이 무기 이름을 추가할 것.");
        }

        /// <summary>
        /// A filtered-out weapon, a non-owner, a non-player, or an absent special input when a key
        /// is set all return false, so the game's own attack runs. From the in-attack check on,
        /// every refusal returns true and swallows the attack even though no ward fires.
        /// </summary>
        internal static bool TryIntercept(Humanoid humanoid)
        {
            if (!Plugin.PwEnable.Value) return false;

            var weapon = humanoid.GetCurrentWeapon();
            if (!PurifyingWardFilter.Matches(weapon))
            {
                LogWeaponMismatchIfRelevant(weapon);
                return false;
            }

            var ch = (Character)humanoid;
            if (!ch.IsOwner()) return false;

            if (!(humanoid is Player player)) return false;

            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;

            // An attack already under way or a controller still pending blocks a second cast, and
            // nothing is charged.
            if (humanoid.InAttack()) return true;
            if (PurifyingWardLock.TryGet(ch, out var existing)) return true;

            PurifyingWardCooldown.LogCheckDiagnostic(player);

            if (PurifyingWardCooldown.IsOnCooldown(player))
            {
                Plugin.Log.LogInfo($"[PW-DIAG] 발동 거부 — 쿨타임 남음={PurifyingWardCooldown.GetRemaining(player):F1}s");
                return true;
            }

            float skillLevel = player.GetSkillLevel(weapon.m_shared.m_skillType);
            if (skillLevel < Plugin.PwUnlockLevel.Value)
            {
                Plugin.Log.LogInfo($"[PW-DIAG] 발동 거부 — 레벨 미달({skillLevel:F0} < {Plugin.PwUnlockLevel.Value:F0})");
                return true;
            }

            // Costs are only checked here. Activate charges them at the hit, so the controller
            // carries the values until then. A cast is refused when health is at or below the
            // health cost.
            var attack = weapon.m_shared?.m_attack;
            float staminaCost = attack?.m_attackStamina ?? 0f;
            float eitrCost = attack?.m_attackEitr ?? 0f;
            float healthCost = attack?.m_attackHealth ?? 0f;
            if (staminaCost > 0f && !ch.HaveStamina(staminaCost))
            {
                Plugin.Log.LogInfo("[PW-DIAG] 발동 거부 — 스태미나 부족");
                return true;
            }
            if (eitrCost > 0f && !ch.HaveEitr(eitrCost))
            {
                Plugin.Log.LogInfo("[PW-DIAG] 발동 거부 — 에이트르 부족");
                return true;
            }
            if (healthCost > 0f && ch.GetHealth() <= healthCost)
            {
                Plugin.Log.LogInfo("[PW-DIAG] 발동 거부 — 체력 부족");
                return true;
            }

            if (SkillLimitSystem.ShouldBlock(ch, "PurifyingWard"))
            {
                Plugin.Log.LogInfo("[PW-DIAG] 발동 거부 — 기술 한도 초과");
                return true;
            }

            string attackAnim = weapon.m_shared?.m_attack?.m_attackAnimation;
            if (string.IsNullOrEmpty(attackAnim))
            {
                Plugin.Log.LogWarning($"[PurifyingWard] '{weapon.m_dropPrefab?.name}' 공격 모션 트리거를 찾을 수 없어 발동 취소.");
                return true;
            }

            ch.GetZAnim()?.SetTrigger(attackAnim);

            bool startEffectPlayed = PurifyingWardCastEffects.PlayStartEffect(ch);

            // The controller's Initialize registers it in the lock table, which makes later
            // intercepts return early.
            var go = player.gameObject;
            var ctrl = go.AddComponent<PurifyingWardController>();
            ctrl.Initialize(player, staminaCost, eitrCost, healthCost, skillLevel, startEffectPlayed);

            Plugin.Log.LogInfo($"[PW-DIAG] 발동 준비 — 지팡이={weapon.m_dropPrefab?.name}, 스킬레벨={skillLevel:F0}, " +
                $"단계={PurifyingWardTier.TierName(PurifyingWardTier.ResolveReductionPercent(skillLevel))}, 모션트리거='{attackAnim}', " +
                $"비용(스태미나={staminaCost:F1}, 에이트르={eitrCost:F1}, 체력={healthCost:F1})");
            return true;
        }

        /// <summary>
        /// The whole body is wrapped, so an exception is logged rather than raised into the
        /// animation event or Update that called it. Costs are paid first and the cooldown is set
        /// before any ward is applied. ApplyWard catches its own errors, so one failing target
        /// neither skips the cooldown nor stops the remaining targets.
        /// </summary>
        internal static void Activate(Player caster, float staminaCost, float eitrCost, float healthCost, float level, bool startEffectPlayed)
        {
            try
            {
                var casterChar = (Character)caster;
                if (staminaCost > 0f) caster.UseStamina(staminaCost);
                if (eitrCost > 0f) caster.UseEitr(eitrCost);
                if (healthCost > 0f) casterChar.UseHealth(healthCost);

                PurifyingWardCastEffects.PlayTriggerEffect(casterChar, startEffectPlayed);

                var targets = CollectTargets(caster);
                PurifyingWardCooldown.TryConsume(caster, Plugin.PwCooldown.Value);

                var names = new List<string>(targets.Count);
                foreach (var t in targets)
                {
                    ApplyWard(t, level);
                    names.Add(t.gameObject.name);
                }

                Plugin.Log.LogInfo($"[PW-DIAG] 발동 — 스킬레벨={level:F0}, 대상 {targets.Count}마리 [{string.Join(",", names)}]");
            }
            catch (Exception ex) { Plugin.Log.LogError($"[PurifyingWard] Activate 예외: {ex.Message}"); }
        }

        /// <summary>
        /// The caster always comes first. Each collider is reduced to its hit object and checked
        /// against the set, so a character with several colliders counts once, and the caster's
        /// object is seeded so it is never added twice. The radius is floored at 0.5, so a setting
        /// of 0 still searches a small sphere.
        /// </summary>
        private static List<Character> CollectTargets(Player caster)
        {
            var casterChar = (Character)caster;
            var targets = new List<Character> { casterChar };
            var hitObjects = new HashSet<GameObject> { caster.gameObject };

            Vector3 origin = casterChar.transform.position;
            float radius = Mathf.Max(0.5f, Plugin.PwRadius.Value);

            int count = Physics.OverlapSphereNonAlloc(origin, radius, _hitBuf, GetMaskChars(), QueryTriggerInteraction.UseGlobal);
            for (int i = 0; i < count; i++)
            {
                var col = _hitBuf[i];
                if (col == null) continue;

                var hitObj = Projectile.FindHitObject(col);
                if (hitObj == null || !hitObjects.Add(hitObj)) continue;

                var ch = hitObj.GetComponentInParent<Character>();
                if (ch == null) continue;
                if (ch == casterChar) continue;
                if (!IsFriendlyTarget(casterChar, ch)) continue;

                targets.Add(ch);
            }
            return targets;
        }

        /// <summary>
        /// Dead characters are skipped. Every living player counts as friendly, as do tamed
        /// creatures, characters carrying a summon owner tag and anything the AI does not treat as
        /// the caster's enemy.
        /// </summary>
        private static bool IsFriendlyTarget(Character caster, Character target)
        {
            if (target.IsDead()) return false;
            if (target.IsPlayer()) return true;
            if (target.IsTamed()) return true;
            if (SummonBurstOwnerTag.HasAnyOwner(target)) return true;
            if (!BaseAI.IsEnemy(caster, target)) return true;
            return false;
        }

        private static void ApplyWard(Character target, float level)
        {
            try
            {
                var se = target.GetSEMan();
                if (se == null) return;

                var wardEffect = PurifyingWardStatusEffectAsset.Instance;
                if (wardEffect == null) return;

                // The level given here reaches the ward's SetLevel and decides its reduction tier
                // on this target.
                se.AddStatusEffect(wardEffect, true, 0, level, -1);
            }
            catch (Exception ex) { Plugin.Log.LogError($"[PW-DIAG] 적용 실패 — 대상={target.gameObject.name}, 이유={ex.Message}"); }
        }
    }
}
