using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Smoke Vanish (나이프 세컨더리/특수공격): 연막을 던져 AggroResetRadius 안 몬스터의 어그로를
    /// 초기화하고, Duration 동안 그 반경 안 몬스터가 플레이어를 새로 감지/재타겟하지 못하게 한다.
    /// 플레이어가 피격되거나 공격하면 즉시 해제된다(발동 후 PreCastHitGrace 안의 피격은 제외).
    /// 쿨타임은 발동 시점에 시작된다.
    /// </summary>
    internal static class SmokeVanishSystem
    {
        private static readonly FieldInfo _fTargetCreature = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        private static Player _player;
        private static float _castAt;

        internal static bool IsActive(Player player) => _player != null && ReferenceEquals(player, _player);

        internal static bool TryInterceptSA(Humanoid humanoid)
        {
            if (!Plugin.SvEnable.Value) return false;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!SmokeVanishFilter.Matches(weapon)) return false;
            Character c = humanoid;
            if (!c.IsOwner()) return false;
            Player player = humanoid as Player;
            if (player == null) return false;
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;
            if (Plugin.SvMinSkillLevel.Value > 0f &&
                player.GetSkillLevel(Skills.SkillType.Knives) < Plugin.SvMinSkillLevel.Value) return false;
            if (SmokeVanishCooldown.CollectEntry(c, out _) || SkillLimitSystem.ShouldBlock(c, "SmokeVanish")) return false;

            Sprite icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            if (!SmokeVanishCooldown.TryConsume(c, Plugin.SvCooldown.Value, icon)) return false;

            _player = player;
            _castAt = Time.time;
            SaVfx.PlayAdrenaline1(player.transform.position);
            ResetAggro(player);
            return true;
        }

        /// <summary>Monsters within the radius that target the player lose the target and their alert.</summary>
        private static void ResetAggro(Player player)
        {
            float radius = Plugin.SvAggroResetRadius.Value;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                if (Vector3.Distance(c.transform.position, player.transform.position) > radius) continue;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null || _fTargetCreature == null) continue;
                if (!ReferenceEquals(_fTargetCreature.GetValue(ai), player)) continue;
                _fTargetCreature.SetValue(ai, null);
                ai.SetAlerted(false);
            }
        }

        /// <summary>Within the radius and the duration, monsters cannot sense the vanished player.</summary>
        internal static bool IsHiddenFrom(Character target, Vector3 monsterPosition) =>
            target is Player p && IsActive(p)
            && Vector3.Distance(monsterPosition, p.transform.position) <= Plugin.SvAggroResetRadius.Value;

        internal static void OnDamageEvent(Character character, ref HitData hit)
        {
            if (_player == null || hit == null) return;
            bool involved = ReferenceEquals(character, _player) || ReferenceEquals(hit.GetAttacker(), _player);
            if (!involved) return;
            // A hit taken right after the cast may come from a swing that began before it.
            if (ReferenceEquals(character, _player) && Time.time - _castAt < Plugin.SvPreCastHitGrace.Value) return;
            End();
        }

        internal static void UpdatePlayer(Player player)
        {
            if (!IsActive(player)) return;
            if (player.IsDead() || Time.time - _castAt >= Plugin.SvDuration.Value) { End(); return; }
            ResetAggro(player);
        }

        private static void End() => _player = null;
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSenseTarget), typeof(Character))]
    internal static class Patch_BaseAI_CanSenseTarget_SmokeVanish
    {
        private static bool Prefix(BaseAI __instance, Character target, ref bool __result)
        {
            if (!SmokeVanishSystem.IsHiddenFrom(target, __instance.transform.position)) return true;
            __result = false;
            return false;
        }
    }
}
