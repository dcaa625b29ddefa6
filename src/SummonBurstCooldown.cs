/*
 * Tracks per-staff cooldowns in the player's m_customData string dictionary. TryConsume writes two
 * keys per staff prefab name, the absolute ready time and the cooldown length, both as
 * invariant-culture text. Queries parse the ready time and compare it with the current clock. The
 * HUD path scans every ready key, keeps those still running, and pairs each with an icon and slot
 * label from the inventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 지팡이별 쿨타임 — Player.m_customData에 지팡이 프리팹 이름별로 준비 시각과 쿨타임 길이를 저장한다.
    /// </summary>
    internal static class SummonBurstCooldown
    {
        /// <summary>
        /// Key is the prefix plus the staff prefab name. For example, SB_ready_StaffSkeleton holds
        /// the ready time and SB_dur_StaffSkeleton the length.
        /// </summary>
        private const string ReadyPrefix = "SB_ready_";
        private const string DurPrefix = "SB_dur_";
        private const string BagLabel = "가방";

        // 네트워크 시간이 있으면 그것을, 없으면 로컬 시간을 쓴다.
        private static double Now()
        {
            // All reads and writes here use this clock, so stored ready times and comparisons
            // share one base while ZNet is present.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        }

        private static bool TryGetReadyAt(Player player, string staffName, out double readyAt)
        {
            readyAt = 0d;
            if (player?.m_customData == null || string.IsNullOrEmpty(staffName)) return false;
            if (!player.m_customData.TryGetValue(ReadyPrefix + staffName, out string raw)) return false;
            // A missing key or unparsable text counts as no cooldown. Invariant culture keeps the
            // decimal point independent of the system locale.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out readyAt);
        }

        internal static bool IsOnCooldown(Player player, string staffName)
        {
            // Example: ready at 1250.5 and now 1240 is on cooldown. At 1250.5 or later it is not.
            return TryGetReadyAt(player, staffName, out double readyAt) && Now() < readyAt;
        }

        internal static float GetRemaining(Player player, string staffName)
        {
            // Clamped at 0, so an expired entry reports 0 rather than a negative time. No entry
            // also gives 0.
            return TryGetReadyAt(player, staffName, out double readyAt) ? (float)Math.Max(0d, readyAt - Now()) : 0f;
        }

        internal static void TryConsume(Player player, string staffName, float cooldown)
        {
            // A cooldown of 0 or less writes nothing and leaves any earlier ready time in place.
            if (player?.m_customData == null || string.IsNullOrEmpty(staffName) || cooldown <= 0f) return;
            // Example: now 1000 and cooldown 30 store ready 1030 and duration 30. A later call
            // overwrites both keys.
            double readyAt = Now() + cooldown;
            player.m_customData[ReadyPrefix + staffName] = readyAt.ToString(CultureInfo.InvariantCulture);
            player.m_customData[DurPrefix + staffName] = cooldown.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>쿨타임 중 엔트리 1건(아이콘은 호출측에서 해석한다).</summary>
        private static bool CollectEntry(Player player, string staffName, Sprite icon, out CooldownEntry entry)
        {
            entry = default;
            // Expired entries are skipped. Nothing in this class removes keys, so they stay in
            // m_customData.
            if (!TryGetReadyAt(player, staffName, out double readyAt)) return false;
            float remaining = (float)Math.Max(0d, readyAt - Now());
            if (remaining <= 0f) return false;
            // The duration saved at consume time wins when it parses and is positive. Otherwise
            // the current SbCooldown setting is used.
            float duration = Plugin.SbCooldown.Value;
            if (player.m_customData.TryGetValue(DurPrefix + staffName, out string durRaw)
                && float.TryParse(durRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out float savedDur)
                && savedDur > 0f)
            {
                duration = savedDur;
            }
            entry = new CooldownEntry { Icon = icon, Remaining = remaining, Duration = duration };
            return true;
        }

        /// <summary>
        /// 쿨타임 중인 지팡이 이름. 저장된 키 전체를 훑으므로 인벤토리에 없는 지팡이도 나온다.
        /// </summary>
        internal static List<string> GetOnCooldownStaffNames(Player player)
        {
            var list = new List<string>();
            if (player?.m_customData == null) return list;
            // Keys are copied into a list first, so the loop does not enumerate the dictionary
            // itself.
            var keys = new List<string>(player.m_customData.Keys);
            foreach (string key in keys)
            {
                if (!key.StartsWith(ReadyPrefix, StringComparison.Ordinal)) continue;
                string staffName = key.Substring(ReadyPrefix.Length);
                // IsOnCooldown parses the stored value again for each matching key.
                if (IsOnCooldown(player, staffName)) list.Add(staffName);
            }
            return list;
        }

        /// <summary>쿨타임 중 항목을 HUD 표시용으로 모은다.</summary>
        internal static void CollectHudEntries(Player player, ItemDrop.ItemData heldWeapon, List<CooldownEntry> into)
        {
            if (player == null) return;
            string heldPrefab = heldWeapon?.m_dropPrefab != null ? heldWeapon.m_dropPrefab.name : null;

            foreach (string staffName in GetOnCooldownStaffNames(player))
            {
                ResolveInventoryInfo(player, staffName, out Sprite icon, out string cornerLabel);
                if (!CollectEntry(player, staffName, icon, out CooldownEntry entry)) continue;
                // The held weapon's prefab name is compared ignoring case to mark the entry
                // highlighted.
                entry.Highlighted = heldPrefab != null && string.Equals(heldPrefab, staffName, StringComparison.OrdinalIgnoreCase);
                entry.CornerLabel = cornerLabel;
                into.Add(entry);
            }
        }

        /// <summary>쿨타임 중 지팡이의 아이콘과 위치 라벨(단축칸 번호, 단축칸에 없으면 "가방"). 이름 일치는 OrdinalIgnoreCase.</summary>
        private static void ResolveInventoryInfo(Player player, string staffName, out Sprite icon, out string cornerLabel)
        {
            icon = null;
            cornerLabel = "";
            Inventory inv = player.GetInventory();
            if (inv == null) return;

            bool found = false;
            // int.MaxValue means no copy was found in row 0. Row y == 0 counts as the hotbar, and
            // the leftmost matching column wins.
            int barSlot = int.MaxValue;
            foreach (ItemDrop.ItemData item in inv.GetAllItemsInGridOrder())
            {
                if (item?.m_dropPrefab == null) continue;
                if (!string.Equals(item.m_dropPrefab.name, staffName, StringComparison.OrdinalIgnoreCase)) continue;
                // The icon comes from the first match in grid order that has icons.
                if (!found && item.m_shared?.m_icons != null && item.m_shared.m_icons.Length > 0) icon = item.m_shared.m_icons[0];
                found = true;
                if (item.m_gridPos.y == 0 && item.m_gridPos.x < barSlot) barSlot = item.m_gridPos.x;
            }
            if (!found) return;
            // Example: a copy at x = 2 in row 0 gives label 3, one-based. Copies only outside row
            // 0 give BagLabel. No copy at all leaves the label empty and the icon null.
            cornerLabel = barSlot == int.MaxValue ? BagLabel : (barSlot + 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
