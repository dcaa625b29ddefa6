/*
 * Builds the crescent-shaped mesh used for the wave and its brief hit slash, and picks the
 * material they render with. The material comes first from the private _material field of the
 * MeleeWeaponTrail on the equipped weapon or its drop prefab. Failing that, a material is created
 * on the first supported built-in shader, with a single warning if both fail. The mesh is
 * generated from the configured fullness and cached until that value changes; every mesh object
 * gets a tint through a MaterialPropertyBlock and casts and receives no shadows.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;

namespace SpecialAttackPlugin
{
    internal static class CrescentWaveVisual
    {
        private static readonly FieldInfo _rightItemInstanceField =
            AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");

        /// <summary>
        /// Shared by every warning path, so only the first problem of a session is logged.
        /// </summary>
        private static bool _warningLogged;
        private static FieldInfo _meleeTrailMaterialField;
        /// <summary>
        /// The reflected field is resolved from the first MeleeWeaponTrail seen and then reused. If
        /// resolution failed, later lookups return null without retrying.
        /// </summary>
        private static bool _meleeTrailFieldResolveAttempted;
        private static Material _proceduralFallbackMaterial;
        private static bool _proceduralFallbackAttempted;

        private static readonly string[] _fallbackShaderCandidates = new[]
        {
            "Particles/Additive",
            "Legacy Shaders/Particles/Additive",
            "Mobile/Particles/Additive",
            "Unlit/Transparent",
            "Sprites/Default"
        };

        private const float CanonicalWidth = 2f;
        private const int Segments = 24;

        private static Mesh _cachedMesh;
        /// <summary>
        /// Starts as NaN alongside a null mesh, so the first BuildCrescentMesh call always
        /// generates.
        /// </summary>
        private static float _cachedFullness = float.NaN;

        private static void WarnOnce(string detail)
        {
            if (_warningLogged) return;
            _warningLogged = true;
            Plugin.Log.LogWarning("[CW] " + detail + " — 검기를 발사하지 않습니다(쿨다운 미소비, 원래 2차 공격만 진행). 이 세션에서 이후 동일 경고는 억제.");
        }

        internal static Material GetTrailMaterialOrWarn(Player player, ItemDrop.ItemData weapon)
        {
            Material mat = FindTrailMaterial(player, weapon);
            if (mat != null) return mat;

            mat = GetProceduralFallbackMaterial();
            if (mat != null) return mat;

            WarnOnce("MeleeWeaponTrail 재질도, 폴백 셰이더도 찾지 못함");
            return null;
        }

        /// <summary>
        /// Reads VisEquipment's private right-hand instance first and falls back to the weapon's
        /// drop prefab when that instance yields no trail material.
        /// </summary>
        private static Material FindTrailMaterial(Player player, ItemDrop.ItemData weapon)
        {
            GameObject rightItem = null;
            if (_rightItemInstanceField != null)
            {
                VisEquipment visEquip = player.GetComponent<VisEquipment>();
                if (visEquip != null)
                    rightItem = _rightItemInstanceField.GetValue(visEquip) as GameObject;
            }

            Material mat = FindMeleeWeaponTrailMaterial(rightItem);
            if (mat == null)
            {
                mat = FindMeleeWeaponTrailMaterial(weapon?.m_dropPrefab);
            }
            return mat;
        }

        private static Material FindMeleeWeaponTrailMaterial(GameObject root)
        {
            if (root == null) return null;
            Transform trail = root.transform.Find("attach/equiped/trail");
            if (trail == null) return null;

            // Components are matched by type name rather than a compile-time type, and only the
            // first match is read.
            foreach (Component comp in trail.GetComponents<Component>())
            {
                if (comp == null || comp.GetType().Name != "MeleeWeaponTrail") continue;
                if (!_meleeTrailFieldResolveAttempted)
                {
                    _meleeTrailFieldResolveAttempted = true;
                    _meleeTrailMaterialField = comp.GetType().GetField("_material",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_meleeTrailMaterialField == null)
                        WarnOnce("MeleeWeaponTrail._material 필드를 찾지 못함(Warfare 버전 변경 가능성)");
                }
                if (_meleeTrailMaterialField == null) return null;
                return _meleeTrailMaterialField.GetValue(comp) as Material;
            }
            return null;
        }

        private static Material GetProceduralFallbackMaterial()
        {
            // The result is cached after one attempt, including a null when no candidate shader is
            // found or supported.
            if (_proceduralFallbackAttempted) return _proceduralFallbackMaterial;
            _proceduralFallbackAttempted = true;

            foreach (string shaderName in _fallbackShaderCandidates)
            {
                Shader shader = Shader.Find(shaderName);
                if (shader != null && shader.isSupported)
                {
                    _proceduralFallbackMaterial = new Material(shader) { name = "CrescentWaveFallbackMat" };
                    return _proceduralFallbackMaterial;
                }
            }
            return null;
        }

        internal static string DetermineColorPropertyName(Material mat)
        {
            if (mat == null) return null;
            if (mat.HasProperty("_EmissionColor")) return "_EmissionColor";
            if (mat.HasProperty("_TintColor")) return "_TintColor";
            if (mat.HasProperty("_Color")) return "_Color";
            return null;
        }

        /// <summary>
        /// Writing through a property block tints only this renderer and leaves the shared material
        /// asset unchanged.
        /// </summary>
        private static void ApplyColorTint(MeshRenderer mr)
        {
            Material sharedMat = mr.sharedMaterial;
            string colorProp = DetermineColorPropertyName(sharedMat);
            if (colorProp == null) return;

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            mr.GetPropertyBlock(block);
            UnityEngine.Color tint = new UnityEngine.Color(0.45f, 0.8f, 1f, 1f);
            // Emission gets the tint tripled, (1.35, 2.4, 3.0), so its channels exceed 1; the
            // other colour properties get the plain tint.
            if (colorProp == "_EmissionColor")
            {
                block.SetColor(colorProp, new UnityEngine.Color(tint.r * 3f, tint.g * 3f, tint.b * 3f, 1f));
            }
            else
            {
                block.SetColor(colorProp, tint);
            }
            mr.SetPropertyBlock(block);
        }

        private static Mesh BuildCrescentMesh()
        {
            // Fullness is clamped to 0.02–0.9, which gives a mid-arc thickness of 0.04 to 1.8
            // units before scaling.
            float fullness = Mathf.Clamp(Plugin.CwCrescentFullness.Value, 0.02f, 0.9f);
            if (_cachedMesh != null && Mathf.Approximately(_cachedFullness, fullness))
                return _cachedMesh;
            _cachedFullness = fullness;
            _cachedMesh = GenerateCrescentMesh(fullness);
            return _cachedMesh;
        }

        /// <summary>
        /// Two circles of equal radius rOut, one centred at the origin and one shifted back by
        /// offset, cross at (±1, 0, -halfSep). The outer arc spans ±thetaOut on the first circle
        /// and the inner arc spans ±thetaIn on the second, so both arcs end at those tips. For
        /// fullness 0.5: halfSep is 0.5, rOut ≈ 1.118, thetaOut ≈ 116.6° and thetaIn ≈ 63.4°, and
        /// the crescent is offset = 1.0 thick at its middle.
        /// </summary>
        private static Mesh GenerateCrescentMesh(float fullness)
        {
            float R = 1f;
            float offset = fullness * 2f;
            float halfSep = offset * 0.5f;
            float rOut = Mathf.Sqrt(R * R + halfSep * halfSep);
            float thetaOut = Mathf.Atan2(R, -halfSep);
            float thetaIn = Mathf.Atan2(R, halfSep);

            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Color> cols = new List<Color>();
            List<int> tris = new List<int>();

            for (int i = 0; i <= Segments; i++)
            {
                float t = (float)i / Segments;
                float aOut = Mathf.Lerp(-thetaOut, thetaOut, t);
                float aIn = Mathf.Lerp(-thetaIn, thetaIn, t);
                Vector3 outer = new Vector3(rOut * Mathf.Sin(aOut), 0f, rOut * Mathf.Cos(aOut));
                Vector3 inner = new Vector3(rOut * Mathf.Sin(aIn), 0f, rOut * Mathf.Cos(aIn) - offset);
                // Vertex-colour alpha fades from 0 at both tips to 1 at the middle, where t = 0.5.
                float taper = Mathf.Sin(t * Mathf.PI);

                verts.Add(outer);
                verts.Add(inner);
                uvs.Add(new Vector2(t, 1f));
                uvs.Add(new Vector2(t, 0f));
                cols.Add(new Color(1f, 1f, 1f, taper));
                cols.Add(new Color(1f, 1f, 1f, taper));

                if (i < Segments)
                {
                    // Each pair of vertex columns forms a quad written twice with opposite
                    // windings, so it is visible from both sides: 24 quads give 96 triangles over
                    // 50 vertices.
                    int b = i * 2;
                    tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
                    tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 3);
                    tris.Add(b + 1); tris.Add(b + 2); tris.Add(b);
                    tris.Add(b + 3); tris.Add(b + 2); tris.Add(b + 1);
                }
            }

            // Recentres the mesh on the vertex average, so the crescent sits around its object's
            // origin rather than around the outer circle's centre.
            Vector3 centroid = Vector3.zero;
            foreach (Vector3 v in verts) centroid += v;
            centroid /= verts.Count;
            for (int i = 0; i < verts.Count; i++) verts[i] -= centroid;

            Mesh mesh = new Mesh { name = "CrescentWaveMesh" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static GameObject BuildMeshObject(string name, Material material, float scale)
        {
            GameObject meshGo = new GameObject(name);
            // The scale applies to the mesh's 2-unit tip-to-tip span.
            meshGo.transform.localScale = Vector3.one * scale;
            MeshFilter mf = meshGo.AddComponent<MeshFilter>();
            // All objects share the cached mesh, so one built before a fullness change keeps the
            // older mesh.
            mf.sharedMesh = BuildCrescentMesh();
            MeshRenderer mr = meshGo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            ApplyColorTint(mr);
            return meshGo;
        }

        internal static void Attach(GameObject host, Material material)
        {
            // Both factors are constants: a base scale of 2 times 2 gives a scale of 4, so the
            // crescent spans 8 units tip to tip.
            float baseScale = Mathf.Max(0.01f, 4f) / 2f;
            float width = baseScale * Mathf.Max(0.01f, 2f);

            GameObject meshGo = BuildMeshObject("CrescentWaveMesh", material, width);
            meshGo.transform.SetParent(host.transform, false);
            meshGo.transform.localPosition = Vector3.zero;
            // Rolls the crescent -40° about the host's local z axis.
            meshGo.transform.localRotation = Quaternion.Euler(0f, 0f, -40f);
        }

        internal static void SpawnHitSlash(Vector3 point, Vector3 direction, Material material)
        {
            // No slash is spawned without a material, whereas Attach uses the material it is
            // given.
            if (material == null) return;

            // A scale of 0.1 makes the slash 0.2 units across; the slash is destroyed after 0.2 s.
            float width = Mathf.Max(0.01f, 0.1f);

            GameObject slash = BuildMeshObject("CrescentWaveHitSlash", material, width);

            slash.transform.position = point;
            slash.transform.rotation = Quaternion.LookRotation(direction) * Quaternion.Euler(0f, 0f, -40f);
            Object.Destroy(slash, 0.2f);
        }
    }
}
