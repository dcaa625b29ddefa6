/*
 * Swaps the trail material on the wielder's right-hand weapon for one taken from the
 * BattleaxeDvergr_TW prefab. GetDvergrMat finds that material once and caches it. Apply replaces
 * each trail's material and returns index-aligned arrays of the original materials and their
 * renderers, and Restore writes the originals back to the renderers listed in those arrays and
 * to the trails that were changed through the field.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SpecialAttackPlugin
{
    /// <summary>Quad Slash 트레일 VFX — BattleaxeDvergr_TW 프리팹의 트레일 머티리얼 차용.</summary>
    internal static class QuadSlashVfx
    {
        /// <summary>
        /// The first of the three field names that exists is used; if none exists the handle is
        /// null, and both the lookup and Apply fall back to the trail's Renderer.
        /// </summary>
        private static readonly FieldInfo _trailMatField = AccessTools.Field(typeof(MeleeWeaponTrail), "m_trailMaterial")
                                                        ?? AccessTools.Field(typeof(MeleeWeaponTrail), "m_material")
                                                        ?? AccessTools.Field(typeof(MeleeWeaponTrail), "_material");
        private static readonly FieldInfo _rightItemField = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");

        private static Material _trailMat;
        private static bool _searched;
        private static readonly ConditionalWeakTable<Material[], MeleeWeaponTrail[]> _fieldTrails = new ConditionalWeakTable<Material[], MeleeWeaponTrail[]>();

        internal static Material GetDvergrMat()
        {
            if (_searched) return _trailMat;
            // The search is marked done before it runs, so a null result, including one from a
            // call made before the scene exists, stays cached.
            _searched = true;

            // ZNetScene.GetPrefab으로 BattleaxeDvergr_TW 확보
            GameObject prefab = ZNetScene.instance?.GetPrefab("BattleaxeDvergr_TW");
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[QS-VFX] BattleaxeDvergr_TW 프리팹 없음");
                return null;
            }

            MeleeWeaponTrail[] trails = prefab.GetComponentsInChildren<MeleeWeaponTrail>(true);
            foreach (var tr in trails)
            {
                // Inactive children are included; the first trail that gives a material through
                // the field wins, and otherwise its own or a child Renderer's shared material is
                // used.
                if (_trailMatField != null && _trailMatField.GetValue(tr) is Material trm && trm != null)
                {
                    _trailMat = trm; return _trailMat;
                }

                var r = tr.GetComponent<Renderer>() ?? tr.GetComponentInChildren<Renderer>(true);
                if (r?.sharedMaterial != null) { _trailMat = r.sharedMaterial; return _trailMat; }
            }

            Plugin.Log.LogWarning("[QS-VFX] Dvergr trail 머티리얼 접근 실패 — VFX 생략");
            return null;
        }

        internal static void Apply(Humanoid humanoid, out Material[] saved,
                                  out Renderer[] renderers)
        {
            saved = null;
            renderers = null;
            Material dvergr = GetDvergrMat();
            if (dvergr == null) return;

            // 우측 무기(m_rightItemInstance)를 직접 타게팅
            var visEquip = humanoid.GetComponent<VisEquipment>();
            if (visEquip == null) return;

            var rightItem = _rightItemField?.GetValue(visEquip) as GameObject;
            if (rightItem == null) return;

            var trails = rightItem.GetComponentsInChildren<MeleeWeaponTrail>(true);
            if (trails.Length == 0)
            {
                Plugin.Log.LogWarning("[QS-VFX] 무기 모델에 MeleeWeaponTrail 없음");
                return;
            }

            var savedList = new List<Material>();
            var rendererList = new List<Renderer>();
            var trailList = new List<MeleeWeaponTrail>();
            foreach (MeleeWeaponTrail t in trails)
            {
                if (_trailMatField != null && _trailMatField.GetValue(t) is Material origMat && origMat != null)
                {
                    _trailMatField.SetValue(t, dvergr);
                    savedList.Add(origMat);
                    // The null slot keeps both arrays index-aligned for a trail that was changed
                    // through the field rather than through a Renderer.
                    rendererList.Add(null);
                    trailList.Add(t);
                    continue;
                }

                Renderer r = t.GetComponent<Renderer>();
                // Unlike the prefab search, only the trail's own Renderer is checked here, and a
                // trail without one is neither changed nor recorded.
                if (r == null) continue;
                savedList.Add(r.sharedMaterial);
                rendererList.Add(r);
                trailList.Add(null);
                r.sharedMaterial = dvergr;                                            // Dvergr 트레일로 교체
            }

            saved = savedList.ToArray();
            renderers = rendererList.ToArray();
            _fieldTrails.Add(saved, trailList.ToArray());
        }

        internal static void Restore(Material[] saved, Renderer[] renderers)
        {
            if (saved == null || renderers == null) return;
            _fieldTrails.TryGetValue(saved, out MeleeWeaponTrail[] fieldTrails);
            _fieldTrails.Remove(saved);
            // Using the shorter length keeps mismatched arrays from indexing out of range.
            int count = Math.Min(saved.Length, renderers.Length);
            for (int i = 0; i < count; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].sharedMaterial = saved[i];
                }
                else if (fieldTrails != null && i < fieldTrails.Length && fieldTrails[i] != null)
                {
                    _trailMatField?.SetValue(fieldTrails[i], saved[i]);
                }
            }
        }
    }
}
