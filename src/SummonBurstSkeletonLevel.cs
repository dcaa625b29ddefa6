using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 지팡이 품질 → 해골 레벨. <c>SbSkeletonLevelPerQuality</c> CSV("품질순 레벨")를 읽어
    /// 소환 생물의 레벨로 적용할 값을 돌려준다.
    /// </summary>
    internal static class SummonBurstSkeletonLevel
    {
        /// <summary>CSV → 품질순 레벨 배열. 읽을 값이 없으면 레벨 1 하나.</summary>
        private static int[] ParseLevels(string csv)
        {
            var list = new List<int>();
            if (!string.IsNullOrWhiteSpace(csv))
            {
                foreach (string token in csv.Split(','))
                {
                    // Unparsable tokens are skipped, not zeroed, so each later level moves down to
                    // the previous quality.
                    if (int.TryParse(token.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                        list.Add(value);
                }
            }
            if (list.Count == 0) list.Add(1);
            return list.ToArray();
        }

        /// <summary>품질 → 레벨(표 밖의 품질은 마지막 칸, 최소 1).</summary>
        internal static int ResolveLevel(int quality)
        {
            int[] levels = ParseLevels(Plugin.SbSkeletonLevelPerQuality.Value);
            // Example: "1,2,3" with quality 5 uses index 2, level 3. Quality 0 or lower uses the
            // first entry. Zero or negative levels become 1.
            int index = Mathf.Clamp(quality - 1, 0, levels.Length - 1);
            return Mathf.Max(1, levels[index]);
        }
    }
}
