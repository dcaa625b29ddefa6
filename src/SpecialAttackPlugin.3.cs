/*
 * Routes the game's attack, hit, projectile and player-update hooks through Harmony patches into
 * the plugin's special-attack systems. A secondary attack first passes a chain of blocking checks
 * in the StartAttack prefix. If the attack starts, the postfix hands the new Attack to each system
 * so it can queue its effect. Those queued effects fire when the attack-trigger animation event
 * arrives, and the SpecialInput.BlockMeleeDamage flag shared between these patches cancels the
 * normal swing hit in between. Player.Update polls input and refreshes the HUDs each frame, and
 * each call is isolated so one failing system cannot stop the ones after it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    // 공통 공격 시작 차단 + 스태미나 스케일링 + 트리거 디스패치
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class Patch_StartAttack
    {
        /// <summary>
        /// Harmony prefix: returning false skips the original StartAttack, and setting __result to
        /// false reports to callers that no attack began. The checks run in a fixed order and stop
        /// at the first match, so any TryIntercept or ShouldBlock call after a match is never made
        /// for this press.
        /// </summary>
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Stun, sleep, repulse lock and nature-mend lock come before the secondary check, so
            // they block primary attacks as well.
            if (ConcussionBlowStun.IsStunned(__instance))
            {
                __result = false;
                return false;
            }
            if (TranquilizerSleepController.IsCharacterAsleep(__instance))
            {
                __result = false;
                return false;
            }
            if (RepulseLock.TryGet(__instance, out _))
            {
                __result = false;
                return false;
            }
            if (NatureMendLock.TryGet(__instance, out _))
            {
                __result = false;
                return false;
            }
            // 1차 공격은 그대로 통과
            if (!secondaryAttack)
                return true;

            // ── Grapple launcher 2차 공격 전면 차단 ──────────────
            if (Plugin.GrappleBlockSecondary.Value
                && ExcludedWeapons.Contains(__instance.GetCurrentWeapon()))
            {
                // Applies only when the config option is on and the equipped weapon is in
                // ExcludedWeapons; the secondary attack never starts.
                __result = false;
                return false;
            }

            // ── Four Seasons Blast 2차 공격 차단 ────────────────
            if (QuadSlashSystem.TryInterceptSA(__instance))
            {
                __result = false;
                return false;
            }
            // ── Aftershock 2차 공격 차단 ────────────────
            if (AftershockSystem.TryInterceptSA(__instance))
            {
                __result = false;
                return false;
            }
            // ── Stealth Quiver 2차 공격 차단 ────────────────
            if (SmokeVanishSystem.TryInterceptSA(__instance))
            {
                __result = false;
                return false;
            }

            // ── Hatchet/DoomFist 쿨다운 중 2차 공격 전면 차단 ──────────────
            if (HatchetHookSystem.ShouldBlockForCooldown(__instance)) { __result = false; return false; }
            if (DoomFistSystem.ShouldBlockForCooldown(__instance)) { __result = false; return false; }
            // ── Tranquilizer Bolt 2차 공격 차단 ────────────────
            if (TranquilizerBoltSystem.TryIntercept(__instance))
            {
                __result = false;
                return false;
            }

            // ── Repulse SA 가로채기 ──
            if (RepulseSystem.TryIntercept(__instance))
            {
                __result = false;
                return false;
            }

            // ── Nature Mend SA 가로채기 ──
            if (NatureMendSystem.TryIntercept(__instance))
            {
                __result = false;
                return false;
            }

            // ── StormField / GlacialBreath SA 가로채기 ──
            if (StormFieldSystem.TryIntercept(__instance))
            {
                __result = false;
                return false;
            }
            if (GlacialBreathSystem.TryIntercept(__instance))
            {
                __result = false;
                return false;
            }
            // The || short-circuits, so PurifyingWardSystem.TryIntercept is only called when
            // SummonBurstSystem did not intercept.
            if (SummonBurstSystem.TryIntercept(__instance) || PurifyingWardSystem.TryIntercept(__instance))
            {
                __result = false;
                return false;
            }
            // ── 스핀 휩쓸기 스태미나 스케일 시작 ──────────────────
            SpinningSweepSystem.BeginStaminaScale(__instance);
            // Letting the original run while the stamina scale begun just above is in effect; the
            // postfix ends it.
            return true;
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original, in which case
        /// __result is the false set there. ___m_currentAttack is the private m_currentAttack
        /// field, read after the original ran.
        /// </summary>
        private static void Postfix(
            Humanoid __instance,
            bool     secondaryAttack,
            bool     __result,
            Attack   ___m_currentAttack)
        {
            // Called first and unconditionally so a scale started in the prefix never stays
            // active, whatever the outcome or attack type.
            SpinningSweepSystem.EndStaminaScale();
            if (!secondaryAttack) return;

            // The flag is read and cleared before the __result check, so a secondary attack that
            // failed to start still consumes it and it cannot carry over to a later attack.
            bool triggerKeyHeld = SpecialInput.Active;
            SpecialInput.Active = false;

            if (!__result) return;
            // When a special key is configured, only key-driven or internally restarted
            // secondaries reach the systems; with KeyCode.None every successful secondary attack
            // is dispatched.
            bool isInternalRestart = SpinningSweepSystem.IsInternalRestart;
            if (Plugin.SpecialKey.Value != KeyCode.None && !triggerKeyHeld && !isInternalRestart)
                return;

            // Only SpinningSweep is guarded against a null attack; the calls below receive it as
            // is.
            if (___m_currentAttack != null)
                SpinningSweepSystem.TryStart(__instance, ___m_currentAttack);

            ConcussionBlowSystem.OnSecondaryStarted(__instance, ___m_currentAttack);
            SpiralThrustSystem.OnSecondaryStarted(__instance, ___m_currentAttack);
            HatchetHookSystem.OnSecondaryStarted(__instance, ___m_currentAttack);
            ImpactBurstSystem.QueueTrigger(__instance, ___m_currentAttack);
            SpearPinSystem.QueueTrigger(__instance);
            SwordChainSystem.OnSecondaryStarted(__instance, ___m_currentAttack);
            AftershockSystem.QueueTrigger(__instance, ___m_currentAttack);
            CrescentWaveSystem.QueueTrigger(__instance);
            DoomFistSystem.OnSecondaryStarted(__instance, ___m_currentAttack);

            // 특수 키 트리거 시 스윙 데미지 차단
            // (AftershockBlow / ImpactBurst 는 자체 AoE 가 본체 데미지를 담당)
            if (Plugin.SpecialKey.Value != KeyCode.None && triggerKeyHeld)
            {
                // The flag stays set until the next OnAttackTrigger postfix, so DoMeleeAttack
                // calls in between are skipped for this swing.
                var wpn = __instance.GetCurrentWeapon();
                if (AftershockFilter.Matches(wpn) || ImpactBurstFilter.Matches(wpn))
                    SpecialInput.BlockMeleeDamage = true;
            }
        }
    }

    // 어택 트리거 애니메이션 이벤트 시점에 대기 중인 트리거 폭발
    [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
    internal static class Patch_OnAttackTrigger
    {
        /// <summary>
        /// The damage block is cleared first, before the abort check, so even an aborted swing does
        /// not leave melee damage blocked for later attacks.
        /// </summary>
        private static void Postfix(Humanoid __instance, Attack ___m_currentAttack)
        {
            SpecialInput.BlockMeleeDamage = false;
            // For an aborted attack none of the queued executions below run on this trigger event.
            if (GuardCancelSystem.IsAborted(___m_currentAttack)) return;
            // Queued effects fire here rather than at StartAttack, so each one lands at the
            // swing's hit frame.
            QuadSlashSystem.ExecuteIfQueued(__instance);
            AftershockSystem.ExecuteIfQueued(__instance);
            ImpactBurstSystem.ExecuteIfQueued(__instance);
            CrescentWaveSystem.ExecuteIfQueued(__instance);
            DoomFistSystem.ExecuteIfQueued(__instance, ___m_currentAttack);
            HatchetHookSystem.ExecuteIfQueued(__instance, ___m_currentAttack);
            ConcussionBlowSystem.OnSwingProcessed();
            SpiralThrustSystem.OnSwingProcessed();
        }
    }

    // 트리거 스윙에 한해 본체 MeleeAttack 명중 판정 차단
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class Patch_DoMeleeAttack
    {
        /// <summary>
        /// Returning false skips the whole original hit detection, so the swing deals no melee
        /// damage while the flag is set.
        /// </summary>
        private static bool Prefix() => !SpecialInput.BlockMeleeDamage;
    }

    // 데미지 발생 시 각 시스템의 피격 처리
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class Patch_CharacterDamage
    {
        /// <summary>
        /// All four systems get the same HitData by ref, so each one sees any changes made by the
        /// systems called before it.
        /// </summary>
        private static void Prefix(Character __instance, ref HitData hit)
        {
            ConcussionBlowSystem.TryApply(__instance, ref hit);
            SmokeVanishSystem.OnDamageEvent(__instance, ref hit);
            SwordChainSystem.TryApplyChainDamage(__instance, ref hit);
            SpiralThrustSystem.TryTrackHit(__instance, ref hit);
        }
    }

    // Attack.Start 전후로 체인 단계 주입 및 애니메이션 오버라이드 처리
    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class Patch_AttackStart
    {
        /// <summary>
        /// Both injectors can rewrite timeSinceLastAttack, and QuadSlash sees the value as
        /// SwordChain left it, before Attack.Start uses it.
        /// </summary>
        private static void Prefix(Attack __instance, Humanoid character, ref float timeSinceLastAttack)
        {
            if (character == null) return;
            SwordChainSystem.TryInjectChainLevel(character, __instance, ref timeSinceLastAttack);
            var qsc = character.GetComponent<QuadSlashController>();
            if (qsc != null) qsc.InjectAnimOverride(__instance, ref timeSinceLastAttack);
        }

        /// <summary>
        /// After Start has used the injected animation, the override is restored and the attack's
        /// trigger is replaced, but only while the controller is active.
        /// </summary>
        private static void Postfix(Attack __instance, Humanoid character)
        {
            if (character == null) return;
            var qsc = character.GetComponent<QuadSlashController>();
            if (qsc != null && qsc.IsActive)
            {
                qsc.RestoreAnimOverride();
                qsc.OverrideAnimTrigger(__instance);
            }
        }
    }

    /// <summary>
    /// Harmony postfix on projectile hits that passes the hit to each system; each system receives
    /// the projectile and hit point.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class Patch_ProjectileOnHit
    {
        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
        {
            ImpactBurstSystem.TryTriggerOnHit(__instance, hitPoint, water);

            // collider 로부터 Projectile.FindHitObject 로 피격 캐릭터를 구한다.
            Character hitCharacter = null;
            // A null collider leaves hitCharacter null, and SpearPinSystem still receives the
            // call.
            if (collider != null)
            {
                var hitObj = Projectile.FindHitObject(collider);
                // GetComponentInParent also finds a Character on an ancestor, so hits on a child
                // collider still resolve to the character.
                hitCharacter = hitObj?.GetComponentInParent<Character>();
            }
            SpearPinSystem.TryTriggerOnHit(__instance, hitPoint, water, hitCharacter);
            HatchetHookSystem.TryTriggerOnHit(__instance, collider, hitPoint, water);
            TranquilizerBoltSystem.TryApplySleepOnHit(__instance, collider, hitPoint, water);
        }
    }

    // Player.Update Postfix — 입력 처리 및 HUD 갱신
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Patch_PlayerUpdate
    {
        /// <summary>
        /// 하위 호출(SpinningSweepSystem/SmokeVanishSystem 등)에서 런타임 예외가 나도 다음 기능(예: 스킬 HUD)
        /// 까지는 도달하도록 격리한다. 예외는 전파하지 않고, 각 label별 세션당 1회만 로깅해 스팸을 막는다.
        /// </summary>
        private static readonly HashSet<string> _loggedFailures = new HashSet<string>();

        /// <summary>
        /// Runs the action and swallows any exception, so the Postfix continues with the next call.
        /// </summary>
        private static void SafeCall(string label, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                // HashSet.Add returns false for a label already present, so each label is logged
                // at most once per run even if it throws every frame.
                if (_loggedFailures.Add(label))
                    Plugin.Log.LogError($"[SA] Patch_PlayerUpdate 하위 호출 예외(세션당 1회만 기록) label={label}: {e}");
            }
        }

        /// <summary>
        /// Runs once per frame per Player; the calls keep a fixed order, with the input handlers
        /// before the key dispatch and the HUD updates after it.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            Character ch = __instance;
            // Players not owned locally are skipped, so remote players' input and HUD are never
            // processed here.
            if (!ch.IsOwner()) return;

            // With a special key set, "secondary held" means that physical key is down; otherwise
            // it means either secondary-attack button, keyboard or joystick.
            bool sec = Plugin.SpecialKey.Value != KeyCode.None
                ? Input.GetKey(Plugin.SpecialKey.Value)
                : (ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack"));
            bool pri = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");

            SafeCall("SpinningSweepSystem.UpdateInput", () => SpinningSweepSystem.UpdateInput(__instance, sec, pri));
            SafeCall("ChainLoopSystem.Tick", () => ChainLoopSystem.Tick(__instance));
            SafeCall("SmokeVanishSystem.UpdatePlayer", () => SmokeVanishSystem.UpdatePlayer(__instance));
            SafeCall("SpearPinSystem.UpdatePullInteraction", () => SpearPinSystem.UpdatePullInteraction(__instance));
            SafeCall("HatchetHookPull.UpdatePullInteraction", () => HatchetHookPull.UpdatePullInteraction(__instance));
            SafeCall("WeaponMapMarker.Tick", () => WeaponMapMarker.Tick(__instance));

            SafeCall("DashSystem.UpdateInput", () => DashSystem.UpdateInput(__instance));
            SafeCall("GuardCancelSystem.UpdateInput", () => GuardCancelSystem.UpdateInput(__instance));

            // 특수 키 "눌림" 에지에서만 즉시 트리거 — 입력 1회 → 시전 1회
            var extraKey = Plugin.SpecialKey.Value;
            // GetKeyDown is true only on the frame the key goes down, so holding the key
            // dispatches once.
            if (extraKey != KeyCode.None && Input.GetKeyDown(extraKey))
            {
                SafeCall("CustomKeyDispatch", () =>
                {
                    var wpn = ((Humanoid)__instance).GetCurrentWeapon();
                    if (Plugin.GrappleBlockSecondary.Value
                        && ExcludedWeapons.Contains(wpn))
                        return; // grapple launcher blocked

                    // && binds tighter than ||, so this reads: not attacking, not staggering, and
                    // either a matching tranquilizer weapon in tranq state or not on cooldown. For
                    // example, a tranq-loaded crossbow on cooldown still triggers, but any weapon
                    // fails while the character is attacking.
                    if (!ch.InAttack() && !ch.IsStaggering()
                        && (TranquilizerBoltFilter.Matches(wpn) && CrossbowBoltState.IsTranq(wpn) || !SpecialCooldownHelper.IsOnCooldown(ch, wpn)))
                        SpecialInput.TriggerFromKey(__instance);
                });
            }

            SafeCall("HuntersVolleySystem.UpdateInput", () => HuntersVolleySystem.UpdateInput(__instance));
            SafeCall("CooldownHud.Update", () => CooldownHud.Update(__instance));
            SafeCall("TranquilizerIndicatorHud.Update", () => TranquilizerIndicatorHud.Update(__instance));
            SafeCall("StormFieldIndicatorHud.Update", () => StormFieldIndicatorHud.Update(__instance));
            SafeCall("HuntersVolleyIndicatorHud.Update", () => HuntersVolleyIndicatorHud.Update(__instance));
            SafeCall("MotionInspectorSystem.Update", () => MotionInspectorSystem.Update(__instance));
            SafeCall("GlacialBreathWingPreview.Update", () => GlacialBreathWingPreview.Update(__instance));
            SafeCall("SkillLimitMessageHud.Update", () => SkillLimitMessageHud.Update(__instance));
            SafeCall("SkillLimitCounterHud.Update", () => SkillLimitCounterHud.Update(__instance));
        }
    }

    // 프로젝타일 파괴는 가능하면 ZNetScene.Destroy()를 경유한다.
    // ZNetScene 이 없을 때만 Object.Destroy 로 직접 파괴한다.
    internal static class ProjectileCleanup
    {
        /// <summary>
        /// A null object is ignored. With a ZNetScene present, destruction goes through the scene;
        /// without one, the object is destroyed locally only.
        /// </summary>
        internal static void DestroyProjectileObject(GameObject go)
        {
            if (go == null) return;

            if (ZNetScene.instance != null)
                ZNetScene.instance.Destroy(go);
            else
                UnityEngine.Object.Destroy(go);
        }
    }

    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }

    [HarmonyPatch(typeof(Humanoid), "GetTimeSinceLastAttack")]
    internal static class Patch_TimeSinceLastAttack
    {
        /// <summary>
        /// While a spin sweep is active, every caller sees 999 seconds since the last attack, so
        /// any timing based on recent attacks treats the next one as coming after a long pause.
        /// </summary>
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            var sws = __instance.GetComponent<SpinningSweepController>();
            if (sws != null && sws.IsActive) __result = 999f;
        }
    }

}
