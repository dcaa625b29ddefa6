/*
 * Creates, moves and removes the breath's visual effect and sounds. Prefabs come from ZNetScene.
 * The configured effect prefab is looked up once and cached, and a named ice-shard effect is used
 * as a fallback on each call. The effect and trail instances lose their TimedDestruction
 * components and are set to loop, so they stay until the controller passes them to
 * DestroyInstance. The start sound is a one-shot with its own lifetime.
 */
using System;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class GlacialBreathVfx
    {
        private const string FallbackVfxName = "vfx_IceShard_hit";
        private const string StartSfxName = "sfx_dragon_coldbreath_start";
        private const string TrailSfxName = "sfx_dragon_coldbreath_trailon";

        /// <summary>
        /// _resolved is set before the lookup runs. If ZNetScene is not ready or the prefab is
        /// missing, the lookup is never retried, and CreateInstance uses the fallback from then on.
        /// </summary>
        private static bool _resolved;
        private static GameObject _prefab;

        private static void ResolveOnce()
        {
            if (_resolved) return;
            _resolved = true;
            if (ZNetScene.instance != null)
                _prefab = ZNetScene.instance.GetPrefab(Plugin.GbVfxSource.Value);
        }

        internal static GameObject CreateInstance(Vector3 pos, Vector3 dir)
        {
            ResolveOnce();
            GameObject prefab = _prefab;
            if (prefab == null && ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab(FallbackVfxName);
            if (prefab == null) return null;

            // The effect faces the aim, with a local Euler offset from the config on top.
            // UpdateTransform uses the same formula, and the two must stay matched or the effect
            // will jump after its first frame.
            Quaternion rot = Quaternion.LookRotation(dir)
                * Quaternion.Euler(Plugin.GbVfxRotationOffsetX.Value, Plugin.GbVfxRotationOffsetY.Value, Plugin.GbVfxRotationOffsetZ.Value);
            GameObject inst = UnityEngine.Object.Instantiate(prefab, pos, rot);

            // Scale is clamped to at least 0.01 so a zero or negative config cannot collapse or
            // flip the effect.
            float scale = Mathf.Max(0.01f, Plugin.GbVfxScale.Value);
            inst.transform.localScale = Vector3.one * scale;
            PrepareInstance(inst);
            return inst;
        }

        /// <summary>
        /// Removing TimedDestruction stops the prefab's own timer from destroying the effect
        /// mid-breath. Hierarchy scaling lets the root's localScale resize the particles.
        /// </summary>
        private static void PrepareInstance(GameObject inst)
        {
            foreach (TimedDestruction td in inst.GetComponentsInChildren<TimedDestruction>(true))
                UnityEngine.Object.Destroy(td);
            foreach (ParticleSystem ps in inst.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
        }

        internal static void UpdateTransform(GameObject go, Vector3 pos, Vector3 dir)
        {
            if (go == null) return;
            go.transform.position = pos;
            go.transform.rotation = Quaternion.LookRotation(dir)
                * Quaternion.Euler(Plugin.GbVfxRotationOffsetX.Value, Plugin.GbVfxRotationOffsetY.Value, Plugin.GbVfxRotationOffsetZ.Value);
        }

        internal static void DestroyInstance(GameObject go)
        {
            if (go == null) return;
            // Objects with a ZNetView go through ProjectileCleanup; other objects are destroyed
            // locally.
            if (go.GetComponent<ZNetView>() != null) ProjectileCleanup.DestroyProjectileObject(go);
            else UnityEngine.Object.Destroy(go);
        }

        internal static void PlayStartSfxOnce(Vector3 pos)
        {
            if (ZNetScene.instance == null) return;
            GameObject sfx = ZNetScene.instance.GetPrefab(StartSfxName);
            if (sfx == null) return;
            var inst = UnityEngine.Object.Instantiate(sfx, pos, Quaternion.identity);
            // If the sound prefab has no TimedDestruction of its own, the instance is destroyed
            // after 5 s so it does not linger.
            if (inst.GetComponentInChildren<TimedDestruction>(true) == null)
                UnityEngine.Object.Destroy(inst, 5f);
        }

        /// <summary>
        /// Returns null when the scene or prefab is missing. UpdateTransform and DestroyInstance
        /// both accept null, so callers need no check.
        /// </summary>
        internal static GameObject CreateTrailSfx(Vector3 pos)
        {
            if (ZNetScene.instance == null) return null;
            GameObject sfx = ZNetScene.instance.GetPrefab(TrailSfxName);
            if (sfx == null) return null;
            var inst = UnityEngine.Object.Instantiate(sfx, pos, Quaternion.identity);
            foreach (TimedDestruction td in inst.GetComponentsInChildren<TimedDestruction>(true))
                UnityEngine.Object.Destroy(td);
            // 트레일 사운드는 반복 재생하고, 종료 시 DestroyInstance로 제거.
            foreach (AudioSource src in inst.GetComponentsInChildren<AudioSource>(true))
                src.loop = true;
            return inst;
        }
    }
}
