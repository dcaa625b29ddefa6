using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Drives one Spinning Sweep on its humanoid: while the secondary (or the special key) stays
    /// held, each finished swing is restarted as another loop through
    /// SpinningSweepSystem.StartRepeatAttack (which scales that loop's stamina cost). Every attached
    /// loop hits with DamageMult / PushMult / StaggerMult and raises the skill by SkillRaiseFactor;
    /// the animation plays at AnimationSpeed and the player moves at BattleHammerMoveSpeedFactor. Releasing, a weapon change or a refused restart ends it.
    /// </summary>
    internal sealed class SpinningSweepController : MonoBehaviour
    {
        private Humanoid _humanoid;
        private ItemDrop.ItemData _weapon;
        private bool _held;
        private bool _stopAfterCurrent;
        private ZSyncAnimation _zanim;

        internal bool IsActive { get; private set; }
        internal int Loops { get; private set; }

        internal void Begin(Humanoid humanoid, Attack attack, ItemDrop.ItemData weapon, WeaponGroup group)
        {
            _humanoid = humanoid;
            _held = true;
            _stopAfterCurrent = false;
            Loops = 0;
            IsActive = true;
            _zanim = ((Character)humanoid).GetZAnim();
            _zanim?.SetSpeed(Plugin.AnimationSpeed.Value);
            AttachAttack(attack, weapon);
        }

        internal bool MatchesWeapon(ItemDrop.ItemData weapon) => weapon != null && ReferenceEquals(weapon, _weapon);

        internal void StopAfterCurrentAttack() => _stopAfterCurrent = true;

        /// <summary>Applies the spin's multipliers to the swing that was just started for this loop.</summary>
        internal void AttachAttack(Attack attack, ItemDrop.ItemData weapon)
        {
            _weapon = weapon;
            attack.m_damageMultiplier *= Plugin.SsDamageMult.Value;
            attack.m_forceMultiplier *= Plugin.SsPushMult.Value;
            attack.m_staggerMultiplier *= Plugin.SsStaggerMult.Value;
            attack.m_raiseSkillAmount *= Plugin.SkillRaiseFactor.Value;
            Loops++;
        }

        internal void UpdateInput(bool secondaryHold, bool primaryHold) => _held = secondaryHold;

        private void Update()
        {
            if (!IsActive) return;
            if (_humanoid == null || ((Character)_humanoid).IsDead()) { End(); return; }
            if (((Character)_humanoid).InAttack()) return;
            // The swing is over: loop again while the key is held, else end the spin.
            if (!_held || _stopAfterCurrent || !MatchesWeapon(_humanoid.GetCurrentWeapon())
                || !SpinningSweepSystem.StartRepeatAttack(_humanoid))
                End();
        }

        private void End()
        {
            IsActive = false;
            _zanim?.SetSpeed(1f);
        }

        private void OnDestroy() => End();
    }

    /// <summary>While a spin runs, the player moves at BattleHammerMoveSpeedFactor.</summary>
    [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement")]
    internal static class Patch_Humanoid_GetAttackSpeedFactorMovement_SpinningSweep
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            var spin = __instance.GetComponent<SpinningSweepController>();
            if (spin != null && spin.IsActive) __result = Plugin.BattleHammerMoveSpeedFactor.Value;
        }
    }
}
