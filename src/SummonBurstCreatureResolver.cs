/*
 * Maps a staff to the creature prefab names it summons. It reads the weapon's attack projectile
 * and the SpawnAbility on it, and strips (Clone) from each spawn prefab name. Results are cached
 * per staff prefab name, ignoring case, including empty results. Each staff is inspected and
 * logged once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 지팡이 프리팹에서 소환 생물을 읽어낸다. 게임 데이터의 1차 공격 발사체에 붙은
    /// <see cref="SpawnAbility"/>의 스폰 프리팹 이름을 모으며, 결과는 지팡이 프리팹 이름별로 캐시한다.
    /// </summary>
    internal static class SummonBurstCreatureResolver
    {
        private static readonly Dictionary<string, HashSet<string>> _cache
            = new Dictionary<string, HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);

        internal static bool TryResolve(ItemDrop.ItemData weapon, out HashSet<string> creatureNames)
        {
            creatureNames = null;
            string prefab = weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(prefab)) return false;

            // A cached empty set still returns false without rereading the attack data.
            if (_cache.TryGetValue(prefab, out creatureNames)) return creatureNames.Count > 0;

            var found = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                GameObject projectile = weapon.m_shared?.m_attack?.m_attackProjectile;
                SpawnAbility spawn = projectile != null ? projectile.GetComponent<SpawnAbility>() : null;
                // A missing shared data, attack, projectile or SpawnAbility leaves the set empty
                // instead of throwing.
                if (spawn?.m_spawnPrefab != null)
                {
                    foreach (GameObject p in spawn.m_spawnPrefab)
                        if (p != null) found.Add(SummonBurstNaming.StripClone(p.name));
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[SummonBurst] '{prefab}' 공격 데이터 조회 예외: {ex.Message}");
            }

            // The result is cached even after an exception, so a failing staff is not retried.
            _cache[prefab] = found;
            creatureNames = found;
            // 결론이 난 시점에 한 번만(캐시되므로 이 분기는 지팡이당 1회).
            if (found.Count == 0)
            {
                if (_warnedUnresolvable.Add(prefab))
                    Plugin.Log.LogWarning($"[SummonBurst] '{prefab}'의 1차 공격 데이터에서 소환 생물을 찾지 못함(SpawnAbility 컴포넌트 없음) — 이 지팡이는 항상 무동작.");
            }
            else
            {
                Plugin.Log.LogInfo($"[SB-DIAG] 지팡이 판별 — {prefab} → 소환 생물: {string.Join(",", found)}");
            }
            return found.Count > 0;
        }

        private static readonly HashSet<string> _warnedUnresolvable = new HashSet<string>();
    }
}
