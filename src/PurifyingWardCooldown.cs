/*
 * Keeps the ward's cooldown as a ready-at timestamp in the player's custom data, and answers
 * whether the ward may fire, how long is left and what to show for it. TryConsume writes the ready
 * time and the cooldown length. IsOnCooldown, GetRemaining and CollectEntry read the ready time
 * back with the same invariant-culture parse. CollectEntry also returns the saved length and an
 * icon from a matching inventory item. Time comes from the network clock when a ZNet instance
 * exists, and from Unity's clock otherwise.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class PurifyingWardCooldown
    {
        private const string ReadyKey = "PW_ready";
        private const string DurKey = "PW_dur";

        /// <summary>
        /// The saved ready-at value is compared against whichever clock answers at the moment of
        /// reading.
        /// </summary>
        private static double Now()
        {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        }

        /// <summary>
        /// A missing player, missing data, missing key or unparsable text all return false with
        /// readyAt at 0, which callers treat as no cooldown.
        /// </summary>
        private static bool TryGetReadyAt(Player player, out double readyAt)
        {
            readyAt = 0;
            if (player?.m_customData == null) return false;
            if (!player.m_customData.TryGetValue(ReadyKey, out var raw)) return false;
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out readyAt);
        }

        internal static bool IsOnCooldown(Player player)
        {
            return TryGetReadyAt(player, out var readyAt) && Now() < readyAt;
        }

        internal static float GetRemaining(Player player)
        {
            return TryGetReadyAt(player, out var readyAt) ? (float)Math.Max(0.0, readyAt - Now()) : 0f;
        }

        internal static void TryConsume(Player player, float cooldown)
        {
            // A zero or negative cooldown writes nothing, so any earlier ready time stays in
            // force.
            if (player?.m_customData == null || cooldown <= 0f) return;
            double now = Now();
            double readyAt = now + cooldown;
            // G17 keeps enough digits for the double to round-trip. Example: Now=1000.5 with a
            // cooldown of 30 stores a readyAt of 1030.5.
            player.m_customData[ReadyKey] = readyAt.ToString("G17", CultureInfo.InvariantCulture);
            player.m_customData[DurKey] = cooldown.ToString("G17", CultureInfo.InvariantCulture);
            Plugin.Log.LogInfo($"[PW-DIAG] 쿨타임 저장 — Now={now:F3}, cooldown={cooldown:F1}, readyAt={readyAt:F3}, " +
                $"저장문자열(ready)='{player.m_customData[ReadyKey]}'");
        }

        internal static void LogCheckDiagnostic(Player player)
        {
            if (player?.m_customData == null)
            {
                Plugin.Log.LogInfo("[PW-DIAG] 쿨타임 확인 — player.m_customData 없음");
                return;
            }

            if (!player.m_customData.TryGetValue(ReadyKey, out var raw))
            {
                Plugin.Log.LogInfo($"[PW-DIAG] 쿨타임 확인 — 저장값 없음(최초 시도), Now={Now():F3}");
                return;
            }

            double now = Now();
            bool parsed = double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double readyAt);
            double remaining = parsed ? (readyAt - now) : double.NaN;
            Plugin.Log.LogInfo($"[PW-DIAG] 쿨타임 확인 — 원문자열='{raw}', 파싱성공={parsed}, Now={now:F3}, " +
                $"readyAt={readyAt:F3}, 남음={remaining:F1}s, 쿨타임중={now < readyAt}");
        }

        /// <summary>
        /// Uses the first inventory item that passes the ward's weapon filter and has at least one
        /// icon, and returns null when no item does.
        /// </summary>
        private static Sprite ResolveIcon(Player player)
        {
            if (player == null) return null;
            var items = player.GetInventory()?.GetAllItems();
            if (items == null) return null;
            foreach (var item in items)
            {
                if (PurifyingWardFilter.Matches(item) && item.m_shared?.m_icons?.Length > 0)
                    return item.m_shared.m_icons[0];
            }
            return null;
        }

        internal static bool CollectEntry(Player player, out CooldownEntry entry)
        {
            entry = default;
            if (!TryGetReadyAt(player, out double readyAt)) return false;

            float remaining = (float)Math.Max(0.0, readyAt - Now());
            // An expired cooldown is not reported, so only running cooldowns produce an entry.
            if (remaining <= 0f) return false;

            // A positive saved length wins over the current setting. A cast saved with 30 still
            // reports 30 after the setting changes to 45, which keeps the fill ratio matched to
            // the stored ready time.
            float duration = Plugin.PwCooldown.Value;
            if (player.m_customData.TryGetValue(DurKey, out var raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float saved)
                && saved > 0f)
            {
                duration = saved;
            }

            entry = new CooldownEntry { Icon = ResolveIcon(player), Remaining = remaining, Duration = duration };
            return true;
        }
    }
}
