/*
 * Finishes the hand-off begun in the SpawnAbility.Setup postfix. After SetupAoe, the owner
 * argument is treated as the spawned creature. The patch looks up the player, staff and quality
 * remembered for this SpawnAbility and writes the owner tag into the creature's ZDO. For the
 * friendly skeleton it also stores an instance cap from the summoner's BloodMagic level. When
 * enabled, it also sets the skeleton's level from the staff-quality table.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 스폰 완료 태깅 — SpawnAbility.SetupAoe Postfix에서 소환된 생물에 소환자의 PlayerID와 지팡이 프리팹 이름을 태깅한다.
    /// 스켈레톤이면 보유 상한을 ZDO에 기록하고, 설정에 따라 지팡이 품질로 레벨을 정한다.
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), "SetupAoe")]
    internal static class Patch_SpawnAbility_SetupAoe_SummonBurst
    {
        private static void Postfix(SpawnAbility __instance, Character owner)
        {
            try
            {
                if (owner == null) return;
                Player player;
                string staffPrefab;
                int weaponQuality;
                // No entry is remembered for non-player casters or non-whitelisted staffs, so
                // those spawns stay untagged.
                if (!SummonBurstPendingCast.TryGet(__instance, out player, out staffPrefab, out weaponQuality)) return;

                SummonBurstOwnerTag.Tag(owner.gameObject, player.GetPlayerID(), staffPrefab);
                GameObject go = owner.gameObject;
                // Instance names end in (Clone), so the suffix is removed before comparing with
                // the creature name.
                string tagName = SummonBurstNaming.StripClone(go.name);
                Plugin.Log.LogInfo($"[SB-DIAG] 소환 태깅 — {tagName}, 지팡이={staffPrefab}, 소환자={player.GetPlayerName()}");

                if (string.Equals(tagName, SummonBurstSkeletonCap.CreatureName, System.StringComparison.OrdinalIgnoreCase))
                {
                    ZNetView zNetView = go.GetComponent<ZNetView>();
                    // Only the ZNetView owner writes, so a single peer sets the cap and level.
                    if (zNetView != null && zNetView.IsValid() && zNetView.IsOwner())
                    {
                        // 스켈레톤 보유 상한을 소환 시점의 BloodMagic 레벨로 기록한다.
                        float bm = ((Character)player).GetSkillLevel(Skills.SkillType.BloodMagic);
                        // Example: base 3, levels-per-extra 10, max cap 8 and BloodMagic 47 give 3
                        // + floor(47/10) = 7, which lies inside 3..8.
                        zNetView.GetZDO().Set(ZDOVars.s_maxInstances, SummonBurstSkeletonCap.ComputeMaxInstances(bm));

                        // 해골 레벨 부여: 품질별 표를 소환 생물의 레벨로 적용.
                        if (Plugin.SbSkeletonLevelByQuality.Value)
                        {
                            int current = owner.GetLevel();
                            int newLevel = SummonBurstSkeletonLevel.ResolveLevel(weaponQuality);
                            // Example: with the table "1,2,3", quality 2 gives level 2 and quality
                            // 5 clamps to the last entry, 3. SetLevel runs only when the level
                            // changes.
                            if (newLevel != current)
                            {
                                owner.SetLevel(newLevel);
                                Plugin.Log.LogInfo($"[SB-DIAG] 해골 레벨 적용 — 지팡이 품질 {weaponQuality} → 레벨 {newLevel} " +
                                                   $"(바닐라 레벨 {current})");
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[SummonBurst] SpawnAbility.SetupAoe 태깅 예외: {ex.Message}");
            }
        }
    }
}
