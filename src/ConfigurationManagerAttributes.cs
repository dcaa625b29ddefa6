/*
 * Holds one optional Order value; null leaves no order set.
 */
namespace SpecialAttackPlugin
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
