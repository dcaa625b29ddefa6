/*
 * Keeps per-weapon state in each item's m_customData: a cooldown ready time and duration, and a
 * special chamber flag. Both are stored as strings using the invariant culture. A separate
 * in-memory table remembers one pending weapon per player for a swap link. CollectHudEntries walks
 * the inventory and builds HUD entries. Each entry shows either the remaining cooldown or a loaded
 * label.
 */
using System;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 폭풍의 장 커런트 업 전용 쿨타임 — 무기(ItemDrop.ItemData) 아이템별 쿨다운(m_customData).
    /// 캐릭터 단위가 아니라 무기별로 독립이며, m_customData는 아이템과 함께 세이브된다.
    /// </summary>
    internal static class StormFieldWeaponCooldown
    {
        private const string KeyReadyAt = "sf_cd_ready";
        private const string KeyDuration = "sf_cd_dur";

        /// <summary>
        /// Uses network time while ZNet exists and local Unity time otherwise. Stored ready times
        /// are compared against whichever clock is active.
        /// </summary>
        private static double Now() =>
            ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        /// <summary>
        /// A missing key or text that will not parse both count as no cooldown.
        /// </summary>
        private static bool TryGetReadyAt(ItemDrop.ItemData weapon, out double readyAt)
        {
            readyAt = 0.0;
            if (weapon?.m_customData == null) return false;
            string s;
            if (!weapon.m_customData.TryGetValue(KeyReadyAt, out s)) return false;
            return double.TryParse(
                s,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out readyAt);
        }

        internal static bool IsOnCooldown(ItemDrop.ItemData weapon)
        {
            double readyAt;
            return TryGetReadyAt(weapon, out readyAt) && Now() < readyAt;
        }

        /// <summary>
        /// Does nothing for a cooldown of 0 or less. Otherwise it overwrites any earlier value, so
        /// at time 1000 with a 30 s cooldown the ready time becomes 1030.
        /// </summary>
        internal static void TryConsume(ItemDrop.ItemData weapon, float cooldown)
        {
            if (weapon?.m_customData == null || cooldown <= 0f) return;
            double readyAt = Now() + cooldown;
            weapon.m_customData[KeyReadyAt] = readyAt.ToString(System.Globalization.CultureInfo.InvariantCulture);
            weapon.m_customData[KeyDuration] = cooldown.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static bool CollectEntry(ItemDrop.ItemData weapon, out CooldownEntry entry)
        {
            entry = default;
            double readyAt;
            if (!TryGetReadyAt(weapon, out readyAt)) return false;
            // A past ready time gives 0, and the entry is skipped.
            var remaining = (float)Math.Max(0.0, readyAt - Now());
            if (remaining <= 0f) return false;
            // Falls back to the configured cooldown when the stored duration is missing,
            // unparsable or not positive.
            var duration = Plugin.SfCooldown.Value;
            string d;
            float parsed;
            if (weapon.m_customData.TryGetValue(KeyDuration, out d)
                && float.TryParse(d, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed)
                && parsed > 0f)
                duration = parsed;
            var icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            entry = new CooldownEntry { Icon = icon, Remaining = remaining, Duration = duration };
            return true;
        }

        /// <summary>
        /// 특수 탄환(장전 상태)이면 actual 쿨다운이 없어도 유효 표시 대상이다.
        /// </summary>
        internal static bool CollectEffectiveEntry(ItemDrop.ItemData weapon, out CooldownEntry entry)
        {
            // A running cooldown wins over the loaded state. A loaded-only entry carries a label
            // and no remaining time or duration.
            if (CollectEntry(weapon, out entry)) return true;
            if (!StormFieldChamberState.IsSpecial(weapon)) { entry = default; return false; }
            var icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            entry = new CooldownEntry { Icon = icon, OverrideLabel = Plugin.SfHudLoadedLabel.Value };
            return true;
        }

        /// <summary>구경 장전은 쿨타임과 같은 의미의 유효 점유 상태다.</summary>
        internal static bool IsEffectivelyOnCooldown(ItemDrop.ItemData weapon) =>
            IsOnCooldown(weapon) || StormFieldChamberState.IsSpecial(weapon);

        /// <summary>인벤토리의 철도포 무기마다 HUD 쿨타임 항목을 수집한다.</summary>
        internal static void CollectHudEntries(Player player, ItemDrop.ItemData heldWeapon,
            System.Collections.Generic.List<CooldownEntry> into)
        {
            var inv = player?.GetInventory();
            if (inv == null) return;
            foreach (var item in inv.GetAllItemsInGridOrder())
            {
                if (!RailgunFilter.Matches(item)) continue;
                CooldownEntry entry;
                if (!CollectEffectiveEntry(item, out entry))
                {
                    continue;
                }
                // Highlighted by reference, so only the exact held instance is marked.
                entry.Highlighted = ReferenceEquals(item, heldWeapon);
                // Items in the top row show their slot number (x=2 shows "3"). Items in other rows
                // show the bag label.
                entry.CornerLabel = item.m_gridPos.y == 0
                    ? (item.m_gridPos.x + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : Plugin.SfHudBagLabel.Value;
                into.Add(entry);
            }
        }
    }

    /// <summary>세이브되는 무기 단위 구경 상태.</summary>
    internal static class StormFieldChamberState
    {
        private const string KeySpecial = "sf_special";

        internal static bool IsSpecial(ItemDrop.ItemData weapon)
        {
            string s;
            // Only the exact value "1" counts as special.
            return weapon?.m_customData != null && weapon.m_customData.TryGetValue(KeySpecial, out s)
                && s == "1";
        }

        internal static void SetSpecial(ItemDrop.ItemData weapon, bool value)
        {
            if (weapon?.m_customData == null) return;
            // Clearing removes the key rather than storing a false value.
            if (value) weapon.m_customData[KeySpecial] = "1";
            else weapon.m_customData.Remove(KeySpecial);
        }
    }

    /// <summary>
    /// 폭풍의 장 커런트 업 — 무기 교체 연계 표식. 플레이어별로 대기 중인 무기 하나를 기억하고,
    /// 같은 무기로 교체될 때에만 소비한다.
    /// </summary>
    internal static class StormFieldSwapSystem
    {
        // Player → 대기 중인 무기(약참조 테이블).
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, ItemDrop.ItemData> _pending
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Player, ItemDrop.ItemData>();

        internal static void SetPending(Player player, ItemDrop.ItemData weapon)
        {
            // ConditionalWeakTable.Add throws if the key already exists, so any earlier pending
            // weapon is removed first.
            _pending.Remove(player);
            _pending.Add(player, weapon);
        }

        /// <summary>교체로 이어지지 않은 표식을 정리한다.</summary>
        internal static void ClearPending(Player player, string reason)
        {
            if (player == null) return;
            _pending.Remove(player);
        }

        /// <summary>표식이 있으면 소비하고 일치 여부 반환 — 다른 무기면 소비하지 않는다.</summary>
        internal static bool TryConsume(Player player, ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData pending;
            if (player == null || !_pending.TryGetValue(player, out pending)) return false;
            // A different weapon leaves the marker in place for a later matching swap.
            if (!ReferenceEquals(pending, weapon)) return false;
            _pending.Remove(player);
            return true;
        }
    }
}
