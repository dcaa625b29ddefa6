using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 캐릭터별 활성 소환 컨트롤러 레지스트리(클라이언트 로컬).
    /// </summary>
    internal static class SummonBurstLock
    {
        // ConditionalWeakTable — 파괴된 캐릭터의 항목이 GC로 함께 정리된다.
        private static readonly ConditionalWeakTable<Character, SummonBurstController> _active = new ConditionalWeakTable<Character, SummonBurstController>();

        internal static void Add(Character ch, SummonBurstController ctrl)
        {
            // Registering a character again replaces its controller instead of throwing.
            _active.Remove(ch); // 이미 등록된 키면 Add가 예외를 낸다
            _active.Add(ch, ctrl);
        }

        internal static void Unregister(Character ch) => _active.Remove(ch);

        internal static bool TryGet(Character ch, out SummonBurstController ctrl)
        {
            ctrl = null;
            // A null character returns false without touching the table, because the table rejects
            // null keys.
            return ch != null && _active.TryGetValue(ch, out ctrl);
        }
    }
}
