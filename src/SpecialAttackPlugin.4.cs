using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using TMPro;

namespace SpecialAttackPlugin
{
    // ==============================================================================================
    //  Quickstep / Dash System
    // ==============================================================================================

    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    internal static class Patch_QuickstepUpdateDodge
    {
        /// <summary>
        /// The bool from HandleUpdateDodge decides whether the game's UpdateDodge runs. False skips
        /// it, and the Postfix below still runs either way.
        /// </summary>
        private static bool Prefix(Player __instance, float dt) => QuickstepDashSystem.HandleUpdateDodge(__instance, dt);
        private static void Postfix(Player __instance) => QuickstepDashSystem.ObserveDodgeUpdate(__instance);
    }

    [HarmonyPatch(typeof(Player), "GetDodgeStaminaUse")]
    internal static class Patch_QuickstepGetDodgeStaminaUse
    {
        /// <summary>
        /// The stamina cost is rewritten in place, and the game uses whatever __result holds after
        /// this.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result) => QuickstepDashSystem.AdjustDodgeStaminaCost(__instance, ref __result);
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Patch_QuickstepOnDeath
    {
        /// <summary>
        /// Dash state is cleared before death handling so none of it carries over.
        /// </summary>
        private static void Prefix(Player __instance) => QuickstepDashSystem.Reset(__instance);
    }
    
    [HarmonyPatch(typeof(Player), "OnSneaking")]
    internal static class Patch_QuickstepOnSneaking
    {
        private static void Prefix(Player __instance, ref float dt)
        {
            // 대시 중에는 잠행 처리 시간(dt)을 0으로 만들어 무효화
            if (QuickstepDashSystem.IsActive(__instance)) dt = 0f;
        }
    }

    // ==============================================================================================
    //  Railgun System
    // ==============================================================================================

    /// <summary>
    /// Player.m_weaponLoaded / Player.SetWeaponLoaded 접근 헬퍼.
    /// 두 멤버 모두 private이므로 Harmony AccessTools로 접근한다.
    /// </summary>
    internal static class PlayerWeaponLoadedAccess
    {
        // Player.SetWeaponLoaded(ItemData) — private.
        // AccessTools.Method(Type, string, Type[] parameters, Type[] generics):
        // parameters가 null이면 이름만으로 메서드를 찾는다.
        private delegate void SetWeaponLoadedDelegate(Player instance, ItemDrop.ItemData weapon);

        private static SetWeaponLoadedDelegate Build()
        {
            var mi = AccessTools.Method(typeof(Player), "SetWeaponLoaded",
                (Type[])null, (Type[])null);
            if (mi == null)
            {
                Plugin.Log.LogWarning(
                    "Railgun: Player.SetWeaponLoaded 메서드를 찾지 못함 — 장전유지 비활성.");
                return null;
            }
            try
            {
                // A null instance makes an open delegate, so the Player is passed as the first
                // argument on each call.
                return AccessTools.MethodDelegate<SetWeaponLoadedDelegate>(
                    mi, null, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Railgun: Player.SetWeaponLoaded 델리게이트 생성 실패: " + e.Message +
                    " — 장전유지 비활성.");
                return null;
            }
        }

        /// <summary>
        /// This is resolved once when the class first loads. If lookup failed it stays null, and
        /// keep-loaded does nothing.
        /// </summary>
        private static readonly SetWeaponLoadedDelegate _setWeaponLoaded = Build();
        private static readonly System.Reflection.FieldInfo _fWeaponLoaded =
            AccessTools.Field(typeof(Player), "m_weaponLoaded");

        /// <summary>private SetWeaponLoaded를 통해 플레이어의 장전 무기를 설정한다. 델리게이트를 해석하지
        /// 못했으면 false.</summary>
        internal static bool TrySetWeaponLoaded(Player player, ItemDrop.ItemData weapon)
        {
            if (_setWeaponLoaded == null) return false;
            _setWeaponLoaded(player, weapon);
            return true;
        }

        /// <summary>플레이어의 현재 m_weaponLoaded를 읽는다.</summary>
        internal static ItemDrop.ItemData GetWeaponLoaded(Player player)
        {
            if (player == null || _fWeaponLoaded == null) return null;
            return _fWeaponLoaded.GetValue(player) as ItemDrop.ItemData;
        }
    }

