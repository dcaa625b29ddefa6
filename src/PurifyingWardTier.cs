/*
 * Turns a skill level into the configured elemental damage reduction. It checks the four level
 * thresholds from highest to lowest and returns the first tier reached, or 0 below all of them. It
 * also formats that percent as the tooltip's tier text.
 */
namespace SpecialAttackPlugin
{
    internal static class PurifyingWardTier
    {
        internal static float ResolveReductionPercent(float level)
        {
            if (level >= Plugin.PwImmuneLevel.Value) return Plugin.PwTier4Reduction.Value;
            if (level >= Plugin.PwStrongLevel.Value) return Plugin.PwTier3Reduction.Value;
            if (level >= Plugin.PwResistLevel.Value) return Plugin.PwTier2Reduction.Value;
            if (level >= Plugin.PwSlightLevel.Value) return Plugin.PwTier1Reduction.Value;
            return 0f;
        }

        internal static string TierName(float reductionPercent)
        {
            return reductionPercent > 0f ? $"속성 피해 {reductionPercent:F0}% 감소" : "없음";
        }
    }
}
