/*
 * Groups fixed tuning constants for a crescent wave: color, travel range and speed, spawn offsets,
 * tilt, scale and hit sizes.
 */
namespace SpecialAttackPlugin
{
    internal static class CrescentWaveTuning
    {
        /// <summary>
        /// Color channels use Unity's zero to one range.
        /// </summary>
        internal const float ColorR = 0.45f;
        internal const float ColorG = 0.8f;
        internal const float ColorB = 1f;

        /// <summary>
        /// Range equals Speed, so 30 units take one second.
        /// </summary>
        internal const float Range = 30f;
        internal const float Speed = 30f;
        internal const float SpawnHeight = 1.3f;
        internal const float SpawnForward = 0.5f;
        internal const float TiltAngle = 40f;
        internal const float VisualScale = 2f;
        internal const float HitWidth = 4f;
        internal const float HitSlashScale = 0.1f;
        internal const float MaxPitch = 60f;
    }
}
