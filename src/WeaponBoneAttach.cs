/*
 * Parents a weapon's visual object to the skinned-mesh bone of a character nearest a hit point
 * while keeping its world scale. FindNearestBone scans every bone of every SkinnedMeshRenderer
 * under the character, inactive ones included. Attach uses that bone, or the given fallback parent
 * when no bone is found. FindBoneByName walks the same bone lists and returns the first bone whose
 * name matches exactly.
 */
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 무기 시각 모델을 가장 가까운 뼈에 부착하는 공통 유틸.
    /// </summary>
    internal static class WeaponBoneAttach
    {
        internal static Transform FindNearestBone(Character target, Vector3 hitPoint, out float distance)
        {
            distance = float.MaxValue;
            Transform nearestBone = null;
            if (target == null) return null;

            var renderers = target.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var r in renderers)
            {
                var bones = r.bones;
                if (bones == null) continue;

                foreach (var bone in bones)
                {
                    if (bone == null) continue;
                    float d = Vector3.Distance(bone.position, hitPoint);
                    // Strict less-than keeps the first bone on ties. With no bones at all,
                    // distance stays float.MaxValue and null is returned.
                    if (d < distance)
                    {
                        distance = d;
                        nearestBone = bone;
                    }
                }
            }
            return nearestBone;
        }

        internal static void Attach(GameObject visual, Character target, Vector3 hitPoint, Transform fallbackParent)
        {
            if (visual == null) return;

            Vector3 beforeScale = visual.transform.lossyScale;
            Transform bone = FindNearestBone(target, hitPoint, out _);
            Transform parent = bone != null ? bone : fallbackParent;
            // With worldPositionStays true, the world position and rotation are kept. When the
            // fallback parent is used, the method returns before any scale correction.
            visual.transform.SetParent(parent, true);
            if (bone == null) return;

            // 부착 전·후 월드 스케일이 달라졌으면 축마다 before / after 비율을 로컬 스케일에 곱해 보상한다.
            Vector3 afterScale = visual.transform.lossyScale;
            // Example: world scale 1 before and 0.5 after under a scaled bone gives a ratio of 2,
            // so local scale doubles and the world scale returns to about 1.
            if (!ApproximatelyEqual(beforeScale, afterScale))
            {
                Vector3 c0 = visual.transform.localScale;
                c0.x *= SafeRatio(beforeScale.x, afterScale.x);
                c0.y *= SafeRatio(beforeScale.y, afterScale.y);
                c0.z *= SafeRatio(beforeScale.z, afterScale.z);
                visual.transform.localScale = c0;
            }
        }

        private static float SafeRatio(float a, float b)
        {
            // An after-scale axis near zero would make a huge ratio, so that axis is left
            // unchanged.
            return Mathf.Abs(b) > 1e-6f ? a / b : 1f;
        }

        private static bool ApproximatelyEqual(Vector3 a, Vector3 b)
        {
            const float eps = 1e-4f;
            return Mathf.Abs(a.x - b.x) < eps && Mathf.Abs(a.y - b.y) < eps && Mathf.Abs(a.z - b.z) < eps;
        }

        internal static Transform FindBoneByName(Character target, string boneName)
        {
            if (target == null || string.IsNullOrEmpty(boneName)) return null;
            var renderers = target.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var r in renderers)
            {
                var bones = r.bones;
                if (bones == null) continue;
                foreach (var bone in bones)
                    if (bone != null && bone.name == boneName) return bone;
            }
            return null;
        }
    }
}
