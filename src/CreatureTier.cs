/*
 * Enumerates three creature ranks: small, large and boss, numbered zero to two.
 */
namespace SpecialAttackPlugin
{
    internal enum CreatureTier
    {
        Small,
        Large,
        Boss,
    }
}
