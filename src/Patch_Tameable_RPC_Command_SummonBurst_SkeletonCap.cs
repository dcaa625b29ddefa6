/*
 * Prefix on Tameable.RPC_Command that keeps a friendly skeleton's s_maxInstances current. On the
 * ZDO owner, each command for such a creature looks up the commanding player from characterID. It
 * computes the cap from that player's BloodMagic level and writes it only if it differs from the
 * stored value. With SbEnable off it does nothing.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 스켈레톤 상한 주입 — 명령 RPC마다 명령한 플레이어의 BloodMagic 레벨로 상한을 계산해
    /// 값이 다를 때만 ZDO에 기록한다.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "RPC_Command")]
    internal static class Patch_Tameable_RPC_Command_SummonBurst_SkeletonCap
    {
        private static void Prefix(Tameable __instance, ZDOID characterID)
        {
            try
            {
                // 끄면 바닐라 보유 상한을 그대로 쓴다.
                if (!Plugin.SbEnable.Value) return;

                GameObject tameableObj = __instance.gameObject;
                if (tameableObj == null) return;
                // 인스턴스 이름은 "(Clone)"으로 끝나므로 정규화해 비교한다.
                if (!string.Equals(SummonBurstNaming.StripClone(tameableObj.name), SummonBurstSkeletonCap.CreatureName, System.StringComparison.OrdinalIgnoreCase)) return;

                ZNetView zNetView = tameableObj.GetComponent<ZNetView>();
                if (zNetView == null || !zNetView.IsValid()) return;
                if (!zNetView.IsOwner()) return;

                // 명령한 플레이어 — characterID로 찾는다.
                GameObject charObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(characterID) : null;
                Player player = charObj != null ? charObj.GetComponent<Player>() : null;
                if (player == null) return;

                float level = ((Character)player).GetSkillLevel(Skills.SkillType.BloodMagic);
                int computed = SummonBurstSkeletonCap.ComputeMaxInstances(level);

                ZDO zdo = zNetView.GetZDO();
                int current = zdo.GetInt(ZDOVars.s_maxInstances, 0);
                // Equal values skip the ZDO write. A missing key reads as 0, and the computed cap
                // is at least 1, so a first command always writes.
                if (current != computed)
                {
                    zdo.Set(ZDOVars.s_maxInstances, computed);
                    Plugin.Log.LogInfo($"[SB-DIAG] 최대 소환 수 적용 — 지팡이 품질 {current} → 최대 {computed} (BloodMagic {level:F0})");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[SummonBurst] Tameable.RPC_Command(스켈레톤 한도) Prefix 예외: {ex.Message}");
            }
        }
    }
}
