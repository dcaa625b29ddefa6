/*
 * Shows a timed message that floats above the local player. Show sets the text, colour and hide
 * time and makes the label visible; Update must run every frame to follow the player on screen.
 * The label hides when its time runs out, the player is not local, there is no main camera, or the
 * anchor point is behind the camera.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpecialAttackPlugin
{
    // Floating message anchored above the local player.
    internal static class SkillLimitMessageHud
    {
        private static GameObject _root;
        private static TMP_Text   _text;
        private static double     _hideAt;

        /// <summary>
        /// Uses the network clock when ZNet exists and local time otherwise.
        /// </summary>
        private static double Now()
            => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        internal static void Show(Player player, string message)
        {
            if (player == null) return;
            EnsureBuilt();
            if (_text == null) return;

            _text.text  = message;
            _text.color = Plugin.SlMessageColor.Value;
            // Showing a new message replaces the text and restarts the timer; the duration is at
            // least 0.1 s.
            _hideAt     = Now() + Mathf.Max(0.1f, Plugin.SlMessageDuration.Value);
            _root.SetActive(true);
        }

        private static void EnsureBuilt()
        {
            if (_root != null && _text != null) return;

            if (Hud.instance == null || Hud.instance.m_rootObject == null) return;

            var go = new GameObject("SA_SkillLimitMsg");
            go.transform.SetParent(Hud.instance.m_rootObject.transform, false);

            var rect = go.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(320f, 40f);

            var txt = go.AddComponent<TextMeshProUGUI>();
            var font = CooldownHud.ResolveFontSource();
            // The font is optional here, so the message still builds without a font source.
            if (font != null)
            {
                txt.font = font.font;
                txt.fontSharedMaterial = font.fontSharedMaterial;
            }
            txt.alignment = TextAlignmentOptions.Center;
            txt.fontSize = 24f;
            txt.fontStyle = FontStyles.Bold;
            txt.raycastTarget = false;

            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(1f, -1f);

            // The label starts hidden until Show is called.
            go.SetActive(false);

            _root = go;
            _text = txt;
        }

        internal static void Update(Player player)
        {
            if (_root == null) return;

            if (player == null || player != Player.m_localPlayer)
            {
                _root.SetActive(false);
                return;
            }

            if (Now() >= _hideAt)
            {
                _root.SetActive(false);
                return;
            }

            if (Camera.main == null)
            {
                _root.SetActive(false);
                return;
            }

            var ch   = player as Character;
            var anchor = ch.GetCenterPoint() + Vector3.up * 0.9f;
            var screen = Camera.main.WorldToScreenPoint(anchor);

            // A negative z means the anchor point is behind the camera.
            if (screen.z < 0f)
            {
                _root.SetActive(false);
                return;
            }

            _root.transform.position = screen;
            if (!_root.activeSelf) _root.SetActive(true);
        }
    }
}
