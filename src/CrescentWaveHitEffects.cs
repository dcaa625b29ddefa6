/*
 * Plays split halves of hit effects for a projectile strike: silent visuals from the weapon's hit
 * effect lists, and only the audio part of a target's crit effect. Both paths spawn a whole
 * EffectList through Create and then destroy the spawned objects of the unwanted kind, as judged
 * by HasAudioComponent. When the weapon yields no kept visual, a stock item's hit effects, found
 * once through ObjectDB, are spawned instead.
 */
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class CrescentWaveHitEffects
    {
        /// <summary>
        /// Set before ObjectDB is checked, so a lookup made while ObjectDB.instance is null caches
        /// a null fallback for the rest of the session.
        /// </summary>
        private static bool _fallbackLookupDone;
        private static ItemDrop.ItemData.SharedData _fallbackShared;

        /// <summary>
        /// An object counts as audio if it or any child, inactive ones included, carries an
        /// AudioSource or a ZSFX.
        /// </summary>
        private static bool HasAudioComponent(GameObject go)
        {
            if (go == null) return false;
            return go.GetComponentInChildren<AudioSource>(true) != null ||
                   go.GetComponentInChildren<ZSFX>(true) != null;
        }

        internal static void PlayWeaponHitVisualOnly(Vector3 point, ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData.SharedData shared = weapon?.m_shared;

            bool spawned = SpawnVisualOnly(shared?.m_attack?.m_hitEffect, point);
            // The non-short-circuit |= makes the item-level list spawn even when the attack-level
            // list already kept a visual.
            spawned |= SpawnVisualOnly(shared?.m_hitEffect, point);

            // The fallback runs only when neither list kept a visual object, which includes a null
            // weapon or weapon data.
            if (!spawned)
            {
                ItemDrop.ItemData.SharedData fallback = GetFallbackShared();
                SpawnVisualOnly(fallback?.m_attack?.m_hitEffect, point);
                SpawnVisualOnly(fallback?.m_hitEffect, point);
            }
        }

        private static bool SpawnVisualOnly(EffectList list, Vector3 point)
        {
            if (list?.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0) return false;

            GameObject[] spawned = list.Create(point, Quaternion.identity, null, 1f, -1, default(ZDOID));
            bool anyVisualKept = false;

            foreach (GameObject obj in spawned)
            {
                if (obj == null) continue;
                if (HasAudioComponent(obj)) Object.Destroy(obj);
                else anyVisualKept = true;
            }
            return anyVisualKept;
        }

        internal static void PlayStaggerCritSoundOnly(Character target, Vector3 point)
        {
            EffectList critList = target?.m_critHitEffects;
            if (critList?.m_effectPrefabs == null || critList.m_effectPrefabs.Length == 0) return;

            GameObject[] spawned = critList.Create(point, Quaternion.identity, null, 1f, -1, default(ZDOID));
            foreach (GameObject obj in spawned)
            {
                if (obj == null) continue;
                if (!HasAudioComponent(obj)) Object.Destroy(obj);
            }
        }

        private static ItemDrop.ItemData.SharedData GetFallbackShared()
        {
            if (_fallbackLookupDone) return _fallbackShared;
            _fallbackLookupDone = true;
            if (ObjectDB.instance == null) return null;

            string[] candidates = { "SwordIron", "SwordBronze", "Knife" };
            foreach (string name in candidates)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop.ItemData.SharedData shared = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared != null)
                {
                    _fallbackShared = shared;
                    return shared;
                }
            }
            return null;
        }
    }
}
