/*
 * Borrows the StaffShield attack's start and trigger effects to dress the ward cast. Each spawned
 * instance passes through the VFX helper's component stripping, then loses its audio or visuals
 * according to the two config switches, and any visuals kept are tinted. The start effect plays
 * when the motion begins and the trigger effect plays at activation. If neither produced anything,
 * the attack's spawn-on-trigger prefab, read by reflection, is spawned instead.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class PurifyingWardCastEffects
    {
        /// <summary>
        /// Read by reflection. When it is null, the fallback prefab is never used.
        /// </summary>
        private static readonly FieldInfo _fSpawnOnTrigger = AccessTools.Field(typeof(Attack), "m_spawnOnTrigger");
        /// <summary>
        /// Limits the missing-attack warning to one per session.
        /// </summary>
        private static bool _warnedNoAttack;

        private static Attack ResolveSourceAttack()
        {
            var itemDrop = ObjectDB.instance?.GetItemPrefab("StaffShield")?.GetComponent<ItemDrop>();
            var attack = itemDrop?.m_itemData?.m_shared?.m_attack;
            if (attack == null && !_warnedNoAttack)
            {
                _warnedNoAttack = true;
                Plugin.Log.LogWarning("[PurifyingWard] StaffShield 원본 공격 데이터를 찾지 못해 시전 이펙트를 생략함.");
            }
            return attack;
        }

        internal static bool PlayStartEffect(Character caster)
        {
            // With both switches off there is nothing to see or hear, so nothing is spawned. The
            // result travels through the controller back to PlayTriggerEffect, where it decides
            // the fallback.
            if (!Plugin.PwCastVfx.Value && !Plugin.PwCastSfx.Value) return false;
            if (caster == null) return false;

            bool played = false;
            try
            {
                var attack = ResolveSourceAttack();
                if (attack == null) return false;
                played = SpawnFromEffectList(attack.m_startEffect, caster);
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[PurifyingWard] 시전 이펙트(모션 시작) 재생 예외: {ex.Message}"); }

            Plugin.Log.LogInfo($"[PW-DIAG] 시전 이펙트(모션 시작) — 재생={(played ? "예" : "아니오")}");
            return played;
        }

        internal static void PlayTriggerEffect(Character caster, bool startEffectPlayed)
        {
            if (!Plugin.PwCastVfx.Value && !Plugin.PwCastSfx.Value) return;
            if (caster == null) return;

            try
            {
                var attack = ResolveSourceAttack();
                if (attack == null) return;

                bool effectListPlayed = SpawnFromEffectList(attack.m_triggerEffect, caster);

                bool fallbackPlayed = false;
                // The fallback runs only when neither the start list nor the trigger list produced
                // an instance, so the prefab does not stack on an effect that already played.
                if (!startEffectPlayed && !effectListPlayed)
                {
                    var prefab = _fSpawnOnTrigger?.GetValue(attack) as GameObject;
                    if (prefab != null) fallbackPlayed = SpawnFromSpawnOnTriggerPrefab(prefab, caster);
                }

                Plugin.Log.LogInfo($"[PW-DIAG] 시전 이펙트(타격 순간) — triggerEffect재생={effectListPlayed}, " +
                $"spawnOnTrigger폴백재생={fallbackPlayed}");
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[PurifyingWard] 시전 이펙트(타격 순간) 재생 예외: {ex.Message}"); }
        }

        private static bool SpawnFromEffectList(EffectList list, Character caster)
        {
            // Spawns at the caster's center point under the caster's transform. Returns false when
            // the list has no effects or creates no instances.
            if (list == null || !list.HasEffects()) return false;
            var created = list.Create(caster.GetCenterPoint(), caster.transform.rotation, caster.transform);
            if (created == null || created.Length == 0) return false;
            foreach (var go in created) ProcessInstance(go);
            return true;
        }

        private static bool SpawnFromSpawnOnTriggerPrefab(GameObject prefab, Character caster)
        {
            // Each instance is processed before it is parented. Parenting with worldPositionStays
            // keeps the spawn position, and the instance is removed after 3 seconds.
            var instance = Object.Instantiate(prefab, caster.GetCenterPoint(), caster.transform.rotation);
            ProcessInstance(instance);
            instance.transform.SetParent(caster.transform, true);
            Object.Destroy(instance, 3f);
            return true;
        }

        private static void ProcessInstance(GameObject go)
        {
            if (go == null) return;

            // Runs on every instance, whatever the audio and visual switches say.
            PurifyingWardVfxSafety.StripJudgmentComponents(go);

            if (!Plugin.PwCastSfx.Value) StripAudio(go);

            if (!Plugin.PwCastVfx.Value) StripVisuals(go);
            else PurifyingWardVfxSafety.Tint(go, Plugin.PwVfxColor.Value);
        }

        private static void StripAudio(GameObject go)
        {
            // Object.Destroy on a component takes effect at the end of the frame, not immediately.
            foreach (var src in go.GetComponentsInChildren<AudioSource>(true)) Object.Destroy(src);
            foreach (var zsfx in go.GetComponentsInChildren<ZSFX>(true)) Object.Destroy(zsfx);
        }

        private static void StripVisuals(GameObject go)
        {
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) Object.Destroy(ps);
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true)) Object.Destroy(rend);
            foreach (var light in go.GetComponentsInChildren<Light>(true)) Object.Destroy(light);
        }
    }
}
