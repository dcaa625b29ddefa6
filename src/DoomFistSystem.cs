/*
 * Runs the DoomFist secondary attack for unarmed weapons in two phases linked by static fields.
 * ShouldBlockForCooldown lets input code refuse the attack while the cooldown or a skill limit
 * applies. OnSecondaryStarted spends a level-scaled cooldown, swaps the animation trigger, raises
 * animation speed and stores the attack, player, weapon and level in one pending slot.
 * ApplyFixedUpdateOverride reapplies that speed every fixed update until the attack ends.
 * ExecuteIfQueued, given the same Attack object, clears the slot, damages characters in a sphere
 * at a grounded point ahead and spawns one scaled impact effect.
 */
using UnityEngine;

namespace SpecialAttackPlugin
{
    // 둠비진권: 보조공격 시작 시 소유자 측에서 쿨다운 소모
    // 공격 종료 직후 지면 타격점 AOE에 데미지/넉백 적용 및 타격 이펙트 재생
    // 이펙트 프리팹 순서: vfx_sledge_iron_hit > sledge_aoe > fx_goblinbrute_groundslam (처음 찾은 하나만 사용)
    internal static class DoomFistSystem
    {
        /// <summary>
        /// Reused by every overlap; at most 32 colliders are reported per hit, and any beyond that
        /// are not seen.
        /// </summary>
        private static readonly Collider[] _hitBuf = new Collider[32];
        /// <summary>
        /// A value of 0 means not computed yet; GetMaskChars fills it on first use.
        /// </summary>
        private static int _maskChars;

        /// <summary>
        /// A single slot shared by all callers: a second OnSecondaryStarted before ExecuteIfQueued
        /// replaces the first attack.
        /// </summary>
        private static bool _pending;
        private static Attack _pendingAttack;
        private static Player _pendingPlayer;
        private static ItemDrop.ItemData _pendingWeapon;
        private static float _pendingLevel;
        private static float _pendingCooldown;

        /// <summary>
        /// Speed-override target, cleared by ApplyFixedUpdateOverride once that player dies or
        /// leaves the attack.
        /// </summary>
        private static Player _speedPlayer;
        private static ZSyncAnimation _speedZanim;
        private static bool _speedApplied;

        private static int GetMaskChars()
        {
            if (_maskChars == 0)
                _maskChars = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
            return _maskChars;
        }

        // 보조공격 입력 차단 판정: 둠비진권 쿨다운 중이거나 스킬 제한에 걸리면 true
        internal static bool ShouldBlockForCooldown(Humanoid humanoid)
        {
            // Each unmet precondition returns false and leaves input alone; only an active
            // cooldown or the skill limit blocks.
            if (!Plugin.DfEnable.Value) return false;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!DoomFistFilter.Matches(weapon)) return false;
            Character self = humanoid as Character;
            if (!self.IsOwner()) return false;
            if (!(humanoid is Player player)) return false;
            // When a special key is bound, blocking applies only while SpecialInput.Active is set.
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;
            if (Plugin.DfMinSkillLevel.Value > 0f &&
                player.GetSkillLevel(Skills.SkillType.Unarmed) < Plugin.DfMinSkillLevel.Value) return false;
            return DoomFistCooldown.CollectEntry(self, out _) || SkillLimitSystem.ShouldBlock(self, "DoomFist");
        }

        // 보조공격 시작 시점: 쿨다운 소모 + 내지르기 애니메이션 적용 + 준비만
        internal static void OnSecondaryStarted(Humanoid humanoid, Attack attack)
        {
            if (!Plugin.DfEnable.Value) return;
            if (attack == null) return;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!DoomFistFilter.Matches(weapon)) return;

            if (!(humanoid is Character self) || !self.IsOwner()) return;
            if (!(humanoid is Player player)) return;
            if (Plugin.DfMinSkillLevel.Value > 0f &&
                player.GetSkillLevel(Skills.SkillType.Unarmed) < Plugin.DfMinSkillLevel.Value) return;
            // Already cooling: the attack is left untouched and nothing is queued.
            if (DoomFistCooldown.CollectEntry(self, out _)) return;

