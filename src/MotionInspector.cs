/*
 * Runs a debug overlay for the local player. Update is called with a player, reads the enable,
 * toggle, dump and preview keys from plugin config, builds the HUD lazily under the game's HUD
 * root and rewrites the label from the animator, recent triggers, weapon and hovered creature. The
 * Harmony postfix on ZSyncAnimation.SetTrigger feeds RecordTrigger, which keeps a short
 * per-animation history in a weak table that the display reads back newest first. The dump key
 * writes animator parameters, clips and every ObjectDB weapon's attack animations to a text file.
 * The preview key fires a configured trigger after checking that the animator has it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SpecialAttackPlugin;

internal static class MotionInspectorSystem
{
    /// <summary>
    /// Caps each history list. With 10, an eleventh trigger drops the oldest entry at index 0.
    /// </summary>
    private const int MaxRecentTriggers = 10;

    /// <summary>
    /// Keyed weakly by ZSyncAnimation, so a history goes away with its object and needs no cleanup.
    /// Each entry stores the trigger name and the Time.time at which it fired.
    /// </summary>
    private static readonly ConditionalWeakTable<ZSyncAnimation, List<(string name, float time)>>
        _recentTriggers = new();

    private static bool _visible;
    /// <summary>
    /// Created once by EnsureHud and reused afterwards; _label is the text component inside it.
    /// </summary>
    private static GameObject _root;
    private static TMP_Text _label;

    internal static void RecordTrigger(ZSyncAnimation zanim, string name)
    {
        if (zanim == null) return;
        // GetValue creates an empty list the first time an animation fires a trigger.
        var list = _recentTriggers.GetValue(zanim, _ => new List<(string, float)>());
        list.Add((name, Time.time));
        while (list.Count > MaxRecentTriggers) list.RemoveAt(0);
    }

    internal static void Update(Player player)
    {
        // Turning the feature off in config hides the overlay at once, even if it was toggled on.
        if (!Plugin.MiEnable.Value)
        {
            HideHud();
            return;
        }

        // Only the local player drives the keys and the overlay; calls for any other player do
        // nothing.
        if (player == null || !ReferenceEquals(player, Player.m_localPlayer)) return;

        if (Input.GetKeyDown(Plugin.MiToggleKey.Value))
        {
            _visible = !_visible;
            if (!_visible) HideHud();
        }

        // Key handling comes before the visibility check, so dump and preview also work while the
        // overlay is hidden.
        if (Input.GetKeyDown(Plugin.MiDumpKey.Value))
            DumpMotionList(player);

        if (Input.GetKeyDown(Plugin.MiPreviewKey.Value))
            PreviewTrigger(player);

        if (!_visible)
        {
            HideHud();
            return;
        }

        // EnsureHud can fail while the HUD or font source doesn't exist yet. Then _label stays
        // null and creation is retried on the next call.
        EnsureHud();
        if (_label == null) return;

        _label.text = BuildDisplayText(player);
        // Activated only after the text is assigned, so the panel never shows empty.
        _root.SetActive(true);
    }

    private static void HideHud()
    {
        if (_root != null && _root.activeSelf) _root.SetActive(false);
    }

    private static void EnsureHud()
    {
        if (_root != null && _label != null) return;
        // Without the game's HUD root there is nothing to attach to. Returning leaves both fields
        // null, so the next call tries again.
        if (Hud.instance == null || Hud.instance.m_rootObject == null) return;

        // Copies the font and material from CooldownHud's source so the text matches the game's
        // look.
        var source = CooldownHud.ResolveFontSource();
        if (source == null) return;

        _root = new GameObject("SA_MotionInspector");
        // Starts inactive so it stays hidden until Update fills the text.
        _root.SetActive(false);
        _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);

        var rt = _root.AddComponent<RectTransform>();
        // Anchored and pivoted at the top-left corner, placed 24 px right and 120 px down, in a
        // 560 by 520 panel.
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(24f, -120f);
        rt.sizeDelta = new Vector2(560f, 520f);

        var textGo = new GameObject("Text");
        textGo.transform.SetParent(_root.transform, false);

        var textRt = textGo.AddComponent<RectTransform>();
        // The text stretches to fill the whole panel.
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = textRt.offsetMax = Vector2.zero;

        var tmp = textGo.AddComponent<TextMeshProUGUI>();
        tmp.font = source.font;
        tmp.fontSharedMaterial = source.fontSharedMaterial;
        tmp.alignment = TextAlignmentOptions.TopLeft;
        tmp.color = Color.white;
        // The configured size is clamped to at least 6.
        tmp.fontSize = Mathf.Max(6f, Plugin.MiFontSize.Value);
        // Rich text is off, so angle brackets in clip or trigger names show literally.
        tmp.richText = false;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        // The overlay takes no mouse input.
        tmp.raycastTarget = false;
        var shadow = textGo.AddComponent<UnityEngine.UI.Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
        shadow.effectDistance = new Vector2(1f, -1f);

        _label = tmp;
    }

    private static string BuildDisplayText(Player player)
    {
        var self = (Character)player;
        var sb = new StringBuilder();

        sb.AppendLine("=== MotionInspector: 로컬 플레이어 ===");
        var anim = player.GetComponentInChildren<Animator>();
        AppendAnimatorInfo(sb, anim);
        sb.AppendLine("최근 트리거:");
        AppendRecentTriggers(sb, self.GetZAnim());
        AppendWeaponInfo(sb, player);

        if (Plugin.MiShowTarget.Value)
        {
            // The target section shows the creature under the player's hover. Its triggers appear
            // only if its ZSyncAnimation fired some while recording was on.
            var target = player.GetHoverCreature();
            sb.AppendLine();
            sb.AppendLine("=== 조준 대상 ===");
            if (target == null)
            {
                sb.AppendLine("(없음)");
            }
            else
            {
                sb.AppendLine(target.name);
                var tAnim = target.gameObject.GetComponentInChildren<Animator>();
                AppendAnimatorInfo(sb, tAnim);
                sb.AppendLine("최근 트리거:");
                AppendRecentTriggers(sb, target.GetZAnim());
            }
        }

        return sb.ToString();
    }

    private static void AppendAnimatorInfo(StringBuilder sb, Animator anim)
    {
        if (anim == null)
        {
            sb.AppendLine("(Animator 없음)");
            return;
        }

        // Prints one line per animator layer: the current clip names and the state's normalized
        // time. The integer part counts loops, so 2.35 means the third pass at 35%.
        for (var layer = 0; layer < anim.layerCount; layer++)
        {
            var clips = anim.GetCurrentAnimatorClipInfo(layer);
            var st = anim.GetCurrentAnimatorStateInfo(layer);

            var clipStr = clips.Length > 0
                ? string.Join(", ", clips.Select(c => c.clip != null ? c.clip.name : "?"))
                : "(클립 없음)";

            sb.AppendLine($"L{layer}: {clipStr} ({st.normalizedTime:F2})");

            // During a transition, a second line lists the clips being blended toward.
            if (anim.IsInTransition(layer))
            {
                var nextClips = anim.GetNextAnimatorClipInfo(layer);
                var nextStr = nextClips.Length > 0
                    ? string.Join(", ", nextClips.Select(c => c.clip != null ? c.clip.name : "?"))
                    : "(클립 없음)";
                sb.AppendLine($"  -> 전환중: {nextStr}");
            }
        }
    }

    private static void AppendRecentTriggers(StringBuilder sb, ZSyncAnimation zanim)
    {
        if (zanim == null || !_recentTriggers.TryGetValue(zanim, out var list) || list.Count == 0)
        {
            sb.AppendLine("  (없음)");
            return;
        }

        // Walks from newest to oldest and prints each entry's age. A trigger recorded at 100.0 and
        // shown at Time.time 103.4 prints "-3.4s".
        for (var i = list.Count - 1; i >= 0; i--)
        {
            var (name, time) = list[i];
            sb.AppendLine($"  {name} (-{Time.time - time:F1}s)");
        }
    }

    private static void AppendWeaponInfo(StringBuilder sb, Player player)
    {
        var w = player.GetCurrentWeapon();
        sb.AppendLine("무기: " + (w?.m_shared != null ? w.m_shared.m_name : "(없음)"));

        var self = (Character)player;
        // Attack details are printed only while the player is mid-attack. A missing current attack
        // shows "?".
        if (!self.InAttack()) return;

        var atk = ValheimAccess.GetCurrentAttack(player);
        var sec = ValheimAccess.GetCurrentAttackIsSecondary(player);
        sb.AppendLine($"공격중: {(sec ? "2차" : "1차")} anim={atk?.m_attackAnimation ?? "?"}");
    }

    private static void DumpMotionList(Player player)
    {
        // The whole dump is inside the try, so any failure, such as a file write error, only logs
        // a warning.
        try
        {
            var lines = new List<string>();
            var anim = player.GetComponentInChildren<Animator>();

            lines.Add("=== Animator Parameters ===");
            // Triggers are collected separately and listed in their own section after the other
            // parameters.
            var triggers = new List<string>();
            if (anim != null)
                foreach (var p in anim.parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Trigger) triggers.Add(p.name);
                    else lines.Add($"{p.name}\t{p.type}");
                }
            else lines.Add("(Animator 없음)");

            lines.Add("");
            lines.Add("=== Triggers ===");
            foreach (var t in triggers) lines.Add(t);

            lines.Add("");
            lines.Add("=== Animation Clips (runtimeAnimatorController.animationClips) ===");
            // Null when there is no animator or no runtime controller.
            var clips = anim != null ? anim.runtimeAnimatorController?.animationClips : null;
            if (clips != null)
                foreach (var clip in clips)
                    lines.Add($"{clip.name}\t{clip.length:F2}s");
            else lines.Add("(없음)");

            lines.Add("");
            lines.Add("=== Weapon Attack Animations (ObjectDB) ===");
            lines.Add("WeaponName\tSkillType\tAttackSlot\tAttackAnimation");
            // Each ObjectDB item with shared item data yields up to two tab-separated rows,
            // primary and secondary. Attacks without an animation name are skipped.
            if (ObjectDB.instance != null)
                foreach (var go in ObjectDB.instance.m_items)
                {
                    var itemDrop = go != null ? go.GetComponent<ItemDrop>() : null;
                    var shared = itemDrop?.m_itemData?.m_shared;
                    if (shared == null) continue;

                    if (shared.m_attack != null && !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation))
                        lines.Add($"{shared.m_name}\t{shared.m_skillType}\t1차\t{shared.m_attack.m_attackAnimation}");

                    if (shared.m_secondaryAttack != null &&
                        !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation))
                        lines.Add(
                            $"{shared.m_name}\t{shared.m_skillType}\t2차\t{shared.m_secondaryAttack.m_attackAnimation}");
                }
            else lines.Add("(ObjectDB.instance == null)");

            // Written to the BepInEx config folder, overwriting the previous dump each time.
            var path = Path.Combine(BepInEx.Paths.ConfigPath, "SpecialAttack_motions.txt");
            File.WriteAllLines(path, lines);
            Plugin.Log.LogInfo($"[MotionInspector] 모션 목록 저장: {path}");
            ShowMessage("모션 목록 저장 완료");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[MotionInspector] 모션 목록 저장 실패: {ex.Message}");
        }
    }

    private static void PreviewTrigger(Player player)
    {
        var name = Plugin.MiPreviewTrigger.Value;
        if (string.IsNullOrEmpty(name))
        {
            ShowMessage("[MotionInspector] PreviewTrigger 값이 비어있음");
            return;
        }

        var anim = player.GetComponentInChildren<Animator>();
        if (anim == null)
        {
            ShowMessage("[MotionInspector] Animator 없음");
            return;
        }

        // Fires only if the animator has a trigger parameter with exactly this name.
        var exists = anim.parameters.Any(p => p.type == AnimatorControllerParameterType.Trigger && p.name == name);
        if (!exists)
        {
            ShowMessage($"[MotionInspector] 트리거 없음: {name}");
            return;
        }

        var self = (Character)player;
        // Goes through ZSyncAnimation.SetTrigger, so the postfix below also records the previewed
        // trigger in the history.
        self.GetZAnim()?.SetTrigger(name);
    }

    private static void ShowMessage(string msg)
    {
        // When MessageHud doesn't exist, the message is dropped.
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg);
    }
}

// ZSyncAnimation.SetTrigger를 후킹해 최근 트리거를 기록 (ZSyncAnimation에 트리거 히스토리가 없기 때문)
[HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetTrigger))]
internal static class Patch_ZSyncAnimation_SetTrigger_MotionInspector
{
    /// <summary>
    /// Runs after every SetTrigger. Nothing is recorded while the feature is disabled, so no
    /// history builds up then.
    /// </summary>
    private static void Postfix(ZSyncAnimation __instance, string name)
    {
        if (!Plugin.MiEnable.Value) return;
        MotionInspectorSystem.RecordTrigger(__instance, name);
    }
}
