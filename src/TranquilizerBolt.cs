/*
 * Holds crossbow helpers: a weapon filter, a tranquilizer-loaded flag stored in each item's custom
 * data, and a per-player pending swap request. It also has a per-character cooldown for the HUD
 * and delegates bound by reflection to Player reload methods and Attack.HaveAmmo. A pending swap
 * is one-shot: SetPending records a weapon and the wanted state, and TryConsume returns it only
 * for that same weapon instance. Unbound delegates make the access calls do nothing.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class TranquilizerBoltFilter
    {
        internal static bool Matches(ItemDrop.ItemData weapon) =>
            weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Crossbows;
    }

    internal static class CrossbowBoltState
    {
        /// <summary>
        /// A stored "1" means a tranquilizer bolt is loaded, and a missing key means it is not.
        /// </summary>
        private const string KeyTranqLoaded = "xb_tranq";

        /// <summary>
        /// Any value other than "1", or a missing custom data dictionary, reads as not loaded.
        /// </summary>
        internal static bool IsTranq(ItemDrop.ItemData weapon) =>
            weapon?.m_customData != null &&
            weapon.m_customData.TryGetValue(KeyTranqLoaded, out string v) &&
            v == "1";

        /// <summary>
        /// Setting false removes the key rather than storing another value. Items without custom
        /// data are ignored.
        /// </summary>
        internal static void SetTranq(ItemDrop.ItemData weapon, bool value)
        {
            if (weapon?.m_customData == null) return;
            if (value) weapon.m_customData[KeyTranqLoaded] = "1";
            else weapon.m_customData.Remove(KeyTranqLoaded);
        }
    }

    internal static class CrossbowSwapSystem
    {
        internal static void SetPending(Player player, ItemDrop.ItemData weapon, bool wantTranq)
        {
            // ConditionalWeakTable.Add throws on an existing key, so any earlier request is
            // removed first. This keeps one pending request per player.
            _pending.Remove(player);
            _pending.Add(player, new PendingSwap { Weapon = weapon, WantTranq = wantTranq });
        }

        internal static bool HasPending(Player player) =>
            player != null && _pending.TryGetValue(player, out _);

        internal static void ClearPending(Player player, string reason)
        {
            if (player == null) return;
            _pending.Remove(player);
        }

        /// <summary>
        /// A request made for a different weapon instance is left in place and reports false. A
        /// match removes it, so it is delivered only once.
        /// </summary>
        internal static bool TryConsume(Player player, ItemDrop.ItemData weapon, out bool wantTranq)
        {
            wantTranq = false;
            if (player == null || !_pending.TryGetValue(player, out PendingSwap p)) return false;
            if (!ReferenceEquals(p.Weapon, weapon)) return false;
            _pending.Remove(player);
            wantTranq = p.WantTranq;
            return true;
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, PendingSwap> _pending =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Player, PendingSwap>();

        private sealed class PendingSwap
        {
            internal ItemDrop.ItemData Weapon;
            internal bool WantTranq;
        }
    }

    /// <summary>
    /// Uses the same timing as the sword cooldown but has no separate query, so TryConsume both
    /// checks readiness and starts the timer.
    /// </summary>
    internal static class TranquilizerBoltCooldown
    {
        private sealed class State
        {
            public double ReadyAt;
            public float Duration;                  // 패널에 채울 슬롯 총 시간(쿨 시작 시 기록)
            public UnityEngine.Sprite Icon;
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State> _states =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, State>();

        internal static bool TryConsume(Character c, float cooldown, UnityEngine.Sprite icon = null)
        {
            if (cooldown <= 0f) return true;
            State state = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : UnityEngine.Time.timeAsDouble;
            if (now < state.ReadyAt) return false;
            state.ReadyAt = now + cooldown;
            state.Duration = cooldown;
            state.Icon = icon;
            return true;
        }

        // HUD 패널에 그릴 슬롯 1칸 데이터. 쿨이 실제 돌고 있을 때만 채운다.
        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            if (!_states.TryGetValue(c, out State state)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : UnityEngine.Time.timeAsDouble;
            float remaining = (float)System.Math.Max(0.0, state.ReadyAt - now);
            if (remaining <= 0f) return false;
            entry = new CooldownEntry { Icon = state.Icon, Remaining = remaining, Duration = state.Duration };
            return true;
        }
    }

    internal static class CrossbowReloadAccess
    {
        /// <summary>
        /// Each delegate takes the instance as its first parameter so it can be built from the
        /// instance method with MethodDelegate.
        /// </summary>
        private delegate void SetWeaponLoadedDelegate(Player instance, ItemDrop.ItemData weapon);
        private delegate void CancelReloadActionDelegate(Player instance);
        private delegate void QueueReloadActionDelegate(Player instance);
        private delegate bool HaveAmmoDelegate(Humanoid character, ItemDrop.ItemData weapon);

        /// <summary>
        /// Returns null and logs a warning when the method is missing or the delegate cannot be
        /// created, so each caller must tolerate null.
        /// </summary>
        private static T BuildDelegate<T>(System.Type type, string name) where T : System.Delegate
        {
            var method = AccessTools.Method(type, name);
            if (method == null)
            {
                Plugin.Log.LogWarning($"TranquilizerBolt: 메서드 못 찾음(바인딩 실패): {type.Name}.{name}");
                return null;
            }
            try
            {
                return AccessTools.MethodDelegate<T>(method);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"TranquilizerBolt: 델리게이트 생성 실패: {type.Name}.{name} — {ex.Message}");
                return null;
            }
        }

        private static readonly SetWeaponLoadedDelegate _setWeaponLoaded =
            BuildDelegate<SetWeaponLoadedDelegate>(typeof(Player), "SetWeaponLoaded");
        private static readonly CancelReloadActionDelegate _cancelReloadAction =
            BuildDelegate<CancelReloadActionDelegate>(typeof(Player), "CancelReloadAction");
        private static readonly QueueReloadActionDelegate _queueReloadAction =
            BuildDelegate<QueueReloadActionDelegate>(typeof(Player), "QueueReloadAction");
        private static readonly HaveAmmoDelegate _haveAmmo =
            BuildDelegate<HaveAmmoDelegate>(typeof(Attack), "HaveAmmo");

        /// <summary>
        /// A static flag, raised only while ForceSetLoaded runs.
        /// </summary>
        internal static bool SuppressSwapPostfix;

        /// <summary>
        /// Cancels any queued reload before marking the weapon loaded. The try/finally lowers
        /// SuppressSwapPostfix even if a call throws.
        /// </summary>
        internal static void ForceSetLoaded(Player player, ItemDrop.ItemData weapon)
        {
            SuppressSwapPostfix = true;
            try
            {
                _cancelReloadAction?.Invoke(player);
                _setWeaponLoaded?.Invoke(player, weapon);
            }
            finally { SuppressSwapPostfix = false; }
        }

        internal static void CancelReloadAction(Player player) =>
            _cancelReloadAction?.Invoke(player);

        internal static void QueueReloadAction(Player player) =>
            _queueReloadAction?.Invoke(player);

        /// <summary>
        /// Reports no ammo when the delegate could not be bound.
        /// </summary>
        internal static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon) =>
            _haveAmmo != null && _haveAmmo(character, weapon);
    }
}
