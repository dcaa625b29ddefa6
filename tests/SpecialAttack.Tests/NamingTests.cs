/*
 * Checks that StripClone removes exactly one "(Clone)" suffix at the end, leaves the text anywhere
 * else alone, and returns null for null. Test parallelisation is disabled for the whole assembly
 * because the tests share static game and config state.
 */
using SpecialAttackPlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpecialAttack.Tests
{
    public class NamingTests
    {
        [Fact]
        public void StripClone_removes_one_trailing_clone_suffix_only()
        {
            Assert.Equal("Skeleton_Friendly", SummonBurstNaming.StripClone("Skeleton_Friendly(Clone)"));
            Assert.Equal("A(Clone)", SummonBurstNaming.StripClone("A(Clone)(Clone)"));
            Assert.Equal("(Clone)A", SummonBurstNaming.StripClone("(Clone)A"));
            Assert.Null(SummonBurstNaming.StripClone(null));
        }
    }
}
