using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Quickstep: a queued dodge becomes a short, fast dash instead of the vanilla roll, when
    /// [Quickstep] Enable is on, the held weapon is allowed (QuickstepWeaponRules) and no other
    /// quickstep mod is loaded (QuickstepConflict); otherwise the vanilla roll runs. The dash
    /// accelerates along the dodge direction for DashDuration, costs StaminaFactor of the roll's
    /// stamina, keeps the player invincible (only ShieldInvincibleDuration with a shield), plays the
    /// dodge animation from AnimSpeedStart to AnimSpeedEnd and then waits Cooldown seconds.
    /// </summary>
    internal static class QuickstepDashSystem
    {
        private sealed class State
        {
            public bool Active;
            public float Elapsed;
            public Vector3 Dir;
            public bool Shield;
            public float CooldownUntil;
        }

        private static ConditionalWeakTable<Player, State> _states = new ConditionalWeakTable<Player, State>();

        internal static void Initialize() => _states = new ConditionalWeakTable<Player, State>();

        internal static void Dispose() => _states = new ConditionalWeakTable<Player, State>();

        private static bool Applies(Player player) =>
            Plugin.QkEnable.Value && !QuickstepConflict.IsConflicting() && QuickstepWeaponRules.IsEligible(player);

        internal static bool IsActive(Player player) => player != null && _states.TryGetValue(player, out var s) && s.Active;

        /// <summary>Prefix of Player.UpdateDodge: false while the quickstep handles the dodge.</summary>
        internal static bool HandleUpdateDodge(Player player, float dt)
        {
            var state = _states.GetValue(player, _ => new State());
            if (state.Active)
            {
                Tick(player, state, dt);
                return false;
            }
            if (!Applies(player) || QuickstepReflection.GetQueuedDodgeTimer(player) <= 0f) return true;
            // During the cooldown the queued dodge waits instead of rolling.
            if (Time.time < state.CooldownUntil || ((Character)player).InAttack()) return false;
            float stamina = QuickstepReflection.GetDodgeStaminaUse(player);
            if (!((Character)player).HaveStamina(stamina)) return true;

            ((Character)player).UseStamina(stamina);
            QuickstepReflection.SetQueuedDodgeTimer(player, 0f);
            QuickstepReflection.ClearActionQueue(player);
            QuickstepReflection.SetCrouch(player, false);
            QuickstepReflection.SetCrouchToggled(player, false);
            QuickstepReflection.SetInternalBlockingState(player, false);
            Vector3 dir = QuickstepReflection.GetQueuedDodgeDir(player);
            dir.y = 0f;
            state.Dir = dir.sqrMagnitude > 0.001f ? dir.normalized : player.transform.forward;
            ItemDrop.ItemData left = QuickstepReflection.GetLeftItem(player);
            state.Shield = left?.m_shared != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            state.Elapsed = 0f;
            state.Active = true;
            QuickstepReflection.SetInDodge(player, true);
            QuickstepReflection.SetBeenHitWhileDodging(player, false);
            QuickstepReflection.SetDodgeInvincible(player, true);
            ((Character)player).GetZAnim()?.SetTrigger("dodge");
            Tick(player, state, dt);
            return false;
        }

        private static void Tick(Player player, State state, float dt)
        {
            state.Elapsed += dt;
            float duration = Mathf.Max(0.01f, Plugin.QkDashDuration.Value);
            float t = Mathf.Clamp01(state.Elapsed / duration);
            // Speed grows by DashAcceleration per second along the dash direction.
            ((Character)player).SetVelocity(state.Dir * (Plugin.QkDashAcceleration.Value * Mathf.Min(state.Elapsed, duration)));
            ((Character)player).GetZAnim()?.SetSpeed(Mathf.Lerp(Plugin.QkAnimSpeedStart.Value, Plugin.QkAnimSpeedEnd.Value, t));
            QuickstepReflection.SetDodgeInvincible(player, !state.Shield || state.Elapsed <= Plugin.QkShieldInvincibleDuration.Value);
            if (t >= 1f) Finish(player, state);
        }

        private static void Finish(Player player, State state)
        {
            state.Active = false;
            state.CooldownUntil = Time.time + Plugin.QkCooldown.Value;
            ((Character)player).SetVelocity(Vector3.zero);
            ((Character)player).GetZAnim()?.SetSpeed(1f);
            QuickstepReflection.SetInDodge(player, false);
            QuickstepReflection.SetDodgeInvincible(player, false);
        }

        /// <summary>Postfix of Player.UpdateDodge: the cached invincibility follows the dash's own flag.</summary>
        internal static void ObserveDodgeUpdate(Player player)
        {
            if (IsActive(player))
                QuickstepReflection.SetDodgeInvincibleCached(player, QuickstepReflection.GetDodgeInvincible(player));
        }

        internal static void AdjustDodgeStaminaCost(Player player, ref float cost)
        {
            if (Applies(player)) cost *= Plugin.QkStaminaFactor.Value;
        }

        internal static void Reset(Player player)
        {
            if (player != null && _states.TryGetValue(player, out var state) && state.Active) Finish(player, state);
        }
    }
}
