/*
 * Maps each character to its running GlacialBreathController through a weak table, so TryIntercept
 * can find an active breath and cancel it.
 */
using System.Runtime.CompilerServices;

namespace SpecialAttackPlugin
{
    internal static class GlacialBreathLock
    {
        private static readonly ConditionalWeakTable<Character, GlacialBreathController> _active =
            new ConditionalWeakTable<Character, GlacialBreathController>();

        // Add throws on a duplicate key, so remove first to replace a stale controller
        internal static void Add(Character ch, GlacialBreathController ctrl) { _active.Remove(ch); _active.Add(ch, ctrl); }
        /// <summary>
        /// Removing a missing key does nothing.
        /// </summary>
        internal static void Unregister(Character ch) => _active.Remove(ch);

        internal static bool TryGet(Character ch, out GlacialBreathController ctrl)
        {
            ctrl = null;
            // A null character gives false with ctrl null, without a table lookup.
            return ch != null && _active.TryGetValue(ch, out ctrl);
        }
    }
}
