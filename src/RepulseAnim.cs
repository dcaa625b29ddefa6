/*
 * Holds the trigger name constant, which NatureMendAnim also reuses directly.
 */
namespace SpecialAttackPlugin
{
    internal static class RepulseAnim
    {
        internal const string Trigger = "staff_shield";
    }
}
