/*
 * Adds a special shot to weapons that pass RailgunFilter. When its first hit lands, it leaves a
 * lightning field that pulses effects and area damage. An owning player holding the special key
 * while idle gets a reload request; StormFieldSwapSystem marks it pending, and the SetWeaponLoaded
 * postfix turns the pending request into a special chamber state. When an attack starts from a
 * special chamber, a per-attacker burst is opened. Each projectile it fires is tagged with that
 * shared burst and has its own damage zeroed. The first tagged hit spawns a self-destroying zone
 * that re-queries targets every interval, with an optional ground-hugging ring. Separately, a HUD
 * icon shows while the chamber is special, and unequipping below a skill threshold clears it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

// =====================================================================
// Storm Field — 둔드르 특수탄: 낙뢰 장판.
// 특수탄이 처음 적중한 지점에 장판을 만들고, 지속 시간 동안
// 일정 간격으로 펄스 이펙트와 범위 데미지를 준다.
//
// 가드:
//   - 둔드르(railgun 프리팹) + 특수탄 장전 상태일 때만 동작
//   - 장전 요청은 소유자(IsOwner) 플레이어만
// =====================================================================

namespace SpecialAttackPlugin
{
    // ?????????????????????????????????????????????????????????????????
    // 공격 시작 / 버스트 관리
    // ?????????????????????????????????????????????????????????????????

    internal static class StormFieldBurstTracking
    {
        // 발사 중인 특수탄 버스트 상태.
        // ConditionalWeakTable: char가 죽으면 GC, cleanup 불필요.
        private static readonly ConditionalWeakTable<Character, StormFieldBurst> _active
            = new ConditionalWeakTable<Character, StormFieldBurst>();

        /// <summary>
        /// Keyed by Character, so each attacker has at most one open burst. A burst is created only
        /// when the weapon passes RailgunFilter and its chamber is already special; otherwise the
        /// attacker is left with none.
        /// </summary>
        internal static void BeginIfSpecial(Humanoid attacker, ItemDrop.ItemData weapon)
        {
            if (attacker == null) return;
            var ch = (Character)attacker;

            // Clears any burst left from the previous attack before the checks. This keeps a stale
            // burst from carrying into a normal shot, and ConditionalWeakTable.Add throws on a key
            // that already exists, so it also protects the Add below.
            _active.Remove(ch);

            if (!RailgunFilter.Matches(weapon))           return;
            if (!StormFieldChamberState.IsSpecial(weapon)) return;

            // Only the attacker is recorded here. The damage template, tag count and zone latch
            // are filled in later by TagProjectile and OnFirstHit.
            _active.Add(ch, new StormFieldBurst { Attacker = ch });
        }

        /// <summary>
        /// Reads without removing, so repeated calls during one attack all return the same burst.
        /// It returns null for a null character or when no burst is open.
        /// </summary>
        internal static StormFieldBurst GetActive(Character ch)
        {
            StormFieldBurst b;
            return ch != null && _active.TryGetValue(ch, out b) ? b : null;
        }

        /// <summary>
        /// Returns the burst and removes it in one step. A second call for the same character
        /// returns null until BeginIfSpecial opens a new one.
        /// </summary>
        internal static StormFieldBurst Consume(Character ch)
        {
            if (ch != null && _active.TryGetValue(ch, out var b))
            {
                _active.Remove(ch);
                return b;
            }
            return null;
        }
    }

    /// <summary>
    /// Per-attack state that is shared by reference between every projectile tagged from one shot
    /// and the zone spawner. ZoneSpawned latches after the first zone, so further hits from the
    /// same burst add no second field.
    /// </summary>
    internal sealed class StormFieldBurst
    {
        internal Character            Attacker;
        internal ItemDrop.ItemData    Weapon;
        internal int                  TaggedCount;
        internal HitData              DamageTemplate;
        internal bool                 ZoneSpawned;
        /// <summary>
        /// Holds GameObject instance ids, so tagging the same projectile twice changes TaggedCount
        /// only once.
        /// </summary>
        internal readonly HashSet<int> TaggedInstanceIds = new HashSet<int>();
    }

    // ?????????????????????????????????????????????????????????????????
    // 투사체 태그
    // ?????????????????????????????????????????????????????????????????

    internal sealed class StormFieldTag : MonoBehaviour
    {
        /// <summary>
        /// Several projectiles can point to the same burst object, so whichever lands first sees
        /// and sets its ZoneSpawned flag for all of them.
        /// </summary>
        internal StormFieldBurst Burst;
    }

    // ?????????????????????????????????????????????????????????????????
    // 투사체 자체 데미지와 충격력을 없애고, 장판 데미지 원본을 보관한다
    // ?????????????????????????????????????????????????????????????????

    internal static class StormFieldTagging
    {
        /// <summary>
        /// Does nothing when burst or proj is null. Modify(0f) multiplies every damage type by zero
        /// and the attack force is cleared, so the projectile itself deals no damage or knockback.
        /// The field's damage instead comes from the stored template.
        /// </summary>
        internal static void TagProjectile(StormFieldBurst burst, Projectile proj)
        {
            if (burst == null) return;
            if (proj == null)  return;

            proj.m_damage.Modify(0f);
            proj.m_attackForce = 0f;

            // HashSet.Add returns false for an id already present, and that result decides below
            // whether the count grows.
            bool isNew = burst.TaggedInstanceIds.Add(proj.gameObject.GetInstanceID());

            // 장판 데미지 원본. 첫 투사체의 원본 HitData를 복제해 둔다.
            if (burst.DamageTemplate == null)
                burst.DamageTemplate = ProjectileAccess.GetOriginalHitData(proj)?.Clone();

            // Reuses an existing tag so a projectile re-tagged by another burst carries one
            // component, pointing at the most recent burst.
            var tag = proj.gameObject.GetComponent<StormFieldTag>();
            if (tag == null) tag = proj.gameObject.AddComponent<StormFieldTag>();
            tag.Burst = burst;

            if (isNew) burst.TaggedCount++;
        }
    }

    // ?????????????????????????????????????????????????????????????????
    // 장판 시스템
    // ?????????????????????????????????????????????????????????????????

    internal static class StormFieldSystem
    {
        /// <summary>
        /// Zero means the mask has not been computed yet; GetCharMask fills it on first use.
        /// </summary>
        private static int _maskChar;
        /// <summary>
        /// Records exception types already logged, so each distinct type is written once per
        /// session while later ones are swallowed silently.
        /// </summary>
        private static readonly HashSet<Type> _loggedException = new HashSet<Type>();

        /// <summary>
        /// Any exception from the core check is logged at most once per type and reported as false,
        /// the same as "not handled".
        /// </summary>
        internal static bool TryIntercept(Humanoid humanoid)
        {
            try   { return TryInterceptCore(humanoid); }
            catch (Exception ex)
            {
                if (_loggedException.Add(ex.GetType()))
                    Plugin.Log.LogError(string.Format(
                        "StormFieldSystem.TryIntercept 예외(최초 1회만 기록): {0}", ex));
                return false;
            }
        }

        /// <summary>
        /// A false result means the input was not taken: the feature is off, the weapon doesn't
        /// match, the character is not the owner or not a Player, or the special key is not active.
        /// A true result means the input was consumed, even when nothing is loaded. That covers
        /// being mid-attack, on cooldown, already special, blocked by SkillLimitSystem, or below
        /// SfMinLevel. For example, a level of 20 against an SfMinLevel of 30 returns true without
        /// loading.
        /// </summary>
        private static bool TryInterceptCore(Humanoid humanoid)
        {
            if (!Plugin.SfEnable.Value) return false;

            var weapon = humanoid.GetCurrentWeapon();
            if (!RailgunFilter.Matches(weapon)) return false;

            var ch = (Character)humanoid;
            if (!ch.IsOwner()) return false;

            var player = humanoid as Player;
            if (player == null) return false;

            // When SpecialKey is KeyCode.None the key requirement is skipped and SpecialInput is
            // never consulted.
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active)
                return false;

            if (ch.InAttack()) return true;

            if (StormFieldWeaponCooldown.IsOnCooldown(weapon)) return true;

            // 이미 특수탄이 장전되어 있으면 다시 장전하지 않는다.
            if (StormFieldChamberState.IsSpecial(weapon)) return true;

            if (SkillLimitSystem.ShouldBlock(ch, "StormField")) return true;

            float level = SkillLevelResolver.GetLevel(
                player, weapon, weapon.m_shared.m_skillType);
            // The level comes from SkillLevelResolver for the weapon's own skill type, compared
            // against the configured minimum.
            if (level < Plugin.SfMinLevel.Value) return true;

            // Order matters: the current reload is cancelled first and the pending swap set
            // afterwards. The CancelReloadAction postfix further down clears pending state, so
            // setting it before a cancel could have it wiped. The reload is queued last, so
            // SetWeaponLoaded finds the pending entry when it fires.
            CrossbowReloadAccess.CancelReloadAction(player);
            StormFieldSwapSystem.SetPending(player, weapon);
            CrossbowReloadAccess.QueueReloadAction(player);

            return true;
        }

        /// <summary>
        /// Computed lazily on first use rather than in a static initializer. If none of the layers
        /// exist, GetMask yields 0 and the lookup simply repeats on the next call.
        /// </summary>
        private static int GetCharMask()
        {
            if (_maskChar == 0)
                _maskChar = LayerMask.GetMask(
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv");
            return _maskChar;
        }

        /// <summary>
        /// Only non-player, untamed, living characters other than the attacker qualify, so the
        /// field never hurts any player, including the caster.
        /// </summary>
        internal static bool IsValidTarget(Character attacker, Character c)
        {
            if (c == null || c.IsDead()) return false;
            if (c == attacker)           return false;
            if (c.IsPlayer())            return false;   // 아군 보호
            if (c.IsTamed())             return false;   // 길들인 동물 보호
            return true;
        }

        /// <summary>
        /// Returns an empty list for a zero or negative radius. The buffer holds 64 colliders, so
        /// one query examines at most 64 overlaps and any beyond that are ignored.
        /// </summary>
        internal static List<Character> FindCandidates(
            Character attacker, Vector3 origin, float radius)
        {
            var list = new List<Character>();
            if (radius <= 0f) return list;

            var colliders = new Collider[64];
            int n = Physics.OverlapSphereNonAlloc(
                origin, radius, colliders, GetCharMask(), QueryTriggerInteraction.UseGlobal);

            var seenRoots = new HashSet<GameObject>();
            for (int i = 0; i < n; i++)
            {
                var col = colliders[i];
                if (col == null) continue;
                var root = Projectile.FindHitObject(col);
                // Colliders are grouped by the object FindHitObject resolves them to. A character
                // with several hitbox colliders is therefore added once per query, not once per
                // collider.
                if (root == null || !seenRoots.Add(root)) continue;

                var c = root.GetComponentInParent<Character>();
                if (c == null || !IsValidTarget(attacker, c)) continue;

                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Runs the zone spawn at most once per burst. Config values are clamped so a zero or
        /// negative setting cannot produce a degenerate field: radius and duration at least 0.1,
        /// pulse interval at least 0.05. For example, an SfPulseInterval of 0 becomes one pulse
        /// every 0.05 seconds.
        /// </summary>
        internal static void OnFirstHit(StormFieldTag tag,
                                        Projectile hitProj,
                                        Character hitChar,
                                        Vector3 hitPoint)
        {
            var burst = tag.Burst;
            if (burst == null) return;
            if (burst.ZoneSpawned) return;
            // The latch is set before the zone is built, so a second projectile reporting a hit in
            // the same frame returns early.
            burst.ZoneSpawned = true;

            // 발화점은 적중 지점. 캐릭터에 맞았으면 Y를 캐릭터 발 위치로 맞춘다.
            Vector3 center = hitPoint;
            if (hitChar != null)
                center.y = hitChar.transform.position.y;

            // This GameObject has no parent; StormFieldZone destroys it itself when the duration
            // ends or the attacker is gone.
            var zoneGo = new GameObject("SA_StormFieldZone");
            zoneGo.transform.position = center;

            var zone = zoneGo.AddComponent<StormFieldZone>();
            zone.Initialize(
                burst.Attacker,
                burst.Weapon,
                burst.DamageTemplate,
                center,
                Mathf.Max(0.1f, Plugin.SfRadius.Value),
                Mathf.Max(0.1f, Plugin.SfDuration.Value),
                Mathf.Max(0.05f, Plugin.SfPulseInterval.Value)
            );
        }
    }

    // ?????????????????????????????????????????????????????????????????
    // VFX & Zone
    // ?????????????????????????????????????????????????????????????????

    internal static class StormFieldVfx
    {
        // ── 장판 VFX ────────────────────────────────────────────────────
        //
        // fx_lightningstaffprojectile_hit를 장판 반경에 맞춰 균일 스케일로 띄운다.
        // 파티클의 확장 범위는
        //   ① 파티클 이동 거리   — startSpeed × startLifetime
        //   ② 방출점 오프셋      — ShapeModule (radius × scale)
        //   ③ 스트릭 길이        — lengthScale × velocityScale
        // 로 정해지므로 셋 다 ScaleParticleSystems()에서 함께 키운다.

        // ── 이펙트 ────────────────────────────────────────────────────────
        // 프리팹이 없으면 fallbackSource 투사체의 적중 이펙트로 대체한다.
        private const string PrimaryEffectName = "fx_lightningstaffprojectile_hit";
        /// <summary>
        /// Set on the first lookup attempt and never reset, so a missing prefab is not looked up
        /// again even if ZNetScene becomes available later.
        /// </summary>
        private static bool        _resolved;
        private static GameObject  _prefab;   // 원본 프리팹. 인스턴스마다 복제한다.
        private static bool        _warnedMissing;
        /// <summary>
        /// Stays at 1 when the prefab is missing, so the fallback effect scale becomes radius times
        /// SfVfxScale.
        /// </summary>
        private static float       _measuredRadius = 1f;

        // 바닥 연출용 Y축 평탄화 배율.
        private const float FlattenYSquash = 0.2f;

        // ── 반경 측정 ────────────────────────────────────────────────────
        private static float CurveMax(ParticleSystem.MinMaxCurve c)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:      return c.constant;
                case ParticleSystemCurveMode.TwoConstants:  return Mathf.Max(c.constantMin, c.constantMax);
                case ParticleSystemCurveMode.Curve:
                case ParticleSystemCurveMode.TwoCurves:     return Mathf.Max(0.01f, c.curveMultiplier);
                default:                                    return c.constant;
            }
        }

        /// <summary>
        /// Case-insensitive substrings matched against particle object, material and texture names
        /// to classify a system as smoke.
        /// </summary>
        private static readonly string[] _smokeHints =
        {
            "smoke", "dust", "cloud", "fog"
        };

        /// <summary>
        /// A hint anywhere in the name matches, so "SmokePuff" or "big_dust_01" both count. A null
        /// or empty name never matches.
        /// </summary>
        private static bool ContainsSmokeHint(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;

            foreach (string hint in _smokeHints)
                if (name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

            return false;
        }

        /// <summary>
        /// Checks three names in turn: the particle GameObject, then the renderer's shared
        /// material, then that material's main texture. The first hit decides, and a missing
        /// renderer or material stops the search with false.
        /// </summary>
        private static bool LooksLikeSmoke(ParticleSystem ps)
        {
            if (ContainsSmokeHint(ps.gameObject.name)) return true;

            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            Material material = renderer != null ? renderer.sharedMaterial : null;

            if (material == null) return false;
            if (ContainsSmokeHint(material.name)) return true;

            Texture tex = material.mainTexture;
            if (tex != null && ContainsSmokeHint(tex.name)) return true;

            return false;
        }

        /// <summary>연기 제외 옵션을 반영해 측정한 파티클의 최대 도달 반경(m).</summary>
        private static float MeasureBaseRadius(GameObject prefab)
        {
            bool removeSmoke = Plugin.SfVfxRemoveSmoke.Value;

            float r = 0f;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (removeSmoke && LooksLikeSmoke(ps))
                {
                    continue;
                }

                ParticleSystem.ShapeModule shape = ps.shape;
                ParticleSystem.MainModule main = ps.main;

                float offset = shape.enabled ? shape.radius : 0f;
                float travel = CurveMax(main.startSpeed) * CurveMax(main.startLifetime);
                r = Mathf.Max(r, offset + travel);
            }

            // The 0.1 floor keeps the later division radius / _measuredRadius from blowing up when
            // every system has zero speed and radius.
            return Mathf.Max(0.1f, r);
        }

        /// <summary>연기 제거 옵션이 켜진 경우 인스턴스의 연기 파티클 GameObject를 끈다.</summary>
        private static void RemoveSmokeChildren(GameObject instance)
        {
            if (!Plugin.SfVfxRemoveSmoke.Value) return;

            foreach (ParticleSystem ps in
                     instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (LooksLikeSmoke(ps))
                    ps.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The targetRadius argument plays no part in the lookup; the measured radius depends only
        /// on the prefab and the smoke option read at that moment.
        /// </summary>
        private static void ResolveOnce(float targetRadius)
        {
            if (_resolved) return;
            _resolved = true;

            if (ZNetScene.instance != null)
                _prefab = ZNetScene.instance.GetPrefab(PrimaryEffectName);

            if (_prefab == null)
            {
                if (!_warnedMissing)
                {
                    _warnedMissing = true;
                    Plugin.Log.LogWarning(
                        $"[StormField] 프리팹 '{PrimaryEffectName}' 없음 — 대체 이펙트(둔드르 자체 "
                        + "적중 이펙트) 사용.");
                }
                return;
            }

            _measuredRadius = MeasureBaseRadius(_prefab);
        }

        /// <summary>
        /// Effect scale maps the measured prefab reach onto the field radius. A radius of 5 with a
        /// measured 2.5 and SfVfxScale 1 gives scale 2. Ring points are spaced evenly, 360 / count
        /// degrees apart, so 8 points sit 45° apart on the rim, each at scale times SfVfxRingScale.
        /// </summary>
        internal static void SpawnPulse(Projectile fallbackSource, Vector3 center, float radius)
        {
            ResolveOnce(radius);

            // 중앙 이펙트는 장판 중점의 지면 표면에 찍는다.
            Vector3 visualCenter = center;
            // center.y serves as the raycast fallback height, so a miss leaves the effect just
            // above the field's own Y.
            visualCenter.y = StormFieldGround.Sample(center.x, center.y, center.z);

            float scale = radius / _measuredRadius
                        * Mathf.Max(0.01f, Plugin.SfVfxScale.Value);

            SpawnOne(fallbackSource, visualCenter, scale);

            // 원 둘레에 축소된 이펙트를 추가로 찍는다.  지점 수를 0으로 두면 비활성화.
            int ringCount = Mathf.Max(0, Plugin.SfVfxRingPoints.Value);
            if (ringCount <= 0) return;

            float ringScale = scale
                            * Mathf.Max(0f, Plugin.SfVfxRingScale.Value);
            for (int i = 0; i < ringCount; i++)
            {
                float angle = (360f / ringCount) * i * Mathf.Deg2Rad;
                Vector3 rimPoint = center
                                 + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                // Rim samples also start from center.y, so the ray begins 100 units above the
                // field centre's height rather than the rim point's.
                rimPoint.y = StormFieldGround.Sample(rimPoint.x, center.y, rimPoint.z);
                SpawnOne(fallbackSource, rimPoint, ringScale);
            }
        }

        /// <summary>단일 이펙트를 지정된 위치·스케일로 생성한다.</summary>
        private static void SpawnOne(Projectile fallbackSource, Vector3 pos, float scale)
        {
            if (_prefab != null)
            {
                // 프리팹을 pos에 생성하고, 스케일은 여기서 직접 제어한다.
                GameObject instance = UnityEngine.Object.Instantiate(
                    _prefab, pos, Quaternion.identity);

                // Both the transform and the particle values are scaled. As the header notes, the
                // spread also depends on speed, emission shape and streak length.
                instance.transform.localScale = Vector3.one * scale;
                ScaleParticleSystems(instance, scale);
                RemoveSmokeChildren(instance);                  // 연기 제거

                if (Plugin.SfVfxFlatten.Value)
                    FlattenToGround(instance);

                // Cleanup is scheduled last, so the smoke and flatten changes apply to the object
                // that will be removed.
                ScheduleCleanup(instance);
            }
            else
            {
                // 프리팹이 없으면 투사체의 적중 이펙트로 대체한다.
                EffectList list = fallbackSource != null ? fallbackSource.m_hitEffects : null;
                if (list != null && list.HasEffects())
                    list.Create(pos, Quaternion.identity, null, scale);
            }
        }

        /// <summary>
        /// 이펙트를 지면에 눕히고 Y축을 눌러 평면감을 준다.
        /// </summary>
        private static void FlattenToGround(GameObject obj)
        {
            obj.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);

            Vector3 s = obj.transform.localScale;
            obj.transform.localScale = new Vector3(s.x, s.y * FlattenYSquash, s.z);

            // 파티클을 Transform 회전 기준(Local)으로 정렬해 누운 면을 따르게 한다.
            foreach (ParticleSystemRenderer r
                     in obj.GetComponentsInChildren<ParticleSystemRenderer>(true))
                r.alignment = ParticleSystemRenderSpace.Local;
        }

        /// <summary>
        /// TimedDestruction이 있으면 그대로 둔다. ZNetView가 있으면 3초 뒤 네트워크 정리,
        /// 없으면 3초 뒤 로컬에서 삭제한다.
        /// </summary>
        private static void ScheduleCleanup(GameObject obj)
        {
            // A TimedDestruction anywhere in the hierarchy, even on an inactive child, counts, and
            // the prefab's own timer is then left to remove the object.
            if (obj.GetComponentInChildren<TimedDestruction>(true) != null)
                return;

            if (obj.GetComponent<ZNetView>() != null)
            {
                // Objects carrying a ZNetView go through StormFieldVfxCleanup, which after the
                // same 3 seconds hands removal to ProjectileCleanup instead of a plain Destroy.
                var cleanup = obj.AddComponent<StormFieldVfxCleanup>();
                cleanup.Begin();
            }
            else
            {
                UnityEngine.Object.Destroy(obj, 3f);
            }
        }

        // ── 파티클 스케일링 ───────────────────────────────────────────────

        /// <summary>
        /// 파티클 크기·속도·방출 형태·스트릭 길이를 scale 배로 키운다.
        /// </summary>
        private static void ScaleParticleSystems(GameObject obj, float scale)
        {
            // A scale within float tolerance of 1, such as a radius equal to the measured radius,
            // leaves every particle value untouched.
            if (Mathf.Approximately(scale, 1f)) return;

            foreach (ParticleSystem particle in
                     obj.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particle.main;
                // Systems with per-axis start size have each axis scaled separately, because the
                // single startSize is not used in that mode.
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

                // 방출점의 오프셋·중심 이탈까지 함께 키운다. 이게 빠지면 스케일을
                // 아무리 키워도 파티클이 중심 근처에만 모여 확장하지 못한다.
                ParticleSystem.ShapeModule shape = particle.shape;
                // A disabled shape module is left as is; this matches MeasureBaseRadius, which
                // ignores the radius of disabled shapes.
                if (shape.enabled)
                {
                    shape.radius *= scale;
                    shape.scale *= scale;
                    shape.position *= scale;
                }

                ParticleSystemRenderer renderer =
                    particle.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    // Both renderer multipliers are scaled so stretched particles lengthen along
                    // with the larger speed.
                    renderer.lengthScale   *= scale;
                    renderer.velocityScale *= scale;
                }
            }
        }

        /// <summary>
        /// MinMaxCurve is a struct, so this edits a copy and returns it; callers must assign the
        /// result back, as ScaleParticleSystems does. Modes other than the four listed come back
        /// unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxCurve ScaleCurve(
            ParticleSystem.MinMaxCurve curve, float scale)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    curve.constant *= scale;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= scale;
                    curve.constantMax *= scale;
                    break;
                case ParticleSystemCurveMode.Curve:
                case ParticleSystemCurveMode.TwoCurves:
                    curve.curveMultiplier *= scale;
                    break;
            }
            return curve;
        }
    }

    internal sealed class StormFieldVfxCleanup : MonoBehaviour
    {
        /// <summary>
        /// Uses MonoBehaviour.Invoke, so if the object is destroyed before 3 seconds pass,
        /// DoCleanup never runs.
        /// </summary>
        internal void Begin() => Invoke(nameof(DoCleanup), 3f);

        private void DoCleanup()
            => ProjectileCleanup.DestroyProjectileObject(gameObject);
    }

    // ?????????????????????????????????????????????????????????????????
    // 장판의 "지면 표면" 기준점.
    //
    // 위에서 아래로 레이캐스트해 지면 Y를 구한다.
    // 장판 링 / 펄스 VFX가 이걸 쓴다.
    // ?????????????????????????????????????????????????????????????????

    internal static class StormFieldGround
    {
        /// <summary>
        /// The ray starts 100 units above the fallback height and travels 300 down, so ground
        /// between 100 above and 200 below that height is found.
        /// </summary>
        private const float RaycastHeightAbove = 100f;
        private const float RaycastMaxDistance = 300f;

        // 지면 위 오프셋.
        private const float GroundOffset = 0.05f;

        /// <summary>
        /// Evaluated once when the class is first used; only terrain, Default and static_solid
        /// surfaces stop the ray.
        /// </summary>
        private static readonly int _mask =
            LayerMask.GetMask("terrain", "Default", "static_solid");

        // fallbackY는 레이캐스트 시작 높이의 기준이며, 빗나가면 그대로 쓴다.
        internal static float Sample(float x, float fallbackY, float z)
        {
            Vector3 from = new Vector3(x, fallbackY + RaycastHeightAbove, z);
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit,
                                RaycastMaxDistance, _mask))
                return hit.point.y + GroundOffset;

            return fallbackY + GroundOffset;
        }
    }

    internal static class StormFieldRing
    {
        /// <summary>
        /// Number of points per ring. At 48 the points are 7.5° apart, and each one costs a raycast
        /// per frame while the ring exists.
        /// </summary>
        public const int Segments = 48;

        internal static GameObject Create(
            Vector3 center,
            float radius,
            Color color,
            float duration)
        {
            var go = new GameObject("SA_StormFieldRing");
            go.transform.position = center;

            var driver = go.AddComponent<StormFieldRingDriver>();
            driver.Init(radius, color, duration);

            return go;
        }
    }

    /// <summary>
    /// Draws two concentric loops: a wide translucent glow and a narrow core. Their points are
    /// recomputed from ground raycasts every frame until the duration elapses, then the object
    /// destroys itself.
    /// </summary>
    internal sealed class StormFieldRingDriver : MonoBehaviour
    {
        private LineRenderer _glow;
        private LineRenderer _core;
        private float _radius;
        private float _duration;
        private float _elapsed;
        private Vector3[] _points;

        internal void Init(float radius, Color color, float duration)
        {
            _radius   = radius;
            // Floored at 0.01 so a zero duration still lets the first Update run and then destroys
            // the ring.
            _duration = Mathf.Max(0.01f, duration);
            _points   = new Vector3[StormFieldRing.Segments];

            // The glow keeps the colour but at 35% of its alpha, so a colour with alpha 1 draws a
            // 0.9-wide glow at 0.35.
            _glow = CreateRing(
                new Color(color.r, color.g, color.b, color.a * 0.35f),
                0.9f);

            _core = CreateRing(
                color,
                0.18f);

            ComputePoints();
            ApplyPoints(_glow);
            ApplyPoints(_core);
        }

        private LineRenderer CreateRing(Color color, float width)
        {
            var go = new GameObject("Ring");
            // Positions are in world space, so the child parent only ties the ring's lifetime to
            // the driver and does not move its points.
            go.transform.SetParent(transform, false);

            var lr = go.AddComponent<LineRenderer>();
            lr.loop = true;
            lr.useWorldSpace = true;
            lr.positionCount = StormFieldRing.Segments;
            lr.widthMultiplier = width;

            // Each ring creates its own Material from the Sprites/Default shader.
            lr.material = new Material(Shader.Find("Sprites/Default"));
            lr.startColor = color;
            lr.endColor   = color;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;

            return lr;
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;

            if (_elapsed >= _duration)
            {
                // Destroying the root also removes both child ring objects.
                Destroy(gameObject);
                return;
            }

            // 펄스 VFX와 같은 기준점을 쓰므로 따로 흔들리지 않는다.
            ComputePoints();
            ApplyPoints(_core);
            ApplyPoints(_glow);
        }

        /// <summary>
        /// Point i lies at angle i / 48 × 2π around the current transform position, with its Y
        /// taken from StormFieldGround, so the loop follows uneven terrain.
        /// </summary>
        private void ComputePoints()
        {
            Vector3 center = transform.position;

            for (int i = 0; i < StormFieldRing.Segments; i++)
            {
                float angle = (float)i / StormFieldRing.Segments * Mathf.PI * 2f;

                float x = center.x + Mathf.Cos(angle) * _radius;
                float z = center.z + Mathf.Sin(angle) * _radius;

                float groundY = GetGroundHeight(x, center.y, z);
                _points[i] = new Vector3(x, groundY, z);
            }
        }

        private void ApplyPoints(LineRenderer lr)
        {
            if (lr != null)
                lr.SetPositions(_points);
        }

        private float GetGroundHeight(float x, float fallbackY, float z)
        {
            return StormFieldGround.Sample(x, fallbackY, z);
        }
    }

    /// <summary>
    /// Pulses the storm-field VFX and area damage at a fixed interval for the field's duration.
    /// </summary>
    internal sealed class StormFieldZone : MonoBehaviour
    {
        private Character _attacker;
        private ItemDrop.ItemData _weapon;
        private HitData _baseHit;
        private Vector3 _center;
        private float _radius;
        private float _duration;
        private float _pulseInterval;
        private float _startTime;
        /// <summary>
        /// Absolute Time.time of the next pulse; it advances by whole intervals from the start
        /// time.
        /// </summary>
        private float _nextPulseAt;
        private GameObject _ringGo;
        private bool _ended;
        /// <summary>
        /// Records who has already received adrenaline from this zone, so repeated pulses on the
        /// same target grant it only once.
        /// </summary>
        private readonly HashSet<Character> _adrenalineGranted = new HashSet<Character>();

        /// <summary>
        /// A null template is replaced by an empty HitData, so pulses still call Damage without any
        /// template damage. The next pulse time is set to now, so the first Update pulses at once.
        /// The ring gets the same duration and runs its own timer.
        /// </summary>
        internal void Initialize(
            Character attacker,
            ItemDrop.ItemData weapon,
            HitData baseHit,
            Vector3 center,
            float radius,
            float duration,
            float pulseInterval)
        {
            _attacker      = attacker;
            _weapon        = weapon;
            _baseHit       = baseHit ?? new HitData();
            _center        = center;
            _radius        = radius;
            _duration      = duration;
            _pulseInterval = pulseInterval;

            _startTime   = Time.time;
            _nextPulseAt = Time.time;

            if (Plugin.SfShowRing.Value)
            {
                _ringGo = StormFieldRing.Create(
                    center,
                    radius,
                    Plugin.SfRingColor.Value,
                    duration
                );
            }
        }

        private void Update()
        {
            if (_ended) return;

            // Attacker disappeared: stop pulses / hits (do not damage from a missing context)
            if (_attacker == null)
            {
                End("공격자소실");
                return;
            }

            float now = Time.time;

            // The duration check comes before the pulse check, so no pulse fires on the frame the
            // field expires.
            if (now - _startTime >= _duration)
            {
                End("시간종료");
                return;
            }

            // The first pulse occurs immediately at cast, then once per interval
            if (now >= _nextPulseAt)
            {
                // Advancing from the scheduled time rather than from now keeps pulses on a fixed
                // grid, but at most one pulse fires per frame. With interval 0.5 and duration 3,
                // pulses land near 0, 0.5, 1, 1.5, 2 and 2.5, six in all.
                _nextPulseAt += _pulseInterval;
                Pulse();
            }
        }

        private void Pulse()
        {
            // The effect source prefers the stored weapon and falls back to whatever the attacker
            // currently holds; with neither, SpawnOne gets a null fallback.
            ItemDrop.ItemData fxWeapon = _weapon ?? (_attacker as Humanoid)?.GetCurrentWeapon();
            GameObject fxProjectile = fxWeapon?.m_shared?.m_attack?.m_attackProjectile;
            StormFieldVfx.SpawnPulse(
                fxProjectile != null ? fxProjectile.GetComponent<Projectile>() : null,
                _center, _radius);

            List<Character> candidates = StormFieldSystem.FindCandidates(
                _attacker, _center, _radius);

            // Adrenaline comes only from the stored weapon; without it the amount is 0 and no
            // grants happen.
            float adren = _weapon?.m_shared?.m_attack?.m_attackAdrenaline ?? 0f;

            foreach (Character target in candidates)
            {
                // Each pulse hit is cloned from the base HitData.
                HitData hit = _baseHit.Clone();

                // Damage is scaled only when the multiplier differs from 1; for example, 0.5 turns
                // 40 damage into 20.
                if (!Mathf.Approximately(Plugin.SfDamageMult.Value, 1f))
                    hit.m_damage.Modify(Plugin.SfDamageMult.Value);

                // Stagger is floored at 0 and push force removed, so the field never shoves
                // targets and a negative setting cannot invert stagger.
                hit.m_staggerMultiplier = Mathf.Max(0f, Plugin.SfStaggerMult.Value);
                hit.m_pushForce         = 0f;
                hit.m_blockable         = true;
                hit.m_dodgeable         = true;

                hit.m_point = target.GetCenterPoint();

                Vector3 away = target.transform.position - _center;
                // The hit points outward from the field centre. A target within 0.01 m of the
                // centre (squared distance 0.0001) gets Vector3.forward instead of an undefined
                // direction.
                hit.m_dir = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;

                hit.SetAttacker(_attacker);
                target.Damage(hit);

                // HashSet.Add fails for a target already granted, so each target yields adrenaline
                // at most once per field.
                if (adren > 0f && _adrenalineGranted.Add(target))
                    AdrenalineOnHit.Grant("StormField", _attacker, target, adren);
            }
        }

        /// <summary>
        /// Idempotent through _ended. It also destroys the ring early, so an attacker vanishing
        /// mid-field removes the ring before its own timer ends.
        /// </summary>
        private void End(string reason)
        {
            if (_ended) return;
            _ended = true;

            if (_ringGo != null)
                Destroy(_ringGo);

            Destroy(gameObject);
        }
    }
}

#region 장전 표시 UI
namespace SpecialAttackPlugin
{
    // 둔드르에 특수탄이 장전되어 있으면 HUD에 무기 아이콘과 라벨을 표시한다.
    internal static class StormFieldIndicatorHud
    {
        private static GameObject   _root;
        private static Image        _icon;
        private static TMP_Text     _label;
        private static bool         _built;

        /// <summary>
        /// HUD 위에 둔드르 특수탄 장전 아이콘을 그린다.
        /// Hud 초기화 전이거나 조건이 맞지 않으면 숨긴다.
        /// </summary>
        internal static void Update(Player player)
        {
            if (!Plugin.SfIndicatorEnable.Value)
            {
                HideAll();
                return;
            }

            if (player == null || player != Player.m_localPlayer)
            {
                HideAll();
                return;
            }

            if (Hud.instance == null || Hud.instance.m_rootObject == null)
            {
                HideAll();
                return;
            }

            var weapon = player.GetCurrentWeapon();
            bool qualifies = RailgunFilter.Matches(weapon)
                          && StormFieldChamberState.IsSpecial(weapon);

            if (!qualifies)
            {
                HideAll();
                return;
            }

            // When m_icons is null, the lifted comparison with 0 is false, so a missing icon array
            // yields a null sprite and the indicator hides.
            Sprite sprite = weapon.m_shared?.m_icons?.Length > 0
                ? weapon.m_shared.m_icons[0]
                : null;

            if (sprite == null)
            {
                HideAll();
                return;
            }

            EnsureBuilt();
            // EnsureBuilt leaves _built false when no font source is found, so nothing shows this
            // frame and building is retried on the next call.
            if (!_built) return;

            _icon.sprite = sprite;
            _root.SetActive(true);
        }

        private static void HideAll()
        {
            // Only touches the root when it exists and is active, so calling this every frame
            // costs nothing while already hidden.
            if (_root != null && _root.activeSelf)
                _root.SetActive(false);
        }

        /// <summary>
        /// The guard also checks _root, so a root destroyed with the HUD counts as Unity-null and
        /// the indicator is rebuilt under the current Hud root.
        /// </summary>
        private static void EnsureBuilt()
        {
            if (_built && _root != null) return;

            TMP_Text src = CooldownHud.ResolveFontSource();
            if (src == null) return;

            Transform parent = Hud.instance.m_rootObject.transform;

            // -- Root (화면 중앙 기준 오프셋) --
            _root = new GameObject("SF_Indicator");
            // Deactivated before parenting, so the new indicator never appears until Update
            // decides it qualifies.
            _root.SetActive(false);
            _root.transform.SetParent(parent, false);
            var rootRT = _root.AddComponent<RectTransform>();
            rootRT.anchorMin = new Vector2(0.5f, 0.5f);
            rootRT.anchorMax = new Vector2(0.5f, 0.5f);
            rootRT.pivot     = new Vector2(0.5f, 0.5f);
            rootRT.anchoredPosition = new Vector2(44f, -76f);
            rootRT.sizeDelta        = new Vector2(26f, 26f);

            // -- 아이콘 --
            var iconGo = new GameObject("Icon");
            iconGo.transform.SetParent(_root.transform, false);
            var iconRT = iconGo.AddComponent<RectTransform>();
            iconRT.anchorMin = new Vector2(0.5f, 1f);
            iconRT.anchorMax = new Vector2(0.5f, 1f);
            iconRT.pivot     = new Vector2(0.5f, 1f);
            iconRT.sizeDelta = new Vector2(26f, 26f);
            _icon = iconGo.AddComponent<Image>();
            _icon.preserveAspect = true;
            _icon.raycastTarget  = false;

            // -- 라벨 --
            var labelGo = new GameObject("Label");
            labelGo.transform.SetParent(_root.transform, false);
            var labelRT = labelGo.AddComponent<RectTransform>();
            labelRT.anchorMin = new Vector2(0.5f, 1f);
            labelRT.anchorMax = new Vector2(0.5f, 1f);
            labelRT.pivot     = new Vector2(0.5f, 1f);
            labelRT.anchoredPosition = new Vector2(0f, -28f);
            labelRT.sizeDelta = new Vector2(90f, 18f);
            _label = labelGo.AddComponent<TextMeshProUGUI>();
            _label.font             = src.font;
            _label.fontSharedMaterial = src.fontSharedMaterial;
            _label.alignment        = TextAlignmentOptions.Center;
            _label.fontSize         = 12f;
            _label.fontStyle  = FontStyles.Bold;
            _label.richText   = false;
            // The colour is read once at build time; later changes to SfRingColor reach the label
            // only after a rebuild.
            _label.color            = Plugin.SfRingColor.Value;
            _label.raycastTarget    = false;
            _label.text             = "특수탄 장전됨";

            var shadow = labelGo.AddComponent<Shadow>();
            shadow.effectColor    = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);

            _built = true;
        }
    }
}
#endregion

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Postfix on SetWeaponLoaded. A null weapon means the chamber was emptied, so any pending
    /// special load is dropped. A matching weapon becomes special only if a pending request set by
    /// TryInterceptCore is consumed, so ordinary reloads stay normal.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
    internal static class Patch_SetWeaponLoaded_StormField
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData weapon)
        {
            try
            {
                if (weapon == null)
                {
                    // 장전이 비워짐(발사 또는 리셋): 대기 중인 특수탄 장전을 취소한다.
                    StormFieldSwapSystem.ClearPending(
                        __instance, "SetWeaponLoaded(null)-발사/리셋");
                    return;
                }

                if (!RailgunFilter.Matches(weapon))
                    return;

                // 대기 중인 특수탄 장전이 있을 때만 특수 상태로 전환한다.
                if (!StormFieldSwapSystem.TryConsume(__instance, weapon))
                    return;

                // The special flag lives in StormFieldChamberState per item, and it is what
                // BeginIfSpecial, TryInterceptCore and the HUD all check.
                StormFieldChamberState.SetSpecial(weapon, true);
                SaVfx.PlayAdrenaline1(__instance.transform.position);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format(
                    "Patch_SetWeaponLoaded_StormField 예외: {0}", ex));
            }
        }
    }

    [HarmonyPatch(typeof(Player), "CancelReloadAction")]
    internal static class Patch_CancelReloadAction_StormFieldCleanup
    {
        /// <summary>
        /// Runs after every CancelReloadAction call, including the one TryInterceptCore makes
        /// before SetPending. That is why the pending request is set only after cancelling.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                StormFieldSwapSystem.ClearPending(
                    __instance, "CancelReloadAction 호출(무기교체/홀스터 등)");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format(
                    "Patch_CancelReloadAction_StormFieldCleanup 예외: {0}", ex));
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class Patch_Humanoid_UnequipItem_StormFieldChamber
    {
        /// <summary>
        /// Prefix, so it sees the item before it is unequipped. The special chamber is kept only
        /// when the player's skill level reaches RgKeepLoadedLevel. For example, level 40 against a
        /// threshold of 50 clears it, while non-players are left alone.
        /// </summary>
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                if (!Plugin.SfEnable.Value) return;
                if (item == null || !RailgunFilter.Matches(item)) return;
                if (!StormFieldChamberState.IsSpecial(item)) return;

                var player = __instance as Player;
                if (player == null) return;

                float level = SkillLevelResolver.GetLevel(
                    player, item, item.m_shared.m_skillType);
                if (level >= Plugin.RgKeepLoadedLevel.Value) return;

                StormFieldChamberState.SetSpecial(item, false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format(
                    "Patch_Humanoid_UnequipItem_StormFieldChamber 예외: {0}", ex));
            }
        }
    }
}
