/*
 * Holds one fixed embed-depth value for spear pinning as a float.
 */
namespace SpecialAttackPlugin
{
    internal static class SpearPinTuning
    {
        internal const float EmbedDepth = 0.7f;
    }
}
