/*
 * Works out a weapon prefab's handle, blade and thickness directions from its mesh geometry, in
 * the prefab root's local space. Analyze maps the eight bounding-box corners of each MeshFilter's
 * shared mesh into root space, takes their axis-aligned extent, and ranks the three local axes by
 * length. The longest becomes the handle, the middle the blade and the shortest the normal. The
 * signs depend on where the grip child "attach" or "attach_skin" sits. Results are cached per
 * prefab GameObject, including the fallback used when no mesh is found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 무기 프리팹의 지오메트리에서 손잡이/칼날/두께 방향을 판단합니다.
    /// 모델별로 달라질 수 있는 축을 분석해 하드코딩 의존도를 줄입니다.
    /// </summary>
    internal static class WeaponMeshAxes
    {
        internal struct Info
        {
            internal Vector3 Handle;    // 가장 긴 축
            internal Vector3 Blade;     // 중간 길이 축
            internal Vector3 Normal;    // 얇은 축(두께)
            internal Vector3 BladeEdge; // 칼날 끝을 향하는 부호 있는 단위축
        }

        /// <summary>
        /// Keyed by GameObject reference, so each prefab is analysed only once. Entries are never
        /// removed.
        /// </summary>
        private static readonly Dictionary<GameObject, Info> _cache = new Dictionary<GameObject, Info>();

        internal static Info Analyze(GameObject prefabRoot, string diagTag)
        {
            if (prefabRoot == null)
                return Default();

            if (_cache.TryGetValue(prefabRoot, out Info cached))
                return cached;

            var mfs = prefabRoot.GetComponentsInChildren<MeshFilter>(true);
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;
            // Set on the first corner seen. That corner seeds min and max, so the box starts from
            // real geometry instead of the origin.
            bool first = false;

            foreach (var mf in mfs)
            {
                var mesh = mf.sharedMesh;
                if (mesh == null) continue;

                Bounds b = mesh.bounds;
                Transform t = mf.transform;

                for (int sx = 0; sx < 2; sx++)
                for (int sy = 0; sy < 2; sy++)
                for (int sz = 0; sz < 2; sz++)
                {
                    Vector3 cornerInMesh = new Vector3(
                        sx == 0 ? b.min.x : b.max.x,
                        sy == 0 ? b.min.y : b.max.y,
                        sz == 0 ? b.min.z : b.max.z);

                    // Corners are transformed one by one because a rotated or scaled child changes
                    // the box's shape. The result is the root-aligned box that encloses every
                    // transformed corner.
                    Vector3 prefabLocal = prefabRoot.transform.InverseTransformPoint(
                        t.TransformPoint(cornerInMesh));

                    if (!first)
                    {
                        min = prefabLocal;
                        max = prefabLocal;
                        first = true;
                    }
                    else
                    {
                        min = Vector3.Min(min, prefabLocal);
                        max = Vector3.Max(max, prefabLocal);
                    }
                }
            }

            if (!first)
            {
                Plugin.Log.LogWarning($"[{diagTag}] 메시 축 분석 실패(MeshFilter 없음): {prefabRoot.name} — 기본 축 사용");
                var fallback = Default();
                _cache[prefabRoot] = fallback;
                return fallback;
            }

            Vector3 size = max - min;
            float[] extent = { size.x, size.y, size.z };
            int[] order = { 0, 1, 2 };
            // Sorts axis indices by descending extent. Example: size (0.1, 1.4, 0.3) gives order
            // {1, 2, 0}, so the handle is Y, the blade Z and the normal X.
            Array.Sort(order, (a, b) => extent[b].CompareTo(extent[a]));

            int longIdx = order[0];
            int midIdx = order[1];
            int thinIdx = order[2];

            // Without an attach child, the grip is taken to be the root origin.
            Vector3 grip = FindGripLocalPos(prefabRoot);
            float gripOnLong = grip[longIdx];

            float distToMin = Mathf.Abs(min[longIdx] - gripOnLong);
            float distToMax = Mathf.Abs(max[longIdx] - gripOnLong);
            // Handle points toward the end of the long axis farther from the grip, and ties choose
            // the positive side. Example: min -0.2, max 1.0 and grip 0 give distances 0.2 and 1.0,
            // so Handle is the positive axis.
            bool gripNearMax = distToMax >= distToMin;

            float distMidToMin = Mathf.Abs(min[midIdx] - grip[midIdx]);
            float distMidToMax = Mathf.Abs(max[midIdx] - grip[midIdx]);
            // BladeEdge uses the same rule on the middle axis, while Blade keeps the unsigned
            // positive axis.
            bool bladeIsMidMax = distMidToMax >= distMidToMin;

            Info info = new Info
            {
                Handle      = Axis(longIdx) *  (gripNearMax ? 1f : -1f),
                Blade       = Axis(midIdx),
                Normal      = Axis(thinIdx),
                BladeEdge   = Axis(midIdx) *  (bladeIsMidMax ? 1f : -1f)
            };

            _cache[prefabRoot] = info;
            return info;
        }

        private static Vector3 FindGripLocalPos(GameObject prefabRoot)
        {
            foreach (Transform child in prefabRoot.transform)
            {
                if (child.name == "attach" || child.name == "attach_skin")
                    return child.localPosition;
            }
            return Vector3.zero;
        }

        private static Info Default()
        {
            // These fallback axes cover a null root, which is not cached, and a prefab without
            // meshes, which is.
            return new Info { Handle = Vector3.forward, Blade = Vector3.up, Normal = Vector3.right, BladeEdge = Vector3.up };
        }

        /// <summary>
        /// Index 0 is X, 1 is Y, and any other value gives Z.
        /// </summary>
        internal static Vector3 Axis(int idx)
        {
            switch (idx)
            {
                case 0: return Vector3.right;
                case 1: return Vector3.up;
                default: return Vector3.forward;
            }
        }
    }
}
