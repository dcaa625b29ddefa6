using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 석궁 추가 XP(Plugin.XbXp*): 로컬 플레이어가 실제로 데미지를 입으면 1회, 재장전 명령·주무기 교체 시(전용 경로).
    /// 대상 무기는 TranquilizerBoltFilter 와 동일.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    static class Patch_RPC_Damage_PlayerDamaged_CrossbowXp
    {
        /// <summary>한 타격(HitData)당 1회만 XP — 동일 HitData/RPC가 여러 번 상처에 전달되는 경우 대비.</summary>
        static readonly ConditionalWeakTable<HitData, object> _granted = new ConditionalWeakTable<HitData, object>();
        /// <summary>
        /// Any non-null object works as the value; the table is used only as a weak set keyed by
        /// HitData, so entries vanish once the hit is collected.
        /// </summary>
        static readonly object _mark = new object();

        static void Postfix(Character __instance, HitData hit)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer)
                return;
            if (hit.GetTotalDamage() <= 0f)
                return;
            // The mark is added before the weapon check, so a repeat delivery of the same hit
            // never grants XP even if the weapon changed in between.
            if (_granted.TryGetValue(hit, out _))
                return;
            _granted.Add(hit, _mark);

            if (!TranquilizerBoltFilter.Matches(player.GetCurrentWeapon()))
                return;
            // Negative config values are clamped to zero, so this bonus can never lower the skill.
            player.RaiseSkill(Skills.SkillType.Crossbows, Mathf.Max(0f, Plugin.XbXpOnDamaged.Value));
        }
    }

    /// <summary>Reload/Swap 에서 동일한 조건으로 보너스만 호출하는 유틸.</summary>
    static class CrossbowXp
    {
        internal static void GrantReload(Player player)
        {
            if (!TranquilizerBoltFilter.Matches(player.GetCurrentWeapon()))
                return;
            // Same filter and zero clamp as the damage bonus; callers decide when a reload counts.
            player.RaiseSkill(Skills.SkillType.Crossbows, Mathf.Max(0f, Plugin.XbXpReload.Value));
        }

        internal static void GrantSwap(Player player)
        {
            if (!TranquilizerBoltFilter.Matches(player.GetCurrentWeapon()))
                return;
            player.RaiseSkill(Skills.SkillType.Crossbows, Mathf.Max(0f, Plugin.XbXpSwap.Value));
        }
    }
}
