/*
 * Stores the summoning player's ID and the staff prefab name as custom keys in a creature's ZDO,
 * and reads them back. Tag writes only on the ZNetView owner, while readers work on any peer with
 * a valid ZNetView. An ID of 0 counts as untagged, so TryGetOwner and HasAnyOwner are true only
 * for a nonzero stored ID.
 */
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 소환 생물의 소환자 태깅 — ZDO에 소환자의 PlayerID와 지팡이 프리팹 이름을 저장한다.
    /// TryGetOwner/HasAnyOwner는 태깅된 생물에만 참.
    /// </summary>
    internal static class SummonBurstOwnerTag
    {
        private const string ZdoKeyOwner = "SB_OwnerPID";
        private const string ZdoKeyStaff = "SB_Staff";

        internal static void Tag(GameObject go, long ownerPlayerId, string staffPrefabName)
        {
            if (go == null) return;
            ZNetView zNetView = go.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid()) return;
            // A non-owner returns silently, so a call on a peer that does not own the creature
            // leaves it untagged.
            if (!zNetView.IsOwner()) return;
            var zdo = zNetView.GetZDO();
            if (zdo == null) return;
            // The staff key is written only for a non-empty name, so an empty name keeps any
            // earlier staff value.
            zdo.Set(ZdoKeyOwner, ownerPlayerId);
            // 지팡이 프리팹 이름
            if (!string.IsNullOrEmpty(staffPrefabName)) zdo.Set(ZdoKeyStaff, staffPrefabName);
        }

        internal static bool TryGetOwner(Character ch, out long ownerPlayerId)
        {
            ownerPlayerId = 0L;
            if (ch == null) return false;
            var zNetView = ch.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid()) return false;
            var zdo = zNetView.GetZDO();
            if (zdo == null) return false;
            ownerPlayerId = zdo.GetLong(ZdoKeyOwner, 0L);
            // Example: a creature never tagged reads the default 0L and returns false.
            return ownerPlayerId != 0L;
        }

        // 태깅된 생물에만 지팡이 프리팹 이름 반환
        internal static string GetStaffTag(Character ch)
        {
            if (ch == null) return "";
            var zNetView = ch.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid()) return "";
            var zdo = zNetView.GetZDO();
            // Returns an empty string, never null, when any piece is missing or the creature is
            // untagged.
            return zdo != null ? zdo.GetString(ZdoKeyStaff, "") : "";
        }

        internal static bool HasAnyOwner(Character ch)
        {
            long unused;
            return TryGetOwner(ch, out unused);
        }
    }
}
