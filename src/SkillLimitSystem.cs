/*
 * Counts how many of the player's special techniques are currently on cooldown and blocks a new
 * one once the configured maximum is reached. Each technique's cooldown tracker is asked in turn,
 * and every railgun-filter item cooling down in the inventory counts as its own entry. ShouldBlock
 * also shows the limit message, and the counter HUD uses the same count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class SkillLimitSystem
    {
        /// <summary>
        /// The names list is always created, so callers get an empty list and 0 for a null
        /// character.
        /// </summary>
        internal static int CountActive(Character ch, out List<string> names)
        {
            var list = new List<string>();
            names = list;

            if (ch == null) return 0;

            if (SpinningSweepCooldown.CollectEntry(ch, out _)) list.Add("SpinningSweep");
            if (ConcussionBlowCooldown.CollectEntry(ch, out _)) list.Add("ConcussionBlow");
            if (QuadSlashCooldown.CollectEntry(ch, out _)) list.Add("QuadSlash");
            if (SmokeVanishCooldown.CollectEntry(ch, out _)) list.Add("SmokeVanish");
            if (AftershockCooldown.CollectEntry(ch, out _)) list.Add("Aftershock");
            if (ImpactBurstCooldown.CollectEntry(ch, out _)) list.Add("ImpactBurst");
            if (SpearPinCooldown.CollectEntry(ch, out _)) list.Add("SpearPin");
            if (SwordChainCooldown.CollectEntry(ch, out _)) list.Add("SwordChain");
            if (SpiralThrustCooldown.CollectEntry(ch, out _)) list.Add("SpiralThrust");
            if (CrescentWaveCooldown.CollectEntry(ch, out _)) list.Add("CrescentWave");
            if (HatchetHookCooldown.CollectEntry(ch, out _)) list.Add("HatchetHook");
            if (TranquilizerBoltCooldown.CollectEntry(ch, out _)) list.Add("TranquilizerBolt");
            if (HuntersVolleyCooldown.CollectEntry(ch, out _)) list.Add("HuntersVolley");
            if (DoomFistCooldown.CollectEntry(ch, out _)) list.Add("DoomFist");
            if (RepulseCooldown.CollectEntry(ch, out _)) list.Add("Repulse");
            if (GlacialBreathCooldown.CollectEntry(ch, out _)) list.Add("GlacialBreath");
            if (NatureMendCooldown.CollectEntry(ch, out _)) list.Add("NatureMend");

            CountStormFieldInto(ch as Player, list);

            return list.Count;
        }

        private static void CountStormFieldInto(Player player, List<string> names)
        {
            var inv = (player as Humanoid)?.GetInventory();
            if (inv == null) return;
            foreach (var item in inv.GetAllItems())
            {
                if (!RailgunFilter.Matches(item)) continue;
                if (!StormFieldWeaponCooldown.IsEffectivelyOnCooldown(item)) continue;
                // The identity hash gives each item its own name, so two cooling railguns count as
                // two.
                names.Add($"StormField#{System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(item)}");
            }
        }

        internal static bool ShouldBlock(Character ch, string techniqueLabel)
        {
            if (!Plugin.SlEnable.Value) return false;
            if (ch == null || !ch.IsOwner()) return false;

            // A max of 0 makes every check full, because active is never below zero. For example,
            // with max 3 and three techniques cooling down, the next one is blocked.
            int max = Mathf.Max(0, Plugin.SlMaxActive.Value);

            int active = CountActive(ch, out _);
            bool full = active >= max;

            if (full && ch is Player player)
            {
                // SlMessage is a format string that receives the active count as {0} and the max
                // as {1}.
                SkillLimitMessageHud.Show(player,
                    string.Format(Plugin.SlMessage.Value, active, max));
            }

            return full;
        }
    }
}