    internal static class RailgunFilter
    {
        private static HashSet<string> ParseCsv(string csv)
        {
            // Prefab names match case-insensitively. Blank entries and surrounding spaces are
            // dropped, so an empty setting matches no weapon.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(csv)) return set;
            foreach (var part in csv.Split(','))
            {
                var t = part.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null || weapon.m_dropPrefab == null) return false;
            string prefab = weapon.m_dropPrefab.name;
            if (string.IsNullOrEmpty(prefab)) return false;
            // The setting is parsed again on every call, so a changed value applies to the next
            // check.
            var set = ParseCsv(Plugin.RgWeapons.Value);
            return set.Contains(prefab);
        }
    }

    internal static class RailgunKeepLoaded
    {
        // 아이템 인스턴스별 표식(마커 값은 아무것이나 무방 — 키 존재 여부만 사용).
        private static readonly object _marker = new object();
        /// <summary>
        /// Keys are weak, so an entry never keeps an item alive and disappears when the item is
        /// collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, object> _remembered =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, object>();

        internal static void Remember(ItemDrop.ItemData item)
        {
            if (item == null) return;
            // 이미 등록된 키에 Add하면 예외가 나므로 먼저 제거
            _remembered.Remove(item);
            _remembered.Add(item, _marker);
        }

        internal static bool WasRemembered(ItemDrop.ItemData item)
        {
            return item != null && _remembered.TryGetValue(item, out _);
        }

        internal static void Forget(ItemDrop.ItemData item)
        {
            if (item == null) return;
            _remembered.Remove(item);
        }
    }

    internal static class RailgunSystem
    {
        internal static float ComputeMultiplier(float level)
        {
            float step = Mathf.Max(1f, Plugin.RgLevelStep.Value);
            // The step is clamped to at least 1 to avoid dividing by zero. Example: step 20 and
            // level 45 give bonus 2 and multiplier 3, which is then capped at RgMaxMult (itself
            // never below 1).
            int bonus = Mathf.FloorToInt(Mathf.Max(0f, level) / step);
            float mult = 1f + bonus;
            return Mathf.Min(mult, Mathf.Max(1f, Plugin.RgMaxMult.Value));
        }

        private static bool _spawningDuplicates;

        internal static void OnProjectileSetup(Projectile proj, Character owner, Vector3 velocity, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // The flag is set only while this method re-runs Setup for the original and its
            // duplicates, so those calls are not multiplied again.
            if (_spawningDuplicates) return; // 자체 복제 생성분 재진입 방지
            if (!Plugin.RgEnable.Value) return;
            if (proj == null || owner == null) return;
            if (!RailgunFilter.Matches(item)) return;
            // 발사했으므로 장전유지 표식은 소모한다.
            RailgunKeepLoaded.Forget(item);

            // Monsters using a matching weapon still clear the mark above, but they get no extra
            // projectiles.
            Player playerOwner = owner as Player;
            if (playerOwner == null) return;    // 몬스터 경로 미적용

            // 무기 스킬 레벨 (기존 공용 헬퍼)
            float level = SkillLevelResolver.GetLevel(playerOwner, item, item.m_shared.m_skillType);
            float mult = ComputeMultiplier(level);

            // 복제본 생성.
            // m_projectiles가 0이어도 최소 1로 취급해 0으로 나누지 않도록 한다.
            int units = UnityEngine.Mathf.Max(1, item.m_shared?.m_attack?.m_projectiles ?? 1);
            // Each original unit gets at least one shot. Example: 2 units at multiplier 3 give 6,
            // and a cap of 2.5 gives RoundToInt(5) = 5.
            int total = Mathf.Max(units, Mathf.RoundToInt(units * mult));
            // 공격 내 발사체 순번(owner별). 총 발사 수를 units개 원본에 고르게 나눈다.
            int duplicateIdx = RailgunDiag.NextIndex(owner);
            // Integer division spreads total over the units originals by burst index. Example:
            // with total 5 and units 2, index 0 gets 5*1/2 - 0 = 2 and index 1 gets 10/2 - 5/2 =
            // 3. This depends on the per-burst reset in the FireProjectileBurst patch.
            int extra = (total * (duplicateIdx + 1) / units) - (total * duplicateIdx / units);
            // The original counts as one of its share, so it spawns extra - 1 copies.
            int dup = Mathf.Max(0, extra - 1);

            // 기본 산탄도는 ItemData.m_shared.m_attack.m_projectileAccuracy에서 파생한다.
            // 값이 0 이하일 때만 설정값 RgBaseSpread를 사용한다.
            float raw = item.m_shared?.m_attack?.m_projectileAccuracy ?? 0f;
            float baseSpreadDeg = (raw > 0f) ? raw : Plugin.RgBaseSpread.Value;
            // Level 0 uses RgSpreadAtMin, and level 100 or above uses RgSpreadAt100. Example: base
            // 4°, factors 1 and 0.5, and level 50 give 4 * 0.75 = 3°.
            float t = Mathf.Clamp01(level / 100f);
            float spreadDeg = Mathf.Max(0f, baseSpreadDeg * Mathf.Lerp(Plugin.RgSpreadAtMin.Value, Plugin.RgSpreadAt100.Value, t));

            // The position is captured before the original is set up again, so every duplicate
            // starts where the original was spawned.
            var startPos = proj.transform.position;
            // Only the speed of the game's velocity is kept. Direction comes from aimDir plus
            // spread.
            float speed = velocity.magnitude;
            // 발사자 기준 조준 방향. 원본과 복제본 모두 이 방향에 산탄을 더한다.
            var aimDir = ResolveCenterAimDir(owner);

            _spawningDuplicates = true;
            try
            {
                var mainDir = ApplySpread(aimDir, spreadDeg);
                var mainVel = mainDir * speed;

                // 1) 원본 발사체 재설정
                var hitClone = hitData?.Clone();
                // The original gets its own HitData clone rather than the instance shared with the
                // caller.
                ProjectileAccess.CallSetup(proj, owner, mainVel, -1f, hitClone, item, ammo);
                // Rotation is set explicitly so the original faces its new spread direction.
                proj.transform.rotation = Quaternion.LookRotation(mainDir);

                // 2) 산탄 복제본 N개 생성
                for (int n = 0; n < dup; n++)
                {
                    var pelDir = ApplySpread(aimDir, spreadDeg);
                    // Instantiate copies the original's current state, and CallSetup then
                    // overwrites it with this duplicate's own velocity and hit data.
                    var dupGo = UnityEngine.Object.Instantiate(proj.gameObject, startPos, Quaternion.LookRotation(pelDir));
                    var dupProj = dupGo.GetComponent<Projectile>();
                    if (dupProj == null)
                    {
                        // Projectile이 없는 복제 GameObject 누수 방지
                        ProjectileCleanup.DestroyProjectileObject(dupGo);
                        continue;
                    }
                    // 복제본마다 별도의 HitData 사본을 사용한다.
                    var dupHitData = hitData?.Clone();
                    ProjectileAccess.CallSetup(dupProj, owner, pelDir * speed, -1f, dupHitData, item, ammo);
                }
            }
            finally
            {
                // The flag is cleared in finally so an exception in Setup cannot leave every later
                // projectile unprocessed.
                _spawningDuplicates = false;
            }
        }

