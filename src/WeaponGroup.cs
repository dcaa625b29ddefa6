/*
 * Enumerates weapon groups; None is the default zero value.
 */
namespace SpecialAttackPlugin
{
    internal enum WeaponGroup
    {
        None,
        BattleHammer,
    }
}
