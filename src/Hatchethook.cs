/*
 * Turns an axe's secondary attack into a thrown weapon. OnSecondaryStarted stores the Attack,
 * player and weapon in static pending fields, and ExecuteIfQueued, when later called with that
 * same Attack, spends the cooldown and throws the real axe item on a borrowed spear projectile
 * showing a spinning copy of the axe mesh. Each thrown projectile is mapped to its state in a weak
 * table, and TryTriggerOnHit or the throw guard's recovery removes that entry first, so a throw is
 * settled once: the axe is dropped as an item, or pinned to an enemy through HatchetHookEffect.
 * The effect slows the target on its owner and drops the axe if the target dies or its ZDO is
 * gone. HatchetHookPull's [E] prompt returns the axe and starts HatchetHookBleed's damage ticks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 도끼 전용 특공 "HatchetHook". 보조공격 시전 순간 도끼를 카메라 방향으로 투척한다.
    /// 적에게 박히면 슬로우와 박힌 도끼 비주얼을 남기고, [E]로 뽑으면 출혈을 건다.
    /// 빗나가면 도끼는 착탄 지점에 드롭된다.
    /// </summary>
    internal static class HatchetHookSystem
    {
        /// <summary>
        /// One throw can be pending at a time; a second OnSecondaryStarted before ExecuteIfQueued
        /// overwrites these four fields.
        /// </summary>
        private static bool      _pending;
        private static Attack    _pendingAttack;
        private static Player    _pendingPlayer;
        private static ItemDrop.ItemData _pendingWeapon;

        /// <summary>
        /// Only a found carrier is cached, so a failed lookup is retried on each throw.
        /// </summary>
        private static GameObject _cachedCarrier;
        /// <summary>
        /// Keeps the missing-carrier warning to once per session.
        /// </summary>
        private static bool        _carrierMissingWarned;

        // 투척된 도끼 → 시전자/무기 정보 매핑. ConditionalWeakTable이라
        // Projectile이 파괴되면 항목도 GC 회수돼 별도 만료 처리가 필요 없다.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, HatchetHookSystem.ThrownState> _thrown =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, HatchetHookSystem.ThrownState>();

        // 손에 든 무기 모델(VisEquipment.m_rightItemInstance)에 접근하기 위한 reflection 핸들.
        private static readonly FieldInfo _rightItemInstanceField =
            AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");

        /// <summary>
        /// Keeps the hand-model fallback warning to once per session.
        /// </summary>
        private static bool             _handModelWarningLogged;

        private sealed class ThrownState
        {
            public Character           Attacker;      // 시전자(착탄 시 살아있는지 확인용)
            public Player              SourcePlayer;  // 드롭 마커/박힘 기록용
            public ItemDrop.ItemData   WeaponData;    // 실제 도끼 인스턴스 (m_dropPrefab 포함)
            public Vector3             Dir;           // 발사 방향 — 박힘 비주얼의 자루 방향 결정에 쓴다
        }

        /// <summary>
        /// Returns true only when the throw would otherwise apply and either a cooldown entry
        /// exists or the skill-cast limit blocks it; every "not a hatchet hook" case returns false
        /// so the normal attack is left alone.
        /// </summary>
        internal static bool ShouldBlockForCooldown(Humanoid humanoid)
        {
            if (!Plugin.HhEnable.Value) return false;

            var weapon = humanoid.GetCurrentWeapon();
            if (!HatchetHookFilter.Matches(weapon)) return false;

            var character = humanoid as Character;
            if (!character.IsOwner()) return false;

            var player = humanoid as Player;
            if (player == null) return false;

            // With a special key configured, the block applies only while that key is held; with
            // KeyCode.None no key is needed.
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;

            // A minimum of 0 turns the skill requirement off.
            if (Plugin.HhMinSkillLevel.Value > 0f &&
                player.GetSkillLevel(Skills.SkillType.Axes) < Plugin.HhMinSkillLevel.Value) return false;

            // 자체 쿨다운 중이거나 스킬 캐스트 제한에 막혔으면 차단
            if (HatchetHookCooldown.CollectEntry(character, out _)) return true;
            if (SkillLimitSystem.ShouldBlock(character, "HatchetHook")) return true;

            return false;
        }

        /// <summary>
        /// Repeats the checks of ShouldBlockForCooldown except the special-key and skill-limit
        /// ones, then marks the attack for a throw instead of a normal hit.
        /// </summary>
        internal static void OnSecondaryStarted(Humanoid humanoid, Attack attack)
        {
            if (!Plugin.HhEnable.Value) return;
            if (attack == null) return;

            var weapon = humanoid.GetCurrentWeapon();
            if (!HatchetHookFilter.Matches(weapon)) return;

            var character = humanoid as Character;
            if (!character.IsOwner()) return;

            var player = humanoid as Player;
            if (player == null) return;

            if (Plugin.HhMinSkillLevel.Value > 0f &&
                player.GetSkillLevel(Skills.SkillType.Axes) < Plugin.HhMinSkillLevel.Value) return;

            // An existing cooldown entry leaves the attack unchanged and nothing is queued.
            if (HatchetHookCooldown.CollectEntry(character, out _)) return;

            // The attack type is cleared and the animation trigger replaced before queueing, so
            // the queued Attack is the one ExecuteIfQueued matches by reference.
            attack.m_attackType = Attack.AttackType.None;
            HatchetHookAnim.OverrideTrigger(humanoid, attack);

            _pending        = true;
            _pendingAttack  = attack;
            _pendingPlayer  = player;
            _pendingWeapon  = weapon;
        }

        internal static void ExecuteIfQueued(Humanoid humanoid, Attack attack)
        {
            if (!_pending) return;
            if (attack != _pendingAttack) return;   // 다른 공격이면 건너뜀 — 보류는 그대로 유지

            // All pending fields are cleared before throwing, so a failure inside ThrowWeapon
            // can't leave a stale throw queued.
            _pending       = false;
            _pendingAttack = null;

            var player = _pendingPlayer;
            var weapon = _pendingWeapon;
            _pendingPlayer = null;
            _pendingWeapon = null;

            var character = player as Character;

            // The null-conditional Length gives null when the icon array is missing, and null > 0
            // is false, so icon is null rather than throwing.
            var icon = (weapon.m_shared?.m_icons?.Length > 0) ? weapon.m_shared.m_icons[0] : null;
            // The cooldown is spent even if ThrowWeapon later returns early for a missing carrier
            // or projectile component.
            HatchetHookCooldown.TryConsume(character, Plugin.HhCooldown.Value, icon);

            SaVfx.PlayAdrenaline1(character.transform.position);
            ThrowWeapon(player, weapon);
        }

        // 캐리어 프리팹(창의 보조공격 투사체를 그대로 재사용, 비주얼만 도끼로 교체)에
        // 도끼 인스턴스를 태워 발사.
        private static void ThrowWeapon(Player player, ItemDrop.ItemData weapon)
        {
            var character = player as Character;

            var carrierPrefab = FindCarrierPrefab();
            if (carrierPrefab == null)
            {
                if (!_carrierMissingWarned)
                {
                    _carrierMissingWarned = true;
                    Plugin.Log.LogWarning("[HH] 캐리어 프로젝타일 없음 — 빌드 후 재시작 필요");
                }
                return;
            }

            // Aims along the camera when one exists, otherwise along the character's facing.
            var camFwd = GameCamera.instance != null
                ? GameCamera.instance.transform.forward
                : character.transform.forward;

            // Starts 0.6 units ahead of the eye along the aim so the projectile doesn't begin
            // inside the thrower.
            Vector3 spawnPoint = character.GetEyePoint() + camFwd * 0.6f;
            // Multiplied by the unit aim direction below, this gives a launch velocity of 30 units
            // per second.
            float speed = 30f;

            HitData.DamageTypes damage = weapon.GetDamage();
            // Scales the weapon's damage by a random Axes skill factor, the same way
            // HatchetHookBleed builds its tick damage.
            damage.Modify(player.GetRandomSkillFactor(Skills.SkillType.Axes));

            HitData hit = new HitData();
            hit.m_damage              = damage;
            hit.m_skill               = Skills.SkillType.Axes;
            hit.m_pushForce           = weapon.m_shared.m_attackForce;
            hit.m_staggerMultiplier   = 1f;
            hit.m_blockable           = false;
            hit.m_dodgeable           = false;
            hit.m_skillRaiseAmount    = 0f;
            hit.SetAttacker(character);

            var go = UnityEngine.Object.Instantiate(
                carrierPrefab, spawnPoint, Quaternion.LookRotation(camFwd));

            var projectile = go.GetComponent<Projectile>();
            var projectileVisual = go.GetComponent<IProjectile>();
            if (projectile == null || projectileVisual == null)
            {
                UnityEngine.Object.Destroy(go);
                Plugin.Log.LogWarning("[HH] Projectile 컴포넌트 없음 — 투척 취소, 도끼는 손에 그대로");
                return;
            }

            // Runs before UnequipItem so ApplyHandPose reads the hand model through
            // m_rightItemInstance while the axe is still equipped.
            ApplyWeaponVisual(go, weapon, player, camFwd);

            // 손에서 해제하고 인벤토리에서 원본 도끼를 제거해 복제(투척 + 원본)를 막는다.
            var inv = player.GetInventory();
            player.UnequipItem(weapon, false);
            inv.RemoveItem(weapon);
            // m_equipped is cleared explicitly so the instance carried by the projectile is not
            // marked as equipped.
            weapon.m_equipped = false;

            // 착탄 처리에서 m_shared 등을 쓸 수 있도록 실제 무기 인스턴스를 넘긴다.
            projectileVisual.Setup(character, camFwd * speed, 0f, hit, weapon, null);
            ThrowTuningSystem.ApplyAxeThrow(player, projectile);   // 도끼 전용 투사체 튜닝
            projectile.m_respawnItemOnHit = false;
            projectile.m_spawnItem        = null;
            projectile.m_spawnOnTtl       = false;   // 아이템 스폰은 직접 처리
            // Lifetime is raised to at least 8 seconds: a carrier ttl of 5 becomes 8, while 10
            // stays 10.
            projectile.m_ttl = Mathf.Max(projectile.m_ttl, 8f);

            // 착탄 없이 사라진 경우 도끼 유실 방지
            var guard = go.AddComponent<HatchetHookThrowGuard>();
            // The guard drops the axe if the projectile is destroyed before TryTriggerOnHit
            // resolves it.
            guard.Initialize(projectile);

            // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed
            // first.
            _thrown.Remove(projectile);
            _thrown.Add(projectile, new ThrownState
            {
                Attacker     = character,
                SourcePlayer = player,
                WeaponData   = weapon,
                Dir          = camFwd
            });
        }

        // ===== 착탄 처리 — 투척된 도끼가 무언가에 맞았을 때 호출 =====
        internal static void TryTriggerOnHit(Projectile projectile, Collider collider,
                                              Vector3 hitPoint, bool water)
        {
            if (projectile == null) return;

            // Removing the entry right away makes later calls for this projectile, including
            // TryRecoverUnresolved, return without a second drop.
            if (!_thrown.TryGetValue(projectile, out var state)) return;
            _thrown.Remove(projectile);

            var spinComp = projectile.GetComponentInChildren<HatchetHookWeaponSpin>(true);
            // The spin is stopped once the throw resolves.
            if (spinComp != null) spinComp.enabled = false;

            var guardComp = projectile.GetComponent<HatchetHookThrowGuard>();
            // Marks the guard so its OnDestroy does not drop a second copy.
            if (guardComp != null) guardComp.MarkResolved();

            projectile.m_spawnOnTtl = false;   // 스폰형 아이템 이중 생성 방지

            // 시전자 소실/사망 — 그 자리에 도끼만 드롭한다.
            if (state.Attacker == null || state.Attacker.IsDead())
            {
                var aborted = ImpactBurstSystem.DropWeaponItem(state.WeaponData, hitPoint);
                RegisterDropMarker(aborted, state.WeaponData, state.SourcePlayer);
                return;
            }

            // 착탄 대상 캐릭터는 부딪힌 collider로 확정한다.
            Character hitChar = null;
            if (collider != null)
            {
                var go = Projectile.FindHitObject(collider);
                hitChar = go?.GetComponentInParent<Character>();
            }

            // Misses, water, dead or absent characters and non-enemies all drop the axe; water
            // lifts the drop point 1.0 unit, other cases 0.3.
            if ((water || hitChar == null || hitChar.IsDead()) ||
                !BaseAI.IsEnemy(state.Attacker, hitChar))
            {
                var place = water ? hitPoint + Vector3.up * 1.0f : hitPoint + Vector3.up * 0.3f;
                var spawned = ImpactBurstSystem.DropWeaponItem(state.WeaponData, place);
                RegisterDropMarker(spawned, state.WeaponData, state.SourcePlayer);
                return;
            }

            bool boss = hitChar.IsBoss();

            // 대상당 박힌 도끼는 1개 — 이미 활성 효과가 있으면 도끼만 드롭한다.
            if (hitChar.GetComponent<HatchetHookEffect>() != null)
            {
                var dupZdoid = ImpactBurstSystem.DropWeaponItem(state.WeaponData, hitPoint);
                RegisterDropMarker(dupZdoid, state.WeaponData, state.SourcePlayer);
                return;
            }

            // 보스는 스킬 레벨이 기준 이상일 때만 슬로우
            bool applySlow = !boss ||
                             SkillLevelResolver.GetLevel(state.SourcePlayer, state.WeaponData, Skills.SkillType.Axes)
                                 >= Plugin.HhBossMinSkillLevel.Value;

            // May return null when the prefab has no usable renderer; the effect is still added
            // and works without a visual.
            GameObject visual = CreatePinVisual(state.WeaponData, hitPoint, hitChar, state.Dir);

            // ZDOID.None stands for an unknown thrower in the markers and effect.
            var throwerZdoid = state.SourcePlayer != null ? state.SourcePlayer.GetZDOID() : ZDOID.None;
            var effect = hitChar.gameObject.AddComponent<HatchetHookEffect>();
            effect.Initialize(hitChar, state.WeaponData, visual, applySlow, throwerZdoid);

            HatchetHookPersistence.Save(hitChar, state.WeaponData, visual, state.SourcePlayer, applySlow);
            WeaponMapMarker.RegisterTracking(hitChar, state.WeaponData, throwerZdoid, Skills.SkillType.Axes, Plugin.HhTrackMarkerLevel.Value);
        }

        /// <summary>
        /// Puts a dropped axe on the map under the thrower's ZDOID, or ZDOID.None when the thrower
        /// is gone.
        /// </summary>
        private static void RegisterDropMarker(ZDOID droppedZdoid, ItemDrop.ItemData weapon, Player thrower)
        {
            var throwerZdoid = thrower != null ? thrower.GetZDOID() : ZDOID.None;
            WeaponMapMarker.RegisterDropped(droppedZdoid, weapon, throwerZdoid, Skills.SkillType.Axes, Plugin.HhDropMarkerLevel.Value);
        }

        /// <summary>
        /// HatchetHookThrowGuard가 미해결 채로 파괴될 때 호출. _thrown에
        /// 아직 남아 있으면 도끼를 드롭 처리한다.
        /// </summary>
        internal static bool TryRecoverUnresolved(Projectile proj, Vector3 pos)
        {
            if (!_thrown.TryGetValue(proj, out var state)) return false;
            _thrown.Remove(proj);
            var recovered = ImpactBurstSystem.DropWeaponItem(state.WeaponData, pos);
            RegisterDropMarker(recovered, state.WeaponData, state.SourcePlayer);
            return true;
        }

        // ===== 박힘 비주얼 생성 — 드롭 프리팹 메시 + 자루 방향 + 날 쪽 기울이기
        // + 약간 파고들기 + 본 부착 =====
        private static GameObject CreatePinVisual(
            ItemDrop.ItemData weapon, Vector3 hitPoint, Character hitChar, Vector3 impactDir)
        {
            // Both a missing weapon and a missing drop prefab return null.
            if (weapon?.m_dropPrefab == null) return null;

            var visualChild = GetVisualChild(weapon.m_dropPrefab);
            if (visualChild == null)
            {
                Plugin.Log.LogWarning("[HH] 비주얼 자식 없음: " + weapon.m_dropPrefab.name);
                return null;
            }

            // A direction of length 0.1 or less (sqrMagnitude 0.01) is treated as unusable and
            // replaced by world forward.
            Vector3 axis = impactDir.sqrMagnitude > 0.01f ? impactDir.normalized : Vector3.forward;
            var axes = WeaponMeshAxes.Analyze(weapon.m_dropPrefab, "HatchetHook");
            Vector3 sideAxis = WeaponOrient.ComputeSideAxis(axis);
            // Lines the mesh's handle and normal axes up with the flight direction and its side
            // axis, then tilts toward the blade edge by the configured angle.
            Quaternion rot = WeaponOrient.AlignAxes(axes.Handle, axes.Normal, axis, sideAxis);
            rot = WeaponOrient.TiltTowardEdge(rot, axes.Normal, axes.BladeEdge, axis, Plugin.HhEmbedTiltAngle.Value);

            // Pushes the visual forward along the flight direction by the embed depth; negative
            // settings are clamped to 0, so it never sits in front of the hit point.
            Vector3 pos = hitPoint + axis * Mathf.Max(0f, Plugin.HhEmbedDepth.Value);

            var go = UnityEngine.Object.Instantiate(visualChild, pos, rot);
            // Colliders on the copy are disabled so the pinned visual doesn't collide with
            // anything.
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                col.enabled = false;

            // Attaches the visual to the hit character at the hit point; until then it sits in
            // world space.
            WeaponBoneAttach.Attach(go, hitChar, hitPoint, hitChar.transform);

            return go;
        }

        /// <summary>
        /// Prefers the first direct child with a renderer anywhere beneath it; otherwise falls back
        /// to the object of any renderer in the prefab, which may be the root, and returns null if
        /// there is none.
        /// </summary>
        private static GameObject GetVisualChild(GameObject prefab)
        {
            foreach (Transform child in prefab.transform)
                if (child.GetComponentInChildren<Renderer>(true) != null) return child.gameObject;
            var r = prefab.GetComponentInChildren<Renderer>(true);
            return r != null ? r.gameObject : null;
        }

        /// <summary>
        /// 리로드 복원용 — 부모 본 아래에 로컬 좌표(localPos/localRot/localScale)로
        /// 박힌 도끼 비주얼을 직접 배치한다.
        /// </summary>
        internal static GameObject CreateRestoredVisual(ItemDrop.ItemData weapon, Transform parent,
                                                         Vector3 localPos, Quaternion localRot, Vector3 localScale)
        {
            if (weapon?.m_dropPrefab == null || parent == null) return null;

            var visualChild = GetVisualChild(weapon.m_dropPrefab);
            if (visualChild == null)
            {
                Plugin.Log.LogWarning("[HH] 복원용 비주얼 자식 없음: " + weapon.m_dropPrefab.name);
                return null;
            }

            // The spawn pose is overwritten below, because SetParent with false keeps local values
            // and the saved local pose is then written directly.
            var go = UnityEngine.Object.Instantiate(visualChild, parent.position, parent.rotation);
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                col.enabled = false;

            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale    = localScale;

            return go;
        }

        // ===== 발사 비주얼 — 캐리어 렌더러를 끄고 도끼 메시를 덧씌운 뒤
        // 비행 중 회전을 입힌다 =====
        private const string HhSpinPivotName = "HH_SpinPivot";
        private const string HhPoseRootName  = "HH_PoseRoot";

        /// <summary>
        /// Hides every carrier renderer, then builds projectile → spin pivot → pose root → mesh
        /// copies, so the spin turns the pivot while the pose root keeps its own hand-based
        /// rotation.
        /// </summary>
        private static void ApplyWeaponVisual(GameObject projGo, ItemDrop.ItemData weapon, Humanoid caster, Vector3 travelDir)
        {
            if (weapon?.m_dropPrefab == null) return;

            // Runs before the new objects are added, so only the carrier's own renderers are
            // hidden.
            foreach (var r in projGo.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;

            var spin = new GameObject(HhSpinPivotName);
            spin.transform.SetParent(projGo.transform);
            spin.transform.localPosition = Vector3.zero;
            spin.transform.localRotation = Quaternion.identity;
            spin.transform.localScale    = Vector3.one;

            var poseRoot = new GameObject(HhPoseRootName);
            poseRoot.transform.SetParent(spin.transform);
            poseRoot.transform.localPosition = Vector3.zero;
            poseRoot.transform.localRotation = Quaternion.identity;
            poseRoot.transform.localScale    = Vector3.one;

            CopyMeshRenderers(weapon.m_dropPrefab, poseRoot.transform);

            ApplyHandPose(poseRoot.transform, caster, weapon, travelDir);

            var spinComp = spin.AddComponent<HatchetHookWeaponSpin>();
            // 2.5 revolutions per second is 900 degrees per second.
            spinComp.Initialize(2.5f);
        }

        private static void ApplyHandPose(Transform poseRoot, Humanoid caster, ItemDrop.ItemData weapon, Vector3 travelDir)
        {
            Quaternion? handRot = null;
            // The model held in the right hand is read by reflection; if the field or model is
            // missing the pose root keeps the mesh's own rotation.
            var vis = (caster as Component)?.GetComponent<VisEquipment>();
            if (vis != null && _rightItemInstanceField != null)
            {
                var handModel = _rightItemInstanceField.GetValue(vis) as GameObject;
                if (handModel != null)
                    handRot = handModel.transform.rotation;
            }

            if (handRot.HasValue)
            {
                var handAxes = WeaponMeshAxes.Analyze(weapon?.m_dropPrefab, "HatchetHook");
                Vector3 dirAxis = WeaponOrient.ComputeSideAxis(travelDir);
                // Starts from the hand's world rotation and corrects it so the mesh normal matches
                // the side axis of the travel direction.
                poseRoot.rotation = WeaponOrient.CorrectFlyingPose(handRot.Value, handAxes.Normal, dirAxis);
            }
            else if (!_handModelWarningLogged)
            {
                // 손 모델을 찾지 못하면 메시 원본 로컬 회전을 그대로 쓰고 1회만 로그를 남긴다.
                _handModelWarningLogged = true;
                Plugin.Log.LogWarning(
                    "[HH] 손에 든 무기 모델을 찾지 못함(VisEquipment.m_rightItemInstance) — " +
                    "기존 자세(메시 원본 로컬 회전)로 폴백. 이 세션에서 이후 동일 경고는 억제.");
            }

            // Euler(0, 0, 0) is the identity, so this multiplication keeps the rotation set above.
            Quaternion releasePose = Quaternion.Euler(0f, 0f, 0f);
            poseRoot.localRotation = poseRoot.localRotation * releasePose;
        }

        /// <summary>
        /// Copies each MeshRenderer with a MeshFilter and mesh as a plain object under parent,
        /// sharing the mesh and materials rather than duplicating them.
        /// </summary>
        private static void CopyMeshRenderers(GameObject source, Transform parent)
        {
            foreach (var mr in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) { continue; }

                var copy = new GameObject(mr.gameObject.name);
                copy.transform.SetParent(parent);
                // Position and rotation are converted into the source root's space so the copies
                // keep their layout relative to each other wherever the prefab sits.
                copy.transform.localPosition = source.transform.InverseTransformPoint(mr.transform.position);
                copy.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * mr.transform.rotation;
                // The world scale becomes the local scale, so under a unit-scale pose root each
                // copy renders at the prefab's scale.
                copy.transform.localScale    = mr.transform.lossyScale;

                var cmf = copy.AddComponent<MeshFilter>();
                cmf.sharedMesh = mf.sharedMesh;
                var cmr = copy.AddComponent<MeshRenderer>();
                cmr.sharedMaterials = mr.sharedMaterials;
            }
        }

        // 캐리어 프리팹 탐색(결과 캐시). 창 아이템의 보조공격 투사체를 우선 쓰고,
        // 없으면 ZNetScene의 투사체 프리팹을 찾는다.
        private static GameObject FindCarrierPrefab()
        {
            if (_cachedCarrier != null) return _cachedCarrier;
            if (ObjectDB.instance != null)
            {
                var candidates = new[]
                {
                    "SpearFlint", "SpearBronze", "SpearChitin",
                    "SpearWolfFang", "SpearElderbark", "Spear"
                };
                foreach (var item in candidates)
                {
                    var ip = ObjectDB.instance.GetItemPrefab(item);
                    var proj = ip?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack?.m_attackProjectile;
                    if (proj != null) { _cachedCarrier = proj; return _cachedCarrier; }
                }
            }
            if (ZNetScene.instance != null)
            {
                var sceneSet = new[] { "projectile_spear", "projectile_spear_chitin", "projectile_knife" };
                foreach (var pn in sceneSet)
                {
                    var p = ZNetScene.instance.GetPrefab(pn);
                    if (p?.GetComponent<Projectile>() != null) { _cachedCarrier = p; return _cachedCarrier; }
                }
            }
            return null;
        }
    }

    // ===== 비행 중 도끼 회전(로컬 X축) =====
    internal sealed class HatchetHookWeaponSpin : MonoBehaviour
    {
        private float _degreesPerSecond;

        /// <summary>
        /// Converts revolutions to degrees: 2.5 becomes 900 degrees per second.
        /// </summary>
        internal void Initialize(float revolutionsPerSecond) => _degreesPerSecond = revolutionsPerSecond * 360f;

        private void Update()
        {
            if (_degreesPerSecond == 0f) return;
            // Rotation is around the local X axis, scaled by frame time so the speed doesn't
            // depend on frame rate.
            transform.Rotate(Vector3.right, _degreesPerSecond * Time.deltaTime, Space.Self);
        }
    }

    /// <summary>
    /// 도끼 투사체가 착탄 처리 없이 파괴될 때 도끼 유실을 막는다.
    /// </summary>
    internal sealed class HatchetHookThrowGuard : MonoBehaviour
    {
        private Projectile _proj;
        private bool _resolved;

        internal void Initialize(Projectile proj) => _proj = proj;
        internal void MarkResolved() => _resolved = true;

        /// <summary>
        /// Lives on the projectile object, so transform.position here is where the unresolved axe
        /// is dropped.
        /// </summary>
        private void OnDestroy()
        {
            if (_resolved || _proj == null) return;
            HatchetHookSystem.TryRecoverUnresolved(_proj, transform.position);
        }
    }

    /// <summary>
    /// 착탄 지속 효과. 슬로우(m_speed/m_runSpeed ×0.6) + 박힌 도끼
    /// 비주얼, [E] 뽑기 시 원복 + 출혈(HatchetHookBleed).
    /// applySlow==false면 슬로우는 생략한다.
    /// </summary>
    internal sealed class HatchetHookEffect : MonoBehaviour
    {
        /// <summary>
        /// Holds one pinned axe on one character and owns its visual, slow and eventual return.
        /// </summary>
        private Character _target;
        /// <summary>
        /// Speeds are captured before the slow so RestoreSpeed can write them back.
        /// </summary>
        private float _originalSpeed;
        private float _originalRunSpeed;
        private GameObject _visual;
        private ItemDrop.ItemData _weapon;
        private bool _applySlow;
        private bool _slowApplied;

        /// <summary>
        /// Set by StartPull or by the death drop in OnDestroy, so exactly one of them returns the
        /// axe.
        /// </summary>
        private bool      _recovered;          // 이중 드롭 방지 — 뽑기 또는 드롭 중 하나로만
        private Vector3   _lastVisualWorldPos; // 파괴 시 드롭 지점
        private ZDOID     _zdoidCache;
        private ZDOID     _throwerZdoid;

        internal void Initialize(Character target, ItemDrop.ItemData weapon, GameObject visual, bool applySlow, ZDOID throwerZdoid)
        {
            _target = target;
            _weapon = weapon;
            _visual = visual;
            _applySlow = applySlow;
            _originalSpeed = target.m_speed;
            _originalRunSpeed = target.m_runSpeed;

            _zdoidCache   = target.GetZDOID();
            _throwerZdoid = throwerZdoid;

            ApplySlowIfOwner();

            if (_visual != null) _lastVisualWorldPos = _visual.transform.position;
        }

        /// <summary>
        /// Only the character's owner changes speed, and Update keeps retrying, so the slow lands
        /// once this client owns the target.
        /// </summary>
        private void ApplySlowIfOwner()
        {
            if (!_applySlow || _slowApplied) return;
            if (_target == null || !_target.IsOwner()) return;   // 소유자 로컬 전용
            // The clamp keeps the factor within 0.05 to 1, so 0.6 stays 0.6 and a speed of 5
            // becomes 3.
            float mult = Mathf.Clamp(0.6f, 0.05f, 1.0f);
            _target.m_speed *= mult;
            _target.m_runSpeed *= mult;
            _slowApplied = true;
        }

        /// <summary>
        /// ActiveList is what HatchetHookPull scans; a destroyed effect is also removed in
        /// OnDestroy.
        /// </summary>
        private void OnEnable()  => HatchetHookPull.ActiveList.Add(this);
        private void OnDisable() => HatchetHookPull.ActiveList.Remove(this);

        /// <summary>
        /// Restores speed and removes the visual in every case, but drops the axe only if it wasn't
        /// pulled and the target is dead or its ZDO is gone.
        /// </summary>
        private void OnDestroy()
        {
            HatchetHookPull.ActiveList.Remove(this);
            RestoreSpeed();
            if (_visual != null)
            {
                Destroy(_visual);
                _visual = null;
            }
            if (_recovered) return;

            // 대상이 죽었거나 ZDO가 사라졌으면 도끼를 마지막 비주얼 위치에 드롭
            if ((_target != null && _target.IsDead()) ||
                !HatchetHookPersistence.ZdoStillExists(_zdoidCache))
            {
                _recovered = true;
                var recovered = ImpactBurstSystem.DropWeaponItem(_weapon, _lastVisualWorldPos);
                WeaponMapMarker.RegisterDropped(recovered, _weapon, _throwerZdoid, Skills.SkillType.Axes, Plugin.HhDropMarkerLevel.Value);
                WeaponMapMarker.RemoveTracking(_zdoidCache);   // 드롭 완료 → 추적 해제
                HatchetHookPersistence.Clear(_target);
            }
        }

        private void Update()
        {
            // 비주얼이 파괴되어도 마지막 위치가 남도록 매 프레임 갱신
            if (_visual != null) _lastVisualWorldPos = _visual.transform.position;

            // Retries the slow until it succeeds, for targets this client didn't own at
            // Initialize.
            if (!_slowApplied) ApplySlowIfOwner();

            if (_target == null || _target.IsDead())
            {
                // Destroying the component runs OnDestroy, which performs the death drop.
                Destroy(this);
            }
        }

        /// <summary>
        /// Writes back the saved values rather than undoing the 0.6 factor, so speed changes made
        /// to the target while slowed are overwritten.
        /// </summary>
        private void RestoreSpeed()
        {
            if (!_slowApplied) return;
            if (_target == null || _target.IsDead()) return;
            _target.m_speed = _originalSpeed;
            _target.m_runSpeed = _originalRunSpeed;
        }

        /// <summary>
        /// [E]로 도끼를 뽑아 플레이어 인벤토리에 돌려준다(공간이 없으면 발밑에 드롭).
        /// 이후 대상에게 출혈을 건다.
        /// </summary>
        internal void StartPull(Player puller)
        {
            RestoreSpeed();

            if (_visual != null)
            {
                Destroy(_visual);
                _visual = null;
            }

            bool added = false;
            try { added = puller.GetInventory().AddItem(_weapon); }
            catch (Exception ex) { Plugin.Log.LogWarning("[HH] 도끼 반환 실패: " + ex.Message); }

            if (!added)
            {
                var recovered = ImpactBurstSystem.DropWeaponItem(_weapon, puller.transform.position);
                WeaponMapMarker.RegisterDropped(recovered, _weapon, _throwerZdoid, Skills.SkillType.Axes, Plugin.HhDropMarkerLevel.Value);
            }

            // Set before Destroy so OnDestroy skips its drop branch.
            _recovered = true;              // OnDestroy의 드롭 분기 방지
            WeaponMapMarker.RemoveTracking(_zdoidCache);   // 뽑기 완료 → 추적 해제
            HatchetHookPersistence.Clear(_target);   // 리로드 복원 기록 해제
            // Bleeding starts only after the axe is returned or dropped.
            HatchetHookBleed.Begin(_target, puller, _weapon);
            Destroy(this);
        }
    }

    // ===== 출혈 — 뽑기 후 일정 간격으로 도끼 피해를 준다 =====
    internal sealed class HatchetHookBleed : MonoBehaviour
    {
        private Character _target;
        private Character _attacker;
        private HitData.DamageTypes _tickDamage;
        private float _duration;
        private float _elapsed;
        private float _tickInterval;
        private float _tickTimer;
        private int _ticks;
        private int _totalTicks;

        /// <summary>
        /// Reuses an existing bleed on the target, so a second pull restarts it with fresh damage
        /// and timing instead of stacking.
        /// </summary>
        internal static void Begin(Character target, Player source, ItemDrop.ItemData weapon)
        {
            if (target == null) return;
            var c = target.GetComponent<HatchetHookBleed>();
            if (c == null) c = target.gameObject.AddComponent<HatchetHookBleed>();
            c.Refresh(target, source, weapon);
        }

        private void Refresh(Character target, Player source, ItemDrop.ItemData weapon)
        {
            _target = target;
            _attacker = source;

            // Tick damage is the weapon's damage times a random Axes skill factor times the tick
            // multiplier, with negative multipliers clamped to 0.
            var dmg = weapon.GetDamage();
            dmg.Modify(_attacker.GetRandomSkillFactor(Skills.SkillType.Axes)
                       * Mathf.Max(0f, Plugin.HhBleedTickMult.Value));
            _tickDamage = dmg;

            _duration     = Mathf.Max(0.1f, Plugin.HhBleedDuration.Value);
            _tickInterval = Mathf.Max(0.05f, Plugin.HhBleedInterval.Value);
            // Tick count is duration divided by interval, rounded, at least 1: 5 s at 1 s gives 5
            // ticks, 0.3 s at 1 s still gives 1.
            _totalTicks   = Mathf.Max(1, Mathf.RoundToInt(_duration / _tickInterval));

            _elapsed   = 0f;
            // Starting the timer at a full interval puts the first tick one interval after the
            // pull.
            _tickTimer = _tickInterval;
            _ticks     = 0;
        }

        private void Update()
        {
            if (_target == null || _target.IsDead()) { Finish(); return; }

            _elapsed   += Time.deltaTime;
            _tickTimer -= Time.deltaTime;
            if (_tickTimer <= 0f)
            {
                // Adding the interval back instead of resetting keeps the tick cadence steady; a
                // long frame still produces only one tick.
                _tickTimer += _tickInterval;
                ApplyTick();
                if (_ticks >= _totalTicks) Finish();
            }
        }

        private void ApplyTick()
        {
            // A tick with no attacker or a dead target is skipped and not counted.
            if (_attacker == null || _target == null || _target.IsDead()) return;

            var hit = new HitData();
            hit.m_damage          = _tickDamage;
            hit.m_point           = _target.GetCenterPoint();
            // The hit direction comes from the attacker's facing, and push and stagger are 0, so
            // ticks don't knock the target back.
            hit.m_dir             = (_attacker as Component).transform.forward;
            hit.m_skill           = Skills.SkillType.Axes;
            hit.m_blockable       = false;
            hit.m_dodgeable       = false;
            hit.m_pushForce       = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_skillRaiseAmount = 0f;
            hit.SetAttacker(_attacker);

            _ticks++;
            _target.Damage(hit);
        }

        private void Finish()
        {
            Destroy(this);
        }
    }

    // ===== [E] 뽑기 — 가까운 박힌 도끼를 찾아 안내 메시지를 띄우고 Use 입력으로 뽑는다.
    // ActiveList는 HatchetHookEffect.OnEnable/OnDisable에서 등록/해제 =====
    internal static class HatchetHookPull
    {
        private static int _pullMsgFrame;
        private const int PullMsgInterval = 90;

        internal static readonly List<HatchetHookEffect> ActiveList = new List<HatchetHookEffect>();

        /// <summary>
        /// Finds the nearest living pinned target within 3 units of the player, shows a prompt and
        /// pulls it when Use or JoyUse is pressed.
        /// </summary>
        internal static void UpdatePullInteraction(Player player)
        {
            if (!Plugin.HhEnable.Value) return;
            if (ActiveList.Count == 0) return;

            float pullRange = 3f;
            HatchetHookEffect closest = null;
            float closestDist = float.MaxValue;

            // Iterates backwards so RemoveAt on destroyed effects doesn't skip entries; effects on
            // dead targets are skipped but left in the list.
            for (int i = ActiveList.Count - 1; i >= 0; i--)
            {
                var eff = ActiveList[i];
                if (eff == null) { ActiveList.RemoveAt(i); continue; }
                var target = eff.GetComponent<Character>();
                if (target == null || target.IsDead()) continue;
                float dist = Vector3.Distance(player.transform.position, target.transform.position);
                if (dist < pullRange && dist < closestDist)
                {
                    closestDist = dist;
                    closest = eff;
                }
            }

            if (closest == null) return;

            // The prompt repeats at most once every 90 frames; with _pullMsgFrame at 0 it first
            // shows once frameCount passes 90.
            if (Time.frameCount - _pullMsgFrame > PullMsgInterval)
            {
                _pullMsgFrame = Time.frameCount;
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "도끼 뽑기 [E]");
            }

            // Only the single closest effect is pulled per press.
            if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
            {
                closest.StartPull(player);
            }
        }
    }
}
