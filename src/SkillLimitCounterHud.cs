/*
 * Shows an "active/max" count of the local player's techniques on cooldown. The label is built
 * lazily under the HUD root, with the font borrowed from CooldownHud, and it is positioned from
 * the HUD settings on every Update. It is hidden when the feature or counter is disabled, when the
 * player is not local, when there is no HUD, or when nothing is active.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpecialAttackPlugin
{
    // "x/max" counter widget, positioned from the HUD settings.
    internal static class SkillLimitCounterHud
    {
        private static GameObject  _root;
        private static RectTransform _rect;
        private static TMP_Text    _text;
        private static bool        _built;

        internal static void Update(Player player)
        {
            if (!Plugin.SlEnable.Value || !Plugin.SlShowCounter.Value
                || player == null || player != Player.m_localPlayer
                || Hud.instance == null || Hud.instance.m_rootObject == null)
            {
                HideAll();
                return;
            }

            int active = SkillLimitSystem.CountActive(player, out _);
            if (active <= 0) { HideAll(); return; }

            EnsureBuilt();
            // Without a font source nothing is built yet, and the build is retried on the next
            // call.
            if (!_built) return;

            // Max is clamped at zero, so a negative setting shows as "n/0".
            int max = Mathf.Max(0, Plugin.SlMaxActive.Value);
            _text.text = $"{active}/{max}";

            ApplyPosition();
            _root.SetActive(true);
        }

        private static void HideAll()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        private static void ApplyPosition()
        {
            if (_rect == null) return;

            var parent = _rect.parent as RectTransform;
            Vector2 size = parent != null
                ? parent.rect.size
                : new Vector2(Screen.width, Screen.height);

            // Positions are fractions of the parent size; for example HudX 0.5 in a
            // 1920-pixel-wide parent gives x = 960, and the label sits 46 pixels above the HudY
            // point.
            float x = size.x * Mathf.Clamp01(Plugin.HudX.Value);
            float y = size.y * Mathf.Clamp01(Plugin.HudY.Value) + 46f;
            _rect.anchoredPosition = new Vector2(x, y);
        }

        private static void EnsureBuilt()
        {
            // Unity's null check lets the label be rebuilt if its object was destroyed.
            if (_built && _root != null) return;

            var src = CooldownHud.ResolveFontSource();
            if (src == null) return;

            _root = new GameObject("SA_SkillLimitCounter");
            _root.SetActive(false);
            _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);

            _rect = _root.AddComponent<RectTransform>();
            // Anchoring and pivoting at the lower-left corner make anchoredPosition count from the
            // parent's lower-left corner.
            _rect.anchorMin = Vector2.zero;
            _rect.anchorMax = Vector2.zero;
            _rect.pivot     = new Vector2(0f, 0f);
            _rect.sizeDelta = new Vector2(70f, 24f);

            var lblTMP = _root.AddComponent<TextMeshProUGUI>();
            lblTMP.font = src.font;
            lblTMP.fontSharedMaterial = src.fontSharedMaterial;
            lblTMP.alignment = TextAlignmentOptions.Left;
            lblTMP.color = Color.white;
            lblTMP.fontSize = 16f;
            lblTMP.fontStyle = FontStyles.Bold;
            lblTMP.raycastTarget = false;

            var shadow = _root.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(1f, -1f);

            _text  = lblTMP;
            _built = true;
        }
    }
}