            // The clamp keeps ComputeCooldown's t within 0..1.
            float level = Mathf.Clamp(SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Unarmed), 1f, 100f);
            float cooldown = ComputeCooldown(level);
            // Uses the weapon's first icon for the cooldown display, or null if it has none.
            Sprite icon = weapon.m_shared?.m_icons is { Length: > 0 } ? weapon.m_shared.m_icons[0] : null;
            if (!DoomFistCooldown.TryConsume(self, cooldown, icon)) return;

            attack.m_attackType = Attack.AttackType.None;
            DoomFistAnim.OverrideTrigger(humanoid, attack);

            // ExecuteIfQueued matches this attack by reference before it acts.
            _pending = true;
            _pendingAttack = attack;
            _pendingPlayer = player;
            _pendingWeapon = weapon;
            _pendingLevel = level;
            _pendingCooldown = cooldown;

            ApplyAnimSpeed(player);
        }

        // 애니메이션 속도 배율: ZSyncAnimation.SetSpeed 사용
        private static void ApplyAnimSpeed(Player player)
        {
            // The ZSyncAnimation is cached so the fixed-update override can keep setting it.
            _speedZanim = player.GetZAnim();
            _speedPlayer = player;
            _speedApplied = true;
            _speedZanim?.SetSpeed(Plugin.DfAnimationSpeed.Value);
        }

        internal static void ApplyFixedUpdateOverride(Character character, Animator animator)
        {
            if (!_speedApplied) return;
            if (_speedPlayer == null) return;
            // Only the player recorded by ApplyAnimSpeed is affected; other characters' updates
            // return here.
            if (!ReferenceEquals(character, _speedPlayer)) return;

            // Dying or leaving the attack ends the override and clears the cached references.
            if (character.IsDead() || !character.InAttack())
            {
                _speedApplied = false;
                _speedPlayer = null;
                _speedZanim = null;
                return;
            }

            float speed = Plugin.DfAnimationSpeed.Value;
            // The speed is set on both the local Animator and the synced animation every fixed
            // update, so a value reset elsewhere is overwritten.
            if (animator != null) animator.speed = speed;
            _speedZanim?.SetSpeed(speed);
        }

        // 레벨별 쿨다운 계산 (거리 선형 보간이 아닌 비율 기반 지수보간)
        private static float ComputeCooldown(float level)
        {
            // Geometric interpolation. Example: 20 s at level 1 and 5 s at level 100 give 10 s at
            // level 50.5, where linear interpolation would give 12.5 s.
            float a = Mathf.Max(0.1f, Plugin.DfCooldownLv1.Value);
            float b = Mathf.Max(0.1f, Plugin.DfCooldownLv100.Value);
            float t = (level - 1f) / 99f;
            return a * Mathf.Pow(b / a, t);
        }

        internal static void ExecuteIfQueued(Humanoid humanoid, Attack attack)
        {
            if (!_pending) return;
            // Another attack finishing does not consume the pending slot.
            if (attack != _pendingAttack) return;

            // The slot is cleared before the validity checks, so a dead or missing player still
            // drops it.
            _pending = false;
            _pendingAttack = null;
            Player player = _pendingPlayer;
            ItemDrop.ItemData weapon = _pendingWeapon;
            float level = _pendingLevel;
            float cooldown = _pendingCooldown;
            _pendingPlayer = null;
            _pendingWeapon = null;

            if (player == null || weapon == null) return;
            Character self = player as Character;
            if (self == null || self.IsDead()) return;

            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();
            // Example: DfImpactDistance 2 centres the impact 2 m ahead on the flat forward axis.
            // The ray below starts 2 m above that point and reaches 10 m down; if it hits nothing,
            // the player's height is used.
            Vector3 origin = player.transform.position + forward * Mathf.Max(0f, Plugin.DfImpactDistance.Value);

            // 타격 원점을 지면으로 보정
            if (Physics.Raycast(origin + Vector3.up * 2f, Vector3.down, out RaycastHit groundHit, 10f, _groundMask))
                origin.y = groundHit.point.y;
            else
                origin.y = player.transform.position.y;

            float skillFactor = self.GetRandomSkillFactor(Skills.SkillType.Unarmed);
            HitData.DamageTypes damage = weapon.GetDamage();
            // Weapon damage is scaled by one random skill roll times DfDamageMult; the same roll
            // applies to every target.
            damage.Modify(skillFactor * Mathf.Max(0f, Plugin.DfDamageMult.Value));

            // Knockback is the weapon's attack force times the multiplier, or 0 without shared
            // data.
            float pushForce = (weapon.m_shared?.m_attackForce ?? 0f) * Mathf.Max(0f, Plugin.DfKnockbackMult.Value);

            int hitCount = 0;
            int bossHitCount = 0;
            // Several colliders can belong to one object; the set makes each object count once.
            var hitSet = new System.Collections.Generic.HashSet<GameObject>();

            int n = Physics.OverlapSphereNonAlloc(origin, Mathf.Max(0.1f, Plugin.DfRadius.Value),
                _hitBuf, GetMaskChars(), QueryTriggerInteraction.UseGlobal);
            for (int i = 0; i < n; i++)
            {
                Collider col = _hitBuf[i];
                if (col == null) continue;
                GameObject go = Projectile.FindHitObject(col);
                if (go == null || !hitSet.Add(go)) continue;
                Character target = go.GetComponentInParent<Character>();
                if (target == null) continue;
                if (target == self || target.IsDead()) continue;
                // A target counts as hostile when BaseAI says so or when its AI can be provoked.
                bool enemy = BaseAI.IsEnemy(self, target)
                ||
                (target.GetBaseAI() != null && target.GetBaseAI().IsAggravatable());
                // With PvP enabled, non-hostile characters in range are hit as well.
                if (!player.IsPVPEnabled() && !enemy) continue;

                bool isBoss = target.IsBoss();
                // Bosses take the damage but receive no push.
                ApplyHit(self, target, damage, isBoss ? 0f : pushForce, origin, attack);
                hitCount++;
                if (isBoss) bossHitCount++;
            }

            // Skill rises once per attack if anything was hit, not once per target.
            if (hitCount > 0)
                player.RaiseSkill(Skills.SkillType.Unarmed, attack != null ? attack.m_raiseSkillAmount : 1f);

            // The effect spawns even when nothing was hit.
            SpawnImpactVfx(origin, forward);
        }

        // 막기/회피 불가, 스킬 상승은 타격 후 한 번만 따로 처리하므로 개별 타격은 0
        private static void ApplyHit(Character attacker, Character target, HitData.DamageTypes dmg,
            float pushForce, Vector3 origin, Attack attack)
        {
            HitData hit = new HitData();
            hit.m_damage = dmg;
            hit.m_skill = Skills.SkillType.Unarmed;
            hit.m_staggerMultiplier = attack != null ? attack.m_staggerMultiplier : 1f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_skillRaiseAmount = 0f;
            hit.m_point = target.GetCenterPoint();
            // Push direction is horizontal from the impact point to the target; for a target
            // almost directly above it, the attacker's forward is used instead.
            Vector3 dir = target.GetCenterPoint() - origin;
            dir.y = 0f;
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : attacker.transform.forward;
            hit.m_pushForce = pushForce;
            hit.SetAttacker(attacker);
            target.Damage(hit);

            // 명중 시에만 적용됨
            AdrenalineOnHit.Grant("DoomFist", attacker, target, attack != null ? attack.m_attackAdrenaline : 0f);
        }

        /// <summary>
        /// Unlike the dash masks, this also includes piece_nonsolid, so the impact can land on
        /// those pieces.
        /// </summary>
        private static readonly int _groundMask =
            LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

        /// <summary>
        /// Tried in order; only the first prefab that exists is spawned.
        /// </summary>
        private static readonly string[] _vfxNames =
        {
            "vfx_sledge_iron_hit",
            "sledge_aoe",
            "fx_goblinbrute_groundslam",
        };
        private static bool _vfxWarningLogged;

        // 활성 상태를 유지할 자식 파티클 화이트리스트
        private static readonly System.Collections.Generic.HashSet<string> _allowedSubVfx =
            new System.Collections.Generic.HashSet<string> { "Cloud", "vfx_troll_rock_destroyed", "waves" };

        private static void SpawnImpactVfx(Vector3 origin, Vector3 forward)
        {
            // Effects are sized relative to AsRadius. Example: DfRadius 6 and AsRadius 4 give
            // scale 1.5.
            float scale = Mathf.Max(0.01f, Plugin.DfRadius.Value) / Mathf.Max(0.01f, Plugin.AsRadius.Value);
            Quaternion rot = forward.sqrMagnitude > 0.001f ? Quaternion.LookRotation(forward) : Quaternion.identity;

            if (ZNetScene.instance != null)
            {
                foreach (string name in _vfxNames)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab == null) continue;

                    GameObject vfx = Object.Instantiate(prefab, origin, rot);
                    vfx.transform.localScale = Vector3.one * scale;
                    ScaleParticleSystems(vfx, scale);

                    // 자식 Aoe는 제거하고, 화이트리스트 밖 파티클은 비활성화
                    foreach (Aoe aoe in vfx.GetComponentsInChildren<Aoe>(true)) Object.Destroy(aoe);
                    // Particle objects whose names are not in _allowedSubVfx are switched off,
                    // including inactive ones.
                    foreach (ParticleSystem ps in vfx.GetComponentsInChildren<ParticleSystem>(true))
                        ps.gameObject.SetActive(_allowedSubVfx.Contains(ps.gameObject.name));
                    // Stops after the first prefab is spawned, so the warning below is reached
                    // only when none exist or ZNetScene is missing.
                    return;
                }
            }

            // The warning is logged once per session, however many impacts fail.
            if (!_vfxWarningLogged)
            {
                _vfxWarningLogged = true;
                Plugin.Log.LogWarning("[DF] 범위공격 이펙트 프리팹을 찾지 못함(Aftershock 공용 이펙트 미탐색)");
            }
        }

        // sledge 이펙트는 고정 크기 타입이라 transform scale 하나로 반경만큼 커지지 않아
        // 파티클(시작크기/속도/방출범위/궤적)도 직접 비례조절
        private static void ScaleParticleSystems(GameObject obj, float scale)
        {
            // A scale of about 1 needs no change.
            if (Mathf.Approximately(scale, 1f)) return;

            foreach (ParticleSystem ps in obj.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle module structs write through to their system, so assigning their
                // properties changes the live effect.
                ParticleSystem.MainModule main = ps.main;
                if (main.startSize3D)
                {
                    main.startSizeX = ScaleCurve(main.startSizeX, scale);
                    main.startSizeY = ScaleCurve(main.startSizeY, scale);
                    main.startSizeZ = ScaleCurve(main.startSizeZ, scale);
                }
                else
                {
                    main.startSize = ScaleCurve(main.startSize, scale);
                }
                main.startSpeed = ScaleCurve(main.startSpeed, scale);

                ParticleSystem.ShapeModule shape = ps.shape;
                if (shape.enabled)
                {
                    // Emission shape radius, scale and offset grow together, so particles spread
                    // over the larger area.
                    shape.radius *= scale;
                    shape.scale *= scale;
                    shape.position *= scale;
                }

                ParticleSystem.TrailModule trails = ps.trails;
                if (trails.enabled)
                    trails.widthOverTrail = ScaleCurve(trails.widthOverTrail, scale);

                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    // Stretched-billboard length and velocity stretch scale along with speed.
                    renderer.lengthScale *= scale;
                    renderer.velocityScale *= scale;
                }
            }
        }

        private static ParticleSystem.MinMaxCurve ScaleCurve(ParticleSystem.MinMaxCurve curve, float scale)
        {
            // Constant modes scale their values, and curve modes scale the multiplier; the curve
            // shape itself is unchanged.
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant: curve.constant *= scale; break;
                case ParticleSystemCurveMode.TwoConstants: curve.constantMin *= scale; curve.constantMax *= scale; break;
                case ParticleSystemCurveMode.Curve:
                case ParticleSystemCurveMode.TwoCurves: curve.curveMultiplier *= scale; break;
            }
            return curve;
        }
    }
}
