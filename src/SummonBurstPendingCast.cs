using System.Runtime.CompilerServices;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 시전 컨텍스트 전달 — Setup에서 기록한 소환자를 잠시 보관했다가
    /// 이어서 호출되는 SetupAoe에서 꺼내 태깅한다.
    /// </summary>
    internal static class SummonBurstPendingCast
    {
        // ConditionalWeakTable — 파괴된 SpawnAbility의 항목이 GC로 함께 정리된다.
        private static readonly ConditionalWeakTable<SpawnAbility, Entry> _pending = new ConditionalWeakTable<SpawnAbility, Entry>();

        private sealed class Entry
        {
            internal Player Owner;
            internal string WeaponPrefabName;
            internal int WeaponQuality;
        }

        // 시전 지팡이 프리팹 이름과 품질도 함께 보관
        internal static void Remember(SpawnAbility ability, Player owner, string weaponPrefabName, int weaponQuality)
        {
            if (ability == null || owner == null) return;
            // ConditionalWeakTable.Add throws on an existing key, so removing first lets the
            // latest cast replace the entry.
            _pending.Remove(ability); // 이전 소환이 완료되지 않은 채 남은 항목 제거
            _pending.Add(ability, new Entry { Owner = owner, WeaponPrefabName = weaponPrefabName, WeaponQuality = weaponQuality });
        }

        internal static bool TryGet(SpawnAbility ability, out Player owner, out string weaponPrefabName, out int weaponQuality)
        {
            owner = null;
            weaponPrefabName = null;
            // Defaults when nothing is stored: no owner, no prefab name, quality 1.
            weaponQuality = 1;
            // TryGet does not remove the entry, so every later SetupAoe on the same ability reads
            // it again.
            if (ability != null && _pending.TryGetValue(ability, out Entry e))
            {
                owner = e.Owner;
                weaponPrefabName = e.WeaponPrefabName;
                weaponQuality = e.WeaponQuality;
                return true;
            }
            return false;
        }
    }
}