        /// <summary>
        /// 발사 순간의 조준 기준 방향.
        /// - owner의 소유자이고 카메라가 있으면: 메인 카메라 forward.
        /// - 그 외: owner.transform.forward.
        /// </summary>
        private static Vector3 ResolveCenterAimDir(Character owner)
        {
            // Camera forward applies only on the owning instance. Elsewhere the character's facing
            // is used.
            if (owner.IsOwner() &&
                GameCamera.instance != null)
                return GameCamera.instance.transform.forward;
            return owner.transform.forward;
        }

        /// <summary>
        /// 주어진 방향에 랜덤 각도(안팎)를 더해 흔들림을 줍니다.
        /// 월드 Up 기준 Yaw(좌우)와 수직축 기준 Pitch(상하) 회전을 무작위로 조합합니다.
        /// </summary>
        private static Vector3 ApplySpread(Vector3 dir, float spreadDeg)
        {
            if (spreadDeg <= 0f) return dir;

            // 물리적으로 "수직한 축"을 구하여 상하 회전의 기준으로 삼음
            var rightRef = Vector3.Cross(dir, Vector3.up);
            // Aiming straight up or down makes the cross product near zero, so world right becomes
            // the pitch axis.
            if (rightRef.sqrMagnitude < 0.0001f) rightRef = Vector3.right;

            var yaw = Quaternion.AngleAxis(UnityEngine.Random.Range(-spreadDeg, spreadDeg), Vector3.up);
            var pitch = Quaternion.AngleAxis(UnityEngine.Random.Range(-spreadDeg, spreadDeg), rightRef);
            // Yaw is applied, then pitch, each up to ±spreadDeg, so a shot can deviate by more
            // than spreadDeg overall.
            return pitch * yaw * dir;
        }
    }

    internal static class RailgunDiag
    {
        private sealed class State { public int NextIdx; }

        // ConditionalWeakTable: Character가 GC될 때 상태가 자동 정리된다.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State> _states =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, State>();

        /// <summary>공격 경계에서 owner의 발사체 순번을 초기화한다.</summary>
        internal static void Reset(Character ch)
        {
            if (ch == null) return;
            // Removing the state makes the next NextIndex return 0.
            _states.Remove(ch);
        }

