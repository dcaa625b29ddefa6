/*
 * Shared plumbing for weapon special attacks: it marks key-triggered attack starts, reports
 * whether the held weapon's special is cooling down, reads private attack fields through
 * reflection, tracks per-character cooldowns, draws a strip of cooldown slots on the game HUD, and
 * decides when a two-handed club starts or continues a spinning sweep. A sweep start checks
 * ownership, weapon group, an already running controller, skill level and cooldown, in that order,
 * before it hands the attack to the controller. Stamina scaling changes the shared
 * secondary-attack template, so BeginStaminaScale and EndStaminaScale must surround the
 * StartAttack call as a pair.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Splatform;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using System.Runtime.CompilerServices;

namespace SpecialAttackPlugin;

/// <summary>
/// Active is set before StartAttack so that code running inside that call can tell the attack came
/// from the key. It is reset only when the start fails; after a successful start it stays true,
/// because this class never clears it.
/// </summary>
internal static class SpecialInput
{
    internal static bool Active;
    internal static bool BlockMeleeDamage;
    internal static void TriggerFromKey(Humanoid humanoid)
    {
        Active = true;
        bool triggered = humanoid.StartAttack(null, true);
        if (!triggered)
            Active = false;
    }
}

internal static class SpecialCooldownHelper
{
    /// <summary>
    /// The first filter that matches decides the result, so a weapon matching several filters
    /// reports only the earlier one's cooldown. A null weapon or one without shared data counts as
    /// ready. The railgun check is keyed by the weapon, while every other check is keyed by the
    /// character.
    /// </summary>
    internal static bool IsOnCooldown(Character ch, ItemDrop.ItemData weapon)
    {
        if (weapon?.m_shared == null) return false;
        if (WeaponFilter.Matches(weapon)) return SpinningSweepCooldown.CollectEntry(ch, out _);
        if (ConcussionBlowFilter.Matches(weapon)) return ConcussionBlowCooldown.CollectEntry(ch, out _);
        if (SmokeVanishFilter.Matches(weapon)) return SmokeVanishCooldown.CollectEntry(ch, out _);
        if (AftershockFilter.Matches(weapon)) return AftershockCooldown.CollectEntry(ch, out _);
        if (CrescentWaveFilter.Matches(weapon)) return CrescentWaveCooldown.IsOnCooldown(ch);
        if (QuadSlashFilter.Matches(weapon)) return QuadSlashCooldown.CollectEntry(ch, out _);
        if (ImpactBurstFilter.Matches(weapon)) return ImpactBurstCooldown.CollectEntry(ch, out _);
        if (SwordChainFilter.Matches(weapon)) return SwordChainCooldown.IsOnCooldown(ch);
        if (SpearPinFilter.Matches(weapon)) return SpearPinCooldown.CollectEntry(ch, out _);
        if (SpiralThrustFilter.Matches(weapon)) return SpiralThrustCooldown.CollectEntry(ch, out _);
        if (HatchetHookFilter.Matches(weapon)) return HatchetHookCooldown.CollectEntry(ch, out _);
        if (TranquilizerBoltFilter.Matches(weapon)) return TranquilizerBoltCooldown.CollectEntry(ch, out _);
        if (MagicBoltFilter.Matches(weapon)) return RepulseCooldown.IsOnCooldown(ch);
        // 铁炮
        if (RailgunFilter.Matches(weapon)) return StormFieldWeaponCooldown.IsOnCooldown(weapon);
        // 冰息
        if (GlacialBreathFilter.Matches(weapon)) return GlacialBreathCooldown.CollectEntry(ch, out _);
        // 自然治疗
        if (NatureMendFilter.Matches(weapon)) return NatureMendCooldown.CollectEntry(ch, out _);
        return false;
    }
}

/// <summary>
/// Each member is looked up once, when the type initializes. If a lookup finds nothing, the stored
/// info is null, and the ?. calls make the getters return null, or false for the bool getter,
/// instead of throwing.
/// </summary>
internal static class ValheimAccess
{
    internal static readonly FieldInfo AttackWeaponField = AccessTools.Field(typeof(Attack), "m_weapon");
    internal static readonly FieldInfo HumanoidCurrentAttackField = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
    internal static readonly MethodInfo AttackGetOriginMethod = AccessTools.Method(typeof(Attack), "GetAttackOrigin");
    internal static readonly FieldInfo AttackCharacterField = AccessTools.Field(typeof(Attack), "m_character");
    internal static readonly FieldInfo HumanoidCurrentAttackIsSecondaryField = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");
    internal static ItemDrop.ItemData GetWeapon(Attack attack) => AttackWeaponField?.GetValue(attack) as ItemDrop.ItemData;
    internal static Attack GetCurrentAttack(Humanoid h) => HumanoidCurrentAttackField?.GetValue(h) as Attack;
    internal static Transform GetAttackOrigin(Attack attack) => AttackGetOriginMethod?.Invoke(attack, null) as Transform;
    internal static Humanoid GetCharacter(Attack attack) => AttackCharacterField?.GetValue(attack) as Humanoid;
    /// <summary>
    /// This is true only when the field holds a boxed true; a missing field or a non-bool value
    /// gives false.
    /// </summary>
    internal static bool GetCurrentAttackIsSecondary(Humanoid h) => HumanoidCurrentAttackIsSecondaryField?.GetValue(h) is bool b && b;
}

/// <summary>
/// The ConditionalWeakTable keys by character without keeping the character alive. Times use ZNet
/// network seconds when a ZNet instance exists and Unity time otherwise, so TryConsume and
/// CollectEntry compare against the same clock.
/// </summary>
internal static class SpinningSweepCooldown
{
    private sealed class State { public double ReadyAt; public float Duration; public Sprite Icon; }
    private static readonly ConditionalWeakTable<Character, State> _states = new();

    /// <summary>
    /// A cooldown of zero or less always succeeds and records nothing. For example, with a 10 s
    /// cooldown consumed at now=100, ReadyAt becomes 110: a call at 105 returns false, and one at
    /// 110 succeeds and re-arms.
    /// </summary>
    internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
    {
        if (cooldown <= 0f) return true;
        State st = _states.GetValue(c, _ => new State());
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        if (now < st.ReadyAt) return false;
        st.ReadyAt = now + cooldown; st.Duration = cooldown; st.Icon = icon;
        return true;
    }

    /// <summary>
    /// This returns false for a character that never consumed, and false once the remaining time
    /// has reached zero. That lets callers treat true as "still cooling down".
    /// </summary>
    internal static bool CollectEntry(Character c, out CooldownEntry entry)
    {
        entry = default;
        if (!_states.TryGetValue(c, out State st)) return false;
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        float remaining = (float)Math.Max(0.0, st.ReadyAt - now);
        if (remaining <= 0f) return false;
        entry = new CooldownEntry { Icon = st.Icon, Remaining = remaining, Duration = st.Duration };
        return true;
    }
}

internal static class CooldownHud
{
    /// <summary>
    /// One HUD cell made of a background, a centred icon, a radial darkening overlay, a centre
    /// countdown label and a small bottom-right corner label.
    /// </summary>
    private sealed class Slot
    {
        internal GameObject Root;
        internal Image Bg, Icon, Overlay;
        internal TMP_Text Label, Corner;
        /// <summary>
        /// Unity-destroyed objects compare equal to null, so this turns false once the HUD
        /// hierarchy is torn down, and EnsureHud then rebuilds.
        /// </summary>
        internal bool IsValid => Root != null && Bg != null && Icon != null && Overlay != null && Label != null && Corner != null;
        internal void Set(CooldownEntry e)
        {
            Root.SetActive(true);
            Bg.color = e.Highlighted ? BgFilledHighlight : BgFilled;
            Icon.sprite = e.Icon; Icon.enabled = e.Icon != null;
            if (e.Icon != null) Icon.color = Color.white;
            Overlay.enabled = true;
            Overlay.color = new Color(0f, 0f, 0f, 0.58f);
            // An override label replaces the countdown and draws the overlay full.
            if (!string.IsNullOrEmpty(e.OverrideLabel)) { Overlay.fillAmount = 1f; Label.text = e.OverrideLabel; }
            else
            {
                // The fill is the fraction of the cooldown still left. A duration near zero gives
                // no overlay rather than a division by zero.
                float total = e.Duration > 0.001f ? Mathf.Clamp01(e.Remaining / e.Duration) : 0f;
                Overlay.fillAmount = total;
                // Seconds round up, and 60 or more switch to rounded-up minutes. For example, 75.2
                // s gives 76, then ceil(76/60)=2, shown as "2m"; 59.1 s gives 60, shown as "1m";
                // 4.3 s shows "5".
                int sec = Mathf.CeilToInt(e.Remaining);
                Label.text = sec >= 60 ? $"{Mathf.CeilToInt(sec / 60f)}m" : sec.ToString();
            }
            bool hasCorner = !string.IsNullOrEmpty(e.CornerLabel);
            Corner.enabled = hasCorner;
            if (hasCorner) Corner.text = e.CornerLabel;
        }
        internal void Hide()
        {
            if (Root != null && Root.activeSelf) Root.SetActive(false);
        }
    }

    private static readonly Color BgFilled = new(0f, 0f, 0f, 0.48f);
    private static readonly Color BgEmpty = new(0f, 0f, 0f, 0.20f);
    private static readonly Color BgFilledHighlight = new(0.55f, 0.45f, 0.10f, 0.60f);
    private const float SlotSize = 42f, SlotGap = 4f;
    private const int MaxSlots = 8;
    private static GameObject _root;
    private static RectTransform _rootRect;
    private static bool _built;
    private static readonly List<Slot> _slots = new();
    private static readonly List<CooldownEntry> _entries = new();

    /// <summary>
    /// This only draws for the local player while the game HUD exists, and hides otherwise. Slots
    /// are filled in entry order, and since the loop runs over the fixed slots, entries past
    /// MaxSlots are not drawn. If EnsureHud could not build (no font found), nothing is shown this
    /// frame.
    /// </summary>
    internal static void Update(Player player)
    {
        if (player == null || player != Player.m_localPlayer || Hud.instance == null || Hud.instance.m_rootObject == null)
        { HideAll(); return; }
        CollectEntries(player, player.GetCurrentWeapon());
        if (_entries.Count == 0) { HideAll(); return; }
        EnsureHud();
        if (!_built) return;
        ApplyPosition();
        _root.SetActive(true);
        for (int i = 0; i < _slots.Count; i++)
        {
            if (i < _entries.Count) _slots[i].Set(_entries[i]);
            else _slots[i].Hide();
        }
    }

    /// <summary>
    /// The list is rebuilt from scratch on every call, and the order of these checks is the
    /// left-to-right slot order. The storm-field weapon helper may append its own entries directly
    /// into the shared list.
    /// </summary>
    private static void CollectEntries(Character ch, ItemDrop.ItemData heldWeapon)
    {
        _entries.Clear();
        if (SpinningSweepCooldown.CollectEntry(ch, out CooldownEntry e1)) _entries.Add(e1);
        if (ConcussionBlowCooldown.CollectEntry(ch, out CooldownEntry e2)) _entries.Add(e2);
        if (QuadSlashCooldown.CollectEntry(ch, out CooldownEntry e3)) _entries.Add(e3);
        if (SmokeVanishCooldown.CollectEntry(ch, out CooldownEntry e4)) _entries.Add(e4);
        if (AftershockCooldown.CollectEntry(ch, out CooldownEntry e5)) _entries.Add(e5);
        if (ImpactBurstCooldown.CollectEntry(ch, out CooldownEntry e6)) _entries.Add(e6);
        if (SpearPinCooldown.CollectEntry(ch, out CooldownEntry e7)) _entries.Add(e7);
        if (SwordChainCooldown.CollectEntry(ch, out CooldownEntry e8)) _entries.Add(e8);
        if (SpiralThrustCooldown.CollectEntry(ch, out CooldownEntry e9)) _entries.Add(e9);
        if (CrescentWaveCooldown.CollectEntry(ch, out CooldownEntry e10)) _entries.Add(e10);
        if (HatchetHookCooldown.CollectEntry(ch, out CooldownEntry e11)) _entries.Add(e11);
        if (DashCooldown.CollectEntry(ch, out CooldownEntry e12)) _entries.Add(e12);
        if (TranquilizerBoltCooldown.CollectEntry(ch, out CooldownEntry e13)) _entries.Add(e13);
        if (HuntersVolleyCooldown.CollectEntry(ch, out CooldownEntry e14)) _entries.Add(e14);
        if (DoomFistCooldown.CollectEntry(ch, out CooldownEntry e15)) _entries.Add(e15);
        if (RepulseCooldown.CollectEntry(ch, out CooldownEntry e16)) _entries.Add(e16);
        StormFieldWeaponCooldown.CollectHudEntries(ch as Player, heldWeapon, _entries);
        if (GlacialBreathCooldown.CollectEntry(ch, out CooldownEntry glacial)) _entries.Add(glacial);
        if (NatureMendCooldown.CollectEntry(ch, out CooldownEntry natureMend)) _entries.Add(natureMend);
    }

    private static void HideAll() { if (_root != null && _root.activeSelf) _root.SetActive(false); }

    /// <summary>
    /// The early return keeps the existing hierarchy while its first slot is still alive. Otherwise
    /// everything is destroyed and rebuilt under the current HUD root.
    /// </summary>
    private static void EnsureHud()
    {
        if (_built && _root != null && _slots.Count > 0 && _slots[0].IsValid) return;
        Reset();
        TMP_Text fontSource = ResolveFontSource();
        if (fontSource == null) return;
        _root = new GameObject("SA_CooldownHud");
        _root.SetActive(false);
        _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
        _rootRect = _root.AddComponent<RectTransform>();
        _rootRect.anchorMin = Vector2.zero;
        _rootRect.anchorMax = Vector2.zero;
        // The anchors at the bottom-left corner make anchoredPosition measure from that corner,
        // and the left-middle pivot makes the strip grow rightward from that point.
        _rootRect.pivot = new Vector2(0f, 0.5f);
        HorizontalLayoutGroup layout = _root.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = SlotGap;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        // The layout group lines the slots up with SlotGap spacing, and the fitter sizes the root
        // to its children, so hidden slots take no width.
        ContentSizeFitter fitter = _root.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        for (int i = 0; i < MaxSlots; i++) _slots.Add(CreateSlot(_root.transform, fontSource));
        _built = true;
    }

    private static void Reset()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null; _rootRect = null; _slots.Clear(); _built = false;
    }

    /// <summary>
    /// HudX and HudY are clamped to 0..1 and used as fractions of the parent size. For example, a
    /// 1920x1080 parent with HudX 0.5 and HudY 0.1 gives a position of (960, 108) from the
    /// bottom-left.
    /// </summary>
    private static void ApplyPosition()
    {
        if (_rootRect == null) return;
        RectTransform parent = _rootRect.parent as RectTransform;
        Vector2 size = parent != null ? parent.rect.size : new Vector2(Screen.width, Screen.height);
        _rootRect.anchoredPosition = new Vector2(size.x * Mathf.Clamp01(Plugin.HudX.Value), size.y * Mathf.Clamp01(Plugin.HudY.Value));
    }

    private static Slot CreateSlot(Transform parent, TMP_Text font)
    {
        GameObject go = new GameObject("SA_Slot");
        go.transform.SetParent(parent, false); go.SetActive(false);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(SlotSize, SlotSize);
        LayoutElement le = go.AddComponent<LayoutElement>();
        le.preferredWidth = SlotSize; le.preferredHeight = SlotSize;
        Image bg = go.AddComponent<Image>();
        bg.color = BgEmpty; bg.raycastTarget = false;
        GameObject iconGo = new GameObject("Icon");
        iconGo.transform.SetParent(go.transform, false);
        RectTransform ir = iconGo.AddComponent<RectTransform>();
        ir.anchorMin = new Vector2(0.5f, 0.5f); ir.anchorMax = new Vector2(0.5f, 0.5f);
        ir.pivot = new Vector2(0.5f, 0.5f); ir.sizeDelta = new Vector2(36f, 36f);
        Image icon = iconGo.AddComponent<Image>();
        icon.preserveAspect = true; icon.raycastTarget = false;
        GameObject ovGo = new GameObject("Overlay");
        ovGo.transform.SetParent(go.transform, false);
        RectTransform ov = ovGo.AddComponent<RectTransform>();
        ov.anchorMin = Vector2.zero; ov.anchorMax = Vector2.one;
        ov.offsetMin = ov.offsetMax = Vector2.zero;
        Image overlay = ovGo.AddComponent<Image>();
        overlay.color = new Color(0f, 0f, 0f, 0.58f);
        // In Unity's Radial360 fill, origin 2 is the top. With anticlockwise fill, the dark sector
        // starts at twelve o'clock and shrinks as fillAmount drops.
        overlay.type = Image.Type.Filled; overlay.fillMethod = Image.FillMethod.Radial360;
        overlay.fillOrigin = 2; overlay.fillClockwise = false; overlay.raycastTarget = false;
        GameObject txtGo = new GameObject("Text");
        txtGo.transform.SetParent(go.transform, false);
        RectTransform tr = txtGo.AddComponent<RectTransform>();
        tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
        tr.offsetMin = tr.offsetMax = Vector2.zero;
        TextMeshProUGUI label = txtGo.AddComponent<TextMeshProUGUI>();
        // The font and material are copied from an existing HUD text, so the labels render with
        // the game's own font asset.
        label.font = font.font; label.fontSharedMaterial = font.fontSharedMaterial;
        label.alignment = TextAlignmentOptions.Center;
        label.color = Color.white;
        label.fontSize = 14f; label.fontStyle = FontStyles.Bold;
        label.richText = false; label.raycastTarget = false;
        Shadow s1 = txtGo.AddComponent<Shadow>();
        s1.effectColor = new Color(0f, 0f, 0f, 0.9f); s1.effectDistance = new Vector2(1f, -1f);
        GameObject cornerGo = new GameObject("Corner");
        cornerGo.transform.SetParent(go.transform, false);
        RectTransform cr = cornerGo.AddComponent<RectTransform>();
        cr.anchorMin = new Vector2(1f, 0f); cr.anchorMax = new Vector2(1f, 0f);
        cr.pivot = new Vector2(1f, 0f);
        cr.anchoredPosition = new Vector2(-1f, 1f);
        cr.sizeDelta = new Vector2(20f, 12f);
        TextMeshProUGUI corner = cornerGo.AddComponent<TextMeshProUGUI>();
        corner.font = font.font; corner.fontSharedMaterial = font.fontSharedMaterial;
        corner.alignment = TextAlignmentOptions.BottomRight;
        corner.color = new Color(1f, 1f, 1f, 0.85f);
        corner.fontSize = 9f;
        corner.fontStyle = FontStyles.Bold;
        corner.richText = false; corner.raycastTarget = false;
        Shadow s2 = cornerGo.AddComponent<Shadow>();
        s2.effectColor = new Color(0f, 0f, 0f, 0.9f); s2.effectDistance = new Vector2(1f, -1f);
        corner.enabled = false;
        return new Slot { Root = go, Bg = bg, Icon = icon, Overlay = overlay, Label = label, Corner = corner };
    }

    /// <summary>
    /// The hover-name text is tried first, then the piece description, then any text under the HUD
    /// root, including inactive ones. The first text that has a font asset wins, and null is
    /// returned when none is found.
    /// </summary>
    internal static TMP_Text ResolveFontSource()
    {
        if (Hud.instance == null) return null;
        TMP_Text hover = (TMP_Text)(object)Hud.instance.m_hoverName;
        if (HasFont(hover)) return hover;
        if (HasFont(Hud.instance.m_pieceDescription)) return Hud.instance.m_pieceDescription;
        foreach (TMP_Text t in Hud.instance.m_rootObject.GetComponentsInChildren<TMP_Text>(true))
            if (HasFont(t)) return t;
        return null;
    }

    private static bool HasFont(TMP_Text t) => t != null && t.font != null;
}

/// <summary>
/// Only the battle-hammer group exists, and only while its config switch is on. Every other weapon
/// maps to None, which callers read as "no sweep".
/// </summary>
internal static class WeaponFilter
{
    internal static WeaponGroup GetGroup(ItemDrop.ItemData weapon)
    {
        if (weapon?.m_dropPrefab == null || weapon.m_shared == null) return WeaponGroup.None;
        ItemDrop.ItemData.SharedData s = weapon.m_shared;
        string prefab = weapon.m_dropPrefab.name;
        if (Plugin.EnableBattleHammer.Value && IsBattleHammer(s, prefab)) return WeaponGroup.BattleHammer;
        return WeaponGroup.None;
    }
    internal static bool Matches(ItemDrop.ItemData weapon) => GetGroup(weapon) != WeaponGroup.None;
    /// <summary>
    /// A two-handed club qualifies unless its drop prefab name starts with "Sledge", compared
    /// case-insensitively.
    /// </summary>
    private static bool IsBattleHammer(ItemDrop.ItemData.SharedData s, string prefab)
        => s.m_skillType == Skills.SkillType.Clubs
        && s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
        && !prefab.StartsWith("Sledge", StringComparison.OrdinalIgnoreCase);
}

internal static class SkillLevelResolver
{
   /// <summary>
   /// The weapon argument is not used: the result is the player's level in the fallback skill, or 0
   /// with no player.
   /// </summary>
   internal static float GetLevel(Player player, ItemDrop.ItemData weapon, Skills.SkillType fallbackSkill)
   {
       if (player == null) return 0f;
       return player.GetSkillLevel(fallbackSkill);
   }
}

internal static class SpinningSweepSystem
{
    /// <summary>
    /// This is true only while StartRepeatAttack is inside StartAttack, so code reacting to attack
    /// starts can tell a controller-driven repeat apart from player input.
    /// </summary>
    internal static bool IsInternalRestart;
    private static Attack _scaledSecondaryTemplate;
    private static float _scaledOriginalStamina;

    /// <summary>
    /// While a controller is active on the same weapon, the new attack is attached without charging
    /// the cooldown again. A weapon swap mid-sweep instead stops after the current swing and
    /// refuses. Only a fresh start checks the minimum Clubs skill and consumes the cooldown, adding
    /// the controller component on first use.
    /// </summary>
    internal static bool TryStart(Humanoid humanoid, Attack attack)
    {
        if (humanoid == null || attack == null) return false;
        Character c = humanoid;
        if (!c.IsOwner()) return false;
        ItemDrop.ItemData w = humanoid.GetCurrentWeapon();
        WeaponGroup group = WeaponFilter.GetGroup(w);
        if (group == WeaponGroup.None) return false;
        GameObject go = humanoid.gameObject;
        SpinningSweepController ctrl = go.GetComponent<SpinningSweepController>();
        if (ctrl != null && ctrl.IsActive)
        {
            if (!ctrl.MatchesWeapon(w)) { ctrl.StopAfterCurrentAttack(); return false; }
            ctrl.AttachAttack(attack, w); return true;
        }
        if (humanoid is Player p && Plugin.SsMinSkillLevel.Value > 0f
            && p.GetSkillLevel(Skills.SkillType.Clubs) < Plugin.SsMinSkillLevel.Value) return false;
        // The first item icon, if any, is stored with the cooldown so the HUD slot can show it.
        Sprite icon = w.m_shared?.m_icons?.Length > 0 ? w.m_shared.m_icons[0] : null;
        if (!SpinningSweepCooldown.TryConsume(c, Plugin.Cooldown.Value, icon)) return false;
        if (ctrl == null) ctrl = go.AddComponent<SpinningSweepController>();
        ctrl.Begin(humanoid, attack, w, group);
        SaVfx.PlayAdrenaline1(c.transform.position);
        return true;
    }

    internal static void UpdateInput(Player player, bool secondaryHold, bool primaryHold)
    {
        if (player == null) return; SpinningSweepController ctrl =
    player.GetComponent<SpinningSweepController>(); ctrl?.UpdateInput(secondaryHold, primaryHold);
    }
    internal static bool StartRepeatAttack(Humanoid h)
    {
        IsInternalRestart = true;
        // The finally clears the flag even when StartAttack throws, so a failure cannot leave
        // later player attacks marked as internal.
        try { return h.StartAttack(null, true); }
        finally { IsInternalRestart = false; }
    }

    /// <summary>
    /// This repeats TryStart's checks without side effects: it reads the cooldown through
    /// CollectEntry instead of consuming it and creates no controller. It also refuses when
    /// SkillLimitSystem blocks "SpinningSweep".
    /// </summary>
    private static bool WouldStart(Humanoid humanoid)
    {
        if (humanoid == null) return false;
        Character c = humanoid;
        if (!c.IsOwner()) return false;
        ItemDrop.ItemData w = humanoid.GetCurrentWeapon();
        if (WeaponFilter.GetGroup(w) == WeaponGroup.None) return false;
        GameObject go = humanoid.gameObject;
        SpinningSweepController ctrl = go.GetComponent<SpinningSweepController>();
        if (ctrl != null && ctrl.IsActive) return ctrl.MatchesWeapon(w);
        if (humanoid is Player p && Plugin.SsMinSkillLevel.Value > 0f
            && p.GetSkillLevel(Skills.SkillType.Clubs) < Plugin.SsMinSkillLevel.Value) return false;
        return !SpinningSweepCooldown.CollectEntry(c, out _) && !SkillLimitSystem.ShouldBlock(c, "SpinningSweep");
    }

    // Reduces the secondary attack stamina before StartAttack reads it.
    internal static void BeginStaminaScale(Humanoid humanoid)
    {
        // Scaling happens only when a sweep would actually start, so ordinary secondary attacks
        // keep their full cost.
        if (!WouldStart(humanoid)) return;
        ItemDrop.ItemData w = humanoid.GetCurrentWeapon();
        Attack sec = w.m_shared?.m_secondaryAttack;
        if (sec == null) return;
        // The template lives on shared item data, so the change is seen by every item of that type
        // until EndStaminaScale restores it. For example, with stamina 20 and a multiplier of 0.5,
        // the template holds 10 until restored.
        _scaledSecondaryTemplate = sec;
        _scaledOriginalStamina = sec.m_attackStamina;
        float mult = Mathf.Max(0f, Plugin.SsStaminaMult.Value); float scaled = Mathf.Max(0f, sec.m_attackStamina * mult); sec.m_attackStamina = scaled;
    }

    /// <summary>
    /// This restores the value saved by BeginStaminaScale, then forgets the template, so a second
    /// call does nothing.
    /// </summary>
    internal static void EndStaminaScale()
    {
        if (_scaledSecondaryTemplate == null) return;
        _scaledSecondaryTemplate.m_attackStamina = _scaledOriginalStamina;
        _scaledSecondaryTemplate = null;
    }

    // Returns the estimated SS stamina cost for a weapon, read from the secondary attack template.
    internal static float GetStaminaCost(ItemDrop.ItemData weapon)
    {
        // This uses the same formula as BeginStaminaScale but does not touch the template. For
        // example, stamina 20 with a multiplier of 0.5 reports 10, and negative multipliers count
        // as 0.
        Attack sec = weapon?.m_shared?.m_secondaryAttack;
        if (sec == null) return 0f;
        return Mathf.Max(0f, sec.m_attackStamina * Mathf.Max(0f, Plugin.SsStaminaMult.Value));
    }
}
