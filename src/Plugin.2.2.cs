/*
 * Records animation triggers for the motion inspector and implements the NatureMend heal around
 * whitelisted weapons. TryIntercept checks the weapon, ownership, special key, registered heal
 * session, cooldown and skill level. It then spends all of the player's eitr, fires an animation
 * trigger and attaches a NatureMendController. StartHeal collects friendly characters around the
 * caster, plays a VFX scaled to the radius and attaches a NatureMendHealSession with the heal
 * total and tick schedule. Per-character state lives in weak tables: active-window and cooldown
 * deadlines for the HUD, plus the registered controller and heal session. VFX prefabs are looked
 * up by configured name, rejected when they carry creature, item or piece components, and stripped
 * of Aoe, Projectile and SpawnAbility components. Each effect is then removed after a fixed delay.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// The postfix runs after every ZSyncAnimation.SetTrigger call, including calls from the game
    /// itself, and records nothing while the inspector is disabled.
    /// </summary>
    [HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger")]
    internal static class Patch_ZSyncAnimation_SetTrigger_MotionInspector
    {
        // 최근 트리거 기록.
        private static void Postfix(ZSyncAnimation __instance, string name)
        {
            if (!Plugin.MiEnable.Value) return;
            MotionInspectorSystem.RecordTrigger(__instance, name);
        }
    }

    internal static class NatureMendFilter
    {
        // 콤마 구분 화이트리스트 파싱 + 활성 무기 판정.

        private static HashSet<string> ParseCsv(string csv)
        {
            // Builds a case-insensitive set; 'Staff_A, staff_b,,' yields Staff_A and staff_b, with
            // blank pieces dropped after trimming.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(csv)) return set;
            foreach (var part in csv.Split(','))
            {
                var trimmed = part.Trim();
                if (trimmed.Length > 0) set.Add(trimmed);
            }
            return set;
        }

        /// <summary>
        /// Matches on the weapon's drop prefab name, not its display name; items without shared
        /// data or a drop prefab never match. The config string is parsed again on each call, so
        /// edits apply at once.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null || weapon.m_dropPrefab == null) return false;
            string key = weapon.m_dropPrefab.name;
            if (string.IsNullOrEmpty(key)) return false;
            return ParseCsv(Plugin.NmWeapons.Value).Contains(key);
        }
    }

    internal static class NatureMendCooldown
    {
        // ---------- 자연 치유 발동창/쿨다운 HUD ----------
        // CooldownHud 용 엔트리 제공 — 발동창 중에는 발동창 게이지, 이후에는 쿨다운 바.

        private sealed class State
        {
            /// <summary>
            /// ReadyAt and ActiveUntil are absolute times on the Now() clock; the durations are
            /// stored so the HUD can show how long each bar is in total.
            /// </summary>
            public double ReadyAt;
            public float CooldownDuration;
            public double ActiveUntil;
            public float ActiveDuration;
            public Sprite Icon;
        }

        private static readonly ConditionalWeakTable<Character, State> _states = new ConditionalWeakTable<Character, State>();

        /// <summary>
        /// Uses network time when ZNet exists, otherwise Unity's local time; every stored deadline
        /// is compared against this same clock.
        /// </summary>
        private static double Now() => (ZNet.instance != null) ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        internal static bool IsOnCooldown(Character c)
        {
            // A character that never started a cooldown is never on cooldown.
            if (!_states.TryGetValue(c, out var s)) return false;
            return Now() < s.ReadyAt;
        }

        internal static void StartActive(Character c, float duration, Sprite icon)
        {
            var s = _states.GetValue(c, _ => new State());
            // Only the active window is set; any earlier ReadyAt is left unchanged.
            s.ActiveUntil = Now() + duration;
            s.ActiveDuration = duration;
            s.Icon = icon;
        }

        internal static void StartCooldown(Character c, float cooldown, Sprite icon)
        {
            var s = _states.GetValue(c, _ => new State());
            // Clearing ActiveUntil ends the active gauge, so CollectEntry switches straight to the
            // cooldown bar.
            s.ActiveUntil = 0;
            s.ReadyAt = Now() + cooldown;
            s.CooldownDuration = cooldown;
            s.Icon = icon;
        }

        /// <summary>
        /// The active window takes precedence over the cooldown. With ActiveUntil 100, ReadyAt 130
        /// and now 97, the entry shows 3 s left of ActiveDuration; at 110 it shows 20 s left of
        /// CooldownDuration; from 130 on there is no entry.
        /// </summary>
        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default(CooldownEntry);
            if (!_states.TryGetValue(c, out var s)) return false;
            double now = Now();
            if (now < s.ActiveUntil)
            {
                float rem = (float)System.Math.Max(0, s.ActiveUntil - now);
                entry = new CooldownEntry { Icon = s.Icon, Remaining = rem, Duration = s.ActiveDuration };
                return true;
            }
            if (now < s.ReadyAt)
            {
                float rem = (float)System.Math.Max(0, s.ReadyAt - now);
                entry = new CooldownEntry { Icon = s.Icon, Remaining = rem, Duration = s.CooldownDuration };
                return true;
            }
            return false;
        }
    }

    internal static class NatureMendLock
    {
        private static readonly ConditionalWeakTable<Character, NatureMendController> _active = new ConditionalWeakTable<Character, NatureMendController>();

        /// <summary>
        /// ConditionalWeakTable.Add throws on an existing key, so any earlier controller for the
        /// character is removed first and then replaced.
        /// </summary>
        internal static void Add(Character ch, NatureMendController ctrl)
        {
            _active.Remove(ch);
            _active.Add(ch, ctrl);
        }

        internal static void Unregister(Character ch)
        {
            _active.Remove(ch);
        }

        /// <summary>
        /// A null character yields false and a null controller.
        /// </summary>
        internal static bool TryGet(Character ch, out NatureMendController ctrl)
        {
            ctrl = null;
            return ch != null && _active.TryGetValue(ch, out ctrl);
        }
    }

    internal static class NatureMendHealLock
    {
        // ---------- 지속 회복 세션 등록 ----------
        // 회복을 구동하는 NatureMendHealSession 을 캐릭터별로 등록 — 등록된 동안 재발동 차단.

        private static readonly ConditionalWeakTable<Character, NatureMendHealSession> _active = new ConditionalWeakTable<Character, NatureMendHealSession>();

        /// <summary>
        /// Same remove-then-add replacement as NatureMendLock, keeping at most one session per
        /// character.
        /// </summary>
        internal static void Add(Character ch, NatureMendHealSession session)
        {
            _active.Remove(ch);
            _active.Add(ch, session);
        }

        internal static void Unregister(Character ch)
        {
            _active.Remove(ch);
        }

        internal static bool TryGet(Character ch, out NatureMendHealSession session)
        {
            session = null;
            return ch != null && _active.TryGetValue(ch, out session);
        }
    }

    internal static class NatureMendSystem
    {
        // 지속 회복 흐름:
        //   - 발동창   : NatureMendController
        //   - 지속 회복 : 메인 VFX + NatureMendHealSession
        //   - 쿨타임   : CooldownHud 에 발동창/쿨다운 바

        private static int _maskChars;
        private const float MainVfxBaseRadius = 5f;
        private const float MainVfxLifetime = 4f;

        /// <summary>
        /// The layer mask is computed on first use and cached; a result of zero is computed again
        /// on the next call.
        /// </summary>
        private static int GetMaskChars()
        {
            if (_maskChars == 0)
                _maskChars = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
            return _maskChars;
        }

        /// <summary>
        /// Returns false while the enable, weapon, owner, player or special-key checks fail. After
        /// that it returns true in every case, including mid-attack, with a heal session
        /// registered, on cooldown, below NmMinLevel or with no eitr, and those cases trigger
        /// nothing.
        /// </summary>
        internal static bool TryIntercept(Humanoid humanoid)
        {
            if (!Plugin.NmEnable.Value) return false;

            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!NatureMendFilter.Matches(weapon)) return false;

            Character ch0 = humanoid;
            // Only the instance that owns the character proceeds.
            if (!ch0.IsOwner()) return false;

            Player player = humanoid as Player;
            if (player == null) return false;

            // 스페셜 키 홀드 중에만 발동 (SpecialInput.Active 가드).
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;
            if (humanoid.InAttack()) return true;
            if (NatureMendHealLock.TryGet((Character)humanoid, out _)) return true;

            if (NatureMendCooldown.IsOnCooldown(ch0) || SkillLimitSystem.ShouldBlock(ch0, "NatureMend")) return true;

            // Level gate is evaluated with the skill name the game itself displays for this weapon.
            float weaponSkillLevel = SkillLevelResolver.GetLevel(player, weapon, weapon.m_shared.m_skillType);
            if (weaponSkillLevel < Plugin.NmMinLevel.Value) return true;

            // The cost is all current eitr: with 60 eitr, 60 is spent and passed on, so the later
            // heal total becomes 60 × NmHealMult.
            float cost = player.GetEitr();
            if (cost <= 0f) return true;

            ((Character)player).UseEitr(cost);
            TriggerNow(player, weapon, weaponSkillLevel, cost);
            return true;
        }

        private static void TriggerNow(Player player, ItemDrop.ItemData weapon, float level, float eitrAmount)
        {
            Character ch = player;
            ZSyncAnimation zAnim = ch.GetZAnim();
            // staff_shield goes through ZSyncAnimation, so the inspector's SetTrigger postfix
            // records it as well.
            zAnim?.SetTrigger("staff_shield");

            // 발동 즉시 아드레날린 VFX 1회 출력.
            SaVfx.PlayAdrenaline1(ch.transform.position);

            GameObject go = player.gameObject;
            // The controller added to the player object carries the weapon, skill level and spent
            // eitr forward from here.
            NatureMendController ctrl = go.AddComponent<NatureMendController>();
            ctrl.Initialize(player, weapon, level, eitrAmount);
        }

        internal static void StartHeal(Player player, ItemDrop.ItemData weapon, float level, float eitrAmount)
        {
            // 지속 회복 진입 — 메인 VFX 출력 + 힐 세션 기동.
            Character ch = player;
            // The radius is floored at 0.5 and used both for the target search and for the VFX
            // size.
            float radius = Mathf.Max(0.5f, Plugin.NmRadius.Value);

            // 타깃 목록을 메인 VFX 출력 전에 빌드.
            List<Character> targets = BuildTargetList(player, radius);

            PlayMainVfx(ch.transform.position, radius);

            // Heal total is spent eitr × NmHealMult, with negatives clamped to 0; e.g. 60 eitr at
            // 0.5 gives 30, spread over at least one tick spaced at least 0.05 s apart.
            float total = Mathf.Max(0f, eitrAmount) * Mathf.Max(0f, Plugin.NmHealMult.Value);
            int ticks = Mathf.Max(1, Plugin.NmTicks.Value);
            float interval = Mathf.Max(0.05f, Plugin.NmTickInterval.Value);

            // The weapon's first icon is used for the HUD entry, or null when it has none.
            Sprite icon = (weapon.m_shared != null && weapon.m_shared.m_icons != null && weapon.m_shared.m_icons.Length > 0)
                ? weapon.m_shared.m_icons[0] : null;

            GameObject go = player.gameObject;
            NatureMendHealSession session = go.AddComponent<NatureMendHealSession>();
            session.Initialize(ch, targets, total, ticks, interval, icon);
        }

        private static List<Character> BuildTargetList(Player caster, float radius)
        {
            Character casterC = caster;
            // The caster is always first in the list, and its GameObject is pre-marked as seen so
            // its own colliders are not added again.
            var list = new List<Character> { casterC };
            var seen = new HashSet<GameObject> { caster.gameObject };

            Vector3 origin = casterC.transform.position;
            // Uses the shared 64-slot static buffer; overlaps beyond 64 colliders are not
            // reported.
            int hitCount = Physics.OverlapSphereNonAlloc(origin, Mathf.Max(0.1f, radius), _hitBuf, GetMaskChars(), QueryTriggerInteraction.UseGlobal);
            for (int i = 0; i < hitCount; i++)
            {
                Collider col = _hitBuf[i];
                if (col == null) continue;
                GameObject go = Projectile.FindHitObject(col);
                // Several colliders of one character resolve to the same hit object, so the seen
                // set lets each object through only once.
                if (go == null || !seen.Add(go)) continue;
                Character hit = go.GetComponentInParent<Character>();
                if (hit == null || hit == casterC) continue;
                if (!IsFriendlyTarget(casterC, hit)) continue;
                list.Add(hit);
            }

            return list;
        }

        /// <summary>
        /// Checks run in order: dead targets never qualify, players follow NmHealPlayers, tamed
        /// creatures always qualify, then anything BaseAI does not count as an enemy of the caster.
        /// </summary>
        private static bool IsFriendlyTarget(Character caster, Character target)
        {
            if (target.IsDead()) return false;
            if (target.IsPlayer()) return Plugin.NmHealPlayers.Value;
            if (target.IsTamed()) return true;
            if (!BaseAI.IsEnemy(caster, target)) return true;
            return false;
        }

        private static void PlayMainVfx(Vector3 pos, float radius)
        {
            GameObject prefab = NatureMendVfxSafety.Resolve(Plugin.NmVfx.Value);
            if (prefab == null) return;
            GameObject vfx = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            NatureMendVfxSafety.StripJudgmentComponents(vfx);
            // 메인 VFX 크기: NmVfxScale × (회복 반지름 / 기준 반지름).
            float vfxFactor = Mathf.Max(0.05f, Plugin.NmVfxScale.Value) * (Mathf.Max(0.5f, radius) / MainVfxBaseRadius);
            // E.g. NmVfxScale 1 and radius 10 give 1 × 10 / 5 = 2, doubling the prefab's own
            // scale.
            vfx.transform.localScale *= vfxFactor;
            NatureMendVfxCleanup cleanup = vfx.AddComponent<NatureMendVfxCleanup>();
            // Removed after MainVfxLifetime seconds by its cleanup component.
            cleanup.Begin(MainVfxLifetime);
        }

        internal static void PlayTickVfx(Character target)
        {
            GameObject prefab = NatureMendVfxSafety.Resolve(Plugin.NmTickVfx.Value);
            if (prefab == null) return;
            // Tick effects appear at the target's center point at half scale and are removed after
            // 1.5 s.
            GameObject vfx = UnityEngine.Object.Instantiate(prefab, target.GetCenterPoint(), Quaternion.identity);
            NatureMendVfxSafety.StripJudgmentComponents(vfx);
            vfx.transform.localScale *= 0.5f;
            NatureMendVfxCleanup cleanup = vfx.AddComponent<NatureMendVfxCleanup>();
            cleanup.Begin(1.5f);
        }

        private static readonly Collider[] _hitBuf = new Collider[64];
    }

    internal sealed class NatureMendVfxCleanup : MonoBehaviour
    {
        internal void Begin(float delay)
        {
            // Schedules a single DoCleanup call after delay seconds.
            Invoke(nameof(DoCleanup), delay);
        }

        private void DoCleanup()
        {
            ProjectileCleanup.DestroyProjectileObject(gameObject);
        }
    }

    internal static class NatureMendVfxSafety
    {
        internal static bool IsDangerousPrefab(GameObject prefab)
        {
            // Only the prefab's root object is checked; any one of these components there makes
            // the prefab unusable as a VFX.
            if (prefab.GetComponent<Character>() != null) return true;
            if (prefab.GetComponent<Humanoid>() != null) return true;
            if (prefab.GetComponent<BaseAI>() != null) return true;
            if (prefab.GetComponent<ItemDrop>() != null) return true;
            if (prefab.GetComponent<Piece>() != null) return true;
            return false;
        }

        internal static void StripJudgmentComponents(GameObject go)
        {
            // Inactive children are included; Destroy removes the components at the end of the
            // frame rather than immediately.
            foreach (Aoe a in go.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.Destroy(a);
            foreach (Projectile p in go.GetComponentsInChildren<Projectile>(true)) UnityEngine.Object.Destroy(p);
            foreach (SpawnAbility s in go.GetComponentsInChildren<SpawnAbility>(true)) UnityEngine.Object.Destroy(s);
        }

        internal static GameObject Resolve(string prefabName)
        {
            // Null or empty names and a missing ZNetScene return null without a warning.
            if (string.IsNullOrEmpty(prefabName)) return null;
            if (ZNetScene.instance == null) return null;

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                // HashSet.Add is true only the first time, so each missing or rejected name is
                // logged once per session.
                if (_warnedNotFound.Add(prefabName))
                    Plugin.Log.LogWarning($"[NatureMend] VFX 프리팹 '{prefabName}'을 못 찾음 — VFX 없이 회복만 진행.");
                return null;
            }
            if (IsDangerousPrefab(prefab))
            {
                if (_warnedDangerous.Add(prefabName))
                    Plugin.Log.LogWarning($"[NatureMend] VFX 프리팹 '{prefabName}'은 몬스터/아이템/건축물로 판정돼 거부 — VFX 없이 회복만 진행.");
                return null;
            }
            return prefab;
        }

        private static readonly HashSet<string> _warnedNotFound = new HashSet<string>();
        private static readonly HashSet<string> _warnedDangerous = new HashSet<string>();
    }
}
