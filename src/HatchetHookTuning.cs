namespace SpecialAttackPlugin
{
    internal static class HatchetHookTuning
    {
        internal const float ThrowSpeed = 30f;

        /// <summary>
        /// SpinSpeed is unitless here; its scale depends on where it is consumed.
        /// </summary>
        internal const float SpinSpeed = 2.5f;

        // Visual mesh rotation offsets so the axe handle reads in the flight direction.
        internal const float VisualPitch = 0f;
        /// <summary>
        /// All three offsets are zero, so the visual currently keeps its unrotated mesh
        /// orientation.
        /// </summary>
        internal const float VisualYaw = 0f;
        internal const float VisualRoll = 0f;

        internal const float SpeedFactor = 0.6f;
        /// <summary>
        /// PullRange is expressed in world units, like ThrowSpeed's units per second.
        /// </summary>
        internal const float PullRange = 3f;
    }
}
