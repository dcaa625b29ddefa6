using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 스켈레톤 보유 상한 — 값은 BloodMagic 레벨로 계산해 소환 생물 ZDO의 s_maxInstances에 기록한다.
    /// 기본 상한에 "설정한 레벨마다 1마리"를 더하고 최대 상한에서 자른다.
    /// </summary>
    internal static class SummonBurstSkeletonCap
    {
        internal const string CreatureName = "Skeleton_Friendly";

        /// <summary>계산식의 값은 모두 설정 칸에서 온다.</summary>
        internal static int ComputeMaxInstances(float bloodMagicLevel)
        {
            int baseMax = Mathf.Max(1, Plugin.SbSkeletonBaseMax.Value);
            int cap = Mathf.Max(baseMax, Plugin.SbSkeletonMaxCap.Value);
            int levelsPerExtra = Mathf.Max(1, Mathf.RoundToInt(Plugin.SbSkeletonLevelsPerExtra.Value));
            int extra = Mathf.FloorToInt(bloodMagicLevel / levelsPerExtra);
            // Example: base 3, levels-per-extra 10, cap 6. BloodMagic 25 gives 3 + 2 = 5, and
            // level 40 clamps to 6. The cap is never below base.
            return Mathf.Clamp(baseMax + extra, baseMax, cap);
        }
    }
}
