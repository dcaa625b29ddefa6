namespace SpecialAttackPlugin
{
    // Holds why the crossbow's current reload was triggered.
    internal static class CrossbowReloadContext
    {
        /// <summary>
        /// One static field shared by every reload; it defaults to None until something sets it.
        /// </summary>
        internal static Reason Current;

        internal enum Reason
        {
            None,
            MoveOrJump,
            Dodge,
        }
    }
}
