/*
 * Replaces the trail material on the player's right-hand weapon instance with the trail material
 * found on the BattleaxeDvergr_TW prefab, and puts the originals back afterward. GetDvergrMat
 * finds and caches that material once. Apply swaps each trail either through a private material
 * field or through its renderer's sharedMaterial, and returns the originals together with the
 * matching renderers. Restore undoes the swaps using those arrays, plus a dictionary that
 * remembers which trails were changed through the field.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SpecialAttackPlugin;

/// <summary>
/// 사신의 쾌속 1베기 프리팹 read-only 조회 + 런타임 VFX 교체 유틸.
/// 무기 모델의 MeleeWeaponTrail 머티리얼을 BattleaxeDvergr_TW 의 trail 머티리얼로
/// 교체해 자색 잔상으로 출력한다. 프리팹 영구 변경 없음.
/// </summary>
internal static class QuadSlashVfx
{
    /// <summary>
    /// Tries three field names in turn. If none exists this is null and only renderer swaps are
    /// made.
    /// </summary>
    private static readonly FieldInfo? _trailMatField =
        AccessTools.Field(typeof(MeleeWeaponTrail), "m_trailMaterial")
        ?? AccessTools.Field(typeof(MeleeWeaponTrail), "m_material")
        ?? AccessTools.Field(typeof(MeleeWeaponTrail), "_material");

    private static readonly FieldInfo? _rightItemField =
        AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");

    private static Material? _trailMat;
    private static bool _searched;

    /// <summary>
    /// Keyed by array reference, so Restore must receive the exact array Apply returned. Entries
    /// are removed when restored.
    /// </summary>
    private static readonly Dictionary<Material[], MeleeWeaponTrail?[]> _fieldTrails =
        new Dictionary<Material[], MeleeWeaponTrail?[]>();

    /// <summary>BattleaxeDvergr_TW 로드 → MeleeWeaponTrail 머티리얼 캐시. 1회만 수행.</summary>
    internal static Material? GetDvergrMat()
    {
        if (_searched) return _trailMat;
        // The flag is set before the lookup, so a missing prefab or material is never searched for
        // again, unlike the trigger cache in the controller.
        _searched = true;

        GameObject? prefab = ZNetScene.instance?.GetPrefab("BattleaxeDvergr_TW");
        if (prefab == null)
        {
            Plugin.Log.LogWarning("[QS-VFX] BattleaxeDvergr_TW 프리팹 없음");
            return null;
        }

        var trails = prefab.GetComponentsInChildren<MeleeWeaponTrail>(true);
        foreach (var trail in trails)
        {
            // The first trail with a non-null field material wins. Otherwise the trail's own or a
            // child renderer's sharedMaterial is used.
            if (_trailMatField != null && _trailMatField.GetValue(trail) is Material mat && mat != null)
            {
                _trailMat = mat;
                return _trailMat;
            }

            var rend = trail.GetComponent<Renderer>() ?? trail.GetComponentInChildren<Renderer>(true);
            if (rend != null && rend.sharedMaterial != null)
            {
                _trailMat = rend.sharedMaterial;
                return _trailMat;
            }
        }

        Plugin.Log.LogWarning("[QS-VFX] Dvergr trail 머티리얼 접근 실패 — VFX 생략");
        return null;
    }

    /// <summary>플레이어 무기 모델의 MeleeWeaponTrail 을 Dvergr 머티리얼로 교체.</summary>
    internal static void Apply(Humanoid humanoid, out Material[]? saved, out Renderer[]? renderers)
    {
        saved = null;
        renderers = null;

        Material? dvergr = GetDvergrMat();
        if (dvergr == null) return;

        VisEquipment? visEq = humanoid.GetComponent<VisEquipment>();
        if (visEq == null) return;

        var weaponObj = _rightItemField?.GetValue(visEq) as GameObject;
        if (weaponObj == null) return;

        var trails = weaponObj.GetComponentsInChildren<MeleeWeaponTrail>(true);
        if (trails.Length == 0)
        {
            Plugin.Log.LogWarning("[QS-VFX] 무기 모델에 MeleeWeaponTrail 없음");
            return;
        }

        var savedList = new List<Material>();
        var rendList = new List<Renderer?>();
        var trailList = new List<MeleeWeaponTrail?>();

        // Each swapped trail adds one entry at the same index to savedList, rendList and
        // trailList, with exactly one of the renderer slot or the trail slot non-null. Trails that
        // offer neither are skipped.
        foreach (var trail in trails)
        {
            // 방법 A: 리플렉션 필드 교체
            if (_trailMatField != null)
            {
                if (_trailMatField.GetValue(trail) is Material cur && cur != null)
                {
                    _trailMatField.SetValue(trail, dvergr);
                    savedList.Add(cur);
                    rendList.Add(null); // A 방식은 Renderer 없음
                    trailList.Add(trail);
                    continue;
                }
            }

            // 방법 B: 연결 Renderer 의 sharedMaterial 교체
            var rend = trail.GetComponent<Renderer>();
            if (rend == null) continue;
            savedList.Add(rend.sharedMaterial);
            rendList.Add(rend);
            trailList.Add(null);
            // Because sharedMaterial is assigned, every object using that renderer's material
            // asset shows the swap until it is restored.
            rend.sharedMaterial = dvergr;
        }

        saved = savedList.ToArray();
        renderers = rendList.ToArray();
        // Even when nothing was swapped, empty arrays are returned and registered, and Restore
        // later removes them.
        _fieldTrails[saved] = trailList.ToArray();
    }

    /// <summary>Apply 에서 저장한 원본 머티리얼 복구.</summary>
    internal static void Restore(Material[]? saved, Renderer[]? renderers)
    {
        if (saved == null || renderers == null) return;
        // If the key is missing, fieldTrails stays null and only renderer entries are restored.
        _fieldTrails.TryGetValue(saved, out var fieldTrails);
        _fieldTrails.Remove(saved);
        // Renderer-based swaps are undone through the renderer; field-based entries have a null
        // renderer and are written back to their trail's field.
        int count = Math.Min(saved.Length, renderers.Length);
        // For example, if entry 0 was field-swapped (null renderer, trail set) it is written back
        // through the field, while a renderer-swapped entry 1 gets its sharedMaterial back.
        for (int i = 0; i < count; i++)
        {
            if (renderers[i] != null)
                renderers[i].sharedMaterial = saved[i];
            else if (fieldTrails != null && i < fieldTrails.Length && fieldTrails[i] != null)
                _trailMatField?.SetValue(fieldTrails[i], saved[i]);
        }
    }
}
