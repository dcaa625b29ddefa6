/*
 * Provides an in-game animation diagnostic. A Harmony postfix passes each synced trigger to
 * RecordTrigger, which keeps a short history for each ZSyncAnimation. Update reads the configured
 * keys to toggle a text panel, dump animator and weapon data to a file, or fire a preview trigger.
 * While the panel is visible, Update rebuilds its text on every call from the local player's
 * Animator layers, recent triggers, current weapon and attack, and optionally the hovered
 * creature. The panel is created lazily under the game HUD and kept in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class MotionInspectorSystem
    {
        // 복구 진단용 모션/트리거/상태 덤프 + 최근 트리거 기록 + HUD.

        private const int MaxRecentTriggers = 10;

        /// <summary>
        /// Histories are attached to the ZSyncAnimation through a weak table, which does not keep
        /// its key alive, so an entry can go once nothing else references that ZSyncAnimation.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZSyncAnimation, System.Collections.Generic.List<(string name, float time)>> _recentTriggers
            = new System.Runtime.CompilerServices.ConditionalWeakTable<ZSyncAnimation, System.Collections.Generic.List<(string, float)>>();

        /// <summary>
        /// Appends (name, Time.time) and trims from the front, so each list is oldest-first and
        /// holds at most MaxRecentTriggers; the 11th trigger makes 11 entries and index 0, the
        /// oldest, is dropped.
        /// </summary>
        internal static void RecordTrigger(ZSyncAnimation zanim, string name)
        {
            // A ConditionalWeakTable cannot take a null key, so null animators are ignored here.
            if (zanim == null) return;
            var list = _recentTriggers.GetValue(zanim, _ => new System.Collections.Generic.List<(string, float)>());
            list.Add((name, UnityEngine.Time.time));
            while (list.Count > MaxRecentTriggers) list.RemoveAt(0);
        }

        // ---------- Toggle HUD state ----------

        // HUD UI state.
        private static bool _visible;
        private static GameObject _root;
        private static TMPro.TMP_Text _label;


        /// <summary>
        /// The enable flag is checked before the local-player test, so disabling the inspector
        /// hides the panel for any caller. The dump and preview keys are handled before the
        /// visibility check, so they work while the panel is hidden.
        /// </summary>
        internal static void Update(Player player)
        {
            if (!Plugin.MiEnable.Value)
            {
                HideHud();
                return;
            }

            if (player == null || player != Player.m_localPlayer) return;

            if (Input.GetKeyDown(Plugin.MiToggleKey.Value))
            {
                // Turning the panel off hides it at once; turning it on only takes effect further
                // down, once text is built.
                _visible = !_visible;
                if (!_visible) HideHud();
            }
            if (Input.GetKeyDown(Plugin.MiDumpKey.Value)) DumpMotionList(player);
            if (Input.GetKeyDown(Plugin.MiPreviewKey.Value)) PreviewTrigger(player);

            if (!_visible)
            {
                HideHud();
                return;
            }

            // EnsureHud can still fail while the game HUD or font source is not ready; the label
            // then stays null and the next call tries again.
            EnsureHud();
            if (_label == null) return;

            // The text is rebuilt in full on every visible call, so trigger ages count up live.
            _label.text = BuildDisplayText(player);
            _root.SetActive(true);
        }


        private static void HideHud()
        {
            // Checking activeSelf avoids calling SetActive on a panel that is already hidden.
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        // ---------- HUD setup ----------
        // CooldownHud 의 폰트를 재사용해 HUD 좌상단에 텍스트 패널 생성.

        private static void EnsureHud()
        {
            // Built once; later calls return at once, and calls made before Hud.instance or the
            // font source exist return without creating anything, so creation is retried.
            if (_root != null && _label != null) return;
            if (Hud.instance == null || Hud.instance.m_rootObject == null) return;

            var source = CooldownHud.ResolveFontSource();
            if (source == null) return;

            _root = new GameObject("SA_MotionInspector");
            // Kept inactive until Update has filled in the text, so the panel first appears with
            // content.
            _root.SetActive(false);
            _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);

            var rect = _root.AddComponent<RectTransform>();
            // Anchors and pivot sit at the top-left corner: the panel is placed 24 units right of
            // and 120 below that corner, sized 560 by 520.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(24f, -120f);
            rect.sizeDelta = new Vector2(560f, 520f);

            var txtGo = new GameObject("Text");
            txtGo.transform.SetParent(_root.transform, false);
            var txtRect = txtGo.AddComponent<RectTransform>();
            // The text rect stretches over the whole panel.
            txtRect.anchorMin = Vector2.zero;
            txtRect.anchorMax = Vector2.one;
            txtRect.offsetMin = txtRect.offsetMax = Vector2.zero;

            var label = txtGo.AddComponent<TMPro.TextMeshProUGUI>();
            label.font = source.font;
            label.fontSharedMaterial = source.fontSharedMaterial;
            label.alignment = TMPro.TextAlignmentOptions.TopLeft;
            label.color = Color.white;
            // The configured size is floored at 6, so 0 or a negative value still gives readable
            // text.
            label.fontSize = Mathf.Max(6f, Plugin.MiFontSize.Value);
            // With rich text off, names containing angle-bracket tags show literally instead of
            // being parsed as markup.
            label.richText = false;
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            label.raycastTarget = false;

            var shadow = txtGo.AddComponent<UnityEngine.UI.Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);

            _label = label;
        }

        /// <summary>
        /// Sections in order: the local animator layers, the player's recent triggers, weapon and
        /// attack, then optionally the hovered creature with its own layers and triggers.
        /// </summary>
        private static string BuildDisplayText(Player player)
        {
            var ch = player as Character;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== MotionInspector: 로컬 플레이어 ===");

            // 캐릭터의 Animator 가 캐릭터 자체 GO 아래에 있지 않을 수 있음 — GetComponentInChildren() 으로 잡음 (DumpMotionList 와 동일 방식).
            Animator anim = player.GetComponentInChildren<Animator>();
            AppendAnimatorInfo(sb, anim);

            sb.AppendLine("최근 트리거:");
            AppendRecentTriggers(sb, ch.GetZAnim());

            AppendWeaponInfo(sb, player);

            if (Plugin.MiShowTarget.Value)
            {
                // GetHoverCreature gives the creature under the crosshair; when there is none, the
                // section shows a placeholder line.
                Character target = player.GetHoverCreature();
                sb.AppendLine();
                sb.AppendLine("=== 조준 대상 ===");
                if (target == null)
                {
                    sb.AppendLine("(없음)");
                }
                else
                {
                    sb.AppendLine(target.name);
                    // 타깃도 GetComponentInChildren 으로 잡음.
                    Animator tA = target.gameObject.GetComponentInChildren<Animator>();
                    AppendAnimatorInfo(sb, tA);
                    sb.AppendLine("최근 트리거:");
                    AppendRecentTriggers(sb, target.GetZAnim());
                }
            }

            return sb.ToString();
        }

        private static void AppendAnimatorInfo(System.Text.StringBuilder sb, Animator anim)
        {
            if (anim == null)
            {
                sb.AppendLine("(Animator 없음)");
                return;
            }
            // One line per layer, e.g. 'L0: Idle (0.37)'; normalizedTime keeps counting past 1.00
            // while a looping state repeats, its integer part being the number of completed loops.
            for (int layer = 0; layer < anim.layerCount; layer++)
            {
                var info = anim.GetCurrentAnimatorClipInfo(layer);
                var stateInfo = anim.GetCurrentAnimatorStateInfo(layer);
                // A clip whose reference is null shows as '?'; a layer with no clips at all shows
                // the no-clip text.
                string clips = info.Length > 0 ? string.Join(", ", info.Select(c => c.clip != null ? c.clip.name : "?")) : "(클립 없음)";
                sb.AppendLine($"L{layer}: {clips} ({stateInfo.normalizedTime:F2})");

                // 전환중이면 다음 state 의 클립까지 표시.
                if (anim.IsInTransition(layer))
                {
                    var nextClips = anim.GetNextAnimatorClipInfo(layer);
                    string nextStr = nextClips.Length > 0 ? string.Join(", ", nextClips.Select(c => c.clip != null ? c.clip.name : "?")) : "(클립 없음)";
                    sb.AppendLine("  -> 전환중: " + nextStr);
                }
            }
        }

        private static void AppendRecentTriggers(System.Text.StringBuilder sb, ZSyncAnimation zanim)
        {
            // Falls back to the placeholder for a null ZSyncAnimation, one that never recorded a
            // trigger, or an empty history.
            if (zanim == null || !_recentTriggers.TryGetValue(zanim, out var list) || list.Count == 0)
            {
                sb.AppendLine("  (없음)");
                return;
            }
            // Walks backwards so the newest trigger prints first; each age is now minus the
            // recorded time, e.g. recorded at 12.0 and shown at 15.4 gives '-3.4s'.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var entry = list[i];
                sb.AppendLine($"  {entry.name} (-{UnityEngine.Time.time - entry.time:F1}s)");
            }
        }

        private static void AppendWeaponInfo(System.Text.StringBuilder sb, Player player)
        {
            // Shows m_shared.m_name as stored, or a placeholder when there is no weapon or no
            // shared data.
            ItemDrop.ItemData wpn = ((Humanoid)player).GetCurrentWeapon();
            sb.AppendLine("무기: " + (wpn?.m_shared != null ? wpn.m_shared.m_name : "(없음)"));

            var ch = (Character)player;
            // Attack details are read only while InAttack holds; between attacks the weapon line
            // is all that is shown.
            if (!ch.InAttack()) return;

            var attack = ValheimAccess.GetCurrentAttack((Humanoid)player);
            bool isSecondary = ValheimAccess.GetCurrentAttackIsSecondary((Humanoid)player);
            // Reports whether the current attack is the secondary one, plus its animation name,
            // which is '?' when no attack object is returned.
            sb.AppendLine($"공격중: {(isSecondary ? "2차" : "1차")} anim={attack?.m_attackAnimation ?? "?"}");
        }
        
        // ---------- Dump motion list to file ----------

        private static void DumpMotionList(Player player)
        {
            // Everything runs inside the try, so a failure anywhere, including the file write, is
            // logged as a warning and skips the success message.
            try
            {
                var lines = new List<string>();

                Animator anim = player.GetComponentInChildren<Animator>();

                lines.Add("=== Animator Parameters ===");
                List<string> triggers = new List<string>();
                // Trigger parameters are collected separately and listed in their own section; all
                // other parameters are written as name and type separated by a tab.
                if (anim != null)
                {
                    foreach (var p in anim.parameters)
                    {
                        if (p.type == AnimatorControllerParameterType.Trigger) triggers.Add(p.name);
                        else lines.Add($"{p.name}\t{p.type}");
                    }
                }
                else lines.Add("(Animator 없음)");
                lines.Add("");
                lines.Add("=== Triggers ===");
                foreach (var trigger in triggers) lines.Add(trigger);
                lines.Add("");
                lines.Add("=== Animation Clips (runtimeAnimatorController.animationClips) ===");
                // When runtimeAnimatorController is null, the clip section shows the placeholder;
                // each clip line gives its length in seconds to two decimals.
                var clips = anim != null ? anim.runtimeAnimatorController?.animationClips : null;
                if (clips != null)
                {
                    foreach (var c in clips) lines.Add($"{c.name}\t{c.length:F2}s");
                }
                else lines.Add("(없음)");

                // Weapon attack animations from ObjectDB (attackAnimation is a serialized
                // string in the ItemDrop prefab, so we dump it per-item).
                lines.Add("");
                lines.Add("=== Weapon Attack Animations (ObjectDB) ===");
                lines.Add("WeaponName\tSkillType\tAttackSlot\tAttackAnimation");
                if (ObjectDB.instance != null)
                {
                    // Each item yields one tab-separated row per attack with a non-empty animation
                    // name, so up to two rows; entries without an ItemDrop or shared data are
                    // skipped.
                    foreach (var go in ObjectDB.instance.m_items)
                    {
                        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                        var shared = drop?.m_itemData?.m_shared;
                        if (shared == null) continue;
                        if (shared.m_attack != null && !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation))
                            lines.Add($"{shared.m_name}\t{shared.m_skillType}\t1차\t{shared.m_attack.m_attackAnimation}");
                        if (shared.m_secondaryAttack != null && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation))
                            lines.Add($"{shared.m_name}\t{shared.m_skillType}\t2차\t{shared.m_secondaryAttack.m_attackAnimation}");
                    }
                }
                else lines.Add("(ObjectDB.instance == null)");

                // Written to the BepInEx config folder under a fixed name; each dump replaces the
                // previous file.
                string path = Path.Combine(Paths.ConfigPath, "SpecialAttack_motions.txt");
                File.WriteAllLines(path, lines);
                Plugin.Log.LogInfo($"[MotionInspector] 모션 목록 저장: {path}");
                ShowMessage("모션 목록 저장 완료");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[MotionInspector] 모션 목록 저장 실패: {ex.Message}"); }
        }

        private static void PreviewTrigger(Player player)
        {
            // Guards run in order: a configured name, an Animator, and a Trigger parameter of
            // exactly that name (case-sensitive). Each failure is reported on screen.
            string name = Plugin.MiPreviewTrigger.Value;
            if (string.IsNullOrEmpty(name)) { ShowMessage("[MotionInspector] PreviewTrigger 값이 비어있음"); return; }
            Animator anim = player.GetComponentInChildren<Animator>();
            if (anim == null) { ShowMessage("[MotionInspector] Animator 없음"); return; }
            bool defined = anim.parameters.Any(p => p.type == AnimatorControllerParameterType.Trigger && p.name == name);
            if (!defined) { ShowMessage($"[MotionInspector] 트리거 없음: {name}"); return; }
            var ch = (Character)player;
            ZSyncAnimation zanim = ch.GetZAnim();
            // Fired through ZSyncAnimation rather than the Animator directly, so the SetTrigger
            // postfix sees it and, with the inspector enabled, records it in the history.
            zanim?.SetTrigger(name);
        }

        /// <summary>
        /// Does nothing when MessageHud is not available.
        /// </summary>
        private static void ShowMessage(string msg) { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg); }
    }
}
