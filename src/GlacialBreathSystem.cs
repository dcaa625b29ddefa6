/*
 * TryIntercept decides whether an attack input is taken over, where false lets the normal attack
 * through and true consumes it. The input is handed back only when the feature is off, the weapon
 * isn't listed, the character isn't an owned Player, or a required special key isn't active. A
 * consumed input cancels a running breath, does nothing while another rule blocks it, or calls
 * TriggerNow, which spends all eitr and attaches a controller. FindCandidates, IsValidTarget and
 * the layer masks select targets in a corridor, and ResolveMotionTrigger picks the animation
 * trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class GlacialBreathSystem
    {
        /// <summary>
        /// Cached layer masks, where 0 means the mask has not been built yet.
        /// </summary>
        private static int _maskChar;
        private static int _maskBlock;

        internal static bool TryIntercept(Humanoid humanoid)
        {
            if (!Plugin.GbEnable.Value) return false;

            var weapon = humanoid.GetCurrentWeapon();
            if (!GlacialBreathFilter.Matches(weapon)) return false;

            var ch = (Character)humanoid;
            if (!ch.IsOwner()) return false;
            var player = humanoid as Player;
            if (player == null) return false;

            // With a special key configured, the breath applies only while SpecialInput.Active is
            // set.
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active)
                return false; // let normal attack/block through

            // A second input while a breath is registered stops that breath instead of starting a
            // new one.
            if (GlacialBreathLock.TryGet(ch, out var existing))
            {
                // Re-input: cancel active breath and consume this input
                existing.CancelByReinput();
                return true;
            }

            // From here on the input is always consumed, and during an attack, cooldown, skill
            // limit, low level or empty eitr nothing starts.
            if (humanoid.InAttack()) return true;
            if (GlacialBreathCooldown.IsOnCooldown(ch)) return true;
            if (SkillLimitSystem.ShouldBlock(ch, "GlacialBreath")) return true;

            float level = SkillLevelResolver.GetLevel(player, weapon, weapon.m_shared.m_skillType);
            if (level < Plugin.GbMinLevel.Value) return true; // intercepted but below unlock: no trigger

            float eitr = player.GetEitr();
            if (eitr <= 0) return true; // no eitr: no trigger

            TriggerNow(player, weapon, level, eitr);
            return true;
        }

        // Consumes all current eitr and hands off to GlacialBreathController
        private static void TriggerNow(Player player, ItemDrop.ItemData weapon, float level, float eitr)
        {
            // The whole eitr amount is removed, and the same amount is passed to Initialize.
            player.AddEitr(-eitr);
            SaVfx.PlayAdrenaline1(player.transform.position);

            var go = player.gameObject;
            // The controller is added as a component on the player's GameObject and set up right
            // after.
            var ctrl = go.AddComponent<GlacialBreathController>();
            ctrl.Initialize(player, weapon, level, eitr);
        }

        internal static int GetCharMask()
        {
            if (_maskChar == 0)
                _maskChar = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
            return _maskChar;
        }

        internal static int GetBlockMask()
        {
            if (_maskBlock == 0)
                _maskBlock = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            return _maskBlock;
        }

        internal static bool IsValidTarget(Character attacker, Character c)
        {
            if (c == null || c.IsDead()) return false;
            // The object casts compare references directly and do not use Unity's overloaded
            // equality.
            if ((object)c == (object)attacker) return false;
            if (c.IsPlayer()) return false;
            if (c.IsTamed()) return false;
            return true;
        }

        // Collects valid targets inside the corridor along the locked direction
        internal static List<Character> FindCandidates(Character attacker, Vector3 origin, Vector3 lockedDir,
            float range, float width)
        {
            var list = new List<Character>();
            // OverlapSphereNonAlloc fills at most this buffer, so only the first 64 colliders are
            // examined.
            var colliders = new Collider[64];
            var center = origin + lockedDir * (range * 0.5f);
            // The sphere sits at mid-range and its radius reaches the corridor's ends, for example
            // with range 10 and width 4, sqrt(25 + 16) + 1 ≈ 7.40.
            var radius = Mathf.Sqrt((range * 0.5f) * (range * 0.5f) + width * width) + 1f;
            var n = Physics.OverlapSphereNonAlloc(center, radius, colliders, GetCharMask());
            var seen = new HashSet<GameObject>();
            for (var i = 0; i < n; i++)
            {
                var col = colliders[i];
                if (col == null) continue;
                var root = Projectile.FindHitObject(col);
                // A character with several colliders resolves to one hit object, and the set keeps
                // it from being checked twice.
                if (root == null || !seen.Add(root)) continue;
                var c = root.GetComponentInParent<Character>();
                if (c == null || !IsValidTarget(attacker, c)) continue;
                var toT = c.GetCenterPoint() - origin;
                // projDist is the distance along lockedDir, and the next two checks keep targets
                // between 0 and range ahead and within half the width to the side, for example
                // width 4 accepts 1.5 to the side but rejects 2.5.
                var projDist = Vector3.Dot(toT, lockedDir);
                if (projDist < 0 || projDist > range) continue;
                if ((toT - lockedDir * projDist).magnitude > width * 0.5f) continue;
                var tDist = toT.magnitude;
                // Terrain, default, static or piece geometry between origin and the target's
                // center excludes the target, and targets closer than 0.05 skip the ray.
                if (tDist > 0.05f && Physics.Raycast(origin, toT.normalized, out var blockHit,
                        tDist - 0.05f, GetBlockMask(), QueryTriggerInteraction.Ignore)) continue; // behind wall
                list.Add(c);
            }
            return list;
        }

        private static readonly HashSet<string> _legacyMotionValues =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "staff_charge_attack", "staff_rapidfire" };

        internal static string ResolveMotionTrigger(ItemDrop.ItemData weapon)
        {
            var custom = Plugin.GbMotion.Value;
            // A legacy value is cleared and written back to the config, so it falls through to
            // automatic selection now and on later calls.
            if (!string.IsNullOrEmpty(custom) && _legacyMotionValues.Contains(custom))
            {
                Plugin.GbMotion.Value = ""; // legacy value: migrate to automatic selection
                custom = "";
            }
            if (!string.IsNullOrEmpty(custom)) return custom;
            var atk = weapon?.m_shared?.m_attack;
            // An empty string means the weapon gives no usable attack animation.
            if (atk == null || string.IsNullOrEmpty(atk.m_attackAnimation)) return ""; // no attack animation
            var anim = atk.m_attackAnimation;
            // For example, an animation "X" with three chain levels becomes "X0", the first
            // variant.
            if (atk.m_attackChainLevels > 1 || atk.m_attackRandomAnimations >= 2) anim += "0"; // first chain/random variant
            return anim;
        }
    }
}
