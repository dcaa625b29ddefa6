/*
 * Replaces an attack's animation trigger with the single fixed punch trigger, discarding the out
 * result.
 */
namespace SpecialAttackPlugin
{
    // 보조공격 글로벌 1개: 주먹 내지르기 (knife_secondary)
    internal static class DoomFistAnim
    {
        internal const string Trigger = "knife_secondary";

        internal static void OverrideTrigger(Humanoid humanoid, Attack attack)
        {
            WeaponAttackTrigger.OverrideTrigger(humanoid, attack, Trigger, out _);
        }
    }
}
