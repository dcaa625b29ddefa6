/*
 * Turns a summon-staff attack by the local owning player into a delayed chain of explosions of
 * that player's own summons. TryIntercept runs the gates, collects and sorts the targets, fires
 * the weapon's attack animation trigger, and attaches a SummonBurstController. That controller
 * later calls StartChain, which consumes the staff cooldown and attaches the chain runner; the
 * runner calls Detonate once per summon. Detonate damages nearby enemies, shows a visual effect
 * and then removes the summon. Effect prefabs pass through SummonBurstVfxSafety, which rejects
 * prefabs carrying gameplay components and strips damage-dealing components from the spawned copy.
 * SummonBurstVfxCleanup removes the effect after a fixed lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class SummonBurstSystem
    {
        /// <summary>
        /// Effect prefab size assumed to match a 5-unit radius. A configured radius of 10 doubles
        /// the effect's scale.
        /// </summary>
        private const float VfxBaseRadius = 5f;

        private const float VfxLifetime = 3f;

        private const string FallbackVfxName = "fx_blobLava_explosion";

        /// <summary>
        /// Static for the whole session, so the effect diagnostic is logged once across all bursts.
        /// </summary>
        private static bool _loggedVfxDiagOnce;

        /// <summary>
        /// Returns false while the plugin is disabled, the weapon does not match, or the caster is
        /// not the owning player. It also returns false when the special key is bound but not held.
        /// Past that point it always returns true, even when it declines to start a burst, and only
        /// the last branch actually starts one.
        /// </summary>
        internal static bool TryIntercept(Humanoid humanoid)
        {
            if (!Plugin.SbEnable.Value)
            {
                return false;
            }

            var weapon = humanoid.GetCurrentWeapon();
            if (!SummonBurstFilter.Matches(weapon))
            {
                return false;
            }

            var character = (Character)humanoid;
            if (!character.IsOwner())
            {
                return false;
            }

            if (!(humanoid is Player player))
            {
                return false;
            }

            // 특수 키 홀드 대기 — 활성이 아니면 가로채지 않아 게임의 1차 공격을 막지 않는다.
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active)
            {
                return false;
            }

            // 이미 공격 애니 재생 중이거나 발동 대기(잠금) 중이면 가로채기만 하고 다시 발동하지 않는다.
            if (character.InAttack() || SummonBurstLock.TryGet(character, out _))
            {
                return true;
            }

            var skillLevel = player.GetSkillLevel(weapon.m_shared.m_skillType);
            if (skillLevel < Plugin.SbMinLevel.Value)
            {
                return true;
            }

            // The drop prefab name identifies the staff for the cooldown, the owner tags and the
            // skill-limit key, so a weapon without one cannot burst.
            var staffName = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(staffName))
            {
                return true;
            }

            if (SummonBurstCooldown.IsOnCooldown(player, staffName))
            {
                // 지팡이 단위 자체 쿨타임.
                Plugin.Log.LogInfo($"[SB-DIAG] 발동 거부 — 지팡이={staffName}, 쿨타임 남음={SummonBurstCooldown.GetRemaining(player, staffName):F1}s");
                return true;
            }

            if (!SummonBurstCreatureResolver.TryResolve(weapon, out var creatureNames))
            {
                return true;
            }

            // Targets are collected before the skill-limit and animation checks, so a refusal for
            // no summons is reported with its tagged and fallback counts.
            var collect = CollectTargets(player, staffName, creatureNames);
            var targets = collect.Targets;
            if (targets.Count == 0)
            {
                Plugin.Log.LogInfo($"[SB-DIAG] 발동 거부 — 지팡이={staffName}, 대상 소환수 0마리"
                    + $"(태그 {collect.TaggedCount}/예비 {collect.FallbackCount})");
                return true;
            }

            if (SkillLimitSystem.ShouldBlock(character, "SummonBurst:" + staffName))
            {
                SkillLimitSystem.CountActive(character, out var active);
                Plugin.Log.LogInfo($"[SB-DIAG] 발동 거부 — 지팡이={staffName}, 기술 한도 초과 "
                    + $"({active.Count}/{Plugin.SlMaxActive.Value})");
                return true;
            }

            // The burst reuses the weapon's own primary attack animation, and the controller waits
            // on that motion. Without a trigger name, nothing is started.
            var attackAnimation = weapon.m_shared?.m_attack?.m_attackAnimation;
            if (string.IsNullOrEmpty(attackAnimation))
            {
                Plugin.Log.LogWarning(
                    $"[SummonBurst] '{staffName}' 1차 공격 모션 트리거를 찾을 수 없어 발동 취소.");
                return true;
            }

            character.GetZAnim()?.SetTrigger(attackAnimation);

            var go = player.gameObject;
            // The controller takes ownership of the target list. The cooldown is only consumed
            // later in StartChain, so a cast that never starts its chain costs no cooldown.
            var controller = go.AddComponent<SummonBurstController>();
            controller.Initialize(player, staffName, targets);

            Plugin.Log.LogInfo($"[SB-DIAG] 발동 준비 — 지팡이={staffName}, 대상 {targets.Count}마리"
                + $"(태그 {collect.TaggedCount}/예비 {collect.FallbackCount}), 모션트리거='{attackAnimation}'");
            return true;
        }

        /// <summary>플레이어 소유 소환수 수집. 지팡이 단위 태그가 박힌 소환수는 태그 기준으로,
        /// 태그가 없는 소환수는 지팡이별 예비 매핑 폴백으로만 잡는다.</summary>
        private static TargetCollectResult CollectTargets(Player caster, string staffName, HashSet<string> creatureNames)
        {
            // Keeps only living characters whose owner tag equals the caster's player ID.
            var targets = new List<Character>();
            var playerId = caster.GetPlayerID();
            var origin = caster.transform.position;
            var maxRange = Plugin.SbMaxRange.Value;
            var taggedCount = 0;
            var fallbackCount = 0;

            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsDead())
                {
                    continue;
                }

                // An untagged or foreign character is skipped before its staff tag is read, so
                // other players' summons are never counted.
                if (!SummonBurstOwnerTag.TryGetOwner(ch, out var ownerId) || ownerId != playerId)
                {
                    continue;
                }

                var staffTag = SummonBurstOwnerTag.GetStaffTag(ch);
                bool belongs;
                var viaFallback = false;
                // A staff tag decides membership on its own, compared case-insensitively, so a
                // summon tagged for another staff is excluded even if its creature name is in
                // creatureNames.
                if (!string.IsNullOrEmpty(staffTag))
                {
                    belongs = string.Equals(staffTag, staffName, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // Untagged summons fall back to the creature name with the clone suffix
                    // stripped, matched against the staff's resolved creature set.
                    belongs = creatureNames.Contains(
                        SummonBurstNaming.StripClone(ch.gameObject.name));
                    viaFallback = belongs;
                }

                if (!belongs)
                {
                    continue;
                }

                // A max range of zero or less disables the distance limit.
                if (maxRange > 0f && Vector3.Distance(ch.transform.position, origin) > maxRange)
                {
                    continue;
                }

                targets.Add(ch);
                if (viaFallback) fallbackCount++; else taggedCount++;
            }

            // 시전자에 가까운 것부터 터뜨림.
            if (targets.Count > 1)
            {
                // Sorted by distance to the caster's position at collection time, nearest first,
                // which sets the detonation order.
                targets.Sort((a, b) => Vector3.Distance(a.transform.position, origin)
                    .CompareTo(Vector3.Distance(b.transform.position, origin)));
            }

            return new TargetCollectResult(targets, taggedCount, fallbackCount);
        }

        /// <summary>CollectTargets 결과(대상 목록 + 태그/예비 매핑별 개수).</summary>
        private readonly struct TargetCollectResult
        {
            internal readonly List<Character> Targets;
            internal readonly int TaggedCount;
            internal readonly int FallbackCount;

            internal TargetCollectResult(List<Character> targets, int tagged, int fallback)
            {
                Targets = targets;
                TaggedCount = tagged;
                FallbackCount = fallback;
            }
        }

        /// <summary>
        /// The cooldown is consumed here, when the burst actually starts, not when TryIntercept
        /// accepts the input.
        /// </summary>
        internal static void StartChain(Player caster, string staffName, List<Character> targets)
        {
            SummonBurstCooldown.TryConsume(caster, staffName, Plugin.SbCooldown.Value);

            Plugin.Log.LogInfo($"[SB-DIAG] 발동 — 지팡이={staffName}, 대상 {targets.Count}마리, "
                + $"간격={Plugin.SbChainInterval.Value:F2}s");

            var go = caster.gameObject;
            var runner = go.AddComponent<SummonBurstChainRunner>();
            runner.Initialize(caster, targets, Plugin.SbChainInterval.Value);
        }

        /// <summary>
        /// Explosion order matters: damage is resolved around the summon's position while the
        /// summon still exists, and only then is the summon removed.
        /// </summary>
        internal static void Detonate(Player caster, Character summon)
        {
            try
            {
                if (summon == null)
                {
                    return;
                }

                // 연쇄 도중 죽었거나 이미 제거된 소환수는 건너뛴다.
                if (summon.IsDead())
                {
                    Plugin.Log.LogInfo("[SB-DIAG] 폭발 스킵 — 이미 사망/제거된 소환수");
                    return;
                }

                var summonName = SummonBurstNaming.StripClone(summon.gameObject.name);
                var maxHp = summon.GetMaxHealth();
                // Damage scales with the summon's own maximum health. For example, 200 max health
                // with a multiplier of 0.5 deals 100, and a negative multiplier yields 0.
                var damage = Mathf.Max(0f, maxHp * Plugin.SbDamageMult.Value);
                // Floors the radius at 0.1 so a zero or negative setting still gives a tiny blast.
                var radius = Mathf.Max(0.1f, Plugin.SbRadius.Value);
                var origin = summon.transform.position;
                var casterCharacter = (Character)caster;

                // 폭발(판정)을 소환수 삭제보다 먼저 수행한다.
                int hitCount = 0;
                var hitNames = new List<string>();
                foreach (var other in Character.GetAllCharacters())
                {
                    if (other == null || other.IsDead())
                    {
                        continue;
                    }

                    // Players, tamed creatures and any owner-tagged character are skipped. The
                    // exploding summon carries an owner tag, so it is never hit by its own blast.
                    if (other.IsPlayer())
                    {
                        continue;
                    }

                    if (other.IsTamed())
                    {
                        continue;
                    }

                    // 소유자 태그가 있는 소환수는 Tamed 플래그가 없어도 폭발 피해에서 제외한다.
                    if (SummonBurstOwnerTag.HasAnyOwner(other))
                    {
                        continue;
                    }

                    if (Vector3.Distance(other.transform.position, origin) > radius)
                    {
                        continue;
                    }

                    // Only characters the game's faction logic counts as enemies of the caster
                    // take damage, so neutral creatures inside the radius are spared.
                    if (!BaseAI.IsEnemy(casterCharacter, other))
                    {
                        continue;
                    }

                    ApplyExplosionHit(caster, other, origin, damage);
                    hitCount++;
                    hitNames.Add(SummonBurstNaming.StripClone(other.gameObject.name));
                }

                PlayExplosionVfx(origin, radius);

                Plugin.Log.LogInfo($"[SB-DIAG] 폭발 — 소환수={summonName}, 최대체력={maxHp:F0}, 피해량={damage:F0}, "
                    + $"맞은 적={hitCount}마리 [{string.Join(",", hitNames)}]");

                // Removal is the last step, so a summon whose ZNetView belongs to another client
                // keeps standing after dealing damage.
                DestroySummon(summon);
            }
            catch (Exception ex)
            {
                // Catching here keeps an error in one detonation from escaping into the chain
                // runner's Update.
                Plugin.Log.LogError($"[SummonBurst] Detonate 예외: {ex.Message}");
            }
        }

        private static void ApplyExplosionHit(Player caster, Character target, Vector3 origin, float damage)
        {
            var attacker = (Character)caster;

            var hit = new HitData();
            hit.m_damage = BuildDamage(damage, Plugin.SbDamageType.Value);
            // The hit cannot be blocked or dodged and raises no skill, and it is credited to the
            // caster as attacker.
            hit.m_skill = Skills.SkillType.BloodMagic;
            hit.m_pushForce = Plugin.SbPushForce.Value;
            hit.m_staggerMultiplier = 1f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_skillRaiseAmount = 0f;
            hit.m_point = target.GetCenterPoint();

            // The push direction is horizontal only. When the target is almost exactly above or
            // below the blast, with squared length 0.001 or less, it falls back to the caster's
            // facing.
            var dir = target.GetCenterPoint() - origin;
            dir.y = 0f;
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : attacker.transform.forward;

            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        /// <summary>
        /// Matched after trimming and lower-casing, so " Fire " gives fire damage. A null or
        /// unrecognised name puts the whole amount into blunt.
        /// </summary>
        private static HitData.DamageTypes BuildDamage(float amount, string damageTypeName)
        {
            var dt = new HitData.DamageTypes();
            switch ((damageTypeName ?? "Blunt").Trim().ToLowerInvariant())
            {
                case "slash": dt.m_slash = amount; break;
                case "pierce": dt.m_pierce = amount; break;
                case "chop": dt.m_chop = amount; break;
                case "pickaxe": dt.m_pickaxe = amount; break;
                case "fire": dt.m_fire = amount; break;
                case "frost": dt.m_frost = amount; break;
                case "lightning": dt.m_lightning = amount; break;
                case "poison": dt.m_poison = amount; break;
                case "spirit": dt.m_spirit = amount; break;
                default: dt.m_blunt = amount; break;
            }
            return dt;
        }

        private static void DestroySummon(Character summon)
        {
            // There are three outcomes: local destroy without a valid ZNetView, nothing when
            // another client owns it, and a networked destroy through ZNetScene when this client
            // owns it.
            var view = summon.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                // ZNetView가 없거나 유효하지 않으면 로컬 파괴만 시도.
                UnityEngine.Object.Destroy(summon.gameObject);
                return;
            }

            if (!view.IsOwner())
            {
                // 소유권이 다른 클라이언트에 있으면 여기서 직접 못 지움 → 피해만 적용됨.
                Plugin.Log.LogWarning("[SummonBurst] 소환수 소유권이 다른 클라이언트에 있어 제거를 건너뜀(피해만 적용됨).");
                return;
            }

            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(summon.gameObject);
            }
        }

        private static void PlayExplosionVfx(Vector3 pos, float radius)
        {
            var resolvedName = Plugin.SbVfx.Value;
            var prefab = SummonBurstVfxSafety.Resolve(resolvedName);

            // 처음 한 번만 진단 로그 — 어떤 설정값으로 어떤 이펙트를 시도했는지.
            if (!_loggedVfxDiagOnce)
            {
                _loggedVfxDiagOnce = true;
                Plugin.Log.LogInfo($"[SB-DIAG] 폭발 이펙트 — 설정값='{resolvedName}', 프리팹 찾음={(prefab != null ? "예" : "아니오")}");
            }

            // The fallback is tried only when the configured name differs from it, so a missing
            // fallback is not looked up twice.
            if (prefab == null && !string.Equals(resolvedName, FallbackVfxName, StringComparison.OrdinalIgnoreCase))
            {
                prefab = SummonBurstVfxSafety.Resolve(FallbackVfxName);
            }

            if (prefab == null)
            {
                return;
            }

            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            // Removes components that could deal damage or spawn things, so the effect stays
            // purely visual.
            SummonBurstVfxSafety.StripJudgmentComponents(go);

            var userScale = Mathf.Max(0.05f, Plugin.SbVfxScale.Value);
            var radiusScale = radius / VfxBaseRadius;
            // Multiplies the prefab's own scale, with the user scale floored at 0.05. For example,
            // radius 10 and user scale 1.5 give 1.5 × 2 = 3 times the prefab's scale.
            go.transform.localScale *= userScale * radiusScale;

            var cleanup = go.AddComponent<SummonBurstVfxCleanup>();
            cleanup.Begin(VfxLifetime);
        }
    }

    /// <summary>
    /// Invoke runs DoCleanup once after the delay, here VfxLifetime seconds.
    /// </summary>
    internal sealed class SummonBurstVfxCleanup : MonoBehaviour
    {
        internal void Begin(float delay)
        {
            Invoke(nameof(DoCleanup), delay);
        }

        private void DoCleanup()
        {
            ProjectileCleanup.DestroyProjectileObject(gameObject);
        }
    }

    internal static class SummonBurstVfxSafety
    {
        /// <summary>
        /// Each prefab name is warned about at most once per session per reason, since HashSet.Add
        /// is false for a name already present.
        /// </summary>
        private static readonly HashSet<string> _warnedNotFound = new HashSet<string>();
        private static readonly HashSet<string> _warnedDangerous = new HashSet<string>();

        /// <summary>
        /// Only the prefab's root object is inspected, since GetComponent does not search children.
        /// Creatures, items and build pieces are refused.
        /// </summary>
        private static bool IsDangerousPrefab(GameObject prefab)
        {
            if (prefab.GetComponent<Character>() != null
                || prefab.GetComponent<Humanoid>() != null
                || prefab.GetComponent<BaseAI>() != null
                || prefab.GetComponent<ItemDrop>() != null)
            {
                return true;
            }
            if (prefab.GetComponent<Piece>() != null)
            {
                return true;
            }
            return false;
        }

        internal static void StripJudgmentComponents(GameObject go)
        {
            // The true argument includes inactive children, so components that would activate
            // later are removed too.
            foreach (var aoe in go.GetComponentsInChildren<Aoe>(true))
            {
                UnityEngine.Object.Destroy(aoe);
            }

            foreach (var proj in go.GetComponentsInChildren<Projectile>(true))
            {
                UnityEngine.Object.Destroy(proj);
            }

            foreach (var spawn in go.GetComponentsInChildren<SpawnAbility>(true))
            {
                UnityEngine.Object.Destroy(spawn);
            }
        }

        /// <summary>
        /// Returns null for an empty name, before the scene exists, for an unknown prefab, or for a
        /// refused prefab. Callers treat null as "no effect".
        /// </summary>
        internal static GameObject Resolve(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            if (ZNetScene.instance == null)
            {
                return null;
            }

            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                if (_warnedNotFound.Add(prefabName))
                {
                    Plugin.Log.LogWarning(
                        $"[SummonBurst] VFX 프리팹 '{prefabName}'을 못 찾음 — VFX 없이 진행.");
                }
                return null;
            }

            if (IsDangerousPrefab(prefab))
            {
                if (_warnedDangerous.Add(prefabName))
                {
                    Plugin.Log.LogWarning(
                        $"[SummonBurst] VFX 프리팹 '{prefabName}'은 몬스터/아이템/건축물로 판정돼 거부 — VFX 없이 진행.");
                }
                return null;
            }

            return prefab;
        }
    }
}
