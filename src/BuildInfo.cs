/*
 * Holds a fixed build timestamp string as a compile-time constant.
 */
namespace SpecialAttackPlugin
{
    internal static class BuildInfo
    {
        internal const string Timestamp = "2026-11-08 15:16:14";
    }
}
