/*
 * Two hooks on SpawnAbility.Setup. The prefix runs only when SbEnable is on and a player casts
 * StaffSkeleton. It raises the ability's m_maxSpawned to the max cap plus the multi-summon count,
 * and at enough BloodMagic it sets min and max spawn count equal. The postfix ignores SbEnable.
 * For whitelisted staffs it records caster, staff prefab name and quality for the SetupAoe
 * postfix.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 해골 지팡이 다중 소환 — Setup 입구에서 동시 소환 제한을 벌리고,
    /// BloodMagic 레벨이 설정값 이상이면 한 번에 여러 마리를 소환하게 한다.
    /// Postfix는 화이트리스트 지팡이의 시전을 기록해 SetupAoe 태깅에 넘긴다.
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), "Setup")]
    internal static class Patch_SpawnAbility_Setup_SummonBurst
    {
        private static void Prefix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
        {
            try
            {
                // 끄면 바닐라 그대로 돈다.
                if (!Plugin.SbEnable.Value) return;
                if (!(owner is Player player)) return;

                string prefabName = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                // The staff name is compared ignoring case. A missing item or drop prefab yields
                // null and stops here.
                if (!string.Equals(prefabName, "StaffSkeleton", System.StringComparison.OrdinalIgnoreCase)) return;

                int maxCap = Mathf.Max(1, Plugin.SbSkeletonMaxCap.Value);
                int overshoot = Mathf.Max(1, Plugin.SbSkeletonMultiCount.Value);

                // 동시 소환 제한 벌리기 — Setup 입구에서 항상.
                if (__instance.m_maxSpawned > 0 && __instance.m_maxSpawned < maxCap + overshoot)
                {
                    Plugin.Log.LogInfo($"[SB-DIAG] 소환 제한 해제 — 지팡이={prefabName}, 원래 값={__instance.m_maxSpawned}, 바꾼 값={maxCap + overshoot}");
                    __instance.m_maxSpawned = maxCap + overshoot;
                }

                float level = ((Character)player).GetSkillLevel(Skills.SkillType.BloodMagic);
                if (level >= Plugin.SbSkeletonMultiLevel.Value)
                {
                    int n = Mathf.Max(1, Plugin.SbSkeletonMultiCount.Value);
                    // Setting min and max to the same n makes the spawn count fixed. Below the
                    // threshold level, the ability's own range is kept.
                    __instance.m_minToSpawn = n;
                    __instance.m_maxToSpawn = n;
                    Plugin.Log.LogInfo($"[SB-DIAG] 데드 레이저 다중 소환 — BloodMagic {level:F0} ≥ " +
                                       $"{Plugin.SbSkeletonMultiLevel.Value:F0}, {n}마리 동시 소환");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[SummonBurst] SpawnAbility.Setup(다중소환) Prefix 예외: {ex.Message}");
            }
        }

        private static void Postfix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
        {
            try
            {
                if (!(owner is Player player)) return;

                if (!SummonBurstFilter.Matches(item)) return;

                // Matches has already checked m_dropPrefab. Remember replaces any older entry for
                // the same ability.
                SummonBurstPendingCast.Remember(__instance, player, item.m_dropPrefab.name, item.m_quality);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[SummonBurst] SpawnAbility.Setup 추적 Postfix 예외: {ex.Message}");
            }
        }
    }
}
