/*
 * Implements the NatureMend staff ability. TryIntercept checks config, weapon, ownership, input,
 * cooldown, skill level and eitr. It then spends all current eitr, fires the shield animation and
 * attaches a NatureMendController to the player. StartHeal gathers the caster plus friendly
 * characters in radius, plays the area effect and attaches a NatureMendHealSession with the total
 * heal, tick count and interval. Per-character state lives in weak tables: NatureMendCooldown
 * holds the active and cooldown timers read by CollectEntry, and the two lock classes map a
 * character to its running controller or heal session. Effect prefabs are resolved by name and
 * rejected if they carry gameplay components. Area, projectile and spawn components are stripped
 * from them, and they are destroyed after a fixed lifetime.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin;

internal static class NatureMendCooldown
{
    /// <summary>
    /// Holds both phases for one character as absolute end times on the Now() clock, plus their
    /// full durations, so a display can show remaining time against the total.
    /// </summary>
    private sealed class State
    {
        public double ReadyAt;
        public float CooldownDuration;
        public double ActiveUntil;
        public float ActiveDuration;
        public Sprite Icon;
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State>
        _states = new();

    /// <summary>
    /// Uses ZNet's network time when ZNet exists, otherwise local Unity time.
    /// </summary>
    private static double Now() =>
        ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

    internal static bool IsOnCooldown(Character c)
    {
        // Checks only ReadyAt. A character that is in the active phase but has no cooldown started
        // is not reported as on cooldown.
        if (!_states.TryGetValue(c, out var s)) return false;
        return Now() < s.ReadyAt;
    }

    internal static void StartActive(Character c, float duration, Sprite icon)
    {
        // Creates the state on first use; an existing ReadyAt is left untouched.
        var s = _states.GetValue(c, _ => new State());
        s.ActiveUntil = Now() + duration;
        s.ActiveDuration = duration;
        s.Icon = icon;
    }

    internal static void StartCooldown(Character c, float cooldown, Sprite icon)
    {
        var s = _states.GetValue(c, _ => new State());
        // Clearing ActiveUntil ends the active phase, so CollectEntry switches to the cooldown
        // entry at once.
        s.ActiveUntil = 0;
        s.ReadyAt = Now() + cooldown;
        s.CooldownDuration = cooldown;
        s.Icon = icon;
    }

    internal static bool CollectEntry(Character c, out CooldownEntry entry)
    {
        entry = default;
        if (!_states.TryGetValue(c, out var s)) return false;

        var now = Now();
        // The active phase takes precedence over the cooldown. For example, an active phase
        // started at time 10 for 6 s yields 4 s remaining out of 6 at time 12. Once both times
        // have passed, the method returns false and no entry is produced.
        if (now < s.ActiveUntil)
        {
            var remaining = (float)Math.Max(0, s.ActiveUntil - now);
            entry = new CooldownEntry
                { Icon = s.Icon, Remaining = remaining, Duration = s.ActiveDuration };
            return true;
        }

        if (now < s.ReadyAt)
        {
            var remaining = (float)Math.Max(0, s.ReadyAt - now);
            entry = new CooldownEntry
                { Icon = s.Icon, Remaining = remaining, Duration = s.CooldownDuration };
            return true;
        }

        return false;
    }
}

internal static class NatureMendLock
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, NatureMendController>
        _active = new();

    internal static void Add(Character ch, NatureMendController ctrl)
    {
        // ConditionalWeakTable.Add throws when the key already exists. Removing first lets a new
        // registration replace the old one.
        _active.Remove(ch);
        _active.Add(ch, ctrl);
    }

    internal static void Unregister(Character ch) => _active.Remove(ch);

    internal static bool TryGet(Character ch, out NatureMendController ctrl)
    {
        ctrl = null;
        // Null is checked first because the table does not accept a null key.
        return ch != null && _active.TryGetValue(ch, out ctrl);
    }
}

internal static class NatureMendHealLock
{
    /// <summary>
    /// TryIntercept consults this table to refuse a new cast while a heal session is registered for
    /// the caster.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, NatureMendHealSession>
        _active = new();

    internal static void Add(Character ch, NatureMendHealSession session)
    {
        _active.Remove(ch);
        _active.Add(ch, session);
    }

    internal static void Unregister(Character ch) => _active.Remove(ch);

    internal static bool TryGet(Character ch, out NatureMendHealSession session)
    {
        session = null;
        return ch != null && _active.TryGetValue(ch, out session);
    }
}

internal static class NatureMendSystem
{
    /// <summary>
    /// Computed on first use; 0 means not yet computed.
    /// </summary>
    private static int _maskChars;
    /// <summary>
    /// Shared query buffer. Each overlap query returns at most 64 colliders, and any beyond that
    /// are ignored.
    /// </summary>
    private static readonly Collider[] _hitBuf = new Collider[64];
    /// <summary>
    /// The main effect has scale factor 1 at a 5 m radius.
    /// </summary>
    private const float MainVfxBaseRadius = 5f;
    private const float MainVfxLifetime = 4f;

    private static int GetMaskChars()
    {
        if (_maskChars == 0)
            _maskChars = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
        return _maskChars;
    }

    /// <summary>
    /// Returns false when the ability doesn't apply: disabled, wrong weapon, not the owner, not a
    /// player, or special input not active. Once those match it returns true, even when the cast is
    /// then refused for an ongoing attack, a running heal, cooldown, skill limit, low level or no
    /// eitr.
    /// </summary>
    internal static bool TryIntercept(Humanoid humanoid)
    {
        if (!Plugin.NmEnable.Value) return false;

        var weapon = humanoid.GetCurrentWeapon();
        if (!NatureMendFilter.Matches(weapon)) return false;

        var self = (Character)humanoid;
        if (!self.IsOwner()) return false;

        var player = humanoid as Player;
        if (player == null) return false;

        // With a special key configured, the ability fires only while SpecialInput is active. With
        // KeyCode.None this check is skipped.
        if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;

        if (humanoid.InAttack()) return true;

        if (NatureMendHealLock.TryGet(self, out _)) return true;
        if (NatureMendCooldown.IsOnCooldown(self) || SkillLimitSystem.ShouldBlock(self, "NatureMend")) return true;

        var level = SkillLevelResolver.GetLevel(player, weapon, weapon.m_shared.m_skillType);
        if (level < Plugin.NmMinLevel.Value) return true;

        var eitr = player.GetEitr();
        if (eitr <= 0f) return true;

        // Spends all current eitr and passes the amount on, so the heal scales with the mana
        // spent. For example, 80 eitr with NmHealMult 0.5 gives 40 total heal.
        player.UseEitr(eitr);
        TriggerNow(player, weapon, level, eitr);
        return true;
    }

    private static void TriggerNow(Player player, ItemDrop.ItemData weapon, float level, float eitrAmount)
    {
        var self = (Character)player;
        var anim = self.GetZAnim();

        anim?.SetTrigger("staff_shield");
        SaVfx.PlayAdrenaline1(self.transform.position);

        var host = player.gameObject;
        // The controller lives on the player's GameObject and receives the level and eitr amount
        // for the later heal.
        var ctrl = host.AddComponent<NatureMendController>();
        ctrl.Initialize(player, weapon, level, eitrAmount);
    }

    internal static void StartHeal(Player player, ItemDrop.ItemData weapon, float level, float eitrAmount)
    {
        var self = (Character)player;
        // The radius is clamped to at least 0.5.
        var radius = Mathf.Max(0.5f, Plugin.NmRadius.Value);

        var targets = BuildTargetList(player, radius);

        PlayMainVfx(self.transform.position, radius);

        var totalHeal = Mathf.Max(0f, eitrAmount) * Mathf.Max(0f, Plugin.NmHealMult.Value);
        // At least one tick, spaced at least 0.05 s apart.
        var ticks = Mathf.Max(1, Plugin.NmTicks.Value);
        var interval = Mathf.Max(0.05f, Plugin.NmTickInterval.Value);
        // The weapon's first icon, or null when it has none.
        var icon = weapon.m_shared?.m_icons is { Length: > 0 } ? weapon.m_shared.m_icons[0] : null;

        var host = player.gameObject;
        var session = host.AddComponent<NatureMendHealSession>();
        session.Initialize(self, targets, totalHeal, ticks, interval, icon);
    }

    private static List<Character> BuildTargetList(Player caster, float radius)
    {
        var self = (Character)caster;
        // The caster is always the first target, whatever the friendliness rules. Seeding seen
        // with the caster's object skips its own colliders.
        var list = new List<Character> { self };
        var seen = new HashSet<GameObject> { caster.gameObject };

        var center = self.transform.position;
        var n = Physics.OverlapSphereNonAlloc(center, Mathf.Max(0.1f, radius),
            _hitBuf, GetMaskChars(), QueryTriggerInteraction.UseGlobal);

        for (var i = 0; i < n; i++)
        {
            var col = _hitBuf[i];
            if (col == null) continue;

            var hit = Projectile.FindHitObject(col);
            // FindHitObject maps a collider to its hit object. The seen set keeps several
            // colliders on one character from adding it twice.
            if (hit == null || !seen.Add(hit)) continue;

            var ch = hit.GetComponentInParent<Character>();
            if (ch == null || ch == self) continue;
            if (!IsFriendlyTarget(self, ch)) continue;

            list.Add(ch);
        }

        return list;
    }

    /// <summary>
    /// Dead characters are excluded. Players depend only on NmHealPlayers and never reach the enemy
    /// check. Tamed creatures always qualify, and the rest qualify only if BaseAI doesn't count
    /// them as the caster's enemy.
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
        var prefab = NatureMendVfxSafety.Resolve(Plugin.NmVfx.Value);
        // With no usable prefab the heal still goes ahead, just without the effect.
        if (prefab == null) return;

        var vfx = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        // Removes area, projectile and spawn components so the spawned copy keeps none of those
        // behaviours.
        NatureMendVfxSafety.StripJudgmentComponents(vfx);

        // Scales with both config and radius. NmVfxScale 1 and radius 10 give 1 × 10 / 5 = 2 times
        // the prefab scale.
        var scaleMul = Mathf.Max(0.05f, Plugin.NmVfxScale.Value) *
                       (Mathf.Max(0.5f, radius) / MainVfxBaseRadius);
        vfx.transform.localScale *= scaleMul;

        var cleanup = vfx.AddComponent<NatureMendVfxCleanup>();
        cleanup.Begin(MainVfxLifetime);
    }

    internal static void PlayTickVfx(Character target)
    {
        var prefab = NatureMendVfxSafety.Resolve(Plugin.NmTickVfx.Value);
        if (prefab == null) return;

        // The tick effect appears at the target's center point at half scale and is removed after
        // 1.5 s.
        var vfx = UnityEngine.Object.Instantiate(prefab, target.GetCenterPoint(), Quaternion.identity);
        NatureMendVfxSafety.StripJudgmentComponents(vfx);
        vfx.transform.localScale *= 0.5f;

        var cleanup = vfx.AddComponent<NatureMendVfxCleanup>();
        cleanup.Begin(1.5f);
    }
}

internal sealed class NatureMendVfxCleanup : MonoBehaviour
{
    /// <summary>
    /// Schedules destruction through ProjectileCleanup after the given delay in seconds.
    /// </summary>
    internal void Begin(float delay) => Invoke(nameof(DoCleanup), delay);
    private void DoCleanup() => ProjectileCleanup.DestroyProjectileObject(gameObject);
}

internal static class NatureMendVfxSafety
{
    /// <summary>
    /// Each missing or rejected prefab name is warned about only once.
    /// </summary>
    private static readonly HashSet<string> _warnedNotFound = new();
    private static readonly HashSet<string> _warnedDangerous = new();

    /// <summary>
    /// Rejects prefabs that carry character, AI, item or building components.
    /// </summary>
    internal static bool IsDangerousPrefab(GameObject prefab) =>
        prefab.GetComponent<Character>() != null ||
        prefab.GetComponent<Humanoid>() != null ||
        prefab.GetComponent<BaseAI>() != null ||
        prefab.GetComponent<ItemDrop>() != null ||
        prefab.GetComponent<Piece>() != null;

    internal static void StripJudgmentComponents(GameObject go)
    {
        // Inactive children are included, so disabled components are removed too.
        foreach (var aoe in go.GetComponentsInChildren<Aoe>(true))
            UnityEngine.Object.Destroy(aoe);
        foreach (var proj in go.GetComponentsInChildren<Projectile>(true))
            UnityEngine.Object.Destroy(proj);
        foreach (var spawn in go.GetComponentsInChildren<SpawnAbility>(true))
            UnityEngine.Object.Destroy(spawn);
    }

    internal static GameObject Resolve(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return null;
        // Prefab lookup needs ZNetScene; before it exists the result is always null.
        if (ZNetScene.instance == null) return null;

        var prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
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
}
