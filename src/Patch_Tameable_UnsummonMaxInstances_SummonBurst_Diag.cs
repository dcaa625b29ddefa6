/*
 * Logging-only patch on Tameable.UnsummonMaxInstances. For a friendly skeleton, the prefix counts
 * creatures with the same display name that follow the same player and passes the count through
 * Harmony's __state. The postfix compares that count with the maxInstances argument and logs any
 * excess. Non-skeletons carry -1, which the postfix treats as nothing to report.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 정리 진단 — 스켈레톤의 UnsummonMaxInstances 전후로 같은 소환자를 따르는 같은 종류 생물 수를 세어,
    /// 상한 초과분이 있으면 로그로 남긴다. 동작은 바꾸지 않는다.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "UnsummonMaxInstances")]
    internal static class Patch_Tameable_UnsummonMaxInstances_SummonBurst_Diag
    {
        private static void Prefix(Tameable __instance, out int __state)
        {
            // The -1 marker is set before the try, so a failed name check or count still leaves
            // the postfix silent.
            __state = -1;
            try
            {
                if (!string.Equals(SummonBurstNaming.StripClone(__instance.gameObject.name), SummonBurstSkeletonCap.CreatureName, System.StringComparison.OrdinalIgnoreCase)) return;
                __state = CountFollowers(__instance);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[SummonBurst] UnsummonMaxInstances 진단 Prefix 예외: {ex.Message}");
            }
        }

        private static void Postfix(int maxInstances, int __state)
        {
            try
            {
                if (__state < 0) return;
                // Example: 9 counted with maxInstances 7 logs 2 over. Counts at or below the cap
                // log nothing.
                int overflow = Mathf.Max(0, __state - maxInstances);
                if (overflow > 0)
                    Plugin.Log.LogInfo($"[SB-DIAG] 초과 정리 — 현재 {__state}마리, 최대 {maxInstances}, 제거 {overflow}마리");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[SummonBurst] UnsummonMaxInstances 진단 Postfix 예외: {ex.Message}");
            }
        }

        /// <summary>
        /// 같은 소환자를 따르는 같은 이름의 생물 수 — 따라가는 대상 플레이어의 이름을
        /// 각 생물 ZDO의 s_follow 값과 대조해 센다.
        /// </summary>
        private static int CountFollowers(Tameable tameable)
        {
            // The leader is this creature's MonsterAI follow target. If there is none, or it is
            // not a Player, the count is 0.
            MonsterAI monsterAI = tameable.GetComponent<MonsterAI>();
            GameObject target = monsterAI != null ? monsterAI.GetFollowTarget() : null;
            Player master = target != null ? target.GetComponent<Player>() : null;
            if (master == null) return 0;

            string ownerName = master.GetPlayerName();
            Character creature = tameable.GetComponent<Character>();
            string creatureName = creature != null ? creature.m_name : null;
            if (string.IsNullOrEmpty(creatureName)) return 0;

            int count = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.m_name != creatureName) continue;
                ZNetView zNetView = c.GetComponent<ZNetView>();
                if (zNetView == null || !zNetView.IsValid()) continue;
                var zdo = zNetView.GetZDO();
                // Creatures match on Character.m_name rather than prefab name. A follower counts
                // when its ZDO s_follow string equals the leader's player name.
                if (zdo != null && zdo.GetString(ZDOVars.s_follow, "") == ownerName) count++;
            }
            return count;
        }
    }
}