        /// <summary>
        /// owner별 발사체 순번을 반환하고 1 증가시킨다. 초기화는 Attack.FireProjectileBurst 패치에서 한다.
        /// </summary>
        internal static int NextIndex(Character ch)
        {
            if (ch == null) return 0;
            // The first call for a character creates its state, so the first index is 0.
            var st = _states.GetValue(ch, _ => new State());
            return st.NextIdx++;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class Patch_Humanoid_UnequipItem_Railgun
    {
        // m_weaponLoaded는 Player에만 있으므로 Player가 아니면 건너뛴다.
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                if (!Plugin.RgEnable.Value) return;
                if (item == null) return;
                Player p = __instance as Player;
                if (p == null) return;

                // 현재 장전된 무기가 해제 대상 무기일 때만 처리
                var perch = PlayerWeaponLoadedAccess.GetWeaponLoaded(p);
                // Only the exact item instance that is loaded gets marked. Unequipping another
                // item leaves it alone.
                if (perch == null || !ReferenceEquals(perch, item)) return;
                if (!RailgunFilter.Matches(item)) return;

                // 스킬 레벨 조건 충족 여부 확인
                float level = SkillLevelResolver.GetLevel(p, item, item.m_shared.m_skillType);
                // Below the level threshold no mark is set.
                if (level >= Plugin.RgKeepLoadedLevel.Value)
                {
                    RailgunKeepLoaded.Remember(item);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Patch_Humanoid_UnequipItem_Railgun 예외: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
    internal static class Patch_Player_UpdateWeaponLoading_Railgun
    {
        // 예외 유형별로 최초 1회만 로깅
        private static readonly HashSet<Type> _loggedException = new HashSet<Type>();
        private static bool Prefix(Player __instance, ItemDrop.ItemData weapon, ItemDrop.ItemData ___m_weaponLoaded)
        {
            try
            {
                if (!Plugin.RgEnable.Value) return true; // 원본 실행
                // 장전유지 표식이 있는 대상 무기는 다시 장전 상태로 설정하고 원본 장전 처리를 건너뛴다.
                if (weapon != null && ___m_weaponLoaded != weapon && RailgunFilter.Matches(weapon) && RailgunKeepLoaded.WasRemembered(weapon))
                {
                    // Level is checked again on re-equip, so a skill drop since unequip clears the
                    // mark instead of restoring the load.
                    float level = SkillLevelResolver.GetLevel(__instance, weapon, weapon.m_shared.m_skillType);
                    if (level >= Plugin.RgKeepLoadedLevel.Value)
                    {
                        // If the private setter could not be resolved, this returns false and the
                        // mark is cleared below.
                        if (PlayerWeaponLoadedAccess.TrySetWeaponLoaded(__instance, weapon))
                        {
                            // Harmony skips the game's loading routine when a prefix returns
                            // false.
                            return false; // 원본 UpdateWeaponLoading 차단
                        }
                    }

                    // 조건 미충족 또는 설정 실패 시 표식 제거
                    RailgunKeepLoaded.Forget(weapon);
                }
                return true; // 그 외에는 원본 실행
            }
            catch (Exception e)
            {
                // Add returns false for a type already seen, so each exception type is logged
                // once.
                if (_loggedException.Add(e.GetType()))
                    Plugin.Log.LogError($"Patch_Player_UpdateWeaponLoading_Railgun 예외(최초 1회만 기록): {e}");
                // On any error the game's own loading logic runs.
                return true; // 예외 시 안전 통과
            }
        }
    }

    // 발사 버스트가 시작될 때 owner의 발사체 순번을 초기화한다.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class Patch_Attack_FireProjectileBurst_RailgunDiag
    {
        /// <summary>
        /// Harmony injects the private Attack.m_character field by its triple-underscore name.
        /// </summary>
        private static void Prefix(Humanoid ___m_character)
        {
            try
            {
                // Resetting at burst start makes each burst number its projectiles from 0.
                if (___m_character != null) RailgunDiag.Reset(___m_character);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Patch_Attack_FireProjectileBurst_RailgunDiag 예외: {e}");
            }
        }
    }

    // 게임이 발사체를 설정할 때마다 Railgun 처리를 적용한다.
    // 자체 복제본 설정 중에는 RailgunSystem이 재진입을 막는다.
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class Patch_Projectile_Setup_Railgun
    {
        private static void Postfix(Projectile __instance, Character owner, Vector3 velocity, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            try
            {
                RailgunSystem.OnProjectileSetup(__instance, owner, velocity, hitData, item, ammo);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Patch_Projectile_Setup_Railgun 예외: {e}");
            }
        }
    }
}
