/*
 * Cuts the elemental part of incoming damage for characters under a ward status effect, and spawns
 * tinted, component-stripped effect objects on characters. When a damage call arrives, a prefix
 * finds the first ward with a positive percentage and stores that percentage and the target's name
 * against the hit. A postfix on each resistance pass takes the stored entry, scales fire, frost,
 * poison, lightning and spirit damage, and logs at most once every half second. The effect helpers
 * resolve a prefab by name, refuse creature, item and building prefabs, remove hit-dealing and
 * timer components, recolour the instance and parent it to the character.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    // [PurifyingWard] 피격 시 보호막 감소율을 HitData에 묶어 두었다가 저항 적용 직후 속성 피해에 곱한다.
    internal static class PurifyingWardResistance
    {
        /// <summary>
        /// Weakly keyed by the HitData instance, so an entry that is never consumed does not keep
        /// its hit alive; the values are boxed (percent, name) tuples.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, object> _pending = new ConditionalWeakTable<HitData, object>();
        private static double _lastLogTime;

        internal static void Stash(HitData hit, float reductionPercent, string targetName)
        {
            if (reductionPercent <= 0f) return;
            // Add throws on an existing key, so an earlier entry for the same hit is removed first
            // and the newest ward value wins.
            _pending.Remove(hit);
            _pending.Add(hit, (reductionPercent, targetName));
        }

        internal static void ApplyAndLog(HitData hit)
        {
            object boxed;
            if (!_pending.TryGetValue(hit, out boxed)) return;
            // The entry is consumed here, so a second resistance pass on the same hit does not
            // reduce it again.
            _pending.Remove(hit);
            (float reductionPercent, string targetName) = ((float, string))boxed;
            // Example: 30 gives 1 - 0.3 = 0.7, and 150 clamps to 1 and gives 0, removing all
            // elemental damage.
            float multiplier = 1f - Mathf.Clamp01(reductionPercent / 100f);
            if (multiplier >= 1f) return;

            float fireBefore = hit.m_damage.m_fire;
            float frostBefore = hit.m_damage.m_frost;
            float poisonBefore = hit.m_damage.m_poison;
            float lightningBefore = hit.m_damage.m_lightning;
            float spiritBefore = hit.m_damage.m_spirit;
            // A hit with no elemental damage is left untouched and produces no log line.
            if (fireBefore + frostBefore + poisonBefore + lightningBefore + spiritBefore <= 0f) return;

            hit.m_damage.m_fire *= multiplier;
            hit.m_damage.m_frost *= multiplier;
            hit.m_damage.m_poison *= multiplier;
            hit.m_damage.m_lightning *= multiplier;
            hit.m_damage.m_spirit *= multiplier;

            // 로그는 0.5초에 한 번만.
            if (Time.time - _lastLogTime < 0.5) return;
            // The throttle is global across all targets: a hit within half a second of the last
            // logged one is still reduced, and only its log line is skipped.
            _lastLogTime = Time.time;
            Plugin.Log.LogInfo(
                string.Format("[PW-DIAG] 속성 감소 — 대상={0}, 감소율={1:F0}% / ", targetName, reductionPercent)
                + string.Format("불 {0:F1}→{1:F1}, 서리 {2:F1}→{3:F1}, ", fireBefore, hit.m_damage.m_fire, frostBefore, hit.m_damage.m_frost)
                + string.Format("독 {0:F1}→{1:F1}, 번개 {2:F1}→{3:F1}, ", poisonBefore, hit.m_damage.m_poison, lightningBefore, hit.m_damage.m_lightning)
                + string.Format("영혼 {0:F1}→{1:F1}", spiritBefore, hit.m_damage.m_spirit));
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Patch_Character_RPC_Damage_PurifyingWardStash
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Exceptions are logged and swallowed, so the damage call still runs; the hit is then
            // simply not reduced.
            try
            {
                if (__instance == null || hit == null) return;
                SEMan seman = __instance.GetSEMan();
                if (seman == null) return;
                // Only the first ward with a positive percentage is used, so several wards do not
                // stack.
                foreach (StatusEffect effect in seman.GetStatusEffects())
                {
                    PurifyingWardStatusEffect ward = effect as PurifyingWardStatusEffect;
                    if (ward != null && ward.ReductionPercent > 0f)
                    {
                        PurifyingWardResistance.Stash(hit, ward.ReductionPercent, __instance.gameObject.name);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[PurifyingWard] 속성 감소 stash 예외: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(HitData), "ApplyResistance")]
    internal static class Patch_HitData_ApplyResistance_PurifyingWard
    {
        /// <summary>
        /// Runs after every resistance pass on any HitData; hits without a stored entry return at
        /// the table lookup.
        /// </summary>
        private static void Postfix(HitData __instance) => PurifyingWardResistance.ApplyAndLog(__instance);
    }

    // [PurifyingWard] 판정 컴포넌트를 떼어낸 순수 시각 효과만 캐릭터에 붙인다.
    internal static class PurifyingWardVfxSafety
    {
        /// <summary>
        /// Record which names have already been warned about, so each missing or refused prefab
        /// name is logged once per session.
        /// </summary>
        private static readonly HashSet<string> _warnedNotFound = new HashSet<string>();
        private static readonly HashSet<string> _warnedDangerous = new HashSet<string>();
        /// <summary>
        /// Every candidate that a material has is set, not just the first; a material with none of
        /// them keeps its colour.
        /// </summary>
        private static readonly string[] _colorPropertyCandidates = new string[]
        {
            "_Color", "_TintColor", "_EmissionColor", "_RimColor", "_FresnelColor", "_BaseColor", "_MainColor", "_ColorTint"
        };
        /// <summary>
        /// Set in Tint's finally block, so material diagnostics are logged only during the first
        /// Tint call, even if that call threw.
        /// </summary>
        private static bool _materialLogged;

        private sealed class MaterialCleanup : MonoBehaviour
        {
            internal readonly HashSet<Material> Owned = new HashSet<Material>();

            private void OnDestroy()
            {
                foreach (Material mat in Owned) if (mat != null) UnityEngine.Object.Destroy(mat);
            }
        }

        // 몬스터/아이템/건축물 프리팹은 VFX로 쓰지 않는다.
        private static bool IsDangerousPrefab(GameObject prefab)
        {
            // Only components on the prefab's root object are checked.
            return prefab.GetComponent<Character>() != null
                || prefab.GetComponent<Humanoid>() != null
                || prefab.GetComponent<BaseAI>() != null
                || prefab.GetComponent<ItemDrop>() != null
                || prefab.GetComponent<Piece>() != null;
        }

        internal static void StripJudgmentComponents(GameObject go)
        {
            // The true argument includes inactive children.
            foreach (Aoe aoe in go.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.Destroy(aoe);
            foreach (Projectile projectile in go.GetComponentsInChildren<Projectile>(true)) UnityEngine.Object.Destroy(projectile);
            foreach (SpawnAbility spawn in go.GetComponentsInChildren<SpawnAbility>(true)) UnityEngine.Object.Destroy(spawn);
            foreach (TimedDestruction timed in go.GetComponentsInChildren<TimedDestruction>(true)) UnityEngine.Object.Destroy(timed);
        }

        internal static GameObject SpawnAttached(string prefabName, Character character, Color color, float scaleMult)
        {
            GameObject prefab = Resolve(prefabName);
            if (prefab == null) return null;
            // Spawned at the character's center point and rotation before parenting; SetParent
            // with worldPositionStays true keeps that world placement under the character.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, character.GetCenterPoint(), character.transform.rotation);
            StripJudgmentComponents(instance);
            Tint(instance, color);
            instance.transform.SetParent(character.transform, true);
            // Example: 2 doubles the scale, 0.01 is raised to 0.05, and a value approximately
            // equal to 1 leaves the scale unchanged.
            if (!Mathf.Approximately(scaleMult, 1f)) instance.transform.localScale *= Mathf.Max(0.05f, scaleMult);
            return instance;
        }

        internal static void DestroyAttached(ref GameObject go)
        {
            if (go == null) return;
            // The caller's reference is cleared before destroying, so a second call with the same
            // field does nothing.
            GameObject target = go;
            go = null;
            ZNetView nview = target.GetComponent<ZNetView>();
            // A networked instance is destroyed through the network scene, and only by its owner;
            // a non-owner leaves it in place. Objects without a valid view are destroyed locally.
            if (nview != null && nview.IsValid())
            {
                if (nview.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(target);
            }
            else
            {
                UnityEngine.Object.Destroy(target);
            }
        }

        internal static void Tint(GameObject go, Color color)
        {
            // Particle and light colours are set outside the try, so only material errors are
            // caught and logged.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = color;
            }
            foreach (Light light in go.GetComponentsInChildren<Light>(true)) light.color = color;
            try
            {
                MaterialCleanup cleanup = go.GetComponent<MaterialCleanup>();
                if (cleanup == null) cleanup = go.AddComponent<MaterialCleanup>();
                foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
                {
                    // Reading renderer.materials gives this renderer its own material copies, so
                    // the prefab's shared materials keep their colour.
                    Material[] materials = renderer.materials;
                    foreach (Material owned in materials)
                        if (owned != null) cleanup.Owned.Add(owned);
                    List<string> applied = new List<string>();
                    List<string> shaders = new List<string>();
                    foreach (Material mat in materials)
                    {
                        if (mat == null) continue;
                        shaders.Add(mat.shader != null ? mat.shader.name : "(no shader)");
                        foreach (string prop in _colorPropertyCandidates)
                        {
                            if (!mat.HasProperty(prop)) continue;
                            mat.SetColor(prop, color);
                            applied.Add(mat.name + "." + prop);
                        }
                    }
                    if (!_materialLogged)
                    {
                        Plugin.Log.LogInfo("[PW-DIAG] VFX 머티리얼 — 오브젝트=" + renderer.gameObject.name
                            + ", 셰이더=[" + string.Join(",", shaders) + "], 적용된 색속성=[" + string.Join(",", applied) + "]");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[PurifyingWard] VFX 머티리얼 틴트 예외: " + e.Message);
            }
            finally
            {
                _materialLogged = true;
            }
        }

        internal static GameObject Resolve(string prefabName)
        {
            // Returns null without logging when the name is empty or no network scene exists yet.
            if (string.IsNullOrEmpty(prefabName)) return null;
            if (ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                if (_warnedNotFound.Add(prefabName))
                    Plugin.Log.LogWarning("[PurifyingWard] VFX 프리팹 '" + prefabName + "'을 못 찾음 — VFX 없이 진행.");
                return null;
            }
            if (IsDangerousPrefab(prefab))
            {
                if (_warnedDangerous.Add(prefabName))
                    Plugin.Log.LogWarning("[PurifyingWard] VFX 프리팹 '" + prefabName + "'은 몬스터/아이템/건축물로 판정돼 거부 — VFX 없이 진행.");
                return null;
            }
            return prefab;
        }
    }
}
