/*
 * Turns an axe's secondary attack into a thrown weapon that bursts on impact. QueueTrigger runs as
 * the attack starts. It checks config, weapon filter, ownership, skill level, cooldown and skill
 * limit, stores the player and weapon in static pending fields, and swaps the animation trigger.
 * ExecuteIfQueued must run afterwards for the same humanoid. It consumes the cooldown, takes the
 * weapon out of the inventory and fires a carrier projectile dressed with the weapon's meshes,
 * keyed in a weak table to its hit state. On impact, TryTriggerOnHit drops a copy of the weapon,
 * registers a map marker, plays an effect and damages nearby enemies.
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
    /// 충격파괴. 보조공격을 OverheadSlashBattleaxe 로 바꾸고,
    /// 공격 시 무기를 투사체로 던져 착탄 지점 주변에 광역 피해를 준다.
    /// </summary>
    internal static class ImpactBurstSystem
    {
        /// <summary>
        /// These three fields form a single pending slot shared by QueueTrigger and
        /// ExecuteIfQueued. A second queue before execution overwrites the first, and execution
        /// clears only the flag.
        /// </summary>
        private static bool _pending;
        private static Player _pendingPlayer;
        private static ItemDrop.ItemData _pendingWeapon;

        /// <summary>캐시된 캐리어 prefab</summary>
        private static GameObject _cachedCarrier;
        /// <summary>
        /// Limits the missing-carrier warning to one log per session, since FindCarrierPrefab is
        /// retried on every throw.
        /// </summary>
        private static bool _carrierMissingWarned;

        /// <summary>스폰한 투사체별 상태 - 착탄 시 폭발 처리에 사용</summary>
        private static readonly ConditionalWeakTable<Projectile, ImpactBurstSystem.ThrownState> _thrown =
            new ConditionalWeakTable<Projectile, ImpactBurstSystem.ThrownState>();

        /// <summary>
        /// OverlapSphereNonAlloc reports at most 64 colliders per burst, so any beyond that in the
        /// radius are not considered.
        /// </summary>
        private static readonly Collider[] _hitBuf = new Collider[64];
        /// <summary>
        /// Holds the hit objects already handled in the current burst, so a character with several
        /// colliders is damaged once; it is cleared at the start of each ApplyBurst.
        /// </summary>
        private static readonly HashSet<GameObject> _hitSet = new HashSet<GameObject>();

        /// <summary>
        /// Tried in order; only the first prefab found in the scene is spawned.
        /// </summary>
        private static readonly string[] _vfxNames =
        {
            "vfx_sledge_iron_hit", "fx_goblinbrute_groundslam", "vfx_sledge_hit"
        };

        /// <summary>
        /// Captured at spawn and read on impact. HitData keeps the base damage and push force that
        /// every burst hit scales from.
        /// </summary>
        private sealed class ThrownState
        {
            public Character Attacker;
            public ItemDrop.ItemData WeaponData;
            public HitData HitData;
        }

        private static int _maskChars;
        private static int GetMaskChars()
        {
            // Zero doubles as the "not yet computed" marker, so the mask is built on first use and
            // then reused.
            if (_maskChars == 0)
                _maskChars = LayerMask.GetMask(
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv");
            return _maskChars;
        }

        // ────────────────────────────────────────────────────────────────
        // 공격 가로채기
        // ────────────────────────────────────────────────────────────────
        internal static void QueueTrigger(Humanoid humanoid, Attack attack)
        {
            if (!Plugin.IbEnable.Value) return;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!ImpactBurstFilter.Matches(weapon)) return;
            // Only the owning instance queues the throw. Non-player humanoids are also rejected
            // below.
            if (!((Character)humanoid).IsOwner()) return;
            Player player = humanoid as Player;
            if (player == null) return;

            // The gate only applies when the minimum is positive. With a minimum of 20 and Axes at
            // 15, this returns and the ordinary attack goes ahead unchanged.
            if (Plugin.IbMinSkillLevel.Value > 0f &&
                player.GetSkillLevel(Skills.SkillType.Axes) < Plugin.IbMinSkillLevel.Value)
                return;

            CooldownEntry cooldownEntry;
            // A true result from CollectEntry, or a block from SkillLimitSystem, leaves the attack
            // unaltered and nothing queued.
            if (ImpactBurstCooldown.CollectEntry((Character)humanoid, out cooldownEntry) ||
                SkillLimitSystem.ShouldBlock((Character)humanoid, "ImpactBurst"))
                return;

            _pending = true;
            _pendingPlayer = player;
            _pendingWeapon = weapon;

            string trigger;
            // Swaps the attack's animation trigger for OverheadSlashBattleaxe; the returned
            // trigger is not used here.
            WeaponAttackTrigger.OverrideTrigger(humanoid, attack, "OverheadSlashBattleaxe", out trigger);
        }

        internal static void ExecuteIfQueued(Humanoid humanoid)
        {
            if (!_pending) return;
            // Only the humanoid that queued the throw can run it. The flag is cleared before the
            // cooldown check, so a failed TryConsume drops the throw instead of keeping it queued.
            if (!ReferenceEquals(humanoid, _pendingPlayer)) return;
            _pending = false;

            Character c = _pendingPlayer;
            // Uses the first icon for the cooldown display, or null when the weapon has none.
            Sprite icon = _pendingWeapon.m_shared?.m_icons?.Length > 0
                ? _pendingWeapon.m_shared.m_icons[0]
                : null;
            // The cooldown is consumed here rather than at queue time; failure skips both the
            // effect and the throw.
            if (!ImpactBurstCooldown.TryConsume(c, Plugin.IbCooldown.Value, icon))
                return;

            SaVfx.PlayAdrenaline1(_pendingPlayer.transform.position);
            SpawnThrowProjectile(_pendingPlayer, _pendingWeapon);
        }

        private static void SpawnThrowProjectile(Player player, ItemDrop.ItemData weapon)
        {
            Character c = player;
            GameObject carrier = FindCarrierPrefab();
            if (carrier == null)
            {
                if (!_carrierMissingWarned)
                {
                    _carrierMissingWarned = true;
                    Plugin.Log.LogWarning("[IB] 캐리어 프로젝타일 없음 — 빌드 후 재시작 필요");
                }
                return;
            }

            // 충격파괴에 쓸 무기를 인벤토리에서 차감.
            ItemDrop.ItemData thrown = weapon.Clone();
            // The clone is what flies and is later dropped. The original is unequipped and then
            // removed, so the player no longer holds it.
            thrown.m_equipped = false;
            player.UnequipItem(weapon, false);
            player.GetInventory().RemoveItem(weapon);

            // Aims along the camera when one exists, otherwise along the character's facing. The
            // spawn point is 0.6 units ahead of the eye point.
            Vector3 fwd = GameCamera.instance != null
                ? GameCamera.instance.transform.forward
                : c.transform.forward;
            Vector3 spawnPos = c.GetEyePoint() + fwd * 0.6f;
            Vector3 dir = fwd;
            float speed = Plugin.IbThrowSpeed.Value;

            // Base hit built from the clone's damage: it cannot be blocked or dodged and raises no
            // skill. It is given to the projectile and stored as the template for burst hits.
            HitData hit = new HitData();
            hit.m_damage = thrown.GetDamage();
            hit.m_skill = Skills.SkillType.Axes;
            hit.m_pushForce = thrown.m_shared.m_attackForce;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_skillRaiseAmount = 0f;
            hit.SetAttacker(c);

            GameObject projGo = UnityEngine.Object.Instantiate(
                carrier, spawnPos, Quaternion.LookRotation(dir));

            Projectile proj = projGo.GetComponent<Projectile>();
            IProjectile iproj = projGo.GetComponent<IProjectile>();
            // If the carrier lacks either component, the object is destroyed and the clone goes
            // back into the inventory, but it is not re-equipped.
            if (proj == null || iproj == null)
            {
                UnityEngine.Object.Destroy(projGo);
                player.GetInventory().AddItem(thrown);
                Plugin.Log.LogWarning("[IB] Projectile 컴포넌트 없음 — 무기 복원");
                return;
            }

            ApplyWeaponVisual(projGo, thrown, player, dir);

            // Velocity is the camera direction times the configured speed. ApplyAxeThrow runs
            // after Setup and can adjust the projectile.
            iproj.Setup(c, dir * speed, 0f, hit, thrown, null);
            ThrowTuningSystem.ApplyAxeThrow(player, proj);

            // Item spawning by the projectile itself is switched off; the weapon copy is dropped
            // by TryTriggerOnHit instead. Lifetime is raised to at least 8 seconds.
            proj.m_respawnItemOnHit = false;
            proj.m_spawnItem = null;
            proj.m_spawnOnTtl = false;
            proj.m_ttl = Mathf.Max(proj.m_ttl, 8f);

            // ConditionalWeakTable.Add throws on an existing key, so any earlier entry for this
            // projectile is removed first.
            _thrown.Remove(proj);
            _thrown.Add(proj, new ThrownState
            {
                Attacker = c, WeaponData = thrown, HitData = hit
            });
        }

        // ────────────────────────────────────────────────────────────────
        // 착탄 후 충격파괴
        // ────────────────────────────────────────────────────────────────
        internal static void TryTriggerOnHit(Projectile projectile, Vector3 hitPoint, bool water)
        {
            if (projectile == null) return;
            // Only projectiles registered by SpawnThrowProjectile continue. Removing the entry
            // first makes any repeated hit callback for the same projectile return here.
            if (!_thrown.TryGetValue(projectile, out ThrownState state)) return;

            _thrown.Remove(projectile);

            ImpactBurstWeaponSpin spin = projectile.GetComponentInChildren<ImpactBurstWeaponSpin>(true);
            if (spin != null) spin.enabled = false;

            // Over water the drop is lifted 1 unit above the hit point, otherwise 0.3.
            Vector3 landingPos = water
                ? hitPoint + Vector3.up * 1f
                : hitPoint + Vector3.up * 0.3f;
            ZDOID dropId = DropWeaponItem(state.WeaponData, landingPos);
            // The axe is dropped whoever threw it; a dead or missing attacker skips the marker and burst.
            if (state.Attacker == null || state.Attacker.IsDead()) return;
            // Links the dropped item to the thrower on the map. dropId is ZDOID.None when the drop
            // had no ItemDrop or valid network view.
            WeaponMapMarker.RegisterDropped(
                dropId,
                state.WeaponData,
                state.Attacker.GetZDOID(),
                Skills.SkillType.Axes,
                Plugin.IbDropMarkerLevel.Value);
            projectile.m_spawnOnTtl = false;

            // The effect and the damage sphere use the raw hit point, not the raised drop
            // position.
            SpawnBurstVFX(hitPoint);
            ApplyBurst(state, hitPoint);
        }

        /// <summary>착탄 지점 주변 넉백+데미지</summary>
        private static void ApplyBurst(ThrownState state, Vector3 origin)
        {
            // Config values are clamped to be non-negative. A radius of 0 disables the burst, and
            // a damage factor of 0 still pushes targets.
            float r = Mathf.Max(0f, Plugin.IbRadius.Value);
            float dF = Mathf.Max(0f, Plugin.IbDamageFactor.Value);
            float pF = Mathf.Max(0f, Plugin.IbPushFactor.Value);
            if (r <= 0f) return;

            _hitSet.Clear();
            int count = Physics.OverlapSphereNonAlloc(
                origin, r, _hitBuf, GetMaskChars(), QueryTriggerInteraction.UseGlobal);

            for (int i = 0; i < count; i++)
            {
                Collider col = _hitBuf[i];
                if (col == null) continue;
                GameObject go = Projectile.FindHitObject(col);
                // FindHitObject maps the collider to its hit object; a false Add means that object
                // was already handled in this burst.
                if (go == null || !_hitSet.Add(go)) continue;
                Character ch = go.GetComponentInParent<Character>();
                // Skips the thrower, the dead, anyone BaseAI.IsEnemy does not count as an enemy,
                // and characters that are dodging or debug-flying.
                if (ch == null || ch == state.Attacker || ch.IsDead()) continue;
                if (!BaseAI.IsEnemy(state.Attacker, ch)) continue;
                if (ch.InDodge() || ch.IsDebugFlying()) continue;
                ApplyHit(state, ch, origin, dF, pF);
            }
        }

        private static void ApplyHit(
            ThrownState state, Character target, Vector3 origin,
            float dmgFactor, float pushFactor)
        {
            // Cloned so scaling does not change the stored base damage used for later targets.
            // Scaling is skipped when the factor is about 1; at 1.5, 40 slash becomes 60.
            HitData.DamageTypes dmg = state.HitData.m_damage.Clone();
            if (!Mathf.Approximately(dmgFactor, 1f))
                dmg.Modify(dmgFactor);

            HitData hit = new HitData();
            hit.m_damage = dmg;
            hit.m_skill = Skills.SkillType.Axes;
            // Push force scales linearly, so a base of 50 with a factor of 2 gives 100.
            hit.m_pushForce = state.HitData.m_pushForce * pushFactor;
            hit.m_staggerMultiplier = 1f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_skillRaiseAmount = 0f;
            hit.m_point = target.GetCenterPoint();
            // Push is horizontal, from the burst centre toward the target. When the target is
            // almost straight above the origin (squared length 0.001 or less), the attacker's
            // forward is used instead.
            Vector3 push = Vector3.ProjectOnPlane(
                target.GetCenterPoint() - origin, Vector3.up);
            hit.m_dir = push.sqrMagnitude > 0.001f
                ? push.normalized
                : state.Attacker.transform.forward;
            hit.SetAttacker(state.Attacker);
            target.Damage(hit);

            // Adrenaline comes from the weapon's secondary attack and falls back to 0 if any link
            // in the chain is null.
            float? adrenaline = state.WeaponData?.m_shared?.m_secondaryAttack?.m_attackAdrenaline;
            AdrenalineOnHit.Grant(
                "ImpactBurst",
                state.Attacker,
                target,
                adrenaline.GetValueOrDefault());
        }

        // ────────────────────────────────────────────────────────────────
        // 무기 모델
        // ────────────────────────────────────────────────────────────────
        private static void ApplyWeaponVisual(
            GameObject projGo, ItemDrop.ItemData weapon,
            Humanoid caster, Vector3 travelDir)
        {
            // Without a drop prefab, the carrier keeps its own visuals.
            if (weapon?.m_dropPrefab == null) return;

            // Hides the carrier's own renderers, including inactive ones, so only the copied
            // weapon meshes show.
            foreach (Renderer rend in projGo.GetComponentsInChildren<Renderer>(true))
                rend.enabled = false;

            // The pivot takes the spin and the pose root holds the hand orientation. Spinning
            // about the pivot's local X then does not overwrite the pose rotation.
            GameObject pivot = new GameObject("IB_SpinPivot");
            pivot.transform.SetParent(projGo.transform);
            pivot.transform.localPosition = Vector3.zero;
            pivot.transform.localRotation = Quaternion.identity;
            pivot.transform.localScale = Vector3.one;

            GameObject pose = new GameObject("IB_PoseRoot");
            pose.transform.SetParent(pivot.transform);
            pose.transform.localPosition = Vector3.zero;
            pose.transform.localRotation = Quaternion.identity;
            pose.transform.localScale = Vector3.one;

            CopyMeshRenderers(weapon.m_dropPrefab, pose.transform);
            ApplyHandPose(pose.transform, caster, weapon, travelDir);

            ImpactBurstWeaponSpin spin = pivot.AddComponent<ImpactBurstWeaponSpin>();
            spin.Initialize(Plugin.IbSpinSpeed.Value);
        }

        /// <summary>
        /// A private field read by reflection. If it cannot be found, ApplyHandPose falls back to
        /// the mesh's own rotation.
        /// </summary>
        private static readonly FieldInfo _rightItemInstanceField =
            AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static bool _handModelWarningLogged;

        private static void ApplyHandPose(
            Transform poseRoot, Humanoid caster, ItemDrop.ItemData weapon, Vector3 travelDir)
        {
            Quaternion? handRotation = null;
            VisEquipment visEquipment = caster.GetComponent<VisEquipment>();
            if (visEquipment != null && _rightItemInstanceField != null)
            {
                GameObject handModel = _rightItemInstanceField.GetValue(visEquipment) as GameObject;
                if (handModel != null)
                    handRotation = handModel.transform.rotation;
            }

            if (handRotation.HasValue)
            {
                // The world rotation starts from the held weapon's rotation and is corrected using
                // the mesh normal and a side axis taken from the travel direction.
                WeaponMeshAxes.Info info = WeaponMeshAxes.Analyze(weapon?.m_dropPrefab, "IB-DIAG");
                Vector3 sideAxis = WeaponOrient.ComputeSideAxis(travelDir);
                poseRoot.rotation = WeaponOrient.CorrectFlyingPose(
                    handRotation.Value, info.Normal, sideAxis);
            }
            else if (!_handModelWarningLogged)
            {
                _handModelWarningLogged = true;
                Plugin.Log.LogWarning("[IB] 손에 든 무기 모델을 찾지 못함(VisEquipment.m_rightItemInstance) — 기존 자세(메시 원본 로컬 회전)로 폴백. 이 세션에서 이후 동일 경고는 억제.");
            }

            // The configured pitch, yaw and roll are applied in local space on top of whichever
            // pose was chosen.
            Quaternion fixRot = Quaternion.Euler(
                Plugin.IbVisualPitch.Value, Plugin.IbVisualYaw.Value, Plugin.IbVisualRoll.Value);
            poseRoot.localRotation = poseRoot.localRotation * fixRot;
        }

        private static void CopyMeshRenderers(GameObject source, Transform parent)
        {
            // Includes inactive children. Only MeshRenderers that have a mesh are copied, so
            // skinned renderers are not included.
            foreach (MeshRenderer r in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter srcMf = r.GetComponent<MeshFilter>();
                if (srcMf == null || srcMf.sharedMesh == null) continue;

                GameObject child = new GameObject(r.gameObject.name);
                child.transform.SetParent(parent);
                // Position and rotation are taken relative to the source root, so the copies keep
                // the prefab's layout. lossyScale includes the scale of every parent.
                child.transform.localPosition =
                    source.transform.InverseTransformPoint(r.transform.position);
                child.transform.localRotation =
                    Quaternion.Inverse(source.transform.rotation) * r.transform.rotation;
                child.transform.localScale = r.transform.lossyScale;

                MeshFilter mf = child.AddComponent<MeshFilter>();
                // Mesh and materials are shared, not duplicated.
                mf.sharedMesh = srcMf.sharedMesh;
                MeshRenderer mr = child.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
            }
        }

        // ────────────────────────────────────────────────────────────────
        // 드롭 / 캐리어 / VFX
        // ────────────────────────────────────────────────────────────────
        internal static ZDOID DropWeaponItem(ItemDrop.ItemData itemData, Vector3 pos)
        {
            // Returns ZDOID.None when there is no drop prefab or the spawned object has no
            // ItemDrop.
            if (itemData?.m_dropPrefab == null) return ZDOID.None;
            GameObject go = UnityEngine.Object.Instantiate(itemData.m_dropPrefab, pos, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null) return ZDOID.None;
            // The dropped item is a single, unequipped clone of the thrown data.
            drop.m_itemData = itemData.Clone();
            drop.m_itemData.m_stack = 1;
            drop.m_itemData.m_equipped = false;
            ZNetView znv = go.GetComponent<ZNetView>();
            // An id is returned only when the object has a valid network view.
            if (znv != null && znv.IsValid())
                return znv.GetZDO().m_uid;
            return ZDOID.None;
        }

        private static GameObject FindCarrierPrefab()
        {
            // Prefers the secondary-attack projectile of the listed spears, in order, then the
            // named scene prefabs that carry a Projectile. A null result is not cached, so the
            // search repeats on the next throw.
            if (_cachedCarrier != null) return _cachedCarrier;
            if (ObjectDB.instance != null)
            {
                string[] carrierNames =
                {
                    "SpearFlint", "SpearBronze", "SpearChitin",
                    "SpearWolfFang", "SpearElderbark", "Spear",
                };
                foreach (string carrierName in carrierNames)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(carrierName);
                    GameObject carrier = prefab?.GetComponent<ItemDrop>()?.m_itemData
                        ?.m_shared?.m_secondaryAttack?.m_attackProjectile;
                    if (carrier != null)
                    {
                        _cachedCarrier = carrier;
                        return _cachedCarrier;
                    }
                }
            }
            if (ZNetScene.instance != null)
            {
                string[] names =
                {
                    "projectile_spear", "projectile_spear_chitin", "projectile_knife"
                };
                foreach (string n in names)
                {
                    GameObject g = ZNetScene.instance.GetPrefab(n);
                    if (g?.GetComponent<Projectile>() != null)
                    {
                        _cachedCarrier = g;
                        return _cachedCarrier;
                    }
                }
            }
            return null;
        }

        private static void SpawnBurstVFX(Vector3 origin)
        {
            if (ZNetScene.instance == null) return;
            string[] vfx = _vfxNames;
            for (int i = 0; i < vfx.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(vfx[i]);
                if (prefab == null) continue;
                // Stops after the first effect that spawns.
                UnityEngine.Object.Instantiate(prefab, origin, Quaternion.identity);
                break;
            }
        }
    }

    /// <summary>날아가는 무기 모델 회전</summary>
    internal sealed class ImpactBurstWeaponSpin : MonoBehaviour
    {
        private float _degreesPerSecond;

        /// <summary>
        /// Converts revolutions to degrees, so 2 revolutions per second gives 720 degrees per
        /// second.
        /// </summary>
        internal void Initialize(float revolutionsPerSecond)
            => _degreesPerSecond = revolutionsPerSecond * 360f;

        private void Update()
        {
            if (_degreesPerSecond == 0f) return;
            // Rotates about the local X axis each frame at a rate independent of frame time; zero
            // turns the spin off.
            transform.Rotate(Vector3.right, _degreesPerSecond * Time.deltaTime, Space.Self);
        }
    }
}
