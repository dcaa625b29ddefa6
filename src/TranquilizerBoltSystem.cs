using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 진정 볼트(Tranquilizer) 전용 시스템.
    ///  1) 발사: 크로스보우 발사를 가로채 CrossbowSwapSystem에 진정 볼트 발사를 예약한다.
    ///  2) 투사체: Projectile.Setup 시점에 진정 볼트 투사체를 태그하고 피해를 무력화한다.
    ///  3) 명중: 태그된 투사체가 시체를 가진 비보스 캐릭터에 맞으면 수면 연출을 시작한다.
    /// </summary>
    internal static class TranquilizerBoltSystem
    {
        /// <summary>
        /// Projectile.OnHit 경로가 진정 볼트 투사체를 구분하기 위한 태그.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, object>
            _taggedProjectiles = new ConditionalWeakTable<Projectile, object>();

        /// <summary>
        /// Sentinel value stored against tagged projectiles; only the key's presence matters, and
        /// the table holds projectiles weakly so destroyed ones drop out without cleanup.
        /// </summary>
        private static readonly object _tag = new object();

        /// <summary>
        /// <see cref="MarkPendingTranqHit"/>가 기록한 명중 대상 목록.
        /// <see cref="TryConsumePendingTranqHit"/>에서 소비된다.
        /// </summary>
        private static readonly List<PendingTranqHit> _pendingTranqHits = new List<PendingTranqHit>();

        /// <summary>
        /// <see cref="MarkPendingTranqHit"/>에서 기록한 명중 항목.
        /// </summary>
        private sealed class PendingTranqHit
        {
            /// <summary>
            /// Compared by reference in TryConsumePendingTranqHit, so a record matches only the
            /// exact Character instance that was struck, including the one resolved through a
            /// sleeping corpse.
            /// </summary>
            internal Character Target;
            internal double   SetAt;     // Now() 기준 기록 시각
        }

        /// <summary>
        /// 기록된 명중 항목이 유효한 시간(초).
        /// </summary>
        private const double PendingWindowSeconds = 1.0;

        /// <summary>
        /// Can be null if the field is not found; NeutralizeDamage then skips clearing the status
        /// effect and still removes the other damage sources.
        /// </summary>
        private static readonly FieldInfo _statusEffectHashField =
            AccessTools.Field(typeof(Projectile), "m_statusEffectHash");

        /// <summary>서버 시각을, 없으면 로컬 시각을 반환한다.</summary>
        private static double Now() =>
            ZNet.instance != null
                ? ZNet.instance.GetTimeSeconds()
                : Time.timeAsDouble;

        /// <summary>만료된 PendingTranqHit 항목을 정리한다.</summary>
        private static void PruneExpiredPendingTranqHits()
        {
            double now = Now();
            // Iterates backwards so RemoveAt does not shift entries that are still to be checked.
            // An entry recorded at 10.0 s survives up to 11.0 s and is removed once now exceeds
            // that.
            for (int i = _pendingTranqHits.Count - 1; i >= 0; i--)
                if (now - _pendingTranqHits[i].SetAt > PendingWindowSeconds)
                    _pendingTranqHits.RemoveAt(i);
        }

        // ================================================================
        //  발사 사이클
        // ================================================================

        /// <summary>
        /// 크로스보우 발사를 가로챈다.
        ///   - true  : 발사 예약을 바꾸고 재장전을 다시 걸었다
        ///   - false : 가로채지 않고 기존 동작 유지
        /// </summary>
        internal static bool TryIntercept(Humanoid humanoid)
        {
            if (!Plugin.TbEnable.Value) return false;

            Player player = humanoid as Player;
            // Reference comparison to null skips Unity's overridden equality, so this is a plain
            // type check and nothing else.
            if ((object)player == null) return false;

            // 자신의 크로스보우만 가로챈다
            Character character = player;
            // Only the owning client changes reload state, so a remote copy of another player
            // never books or cancels a shot.
            if (!character.IsOwner()) return false;

            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();

            // 진정 볼트 필터에 맞지 않으면 가로채지 않는다
            if (!TranquilizerBoltFilter.Matches(weapon)) return false;

            // 이미 진정 볼트 상태면 예약을 해제하고 재장전을 다시 건다
            bool isTranq = CrossbowBoltState.IsTranq(weapon);
            if (isTranq)
            {
                // The reload is cancelled before the booking changes and queued again afterwards,
                // so the reload that runs picks up the new tranquilizer state.
                CrossbowReloadAccess.CancelReloadAction(player);
                CrossbowSwapSystem.SetPending(player, weapon, wantTranq: false);
                CrossbowReloadAccess.QueueReloadAction(player);
                // Returning true reports the shot as intercepted even though the booking was only
                // cleared; firing again on a loaded tranquilizer bolt toggles it off.
                return true;
            }

            // 최소 스킬 확인
            if (Plugin.TbMinSkillLevel.Value > 0f
                && SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Crossbows) < Plugin.TbMinSkillLevel.Value)
                return false;

            // 볼트(발사체)가 없으면 통과시켜 정상 실패 메시지를 띄우게 한다
            if (!CrossbowReloadAccess.HaveAmmo(humanoid, weapon))
                return false;

            // 쿨다운 중이거나 스킬 제한에 걸리면 가로채지 않고, 일반 볼트로 정상 발사시킨다
            if (TranquilizerBoltCooldown.CollectEntry(character, out _)
                || SkillLimitSystem.ShouldBlock(character, "TranquilizerBolt"))
                return false;

            // 진정 볼트 발사 예약
            CrossbowReloadAccess.CancelReloadAction(player);
            // Skill, ammo, cooldown and skill-limit checks have all passed by this point, so a
            // booking is made only when every one of them allows the shot.
            CrossbowSwapSystem.SetPending(player, weapon, wantTranq: true);
            CrossbowReloadAccess.QueueReloadAction(player);

            return true;
        }

        // ================================================================
        //  투사체 태그 (Projectile.Setup 시점)
        // ================================================================

        /// <summary>
        /// 플레이어가 쏜 진정 볼트 투사체를 태그하고 피해를 무력화한다.
        /// </summary>
        internal static void TryTagProjectile(Projectile projectile, Character owner, ItemDrop.ItemData weapon)
        {
            if (projectile == null || !(owner is Player)) return;
            if (!TranquilizerBoltFilter.Matches(weapon)) return;
            if (!CrossbowBoltState.IsTranq(weapon)) return;

            // 진정 볼트 상태는 한 발에만 적용한다
            CrossbowBoltState.SetTranq(weapon, false);

            // 이후 히트(OnHit)에서 이 투사체가 진정 볼트임을 알도록 태그를 남긴다
            _taggedProjectiles.Remove(projectile);
            // Remove comes before Add because Add throws when the key already exists, which would
            // happen if Setup ran twice for the same projectile.
            _taggedProjectiles.Add(projectile, _tag);

            // 직접 피해는 없애고, 효과는 수면 연출로 대신한다
            NeutralizeDamage(projectile);
        }

        /// <summary>
        /// 투사체의 피해·넉백·범위·생성물·상태 효과를 제거한다.
        /// </summary>
        private static void NeutralizeDamage(Projectile projectile)
        {
            // Scales every damage type to zero, which leaves the hit without damage without
            // removing it.
            projectile.m_damage.Modify(0f);       // 직접 피해 없음
            projectile.m_attackForce = 0f;        // 넉백 없음
            projectile.m_aoe = 0f;                // 범위 피해 없음
            projectile.m_spawnOnHit = null;       // 명중 시 생성물 없음

            // 상태 효과 적용 방지
            _statusEffectHashField?.SetValue(projectile, 0);
        }

        /// <summary>
        /// 맞은 오브젝트에서 Character를 찾는다. 수면 중 시체에 맞았으면 원본 캐릭터를 반환한다.
        /// </summary>
        private static Character ResolveHitCharacter(GameObject go)
        {
            if (go == null) return null;
            // A hit on a sleeping corpse is credited to the real creature, so the sleep logic and
            // bookings apply to it and never to the corpse object.
            var forward = go.GetComponentInParent<TranquilizerCorpseForward>();
            if (forward != null) return forward.Target;
            return go.GetComponentInParent<Character>();
        }

        /// <summary>
        /// 태그된 투사체가 시체를 가진 비보스 캐릭터에 맞았으면 그 대상을 기록한다.
        /// 기록은 <see cref="PendingWindowSeconds"/> 동안 유효하다.
        /// </summary>
        internal static void MarkPendingTranqHit(Projectile projectile, Collider collider, bool water)
        {
            // Prunes even when this projectile turns out to be untagged, so stale records cannot
            // pile up between tranquilizer shots.
            PruneExpiredPendingTranqHits();

            if (projectile == null
                || !_taggedProjectiles.TryGetValue(projectile, out _)) return;
            if (water || collider == null) return;

            var go = Projectile.FindHitObject(collider);
            var ch = ResolveHitCharacter(go);
            // These are the same exclusions as in TryApplySleepOnHit, so a record exists only for
            // a target that can actually be put to sleep.
            if (ch == null || ch.IsBoss() || !CorpseCheck.HasCorpse(ch)) return;

            // Two hits on the same target produce two records, and each call to
            // TryConsumePendingTranqHit removes one of them.
            _pendingTranqHits.Add(new PendingTranqHit { Target = ch, SetAt = Now() });
        }

        /// <summary>
        /// 대상에 대한 유효한 명중 기록이 있으면 하나를 소비하고 true를 반환한다.
        /// </summary>
        internal static bool TryConsumePendingTranqHit(Character ch)
        {
            if (ch == null) return false;
            PruneExpiredPendingTranqHits();
            for (int i = _pendingTranqHits.Count - 1; i >= 0; i--)
            {
                if (_pendingTranqHits[i].Target == ch)
                {
                    _pendingTranqHits.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        // ================================================================
        //  히트 시점 — Projectile.OnHit
        // ================================================================

        /// <summary>
        /// 태그된 진정 투사체가 맞았을 때 수면 연출을 시작하거나, 이미 수면 중이면 추가 명중을 적용한다.
        /// 보스와 시체 프리팹이 없는 대상은 제외한다.
        /// </summary>
        internal static void TryApplySleepOnHit(Projectile projectile, Collider collider, Vector3 hitPoint, bool water)
        {
            if (projectile == null
                || !_taggedProjectiles.TryGetValue(projectile, out _)) return;
            // The tag is removed as soon as it is found, so a projectile can trigger sleep at most
            // once, whether or not the target is valid.
            _taggedProjectiles.Remove(projectile);

            if (water || collider == null) return;

            var go = Projectile.FindHitObject(collider);
            var ch = ResolveHitCharacter(go);
            if (ch == null) return;

            // 보스와 시체가 없는 대상은 제외한다
            if (ch.IsBoss()) return;
            if (!CorpseCheck.HasCorpse(ch)) return;

            var existing = ch.gameObject.GetComponent<TranquilizerSleepController>();
            // A second tranquilizer hit on a creature that is already asleep goes to the existing
            // controller and never adds a second one.
            if (existing != null)
            {
                existing.ApplyTranqHit();
                return;
            }

            var sleep = ch.gameObject.AddComponent<TranquilizerSleepController>();
            sleep.BeginSequence(ch);
        }

    }

    /// <summary>
    /// 캐릭터의 m_deathEffects에서 Ragdoll을 가진 시체 프리팹을 찾는다.
    /// </summary>
    internal static class CorpseCheck
    {
        private static readonly FieldInfo _fDeathEffects =
            AccessTools.Field(typeof(Character), "m_deathEffects");

        /// <summary>
        /// 대상에게 시체 프리팹이 있는지 확인한다.
        /// </summary>
        internal static bool HasCorpse(Character ch)
        {
            GameObject tmp;
            return TryGetRagdollPrefab(ch, out tmp);
        }

        /// <summary>
        /// 대상의 시체(Ragdoll) 프리팹을 반환한다.
        /// 없으면 false.
        /// </summary>
        internal static bool TryGetRagdollPrefab(Character ch, out GameObject prefab)
        {
            prefab = null;
            // If the reflected field is missing, every character counts as having no corpse, which
            // excludes them all from tranquilizing.
            if (ch == null || _fDeathEffects == null) return false;

            var deathEffects = _fDeathEffects.GetValue(ch) as EffectList;
            if (deathEffects?.m_effectPrefabs == null) return false;

            foreach (var effect in deathEffects.m_effectPrefabs)
            {
                // The first death effect whose prefab carries a Ragdoll wins; effects without one,
                // such as sound or particles, are skipped.
                if (effect?.m_prefab != null
                    && effect.m_prefab.GetComponent<Ragdoll>() != null)
                {
                    prefab = effect.m_prefab;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// 수면 중 시체 오브젝트가 받은 피해를 원본 Character로 중계한다.
    /// 원본 캐릭터 자신이 가한 피해는 중계하지 않고, 같은 프레임에는 한 번만 중계한다.
    /// </summary>
    internal sealed class TranquilizerCorpseForward :
        MonoBehaviour, IDestructible
    {
        internal Character Target;   // 원본 수면 캐릭터

        // 같은 프레임의 중복 중계를 막기 위해 마지막 중계 프레임 번호를 기록한다.
        private static readonly ConditionalWeakTable<Character, StrongBox<int>>
            _lastForwardFrame = new ConditionalWeakTable<Character, StrongBox<int>>();

        public void Damage(HitData hit)
        {
            if (Target == null) return;

            // 원본 캐릭터가 스스로 가한 피해는 중계하지 않는다.
            if (hit != null && hit.GetAttacker() == Target) return;

            // 한 프레임에 한 번만 중계한다.
            var box = _lastForwardFrame.GetValue(Target,
                _ => new StrongBox<int>(-1));
            // The marker is keyed by Target, so every corpse sharing a target shares it too. Only
            // the first hit in a frame passes through, and any others in that frame are dropped,
            // not added together.
            if (box.Value == Time.frameCount) return;
            box.Value = Time.frameCount;

            Target.Damage(hit);
        }

        public DestructibleType GetDestructibleType() =>
            DestructibleType.Character;
    }
}
