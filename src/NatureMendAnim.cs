/*
 * Aliases the repulse trigger, so both names resolve to one string.
 */
namespace SpecialAttackPlugin
{
    internal static class NatureMendAnim
    {
        internal const string Trigger = RepulseAnim.Trigger;
    }
}
