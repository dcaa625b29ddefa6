/*
 * Defines the ward as a status effect that is built once in code and added to the ObjectDB after
 * Awake and CopyOtherDB, so targets can be given it by reference. When the ward lands, Setup
 * removes the configured elemental ailments from the bearer and attaches two tinted VFX objects,
 * which Stop and OnDestroy remove. SetLevel turns the caster's skill level into the reduction
 * percent that the tooltip shows. The damage-type table maps config names to the game's ailment
 * hashes and also serves as the whitelist when the config is parsed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class PurifyingWardDamageTypes
    {
        /// <summary>
        /// Splits the comma list, trims each entry, ignores case and keeps only names found in the
        /// table. For example, "fire, Poison, Wind" yields Fire and Poison. A blank setting yields
        /// an empty set, so no ailment is cleared.
        /// </summary>
        internal static HashSet<string> ParseConfigured()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string raw = Plugin.PwDamageTypes.Value;
            if (string.IsNullOrWhiteSpace(raw)) return set;

            foreach (var part in raw.Split(','))
            {
                string t = part.Trim();
                if (_cureHashByType.ContainsKey(t)) set.Add(t);
            }
            return set;
        }

        internal static bool TryGetCureHash(string type, out int hash)
            => _cureHashByType.TryGetValue(type, out hash);

        private static readonly Dictionary<string, int> _cureHashByType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Fire", SEMan.s_statusEffectBurning },
            { "Frost", SEMan.s_statusEffectFrost },
            { "Poison", SEMan.s_statusEffectPoison },
            { "Lightning", SEMan.s_statusEffectLightning },
            { "Spirit", SEMan.s_statusEffectSpirit }
        };
    }

    internal static class PurifyingWardStatusEffectAsset
    {
        internal static PurifyingWardStatusEffect Instance { get; private set; }

        /// <summary>
        /// Built lazily and then reused for every target. The 60 second TTL is the ward's duration.
        /// </summary>
        private static void EnsureCreated()
        {
            if (Instance != null) return;
            var se = ScriptableObject.CreateInstance<PurifyingWardStatusEffect>();
            se.name = "SpecialAttack_PurifyingWard";
            se.m_name = "$se_purifyingward_name";
            se.m_tooltip = "$se_purifyingward_tooltip";
            se.m_ttl = 60f;
            Instance = se;
        }

        internal static void RegisterInto(ObjectDB objectDB)
        {
            try
            {
                EnsureCreated();
                if (objectDB == null || Instance == null) return;
                if (objectDB.m_StatusEffects == null) return;

                // Both patches register into the database, and the Contains check stops the effect
                // from being listed twice.
                if (!objectDB.m_StatusEffects.Contains(Instance))
                    objectDB.m_StatusEffects.Add(Instance);

                // Borrows the first icon of the StaffShield item and sets it only once. If that
                // prefab is missing, the effect stays without an icon until a later registration
                // finds it.
                if (Instance.m_icon == null)
                {
                    var itemPrefab = objectDB.GetItemPrefab("StaffShield");
                    var itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                    if (itemDrop?.m_itemData?.m_shared?.m_icons?.Length > 0)
                        Instance.m_icon = itemDrop.m_itemData.m_shared.m_icons[0];
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[PurifyingWard] ObjectDB 등록 예외: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class Patch_ObjectDB_Awake_PurifyingWard
    {
        private static void Postfix(ObjectDB __instance)
            => PurifyingWardStatusEffectAsset.RegisterInto(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class Patch_ObjectDB_CopyOtherDB_PurifyingWard
    {
        private static void Postfix(ObjectDB __instance)
            => PurifyingWardStatusEffectAsset.RegisterInto(__instance);
    }

    internal sealed class PurifyingWardStatusEffect : StatusEffect
    {
        private float _reductionPercent;

        internal float ReductionPercent => _reductionPercent;

        public override void Setup(Character character)
        {
            base.Setup(character);

            // Ailment removal and the VFX spawn each have their own try, so a failure while
            // clearing ailments still lets the ward's visuals appear.
            try
            {
                foreach (var type in PurifyingWardDamageTypes.ParseConfigured())
                    if (PurifyingWardDamageTypes.TryGetCureHash(type, out int hash))
                        character.GetSEMan().RemoveStatusEffect(hash, true);
            }
            catch (Exception ex) { Plugin.Log.LogError($"[PurifyingWard] 정화 처리 예외: {ex.Message}"); }

            try { SpawnWardVfx(character); } catch (Exception ex) { Plugin.Log.LogError($"[PurifyingWard] 방어막 VFX 생성 예외: {ex.Message}"); }
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Only the skill level decides the tier; the item level goes to the base class
            // unchanged.
            _reductionPercent = PurifyingWardTier.ResolveReductionPercent(skillLevel);
        }

        public override string GetTooltipString()
        {
            // The time left is the TTL minus the elapsed duration, floored at 0.
            string timeString = GetTimeString(Mathf.Max(0f, m_ttl - GetDuration()), false, false);
            return base.GetTooltipString() + "\n" + PurifyingWardTier.TierName(_reductionPercent) + " (" + timeString + ")";
        }

        private GameObject _wardVfx;
        private GameObject _wardOverlayVfx;

        /// <summary>
        /// Both teardown paths destroy the attached VFX, so it goes away whether the effect ends or
        /// its object is destroyed.
        /// </summary>
        public override void Stop() { DestroyWardVfx(); base.Stop(); }
        public override void OnDestroy() { DestroyWardVfx(); base.OnDestroy(); }

        private void SpawnWardVfx(Character character)
        {
            _wardVfx = PurifyingWardVfxSafety.SpawnAttached(Plugin.PwVfx.Value, character, Plugin.PwVfxColor.Value, 1f);
            _wardOverlayVfx = PurifyingWardVfxSafety.SpawnAttached(Plugin.PwVfxOverlay.Value, character, Plugin.PwVfxColor.Value, Plugin.PwVfxOverlayScale.Value);
        }

        private void DestroyWardVfx()
        {
            PurifyingWardVfxSafety.DestroyAttached(ref _wardVfx);
            PurifyingWardVfxSafety.DestroyAttached(ref _wardOverlayVfx);
        }
    }
}
