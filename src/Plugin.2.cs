/*
 * Decides for each character whether the held weapon's special is cooling down, draws the local
 * player's running cooldowns as a row of squares on the game HUD, and starts a spinning attack
 * with two-handed hammers. A special-attack key press raises SpecialInput.Active around a
 * secondary StartAttack call. SpinningSweepSystem.TryStart checks ownership, weapon group, skill
 * and cooldown, then hands the attack to a per-object SpinningSweepController.
 * SpinningSweepCooldown keeps ready times keyed weakly by character, and both the cooldown query
 * and the HUD read them. BeginStaminaScale rewrites the secondary attack template in place, so it
 * must be paired with EndStaminaScale to restore the cost.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// One-frame handoff from the special-attack key to the activation gate.
    /// </summary>
    internal static class SpecialInput
    {
        /// <summary>True while a key-triggered special is being started.</summary>
        internal static bool Active;

        /// <summary>Set by other parts of the plugin to suppress melee damage.</summary>
        internal static bool BlockMeleeDamage;

        /// <summary>
        /// Starts the secondary attack with <see cref="Active"/> set, then clears
        /// <see cref="Active"/> when the attack did not start.
        /// </summary>
        internal static void TriggerFromKey(Humanoid humanoid)
        {
            // Raised before the call so code running inside StartAttack can tell the attack came
            // from the key; after a successful start this method leaves it set and does not clear
            // it.
            Active = true;
            // Passes no target and true for the secondary-attack flag; the result says whether an
            // attack actually began.
            var started = humanoid.StartAttack(null, true);
            if (!started)
                Active = false;
        }
    }

    /// <summary>
    /// Whether the special of the wielded weapon is still on cooldown. The first
    /// matching weapon filter decides the result.
    /// </summary>
    internal static class SpecialCooldownHelper
    {
        /// <summary>
        /// The filters are tried in a fixed order, and the first one that matches decides the
        /// result. For example, a weapon that both WeaponFilter and ConcussionBlowFilter accept
        /// reports only the Spinning Sweep cooldown. Most branches reuse CollectEntry and throw the
        /// entry away, because it returns true exactly when some time is still left.
        /// </summary>
        internal static bool IsOnCooldown(Character ch, ItemDrop.ItemData weapon)
        {
            // With no weapon or no shared data there is nothing to look up, so the answer is "not
            // cooling down".
            if (weapon?.m_shared == null) return false;
            if (WeaponFilter.Matches(weapon))
                return SpinningSweepCooldown.CollectEntry(ch, out _);
            if (ConcussionBlowFilter.Matches(weapon))
                return ConcussionBlowCooldown.CollectEntry(ch, out _);
            if (SmokeVanishFilter.Matches(weapon))
                return SmokeVanishCooldown.CollectEntry(ch, out _);
            if (AftershockFilter.Matches(weapon))
                return AftershockCooldown.CollectEntry(ch, out _);
            if (CrescentWaveFilter.Matches(weapon))
                return CrescentWaveCooldown.IsOnCooldown(ch);
            if (QuadSlashFilter.Matches(weapon))
                return QuadSlashCooldown.CollectEntry(ch, out _);
            if (ImpactBurstFilter.Matches(weapon))
                return ImpactBurstCooldown.CollectEntry(ch, out _);
            if (SwordChainFilter.Matches(weapon))
                return SwordChainCooldown.IsOnCooldown(ch);
            if (SpearPinFilter.Matches(weapon))
                return SpearPinCooldown.CollectEntry(ch, out _);
            if (SpiralThrustFilter.Matches(weapon))
                return SpiralThrustCooldown.CollectEntry(ch, out _);
            if (HatchetHookFilter.Matches(weapon))
                return HatchetHookCooldown.CollectEntry(ch, out _);
            if (TranquilizerBoltFilter.Matches(weapon))
                return TranquilizerBoltCooldown.CollectEntry(ch, out _);
            if (MagicBoltFilter.Matches(weapon))
                return RepulseCooldown.IsOnCooldown(ch);
            // Unlike the others, this cooldown is looked up by the weapon instead of by the
            // character.
            if (RailgunFilter.Matches(weapon))
                return StormFieldWeaponCooldown.IsOnCooldown(weapon);
            if (GlacialBreathFilter.Matches(weapon))
                return GlacialBreathCooldown.CollectEntry(ch, out _);
            if (NatureMendFilter.Matches(weapon))
                return NatureMendCooldown.CollectEntry(ch, out _);
            // This branch needs a drop prefab name and a Player. If either is missing, the call
            // falls through to the final false even when the filter matched.
            if (SummonBurstFilter.Matches(weapon)
                && weapon.m_dropPrefab != null
                && ch is Player summonPlayer)
                return SummonBurstCooldown.IsOnCooldown(summonPlayer,
                    weapon.m_dropPrefab.name);
            // A weapon that no filter accepts never counts as cooling down.
            return false;
        }
    }

    /// <summary>
    /// Reflection handles are resolved once, when the class is first used. Every getter uses ?. so
    /// that a member that cannot be found gives null or false instead of throwing.
    /// </summary>
    internal static class ValheimAccess
    {
        // Cached reflection lookups.
        internal static readonly FieldInfo AttackWeaponField =
            AccessTools.Field(typeof(Attack), "m_weapon");

        internal static readonly FieldInfo HumanoidCurrentAttackField =
            AccessTools.Field(typeof(Humanoid), "m_currentAttack");

        internal static readonly MethodInfo AttackGetOriginMethod =
            AccessTools.Method(typeof(Attack), "GetAttackOrigin");
        internal static readonly FieldInfo AttackCharacterField =
            AccessTools.Field(typeof(Attack), "m_character");
        internal static readonly FieldInfo HumanoidCurrentAttackIsSecondaryField =
            AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");

        /// <summary>
        /// The as-cast also gives null when the field holds something other than item data.
        /// </summary>
        internal static ItemDrop.ItemData GetWeapon(Attack attack) =>
            AttackWeaponField?.GetValue(attack) as ItemDrop.ItemData;

        internal static Attack GetCurrentAttack(Humanoid h) =>
            HumanoidCurrentAttackField?.GetValue(h) as Attack;

        /// <summary>
        /// Invokes the method with no arguments; a null result means the method was not found or
        /// returned no Transform.
        /// </summary>
        internal static Transform GetAttackOrigin(Attack attack) =>
            AttackGetOriginMethod?.Invoke(attack, null) as Transform;
        internal static Humanoid GetCharacter(Attack attack) =>
            AttackCharacterField?.GetValue(attack) as Humanoid;
        internal static bool GetCurrentAttackIsSecondary(Humanoid h)
        {
            // False when the field is missing, its value is not a bool, or the bool is false.
            return HumanoidCurrentAttackIsSecondaryField?.GetValue(h) is bool b && b;
        }
    }

    /// <summary>Per-character cooldown for Spinning Sweep.</summary>
    internal static class SpinningSweepCooldown
    {
        /// <summary>
        /// Timing state for one character. ReadyAt is an absolute time on the same clock that
        /// TryConsume and CollectEntry read. Duration is the full length of the cooldown and is
        /// used for the HUD fill fraction.
        /// </summary>
        private sealed class State
        {
            public double ReadyAt;
            public float Duration;
            public Sprite Icon;
        }

        /// <summary>
        /// Weak keys let an entry disappear together with its character, so nothing here ever
        /// removes states.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, State> _states
            = new ConditionalWeakTable<Character, State>();

        /// <summary>
        /// Starts a new cooldown and returns true when the character is ready; otherwise it returns
        /// false and changes nothing. A cooldown of zero or less always succeeds without creating
        /// or touching any state, so the HUD then shows nothing for it.
        /// </summary>
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            if (cooldown <= 0f) return true;

            var state = _states.GetValue(c, _ => new State());
            // Uses the network time while a ZNet instance exists, and falls back to Unity's local
            // time otherwise.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // Example: ReadyAt 100 and now 95 gives false, and the running cooldown keeps its end
            // time.
            if (now < state.ReadyAt) return false;

            // Example: now 100 with a cooldown of 12 gives ReadyAt 112; the icon is replaced on
            // every successful consume, even by null.
            state.ReadyAt = now + cooldown;
            state.Duration = cooldown;
            state.Icon = icon;
            return true;
        }

        /// <summary>
        /// Returns false when the character never consumed a cooldown or when its time has run out.
        /// Example: ReadyAt 112 and now 109.5 gives Remaining 2.5 and Duration 12.
        /// </summary>
        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default(CooldownEntry);
            // TryGetValue is used on purpose: unlike GetValue in TryConsume, it never creates a
            // state just by being queried.
            if (!_states.TryGetValue(c, out var state)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // Clamped at zero so that an expired cooldown reads as 0 and is rejected by the next
            // check.
            float remaining = (float)Math.Max(0.0, state.ReadyAt - now);
            if (remaining <= 0f) return false;
            entry = new CooldownEntry
            {
                Icon = state.Icon,
                Remaining = remaining,
                Duration = state.Duration
            };
            return true;
        }
    }

    /// <summary>
    /// On-screen HUD of active special-attack cooldowns (local player only). Built
    /// procedurally with the game's own font: each slot shows the icon, a radial
    /// translucent mask over the unfinished fraction, the remaining seconds and an
    /// optional corner label. Slots appear only while a cooldown is running, packed
    /// left-to-right from an anchor placed via <see cref="Plugin.HudX"/> /
    /// <see cref="Plugin.HudY"/> fractions.
    /// </summary>
    internal static class CooldownHud
    {
        // Slot background colors.
        private static readonly Color BgFilled            = new Color(0f, 0f, 0f, 0.48f);
        /// <summary>
        /// Only applied when a slot is created; Set always replaces it with one of the filled
        /// colors.
        /// </summary>
        private static readonly Color BgEmpty             = new Color(0f, 0f, 0f, 0.20f);
        private static readonly Color BgFilledHighlight   = new Color(0.55f, 0.45f, 0.10f, 0.6f);

        /// <summary>
        /// Slot edge length in UI units; the icon is inset from it and the layout spacing uses
        /// SlotGap.
        /// </summary>
        private const float SlotSize = 42f;
        private const float SlotGap  = 4f;
        /// <summary>
        /// Exactly this many slots are built. Entries beyond the eighth are collected but never
        /// shown.
        /// </summary>
        private const int   MaxSlots = 8;

        /// <summary>
        /// References to the objects that make up one square, so a slot can be refilled without
        /// searching the hierarchy.
        /// </summary>
        private sealed class Slot
        {
            internal GameObject Root;
            internal Image Bg;
            internal Image Icon;
            internal Image Overlay;
            internal TMP_Text Label;
            internal TMP_Text Corner;

            /// <summary>
            /// Unity's overloaded null check treats destroyed objects as null, so this turns false
            /// once any part of the slot has been destroyed.
            /// </summary>
            internal bool IsValid =>
                Root != null && Bg != null && Icon != null && Overlay != null &&
                Label != null && Corner != null;

            /// <summary>
            /// Fills and shows the slot for one entry. Each field is rewritten on every call, so a
            /// slot reused for a different cooldown keeps nothing from its previous entry.
            /// </summary>
            internal void Set(CooldownEntry e)
            {
                Root.SetActive(true);
                Bg.color = e.Highlighted ? BgFilledHighlight : BgFilled;

                Icon.sprite = e.Icon;
                // The icon Image is disabled rather than left with no sprite, which would draw as
                // a plain colored square.
                Icon.enabled = e.Icon != null;
                if (e.Icon != null) Icon.color = Color.white;

                // Translucent black mask over the unfinished fraction.
                Overlay.enabled = true;
                Overlay.color = new Color(0f, 0f, 0f, 0.58f);

                // An override label shows a full mask and the label text instead of a countdown
                // fraction.
                if (!string.IsNullOrEmpty(e.OverrideLabel))
                {
                    Overlay.fillAmount = 1f;
                    Label.text = e.OverrideLabel;
                }
                else
                {
                    // Example: Remaining 3 and Duration 12 gives a fill of 0.25. A near-zero
                    // Duration gives 0, which avoids dividing by zero.
                    float frac = e.Duration > 0.001f
                        ? Mathf.Clamp01(e.Remaining / e.Duration) : 0f;
                    Overlay.fillAmount = frac;
                    // Rounds up, so 0.2 seconds left still reads "1" and the count reaches 0 only
                    // once the entry has gone.
                    int secs = Mathf.CeilToInt(e.Remaining);
                    // From 60 seconds on, whole minutes are shown, rounded up: 60 shows "1m" and
                    // 90 shows "2m".
                    Label.text = secs >= 60 ? $"{Mathf.CeilToInt(secs / 60f)}m" : secs.ToString();
                }

                bool hasCorner = !string.IsNullOrEmpty(e.CornerLabel);
                // Hidden whenever the entry carries no corner text, so a reused slot never shows a
                // stale corner label.
                Corner.enabled = hasCorner;
                if (hasCorner) Corner.text = e.CornerLabel;
            }

            internal void Hide()
            {
                // Only deactivates an active root, which skips redundant SetActive calls.
                if (Root != null && Root.activeSelf) Root.SetActive(false);
            }
        }

        /// <summary>
        /// Both lists are reused across calls; _entries is cleared and refilled on every Update.
        /// </summary>
        private static readonly List<Slot> _slots = new List<Slot>();
        private static readonly List<CooldownEntry> _entries = new List<CooldownEntry>();

        /// <summary>
        /// Shows the cooldowns only for the local player and only once the game HUD exists; any
        /// other call hides the row. The slot objects are created lazily, and only when there is at
        /// least one entry to show.
        /// </summary>
        internal static void Update(Player player)
        {
            if (player == null || player != Player.m_localPlayer || Hud.instance == null
                || Hud.instance.m_rootObject == null)
            {
                HideAll();
                return;
            }

            // Entries are collected before the HUD is built, so no objects are created while
            // nothing is cooling down.
            CollectEntries(player, player.GetCurrentWeapon());
            if (_entries.Count == 0)
            {
                HideAll();
                return;
            }
            EnsureHud();
            // EnsureHud leaves _built false when no font source is found; the next call tries
            // again.
            if (!_built) return;

            // The position is reapplied on every call, so changed HudX or HudY values and canvas
            // resizes take effect right away.
            ApplyPosition();
            _root.SetActive(true);
            // Slot i shows entry i, and the remaining slots are hidden. The layout skips inactive
            // children, so the row shrinks to the visible squares.
            for (int i = 0; i < _slots.Count; i++)
            {
                if (i < _entries.Count) _slots[i].Set(_entries[i]);
                else _slots[i].Hide();
            }
        }

        /// <summary>
        /// The order of these calls is the left-to-right order on screen. The two CollectHudEntries
        /// calls append directly to the list and may add any number of entries.
        /// </summary>
        private static void CollectEntries(Character ch, ItemDrop.ItemData heldWeapon)
        {
            _entries.Clear();
            if (SpinningSweepCooldown.CollectEntry(ch, out var shared)) _entries.Add(shared);
            if (ConcussionBlowCooldown.CollectEntry(ch, out var concussion))
                _entries.Add(concussion);
            if (QuadSlashCooldown.CollectEntry(ch, out var quad)) _entries.Add(quad);
            if (SmokeVanishCooldown.CollectEntry(ch, out var vanish)) _entries.Add(vanish);
            if (AftershockCooldown.CollectEntry(ch, out var aftershock)) _entries.Add(aftershock);
            if (ImpactBurstCooldown.CollectEntry(ch, out var impact)) _entries.Add(impact);
            if (SpearPinCooldown.CollectEntry(ch, out var spearPin)) _entries.Add(spearPin);
            if (SwordChainCooldown.CollectEntry(ch, out var swordChain))
                _entries.Add(swordChain);
            if (SpiralThrustCooldown.CollectEntry(ch, out var spiralThrust))
                _entries.Add(spiralThrust);
            if (CrescentWaveCooldown.CollectEntry(ch, out var crescent)) _entries.Add(crescent);
            if (HatchetHookCooldown.CollectEntry(ch, out var hatchetHook)) _entries.Add(hatchetHook);
            if (DashCooldown.CollectEntry(ch, out var dash)) _entries.Add(dash);
            if (TranquilizerBoltCooldown.CollectEntry(ch, out var tranquilizer))
                _entries.Add(tranquilizer);
            if (HuntersVolleyCooldown.CollectEntry(ch, out var volley)) _entries.Add(volley);
            if (DoomFistCooldown.CollectEntry(ch, out var doomFist)) _entries.Add(doomFist);
            if (RepulseCooldown.CollectEntry(ch, out var repulse)) _entries.Add(repulse);
            // ch as Player gives null for non-player characters; the callee is handed that null.
            StormFieldWeaponCooldown.CollectHudEntries(ch as Player, heldWeapon, _entries);
            if (GlacialBreathCooldown.CollectEntry(ch, out var glacialBreath))
                _entries.Add(glacialBreath);
            if (NatureMendCooldown.CollectEntry(ch, out var natureMend))
                _entries.Add(natureMend);
            SummonBurstCooldown.CollectHudEntries(ch as Player, heldWeapon, _entries);
        }

        /// <summary>
        /// Hides only the root; the slots keep their last contents until the next Set or Hide.
        /// </summary>
        private static void HideAll()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        /// <summary>
        /// One HUD instance is shared by the whole process and parented under the game's HUD root.
        /// </summary>
        private static GameObject _root;
        private static RectTransform _rootRect;
        private static bool _built;

        /// <summary>
        /// Returns at once when the row is built and its first slot is still alive; that first slot
        /// is used as a sentinel for the whole tree. In any other case the old objects are torn
        /// down and everything is rebuilt.
        /// </summary>
        private static void EnsureHud()
        {
            if (_built && _root != null && _slots.Count > 0 && _slots[0].IsValid)
                return;

            // Destroys any half-alive earlier root and clears the slot list before rebuilding.
            Reset();
            TMP_Text fontSource = ResolveFontSource();
            // Without a font the build stops here, leaving _built false and no objects created.
            if (fontSource == null) return;

            _root = new GameObject("SA_CooldownHud");
            // Starts inactive; Update activates the root only after it has been positioned.
            _root.SetActive(false);
            // worldPositionStays false keeps the local layout values set below rather than
            // preserving a world position.
            _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            _rootRect = _root.AddComponent<RectTransform>();
            // Both anchors at the parent's bottom-left make anchoredPosition an offset from that
            // corner. With the pivot at the left middle, the row grows to the right, vertically
            // centered on the Y position.
            _rootRect.anchorMin = Vector2.zero;
            _rootRect.anchorMax = Vector2.zero;
            _rootRect.pivot = new Vector2(0f, 0.5f);

            HorizontalLayoutGroup layout = _root.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = SlotGap;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // Sizes the root to its content. Example: three visible slots give a width of 3*42 +
            // 2*4 = 134.
            ContentSizeFitter fit = _root.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit   = ContentSizeFitter.FitMode.PreferredSize;

            // All slots are created up front and start inactive; Update only toggles and refills
            // them.
            for (int i = 0; i < MaxSlots; i++)
                _slots.Add(CreateSlot(_root.transform, fontSource));

            _built = true;
        }

        private static void Reset()
        {
            // Unity destroys the object at the end of the frame, so the references are cleared
            // here right away.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _rootRect = null;
            _slots.Clear();
            _built = false;
        }

        /// <summary>
        /// Converts the configured fractions into a position inside the parent. Example: a parent
        /// of 1920x1080 with HudX 0.5 and HudY 0.1 gives (960, 108). Clamp01 keeps the anchor
        /// inside the parent.
        /// </summary>
        private static void ApplyPosition()
        {
            if (_rootRect == null) return;
            // Relative to the parent canvas size when available; fall back to the screen.
            RectTransform parent = _rootRect.parent as RectTransform;
            // Uses the screen size when the parent is not a RectTransform.
            Vector2 size = parent != null ? parent.rect.size : new Vector2(Screen.width, Screen.height);
            _rootRect.anchoredPosition = new Vector2(
                size.x * Mathf.Clamp01(Plugin.HudX.Value),
                size.y * Mathf.Clamp01(Plugin.HudY.Value));
        }

        /// <summary>
        /// Builds one slot: a background square holding the icon, the radial mask, a centered count
        /// and a corner label, all ignoring raycasts so the HUD never catches mouse input.
        /// </summary>
        private static Slot CreateSlot(Transform parent, TMP_Text font)
        {
            GameObject go = new GameObject("SA_Slot");
            go.transform.SetParent(parent, false);
            go.SetActive(false);
            RectTransform rt = go.AddComponent<RectTransform>();
            // The LayoutElement's preferred size is what the horizontal layout reads; the
            // sizeDelta only gives the starting size.
            rt.sizeDelta = new Vector2(SlotSize, SlotSize);
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.preferredWidth = SlotSize;
            le.preferredHeight = SlotSize;

            // Square background (dark only once the slot is active).
            Image bg = go.AddComponent<Image>();
            bg.color = BgEmpty;
            bg.raycastTarget = false;

            // Icon, inset from the edges.
            GameObject iconGo = new GameObject("Icon");
            iconGo.transform.SetParent(go.transform, false);
            RectTransform ir = iconGo.AddComponent<RectTransform>();
            ir.anchorMin = new Vector2(0.5f, 0.5f);
            ir.anchorMax = new Vector2(0.5f, 0.5f);
            ir.pivot = new Vector2(0.5f, 0.5f);
            // Leaves a 3-unit border on each side, 36x36, so the background shows around the icon.
            ir.sizeDelta = new Vector2(SlotSize - 6f, SlotSize - 6f);
            Image icon = iconGo.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            // Cooldown mask: a translucent black radial fill starting at the top that
            // shrinks as the cooldown runs out.
            GameObject overGo = new GameObject("Overlay");
            overGo.transform.SetParent(go.transform, false);
            // Stretched to cover the whole slot, on top of the icon because it is added after it.
            RectTransform or = overGo.AddComponent<RectTransform>();
            or.anchorMin = Vector2.zero;
            or.anchorMax = Vector2.one;
            or.offsetMin = or.offsetMax = Vector2.zero;
            Image overlay = overGo.AddComponent<Image>();
            overlay.color = new Color(0f, 0f, 0f, 0.58f);
            // A radial fill of 1 covers the full square and 0 covers nothing. Set writes the
            // remaining fraction here, so the dark wedge shrinks counterclockwise toward the top
            // as time passes.
            overlay.type = Image.Type.Filled;
            overlay.fillMethod = Image.FillMethod.Radial360;
            overlay.fillOrigin = (int)Image.Origin360.Top;
            overlay.fillClockwise = false;
            overlay.raycastTarget = false;

            // Remaining-seconds count, centered, white with a black drop shadow.
            GameObject textGo = new GameObject("Text");
            textGo.transform.SetParent(go.transform, false);
            RectTransform tr = textGo.AddComponent<RectTransform>();
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = tr.offsetMax = Vector2.zero;
            TextMeshProUGUI label = textGo.AddComponent<TextMeshProUGUI>();
            // Copies the game's font asset and material so the text renders with the game's own
            // atlas.
            label.font = font.font;
            label.fontSharedMaterial = font.fontSharedMaterial;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Color.white;
            label.fontSize = 14f;
            label.fontStyle = FontStyles.Bold;
            // Rich text is off, so label strings are shown literally.
            label.richText = false;
            label.raycastTarget = false;
            Shadow shadow = textGo.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);

            // Optional corner label in the bottom-right, hidden until an entry sets it.
            GameObject cornerGo = new GameObject("Corner");
            cornerGo.transform.SetParent(go.transform, false);
            RectTransform cr = cornerGo.AddComponent<RectTransform>();
            // Anchored and pivoted at the bottom-right corner, inset by one unit, in a 20x12 box.
            cr.anchorMin = new Vector2(1f, 0f);
            cr.anchorMax = new Vector2(1f, 0f);
            cr.pivot = new Vector2(1f, 0f);
            cr.anchoredPosition = new Vector2(-1f, 1f);
            cr.sizeDelta = new Vector2(20f, 12f);
            TextMeshProUGUI corner = cornerGo.AddComponent<TextMeshProUGUI>();
            corner.font = font.font;
            corner.fontSharedMaterial = font.fontSharedMaterial;
            corner.alignment = TextAlignmentOptions.BottomRight;
            corner.color = new Color(1f, 1f, 1f, 0.85f);
            corner.fontSize = 9f;
            corner.fontStyle = FontStyles.Bold;
            corner.richText = false;
            corner.raycastTarget = false;
            Shadow cornerOutline = cornerGo.AddComponent<Shadow>();
            cornerOutline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            cornerOutline.effectDistance = new Vector2(1f, -1f);
            // Starts disabled; Set enables it only for entries that carry corner text.
            corner.enabled = false;

            return new Slot
            {
                Root = go,
                Bg = bg,
                Icon = icon,
                Overlay = overlay,
                Label = label,
                Corner = corner
            };
        }

        /// <summary>
        /// Valheim's own text (used as the TMP template so our <c>TextMeshProUGUI</c>
        /// renders with the game's font/atlas). Prefers the hover name, falling back to
        /// the piece description, then to any text in the Hud tree.
        /// </summary>
        internal static TMP_Text ResolveFontSource()
        {
            // Without a HUD there is no font to copy, so EnsureHud stops its build.
            if (Hud.instance == null) return null;
            TMP_Text candidate = Hud.instance.m_hoverName;
            if (HasFont(candidate)) return candidate;
            if (HasFont(Hud.instance.m_pieceDescription)) return Hud.instance.m_pieceDescription;
            // Passing true also searches inactive objects, which are likely to hold a usable font
            // even when hidden.
            TMP_Text[] all = Hud.instance.m_rootObject.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < all.Length; i++)
                if (HasFont(all[i])) return all[i];
            // No text with a font anywhere in the HUD tree.
            return null;
        }

        private static bool HasFont(TMP_Text t) => t != null && t.font != null;

    }

    /// <summary>Weapon identification for the Battle Hammer spinner.</summary>
    internal static class WeaponFilter
    {
        /// <summary>
        /// Classifies the weapon as BattleHammer or None. A missing weapon, drop prefab or shared
        /// data always gives None, so later code can read the prefab name and shared fields without
        /// null checks.
        /// </summary>
        internal static WeaponGroup GetGroup(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_dropPrefab == null || weapon.m_shared == null)
                return WeaponGroup.None;
            var s      = weapon.m_shared;
            string prefab = weapon.m_dropPrefab.name;

            // With the option switched off, every weapon is None, which also lets IsOnCooldown
            // move on to the later filters.
            if (Plugin.EnableBattleHammer.Value && IsBattleHammer(s, prefab))
                return WeaponGroup.BattleHammer;

            return WeaponGroup.None;
        }

        internal static bool Matches(ItemDrop.ItemData weapon)
            => GetGroup(weapon) != WeaponGroup.None;

        /// <summary>Clubs skill + two-handed + not a plain vanilla Sledge.</summary>
        private static bool IsBattleHammer(ItemDrop.ItemData.SharedData s, string prefab)
        {
            // All three conditions must hold. A prefab named "SledgeIron" is excluded even as a
            // two-handed club, and so is "sledgeX", because the prefix test ignores case.
            return s.m_skillType == Skills.SkillType.Clubs
                && s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && !prefab.StartsWith("Sledge", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Looks up a player's skill level for a given skill.
    /// </summary>
    internal static class SkillLevelResolver
    {
        /// <summary>Returns the player's level in the given fallback skill.</summary>
        internal static float GetLevel(Player player, ItemDrop.ItemData weapon,
            Skills.SkillType fallbackSkill)
        {
            // A missing player counts as skill level 0.
            if (player == null) return 0f;
            return player.GetSkillLevel(fallbackSkill);
        }
    }

    /// <summary>
    /// Spinning Sweep orchestration: starting the spin, forwarding input to the
    /// controller, internal restarts and the temporary secondary-attack stamina scaling.
    /// </summary>
    internal static class SpinningSweepSystem
    {
        /// <summary>True only across the nested restart call in <see cref="StartRepeatAttack"/>.</summary>
        internal static bool IsInternalRestart;

        // Secondary attack template whose stamina cost is currently scaled, and its original cost.
        private static Attack _scaledSecondaryTemplate;
        /// <summary>
        /// Pairs with _scaledSecondaryTemplate: BeginStaminaScale records the cost and
        /// EndStaminaScale writes it back. Only one scale can be open at a time.
        /// </summary>
        private static float _scaledOriginalStamina;

        /// <summary>
        /// Starts or continues a spin for the wielded battle hammer. Returns true when the
        /// attack was handed to the controller.
        /// </summary>
        internal static bool TryStart(Humanoid humanoid, Attack attack)
        {
            // Checks run in order: ownership, weapon group, an already running spin, then skill
            // and cooldown. The last two are applied only when a fresh spin starts.
            if (humanoid == null || attack == null) return false;
            Character ch = humanoid;
            // Only the owning instance starts spins, which keeps a remote copy from also driving
            // the attack.
            if (!ch.IsOwner()) return false;
            var weapon = humanoid.GetCurrentWeapon();
            WeaponGroup group = WeaponFilter.GetGroup(weapon);
            if (group == WeaponGroup.None) return false;

            var go = humanoid.gameObject;
            var controller = go.GetComponent<SpinningSweepController>();
            // A running spin continues without paying the cooldown again. Switching to a different
            // weapon ends the spin after the current swing and refuses this attack.
            if (controller != null && controller.IsActive)
            {
                if (!controller.MatchesWeapon(weapon))
                {
                    controller.StopAfterCurrentAttack();
                    return false;
                }
                controller.AttachAttack(attack, weapon);
                return true;
            }

            // The minimum skill applies only to players; a configured value of 0 or less turns the
            // check off.
            if (humanoid is Player player && Plugin.SsMinSkillLevel.Value > 0f
                && player.GetSkillLevel(Skills.SkillType.Clubs) < Plugin.SsMinSkillLevel.Value)
                return false;

            // Uses the first icon when there is one. A null icon array makes the lifted comparison
            // false, which gives null.
            Sprite icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            // The cooldown is consumed before the controller begins. A refusal here leaves no
            // controller attached.
            if (!SpinningSweepCooldown.TryConsume(ch, Plugin.Cooldown.Value, icon))
                return false;

            // The component is added once per object and reused for later spins.
            if (controller == null) controller = go.AddComponent<SpinningSweepController>();
            controller.Begin(humanoid, attack, weapon, group);
            SaVfx.PlayAdrenaline1(ch.transform.position);
            return true;
        }

        /// <summary>Forwards the held attack buttons to the player's spin controller, if any.</summary>
        internal static void UpdateInput(Player player, bool secondaryHold, bool primaryHold)
        {
            if (player == null) return;
            // Does nothing when the player has no spin controller.
            player.GetComponent<SpinningSweepController>()?.UpdateInput(secondaryHold, primaryHold);
        }

        /// <summary>Restarts the secondary attack with <see cref="IsInternalRestart"/> set.</summary>
        internal static bool StartRepeatAttack(Humanoid h)
        {
            // The flag is true only for the duration of the nested call; finally clears it even if
            // StartAttack throws.
            IsInternalRestart = true;
            try
            {
                return h.StartAttack(null, true);
            }
            finally
            {
                IsInternalRestart = false;
            }
        }

        /// <summary>
        /// Whether a spin would start (or continue) for this humanoid: owner, matching weapon,
        /// skill level, cooldown and skill-limit checks.
        /// </summary>
        private static bool WouldStart(Humanoid humanoid)
        {
            // A read-only version of TryStart's checks. It peeks at the cooldown with CollectEntry
            // instead of consuming it, and it also consults the skill limit.
            if (humanoid == null) return false;
            var ch = humanoid as Character;
            if (ch == null || !ch.IsOwner()) return false;
            var weapon = humanoid.GetCurrentWeapon();
            if (WeaponFilter.GetGroup(weapon) == WeaponGroup.None) return false;

            var go = humanoid.gameObject;
            var controller = go.GetComponent<SpinningSweepController>();
            if (controller != null && controller.IsActive)
                return controller.MatchesWeapon(weapon);

            if (humanoid is Player player && Plugin.SsMinSkillLevel.Value > 0f
                && player.GetSkillLevel(Skills.SkillType.Clubs) < Plugin.SsMinSkillLevel.Value)
                return false;
            // A running cooldown or an active skill limit means no fresh spin would start, so the
            // stamina is left unscaled.
            if (SpinningSweepCooldown.CollectEntry(ch, out _)
                || SkillLimitSystem.ShouldBlock(ch, "SpinningSweep"))
                return false;
            return true;
        }

        /// <summary>
        /// Scales the weapon's secondary attack stamina cost by the configured multiplier when
        /// a spin would start. The original cost is restored by <see cref="EndStaminaScale"/>.
        /// </summary>
        internal static void BeginStaminaScale(Humanoid humanoid)
        {
            // Scales only when a spin would actually start or continue; otherwise the normal cost
            // applies.
            if (!WouldStart(humanoid)) return;
            var weapon = humanoid.GetCurrentWeapon();
            var orig = weapon.m_shared?.m_secondaryAttack;
            if (orig == null) return;

            // The template is changed in place, so EndStaminaScale must run afterward or the
            // reduced cost stays in place.
            _scaledSecondaryTemplate = orig;
            _scaledOriginalStamina = orig.m_attackStamina;
            // Example: a cost of 20 with a multiplier of 0.5 becomes 10. A negative multiplier is
            // treated as 0, giving a free attack.
            float scaled = Mathf.Max(0f,
                orig.m_attackStamina * Mathf.Max(0f, Plugin.SsStaminaMult.Value));
            orig.m_attackStamina = scaled;
        }

        /// <summary>
        /// Restore <c>m_attackStamina</c> on the attack template captured by <see cref="BeginStaminaScale"/>.
        /// No-ops when no scale is open.
        /// </summary>
        internal static void EndStaminaScale()
        {
            // Without an open scale there is nothing to restore.
            if (_scaledSecondaryTemplate == null) return;
            _scaledSecondaryTemplate.m_attackStamina = _scaledOriginalStamina;
            // Cleared so that a second EndStaminaScale call does nothing.
            _scaledSecondaryTemplate = null;
        }

        /// <summary>Scaled stamina cost of the weapon's secondary attack.</summary>
        internal static float GetStaminaCost(ItemDrop.ItemData weapon)
        {
            // Missing shared data or no secondary attack costs nothing.
            var atk = weapon?.m_shared?.m_secondaryAttack;
            if (atk == null) return 0f;
            // Reads the template's current cost and applies the multiplier, clamped at zero.
            // Example: 30 with 0.4 gives 12.
            return Mathf.Max(0f, atk.m_attackStamina
                                 * Mathf.Max(0f, Plugin.SsStaminaMult.Value));
        }
    }
}
