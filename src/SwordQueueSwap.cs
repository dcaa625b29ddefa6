/*
 * When a local player starts a secondary attack with a one-handed sword whose drop prefab name
 * lacks "warpike", this code starts a chain of one to three hits, gated by skill level, a
 * per-character cooldown and SkillLimitSystem. OnSecondaryStarted consumes the cooldown, sets the
 * first damage multiplier and the attacker ZDOID, then starts a SwordChainController on the
 * humanoid. Each frame the controller waits for the current attack to end and then calls
 * StartAttack again inside a time window. TryInjectChainLevel, given the new Attack, writes its
 * chain level and sets the next multiplier. TryApplyChainDamage applies that static multiplier
 * once to the next matching hit.
 */
using System.Collections.Concurrent;
using System.Reflection;
using HarmonyLib;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Per-character cooldown. Time comes from ZNet.GetTimeSeconds when ZNet.instance exists and
    /// from Time.timeAsDouble otherwise, so readings made before and after ZNet appears may come
    /// from different clocks.
    /// </summary>
    internal static class SwordChainCooldown
    {
        private sealed class State
        {
            public double ReadyAt;
            public float Duration;                  // 패널에 채울 슬롯 총 시간(쿨 시작 시 기록)
            public UnityEngine.Sprite Icon;
        }

        /// <summary>
        /// A ConditionalWeakTable holds no strong reference to its keys, so a state entry goes away
        /// once its Character is collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State> _states =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, State>();

        internal static bool IsOnCooldown(Character c)
        {
            // A character that has never consumed the cooldown has no entry and counts as ready.
            if (!_states.TryGetValue(c, out State state)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : UnityEngine.Time.timeAsDouble;
            return now < state.ReadyAt;
        }

        /// <summary>
        /// A cooldown of zero or less always succeeds and records nothing. Otherwise the call fails
        /// until ReadyAt and then restarts the timer. For example, a call at now 100 with cooldown
        /// 8 sets ReadyAt to 108, so a call at 105 returns false and one at 108 succeeds.
        /// </summary>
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
            // Clamped at zero. With ReadyAt 108 and now 105, remaining is 3 against a Duration of
            // 8, which lets the HUD draw the fraction still left.
            float remaining = (float)System.Math.Max(0.0, state.ReadyAt - now);
            if (remaining <= 0f) return false;
            entry = new CooldownEntry { Icon = state.Icon, Remaining = remaining, Duration = state.Duration };
            return true;
        }
    }
    /// <summary>
    /// Null weapons or shared data fail. A match needs the Swords skill, the OneHandedWeapon type
    /// and a drop name without "warpike", checked case-insensitively.
    /// </summary>
    internal static class SwordChainFilter
    {
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null) return false;
            ItemDrop.ItemData.SharedData shared = weapon.m_shared;
            if (shared.m_skillType != Skills.SkillType.Swords) return false;
            if (shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return false;
            // A weapon with no drop prefab gets an empty name, so it passes the name check.
            string dropName = weapon.m_dropPrefab?.name ?? string.Empty;
            if (dropName.IndexOf("warpike", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }
    }
    internal static class SwordChainSystem
    {
        /// <summary>
        /// One static value shared by every character. OnSecondaryStarted and TryInject set it,
        /// TryApplyChainDamage spends it, and ClearPending zeroes it.
        /// </summary>
        internal static float PendingDamageMultiplier;
        /// <summary>
        /// Only hits whose attacker matches this ID receive the multiplier. Each new chain
        /// overwrites it.
        /// </summary>
        private static ZDOID _chainAttackerZdoid;

        /// <summary>
        /// The cooldown is only consumed after every other gate passes. So a disabled feature, a
        /// non-owner, a low skill or a SkillLimitSystem block never starts the cooldown.
        /// </summary>
        internal static void OnSecondaryStarted(Humanoid humanoid, Attack currentAttack)
        {
            if (!Plugin.ScEnable.Value) return;
            if (currentAttack == null) return;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!SwordChainFilter.Matches(weapon)) return;
            Character character = humanoid;
            if (!character.IsOwner()) return;
            if (!(humanoid is Player)) return;
            if (Plugin.ScMinSkillLevel.Value > 0f)
            {
                if (humanoid is Player lp && lp != null &&
                    lp.GetSkillLevel(Skills.SkillType.Swords) < Plugin.ScMinSkillLevel.Value) return;
            }
            if (SwordChainCooldown.IsOnCooldown(character)) return;
            if (SkillLimitSystem.ShouldBlock(character, "SwordChain")) return;
            // The first icon of the weapon, or null when it has none, is stored for the HUD
            // cooldown slot.
            var icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            if (!SwordChainCooldown.TryConsume(character, Plugin.ScCooldown.Value, icon)) return;
            SaVfx.PlayAdrenaline1(humanoid.transform.position);

            PendingDamageMultiplier = Plugin.ScDamage1.Value;
            _chainAttackerZdoid = character.GetZDOID();

            var go = humanoid.gameObject;
            // An existing controller is reused. Calling Begin on it resets its stage and timers
            // instead of stacking a second component.
            var ctl = go.GetComponent<SwordChainController>() ?? go.AddComponent<SwordChainController>();
            ctl.Begin(humanoid, weapon, ComputeAllowedHits(humanoid as Player, weapon));
        }

        /// <summary>
        /// Thresholds are checked from the highest down. With ScHitLevel2 at 25 and ScHitLevel3 at
        /// 50, level 40 gives 2 hits and level 60 gives 3.
        /// </summary>
        private static int ComputeAllowedHits(Player player, ItemDrop.ItemData weapon)
        {
            float level = SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Swords);
            if (level >= Plugin.ScHitLevel3.Value) return 3;
            if (level >= Plugin.ScHitLevel2.Value) return 2;
            return 1;
        }
        /// <summary>
        /// Forwards only while a controller exists and is active, that is, while a follow-up hit is
        /// still allowed.
        /// </summary>
        internal static void TryInjectChainLevel(Humanoid humanoid, Attack attack, ref float timeSinceLastAttack)
        {
            SwordChainController ctl = humanoid?.GetComponent<SwordChainController>();
            if (ctl == null || !ctl.IsActive) return;
            ctl.TryInject(humanoid, attack, ref timeSinceLastAttack);
        }

        /// <summary>
        /// Applies the multiplier to at most one hit. The target must be a non-player, the hit must
        /// use the Swords skill, come from the chain attacker and carry positive damage. A
        /// zero-damage hit returns before the multiplier is spent, so it stays pending for the next
        /// hit.
        /// </summary>
        internal static void TryApplyChainDamage(Character target, ref HitData hit)
        {
            if (PendingDamageMultiplier <= 0f) return;
            if (!Plugin.ScEnable.Value) return;
            if (target == null || target.IsPlayer()) return;
            if (hit.m_skill != Skills.SkillType.Swords) return;
            if (hit.m_attacker != _chainAttackerZdoid) return;
            if (hit.m_damage.GetTotalDamage() <= 0f) return;
            float m = PendingDamageMultiplier;
            // Zeroed before the damage is modified, so later hits from the same swing pass through
            // unchanged.
            PendingDamageMultiplier = 0f;
            if (!UnityEngine.Mathf.Approximately(m, 1f))
                hit.m_damage.Modify(m);
            // Push force is scaled even when the damage multiplier is about 1. A negative setting
            // is clamped to 0, which removes push entirely.
            hit.m_pushForce *= UnityEngine.Mathf.Max(0f, Plugin.ScChainPushMult.Value);
        }

        internal static void ClearPending()
        {
            PendingDamageMultiplier = 0f;
        }
    }

    internal sealed class SwordChainController : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// True only between the first hit and the last. With maxHits 1, Begin leaves the
        /// controller inactive at once, and Update takes the final-stage branch.
        /// </summary>
        internal bool IsActive => _stage > 0 && _stage < _maxHits;

        private Humanoid _humanoid;
        private ItemDrop.ItemData _weapon;
        /// <summary>
        /// Counts the hits started so far. Begin sets it to 1, and each TryInject adds one.
        /// </summary>
        private int _stage;
        /// <summary>
        /// Holds a Time.time deadline. While waiting, it bounds how long the attack may take to
        /// start. After the attack ends, it closes the chain window.
        /// </summary>
        private float _nextStageAt;
        private bool _waitingForAttackEnd;
        /// <summary>
        /// Records whether InAttack was seen. The controller only advances after the attack both
        /// starts and ends.
        /// </summary>
        private bool _wasInAttack;
        private UnityEngine.Animator _animator;
        private ZSyncAnimation _zanim;
        private int _maxHits = 3;

        private bool _speedApplied;
        /// <summary>
        /// The animator speed is saved the first time it is changed, so RestoreAnimSpeed can return
        /// to it.
        /// </summary>
        private float _originalAnimSpeed = 1f;

        /// <summary>
        /// Looked up by reflection under this exact field name. If the lookup fails, the field is
        /// null and TryInject skips writing the level.
        /// </summary>
        private static readonly FieldInfo _chainLevelField =
            AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");

        /// <summary>
        /// maxHits is clamped to 1–3. The first attack gets 3 seconds to show InAttack before
        /// Update gives up.
        /// </summary>
        internal void Begin(Humanoid humanoid, ItemDrop.ItemData weapon, int maxHits)
        {
            _humanoid = humanoid;
            _weapon = weapon;
            _maxHits = UnityEngine.Mathf.Clamp(maxHits, 1, 3);
            _stage = 1;
            _waitingForAttackEnd = true;
            _wasInAttack = false;
            _nextStageAt = UnityEngine.Time.time + 3f;
            enabled = true;
            _animator = humanoid.GetComponentInChildren<UnityEngine.Animator>();
            _zanim = ((Character)humanoid).GetZAnim();
            ReapplyAnimSpeed();
        }

        /// <summary>
        /// The first injection writes level 1 and ScDamage2, and a later one writes level 2 and
        /// ScDamage3. With maxHits 3: after Begin the stage is 1, the first injection raises it to
        /// 2 and waits again, and the second raises it to 3 and ends the chain. The ref parameter
        /// is zeroed for the caller.
        /// </summary>
        internal void TryInject(Humanoid humanoid, Attack attack, ref float timeSinceLastAttack)
        {
            if (!IsActive) return;
            if (!SwordChainFilter.Matches(humanoid.GetCurrentWeapon()))
            {
                // Destroying the controller runs OnDestroy, which restores animator speed and
                // clears the pending multiplier.
                Destroy(this);
                return;
            }

            int myLevel = _stage == 1 ? 1 : 2;
            _chainLevelField?.SetValue(attack, myLevel);
            timeSinceLastAttack = 0f;
            SwordChainSystem.PendingDamageMultiplier = myLevel == 1 ? Plugin.ScDamage2.Value : Plugin.ScDamage3.Value;
            _stage++;
            // This was the last allowed hit. Speed is restored now, and Update keeps the component
            // for 3 more seconds before destroying it.
            if (_stage >= _maxHits)
            {
                _waitingForAttackEnd = false;
                _wasInAttack = false;
                _nextStageAt = UnityEngine.Time.time + 3f;
                RestoreAnimSpeed();
                return;
            }

            _waitingForAttackEnd = true;
            _wasInAttack = false;
            _nextStageAt = UnityEngine.Time.time + 3f;
            ReapplyAnimSpeed();
        }

        /// <summary>
        /// Does nothing when the target speed is about 1 or there is no animator. The original
        /// speed is saved only while nothing is applied, so calling this again does not save the
        /// altered speed.
        /// </summary>
        private void ReapplyAnimSpeed()
        {
            float target = Plugin.ScAnimSpeed.Value;
            if (UnityEngine.Mathf.Approximately(target, 1f)) return;
            if (_animator == null) return;
            if (!_speedApplied)
            {
                _originalAnimSpeed = _animator.speed;
                _speedApplied = true;
            }
            _zanim?.SetSpeed(target);
            _animator.speed = target;
        }
        /// <summary>
        /// Rewrites only the local animator speed, each frame during an attack, in case something
        /// else changed it.
        /// </summary>
        private void MaintainAnimSpeed()
        {
            if (!_speedApplied) return;
            float target = Plugin.ScAnimSpeed.Value;
            if (UnityEngine.Mathf.Approximately(target, 1f)) return;
            if (_animator != null) _animator.speed = target;
        }

        /// <summary>
        /// The flag makes extra calls harmless. Update, TryInject and OnDestroy may all reach here.
        /// </summary>
        private void RestoreAnimSpeed()
        {
            if (!_speedApplied) return;
            _speedApplied = false;
            _zanim?.SetSpeed(_originalAnimSpeed);
            if (_animator != null) _animator.speed = _originalAnimSpeed;
        }

        /// <summary>
        /// Each frame runs a small state machine. It waits for the attack to rise and fall, then
        /// keeps requesting the next attack until TryInject advances the stage or the window
        /// closes.
        /// </summary>
        private void Update()
        {
            if (_humanoid == null || _weapon == null)
            {
                Destroy(this);
                return;
            }

            Character ch = _humanoid;
            if (ch.IsDead() || !ch.IsOwner())
            {
                Destroy(this);
                return;
            }

            // Final stage. The component lingers until _nextStageAt, then destroys itself.
            if (_stage >= _maxHits)
            {
                RestoreAnimSpeed();
                if (UnityEngine.Time.time > _nextStageAt)
                    Destroy(this);
                return;
            }

            if (!IsActive) return;

            if (_waitingForAttackEnd)
            {
                bool inAttack = ch.InAttack();
                // Speed is reapplied when a new attack begins, then held every frame until the
                // attack ends.
                if (inAttack)
                {
                    if (!_wasInAttack) ReapplyAnimSpeed();
                    _wasInAttack = true;
                    MaintainAnimSpeed();
                    return;
                }
                // The attack never started. The controller gives up once the deadline passes.
                if (!_wasInAttack)
                {
                    if (UnityEngine.Time.time > _nextStageAt)
                    {
                        Destroy(this);
                    }
                    return;
                }

                // The attack has ended, so the chain window opens for ScChainWindow seconds.
                _wasInAttack = false;
                _waitingForAttackEnd = false;
                _nextStageAt = UnityEngine.Time.time + Plugin.ScChainWindow.Value;
            }

            if (UnityEngine.Time.time < _nextStageAt)
            {
                // A stagger or a weapon change during the window ends the chain.
                if (ch.IsStaggering() || !SwordChainFilter.Matches(_humanoid.GetCurrentWeapon()))
                {
                    Destroy(this);
                    return;
                }

                // Called every frame while the window stays open and the stage has not advanced.
                ch.StartAttack(null, false);
            }
            else
            {
                Destroy(this);
            }
        }

        /// <summary>
        /// Clearing the multiplier here also clears any value another character set, because it is
        /// static.
        /// </summary>
        private void OnDestroy()
        {
            RestoreAnimSpeed();
            SwordChainSystem.ClearPending();
        }
    }
}
