/*
 * Builds wing meshes once from prefabs already loaded in the scene, attaches a copy to a player's
 * upper-body bone, and falls back to looping vfx_Frost particles when no mesh can be found.
 * TryCreate calls ResolveOnce. ResolveOnce tries the Hatchling prefab first, using its wing
 * renderers whole or else splitting wing-weighted vertices into left and right. It then tries a
 * fixed list of prefabs, recentres the result and caches it in static fields for every later call.
 * Each mesh root carries a WingInstanceHandle that records its renderers and per-piece signs and
 * registers itself in a static set. ApplyTuning reads the Plugin settings to place, rotate, scale
 * and tint the pieces, and RefreshAllActiveTuning reapplies it to every registered handle.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// SA_GlacialBreath 날개.
    /// 이미 로드된 프리팹(Hatchling, 없으면 Aspect_Fader / Fader / Valkyrie 등)의 SkinnedMeshRenderer에서
    /// 날개 메시를 뽑아 플레이어 가슴 본에 붙임. 메시를 못 구하면 vfx_Frost 파티클로 대체.
    /// </summary>
    internal static class GlacialBreathWings
    {
        /// <summary>
        /// Looked up through ZNetScene before any name in _fallbackPrefabs is tried.
        /// </summary>
        private const string HatchlingPrefabName = "Hatchling";

        /// <summary>
        /// Set at the start of the first ResolveOnce call, so a null or failed result is never
        /// retried and later calls reuse _result.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Shared by every wing instance: all roots render the same Mesh objects, so any change to
        /// these meshes shows on every copy.
        /// </summary>
        private static WingMeshResult _result;

        /// <summary>
        /// Shifts the vertices of every piece so the union of their bounds is centred on the mesh
        /// origin; the list must hold at least one piece. Example: a combined centre of (0.2, 1.1,
        /// -0.3) moves every vertex by (-0.2, -1.1, 0.3).
        /// </summary>
        private static void RecenterMesh(List<WingPieceSpec> pieces)
        {
            Bounds all = pieces[0].Mesh.bounds;
            foreach (WingPieceSpec piece in pieces)
                all.Encapsulate(piece.Mesh.bounds);
            Vector3 center = all.center;
            // Vertices are shifted so the center of all pieces together sits at the origin. Left
            // and right pieces keep their places on either side, and the pair scales and rotates
            // around its middle, which is what keeps the span correction and mirroring lined up.
            if (center == Vector3.zero) return;
            // A HashSet is used because a mirrored piece may reuse its partner's Mesh; shifting
            // that mesh twice would push it off the origin again.
            foreach (Mesh mesh in new HashSet<Mesh>(pieces.ConvertAll(p => p.Mesh)))
            {
                Vector3[] vertices = mesh.vertices;
                for (int i = 0; i < vertices.Length; i++)
                    vertices[i] -= center;
                mesh.vertices = vertices;
                // Bounds are recomputed because ApplyTuning reads the mesh bounds to size the
                // wings.
                mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Returns null when the wings setting is off, or when neither a mesh nor the vfx_Frost
        /// prefab can be found. Otherwise it returns a root parented under the player. Destroying
        /// that root frees the materials recorded on its handle.
        /// </summary>
        internal static GameObject TryCreate(Player player)
        {
            if (!Plugin.GbShowWings.Value) return null;
            try
            {
                WingMeshResult result = ResolveOnce();
                // An empty resolve leads to the particle version, which has no WingInstanceHandle
                // and so is never retuned.
                if (result == null || result.Pieces == null || result.Pieces.Count == 0)
                    return CreateFallback(player);

                Character character = player;
                Transform bone = null;
                // Candidate names are tried in order and the first bone found wins; if none
                // exists, the root hangs directly off the player transform.
                foreach (string boneName in _candidateBones)
                {
                    bone = WeaponBoneAttach.FindBoneByName(character, boneName);
                    if (bone != null) break;
                }
                Transform attach = bone != null ? bone : player.transform;
                Transform playerT = player.transform;

                var root = new GameObject("SA_GlacialBreathWings");
                // Passing false leaves the root at identity under the bone; ApplyTuning then sets
                // its real position and rotation.
                root.transform.SetParent(attach, false);

                var renderers = new List<MeshRenderer>();
                var ownedMaterials = new List<Material>();
                var mirrorX = new List<float>();
                var rotationSign = new List<float>();
                foreach (WingPieceSpec piece in result.Pieces)
                {
                    MeshRenderer wingRenderer = CreateWingPiece(root.transform, piece.Mesh, piece.Material);
                    renderers.Add(wingRenderer);
                    // A renderer material that differs from the spec's is a copy made by
                    // ApplyMaterial, either an instanced original or a new Sprites/Default
                    // material. Only such copies are listed for destruction, never the source
                    // prefab's material.
                    if (wingRenderer.sharedMaterial != null && wingRenderer.sharedMaterial != piece.Material)
                        ownedMaterials.Add(wingRenderer.sharedMaterial);
                    mirrorX.Add(piece.MirrorX);
                    rotationSign.Add(piece.RotationSign);
                }

                // The four lists share the piece index, so MirrorX[i] and RotationSign[i] belong
                // to Renderers[i].
                var handle = root.AddComponent<WingInstanceHandle>();
                handle.Renderers = renderers;
                handle.OwnedMaterials = ownedMaterials;
                handle.MirrorX = mirrorX;
                handle.RotationSign = rotationSign;
                handle.Bone = attach;
                handle.PlayerT = playerT;
                ApplyTuning(handle);

                // The cube is parented to the root, so it marks the tuned root position rather
                // than the bone.
                if (Plugin.GbWingDebugCube.Value)
                    CreateDebugCube(root.transform);
                return root;
            }
            catch (Exception)
            {
                // Any exception while building switches to the frost particles instead.
                return CreateFallback(player);
            }
        }

        /// <summary>
        /// Reapplies the current settings to every live wing root. It loops over a snapshot so that
        /// handles destroyed meanwhile cannot break the loop, and the null test uses Unity's
        /// destroyed-object check. A failure on one handle is swallowed so the others still update.
        /// </summary>
        internal static void RefreshAllActiveTuning() {
            foreach (WingInstanceHandle handle in WingInstanceHandle.ActiveSnapshot())
            {
                if (handle == null) continue;
                try
                {
                    ApplyTuning(handle);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Places, orients, scales and tints one root in two passes. The first pass scales from the
        /// first piece's mesh bounds; the second applies a correction measured on the world bounds
        /// of all pieces after rotation.
        /// </summary>
        private static void ApplyTuning(WingInstanceHandle handle)
        {
            Transform root = handle.Renderers[0].transform.parent;
            Transform bone = handle.Bone;
            Transform playerT = handle.PlayerT;

            // The offset is given along the player's axes and then turned into a bone-local
            // vector, so it stays right whatever rotation or scale the bone carries.
            Vector3 worldOffset = playerT.right * Plugin.GbWingOffsetX.Value
                + playerT.up * Plugin.GbWingOffsetY.Value
                + playerT.forward * Plugin.GbWingOffsetZ.Value;
            root.localPosition = bone.InverseTransformVector(worldOffset);
            // The world rotation comes from the player, not the bone, so chest animation does not
            // tilt the wings.
            root.rotation = playerT.rotation;

            Mesh firstMesh = handle.Renderers[0].GetComponent<MeshFilter>().sharedMesh;
            // The span is the larger of the X and Z extents of the first piece's local mesh, and
            // the 0.01 floors keep the division and the scale away from zero. Example: span
            // setting 2, mesh width 0.5 and scale 1 give a scale of 4.
            float meshSpan = Mathf.Max(firstMesh.bounds.size.x, firstMesh.bounds.size.z);
            float scale = Plugin.GbWingSpan.Value / Mathf.Max(0.01f, meshSpan) * Mathf.Max(0.01f, Plugin.GbWingScale.Value);

            for (int i = 0; i < handle.Renderers.Count; i++)
                ApplyPieceTransform(handle.Renderers[i].transform, scale, handle.MirrorX[i], handle.RotationSign[i]);

            // 회전 후 실제 월드 폭을 재서 목표 폭에 맞게 배율 보정
            Bounds bounds = handle.Renderers[0].bounds;
            for (int i = 1; i < handle.Renderers.Count; i++)
                bounds.Encapsulate(handle.Renderers[i].bounds);
            // Renderer bounds are world-space boxes, so they include the spread rotation and any
            // scale inherited from the bone. Example: target 2 and measured 2.5 give a correction
            // of 0.8, turning the scale of 4 into 3.2.
            float actualSpan = Mathf.Max(bounds.size.x, bounds.size.z);
            float targetSpan = Plugin.GbWingSpan.Value * Mathf.Max(0.01f, Plugin.GbWingScale.Value);
            // A near-zero measured span leaves the first-pass scale as it is.
            float correction = actualSpan > 0.0001f ? targetSpan / actualSpan : 1f;
            float correctedScale = scale * correction;
            // The second pass is skipped when the first already hits the target width.
            if (!Mathf.Approximately(correction, 1f))
            {
                for (int i = 0; i < handle.Renderers.Count; i++)
                    ApplyPieceTransform(handle.Renderers[i].transform, correctedScale, handle.MirrorX[i], handle.RotationSign[i]);
            }

            // Opacity goes through property blocks, so it can be reapplied any number of times
            // without editing the material.
            foreach (MeshRenderer mr in handle.Renderers)
                ApplyOpacity(mr);
        }

        /// <summary>
        /// RotationSign negates the Y and Z angles so that one side turns opposite to the other,
        /// and the spread angle is added to Z before the sign. Example: Z 10, spread 20 and sign -1
        /// give -30 degrees. A MirrorX of -1 flips the piece across its local X axis at the same
        /// uniform scale.
        /// </summary>
        private static void ApplyPieceTransform(Transform t, float scale, float mirrorX, float rotationSign) {
            t.localRotation = UnityEngine.Quaternion.Euler(
                Plugin.GbWingRotationX.Value,
                Plugin.GbWingRotationY.Value * rotationSign,
                (Plugin.GbWingRotationZ.Value + Plugin.GbWingSpreadAngle.Value) * rotationSign);
            t.localScale = new UnityEngine.Vector3(mirrorX, 1.0f, 1.0f) * scale;
        }

        // ── 몸 회전 대응 ────────────────────────────────
        // 날개 루트는 가슴 본의 회전 대신 플레이어 회전을 따름.
        internal static void UpdateBodyRelativeRotation(UnityEngine.GameObject wingsRoot, UnityEngine.Transform playerT) {
            // The casts force Unity's object comparison, which also treats destroyed objects as
            // null.
            if ((UnityEngine.Object)wingsRoot == (UnityEngine.Object)null || (UnityEngine.Object)playerT == (UnityEngine.Object)null)
                return;
            wingsRoot.transform.rotation = playerT.rotation;
        }

        // 날개 루트 위치 확인용 디버그 큐브 — "Sprites/Default" 머티리얼, 마젠타.
        private static void CreateDebugCube(Transform parent)
        {
            // Makes a magenta cube about 0.3 world units wide at the wings root.
            var cube = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);
            // Only the collider is removed; Destroy takes effect at the end of the current frame.
            UnityEngine.Object.Destroy(cube.GetComponent<Collider>());
            cube.name = "SA_GlacialBreathWingDebugCube";
            cube.transform.SetParent(parent, false);
            cube.transform.localPosition = UnityEngine.Vector3.zero;
            cube.transform.localRotation = UnityEngine.Quaternion.identity;
            var ls = parent.lossyScale;
            // Dividing by the parent's lossy scale cancels the bone's scale. Example: a lossy
            // scale of 0.01 gives a local size of 30, which is 0.3 in the world.
            cube.transform.localScale = new UnityEngine.Vector3(
                0.3f / UnityEngine.Mathf.Max(0.0001f, ls.x),
                0.3f / UnityEngine.Mathf.Max(0.0001f, ls.y),
                0.3f / UnityEngine.Mathf.Max(0.0001f, ls.z));
            var mr = cube.GetComponent<UnityEngine.MeshRenderer>();
            mr.sharedMaterial = new UnityEngine.Material(UnityEngine.Shader.Find("Sprites/Default"));
            var mpb = new UnityEngine.MaterialPropertyBlock();
            // The colour goes through a property block, leaving the new material's own colour
            // untouched.
            mpb.SetColor("_Color", UnityEngine.Color.magenta);
            mr.SetPropertyBlock(mpb);
        }

        /// <summary>
        /// Builds one wing renderer with an identity local transform; ApplyTuning later sets its
        /// rotation and scale from the settings.
        /// </summary>
        private static UnityEngine.MeshRenderer CreateWingPiece(Transform parent, Mesh mesh, Material originalMaterial) {
            var go = new UnityEngine.GameObject("Wing");
            var mf = go.AddComponent<UnityEngine.MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<UnityEngine.MeshRenderer>();
            ApplyMaterial(mr, originalMaterial);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            go.transform.SetParent(parent, false);
            go.transform.localPosition = UnityEngine.Vector3.zero;
            go.transform.localRotation = UnityEngine.Quaternion.identity;
            go.transform.localScale = UnityEngine.Vector3.one;
            return mr;
        }

        /// <summary>
        /// The source material is used only when the material setting equals "Original", ignoring
        /// case, and the piece has a material. Pieces from _fallbackPrefabs carry none and always
        /// get Sprites/Default.
        /// </summary>
        private static void ApplyMaterial(UnityEngine.MeshRenderer mr, Material originalMaterial) {
            bool useOriginal = originalMaterial != null
                && string.Equals(Plugin.GbWingMaterial.Value, "Original", StringComparison.OrdinalIgnoreCase);
            if (useOriginal)
            {
                // Reading mr.material after the assignment yields a per-renderer instance, so the
                // glow and cull changes below stay off the prefab's shared material; TryCreate
                // then records that instance as owned.
                mr.material = originalMaterial;
                ApplyGlow(mr.material);
                // 원천 머티리얼이 뒷면 컬(Cull)을 걸면 한쪽 면만 그려지므로 컬링을 끔
                // (_Cull 프로퍼티 없는 셰이더는 해당 없음).
                try { if (mr.material.HasProperty("_Cull")) mr.material.SetInt("_Cull", 0); } catch { }
            }
            else
            {
                mr.sharedMaterial = new UnityEngine.Material(UnityEngine.Shader.Find("Sprites/Default"));
            }
        }

        /// <summary>
        /// A glow of zero or less leaves whatever emission the copied material already had. Shaders
        /// without _EmissionColor are skipped, and exceptions from the material are swallowed.
        /// </summary>
        private static void ApplyGlow(UnityEngine.Material mat) {
            float g = Plugin.GbWingGlow.Value;
            if (g <= 0f) return;
            try
            {
                if (mat.HasProperty("_EmissionColor"))
                {
                    // Example: a glow of 2 gives emission RGB (1.2, 1.7, 2.0).
                    mat.EnableKeyword("_EMISSION");
                    // Cyan base * glow factor (cyan emission, no pink)
                    mat.SetColor("_EmissionColor", new UnityEngine.Color(0.6f, 0.85f, 1f) * g);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Tints on top of the renderer's existing property block, so other per-renderer values
        /// survive and the material is left alone; materials without _Color are skipped.
        /// </summary>
        private static void ApplyOpacity(UnityEngine.MeshRenderer mr)
        {
            var mat = mr.sharedMaterial;
            if (mat == null || !mat.HasProperty("_Color")) return;
            // Opacity is clamped to the range 0 to 1, so 1.5 acts as 1.
            float a = UnityEngine.Mathf.Clamp01(Plugin.GbWingOpacity.Value);
            bool isSprites = mat.shader != null && mat.shader.name == "Sprites/Default";

            var mpb = new UnityEngine.MaterialPropertyBlock();
            mr.GetPropertyBlock(mpb);
            // Sprites/Default pieces get a fixed pale blue with the opacity as alpha. Other
            // materials keep their own colour, and their alpha is raised to the setting but never
            // lowered. Example: a material alpha of 1 with opacity 0.3 stays 1.
            var col = isSprites ? new UnityEngine.Color(0.75f, 0.9f, 1f, a) : mat.GetColor("_Color");
            if (!isSprites)
                col.a = Mathf.Max(col.a, a);
            mpb.SetColor("_Color", col);
            mr.SetPropertyBlock(mpb);
        }

        // ── 메시 추출 ────────────────────────────────────────────────

        private static WingMeshResult ResolveOnce()
        {
            // The flag is set before resolving, so a null result or an exception is cached as
            // well, and later calls go straight to the particle fallback.
            if (_resolved) return _result;
            _resolved = true;
            // Hatchling geometry is preferred; the prefab list is tried only when it yields
            // nothing.
            _result = ResolveFromHatchling() ?? ResolveFromFallbackPrefabs();
            // Recentring runs once on the shared meshes, so every instance sees the same centred
            // geometry.
            if (_result != null) RecenterMesh(_result.Pieces);
            return _result;
        }

        private static WingMeshResult ResolveFromHatchling()
        {
            // Returns null while the network scene or the Hatchling prefab is not loaded.
            if (ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(HatchlingPrefabName);
            if (prefab == null) return null;

            SkinnedMeshRenderer[] allSmr = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // The renderer names feed only the log text built below.
            var rendererNames = new List<string>();
            foreach (SkinnedMeshRenderer smr in allSmr)
                rendererNames.Add(smr.name);

            // The prefab's bones are posed at their widest before any baking. The guard is null
            // when there are fewer than two wing bones, and the pose is then left as it is.
            PoseGuard guard = PoseForMaxWingSpread(prefab, allSmr);
            try
            {
                var wingRenderers = new List<SkinnedMeshRenderer>();
                foreach (SkinnedMeshRenderer smr in allSmr)
                {
                    if (smr.name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0)
                        wingRenderers.Add(smr);
                }

                // Renderers whose own name contains "wing" are baked whole, at most the first two.
                // Each keeps its baked position with no mirroring or sign flip.
                if (wingRenderers.Count > 0)
                {
                    int count = Mathf.Min(2, wingRenderers.Count);
                    var pieces = new List<WingPieceSpec>();
                    for (int i = 0; i < count; i++)
                    {
                        var baked = new Mesh { name = "GlacialBreathWingBaked" + i };
                        // BakeMesh captures the current spread pose into a Mesh created here.
                        wingRenderers[i].BakeMesh(baked);
                        baked.RecalculateBounds();
                        baked.RecalculateNormals();
                        pieces.Add(new WingPieceSpec
                        {
                            Mesh = baked,
                            Material = wingRenderers[i].sharedMaterial,
                            MirrorX = 1f,
                            RotationSign = 1f
                        });
                    }
                    string log = string.Format("Hatchling 분리렌더러({0}개: {1})", count, string.Join("/", rendererNames));
                    return new WingMeshResult { Pieces = pieces, SourceLog = log };
                }

                // Without named wing renderers, each renderer is scanned for vertices weighted to
                // wing bones at a 0.5 threshold, and the first renderer that yields pieces is
                // used.
                foreach (SkinnedMeshRenderer smr in allSmr)
                {
                    List<WingPieceSpec> pieces = ExtractWingPiecesSplit(smr, "wing", 0.5f);
                    if (pieces == null || pieces.Count == 0) continue;
                    return new WingMeshResult
                    {
                        Pieces = pieces,
                        SourceLog = string.Format("Hatchling 정점가중치추출(렌더러={0} 조각수={1})", smr.name, pieces.Count)
                    };
                }
                return null;
            }
            finally
            {
                // Restore runs after the return value is built, so the baking above still sees the
                // spread pose, while the prefab's bones go back to their snapshot on every exit
                // path.
                guard?.Restore();
            }
        }

        /// <summary>
        /// 날개 본 사이의 최대 거리가 가장 커지는 애니메이션 시점을 찾아 프리팹에 적용.
        /// 모든 클립을 9단계로 샘플링하고, 클립이 없거나 더 넓은 포즈가 없으면 날개 루트 본을 직접 회전.
        /// 반환된 PoseGuard로 원래 포즈를 복원.
        /// </summary>
        private static PoseGuard PoseForMaxWingSpread(GameObject prefab, SkinnedMeshRenderer[] allSmr)
        {
            // Bones are gathered across all renderers without duplicates; those whose names
            // contain "wing" are the ones measured.
            var allBones = new HashSet<Transform>();
            var wingBones = new List<Transform>();
            foreach (SkinnedMeshRenderer smr in allSmr)
            {
                if (smr.bones == null) continue;
                foreach (Transform bone in smr.bones)
                {
                    if (bone == null) continue;
                    allBones.Add(bone);
                    if (!wingBones.Contains(bone) && bone.name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0)
                        wingBones.Add(bone);
                }
            }
            // With fewer than two wing bones there is no distance to maximise, and null tells the
            // caller that nothing was changed.
            if (wingBones.Count < 2) return null;

            var boneArray = new Transform[allBones.Count];
            allBones.CopyTo(boneArray);
            // The snapshot covers every skinned bone, not only wing bones, because sampling a clip
            // can move any of them.
            var guard = new PoseGuard(boneArray);
            try
            {
                Animator animator = prefab.GetComponentInChildren<Animator>(true);
                AnimationClip[] clips = animator != null ? animator.runtimeAnimatorController?.animationClips : null;
                // With no clips to sample, the wing roots are rotated directly instead.
                if (clips == null || clips.Length == 0)
                {
                    ApplyDirectSpreadRotation(wingBones);
                    return guard;
                }

                // The current pose sets the baseline, so a clip pose wins only if it is strictly
                // wider.
                float bestSpread = MaxPairwiseDistance(wingBones);
                AnimationClip bestClip = null;
                float bestTime = 0f;
                foreach (AnimationClip clip in clips)
                {
                    if (clip == null || clip.length <= 0f) continue;
                    // Nine samples per clip: a 2-second clip is sampled at 0, 0.25, 0.5 and so on
                    // up to 2.
                    for (int step = 0; step <= 8; step++)
                    {
                        float time = clip.length * step / 8f;
                        try
                        {
                            clip.SampleAnimation(prefab, time);
                        }
                        catch
                        {
                            // A clip that throws at this time is skipped for this step only.
                            continue;
                        }
                        float spread = MaxPairwiseDistance(wingBones);
                        if (spread > bestSpread)
                        {
                            bestSpread = spread;
                            bestClip = clip;
                            bestTime = time;
                        }
                    }
                }

                // Resetting before the winner is applied keeps leftovers from the last sampled
                // clip out of the final pose.
                guard.Restore();
                if (bestClip != null)
                    bestClip.SampleAnimation(prefab, bestTime);
                else
                    ApplyDirectSpreadRotation(wingBones);
            }
            catch (Exception) { }
            // The guard is returned even after an exception, so the caller can still restore the
            // snapshot.
            return guard;
        }

        /// <summary>
        /// Largest world-space distance between any two bones, with each pair checked once; 0 when
        /// there are fewer than two bones.
        /// </summary>
        private static float MaxPairwiseDistance(List<Transform> bones)
        {
            float max = 0f;
            for (int i = 0; i < bones.Count; i++)
            {
                for (int j = i + 1; j < bones.Count; j++)
                {
                    float distance = Vector3.Distance(bones[i].position, bones[j].position);
                    if (distance > max) max = distance;
                }
            }
            return max;
        }

        /// <summary>
        /// Adds 45 degrees about each wing root's local Z axis. A wing bone counts as a root when
        /// it has no parent or its parent's name lacks "wing", so child wing bones follow through
        /// the hierarchy instead of being turned again. Every root turns by the same +45.
        /// </summary>
        private static void ApplyDirectSpreadRotation(List<Transform> wingBones)
        {
            foreach (Transform bone in wingBones)
            {
                bool isWingRoot = bone.parent == null
                    || bone.parent.name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) < 0;
                if (!isWingRoot) continue;
                bone.localRotation = bone.localRotation * Quaternion.Euler(0f, 0f, 45f);
            }
        }

        /// <summary>
        /// 본 이름에 "l"/"left"·"r"/"right" 토큰이 있으면 좌/우로 나눠 날개 조각 메시를 각각 뽑음.
        /// 양쪽 토큰이 다 있거나 아예 없는 본이 있으면(분류 불가) 하나의 메시로 반환.
        /// </summary>
        private static List<WingPieceSpec> ExtractWingPiecesSplit(SkinnedMeshRenderer smr, string boneHint, float weightThreshold)
        {
            Transform[] bones = smr.bones;
            if (bones == null || bones.Length == 0) return null;

            var wingBoneIndices = new List<int>();
            // Collects indices into smr.bones for bones whose names contain the hint; BoneWeight
            // entries refer to bones by these same indices.
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null && bones[i].name.IndexOf(boneHint, StringComparison.OrdinalIgnoreCase) >= 0)
                    wingBoneIndices.Add(i);
            }
            if (wingBoneIndices.Count == 0) return null;

            var side = new Dictionary<int, int>();
            bool allSided = true;
            foreach (int index in wingBoneIndices)
            {
                string boneName = bones[index].name;
                // A side token is l or left, or r or right, standing alone between the name's
                // start or end, a dot, a space or an underscore. "Wing_L" and "wing.left.001" are
                // left and "Wing R" is right. "LeftWing" matches neither and "Wing_L_R" matches
                // both.
                bool isLeft = Regex.IsMatch(boneName, "(?:^|[\\.\\s_])l(?:eft)?(?:$|[\\.\\s_])", RegexOptions.IgnoreCase);
                bool isRight = Regex.IsMatch(boneName, "(?:^|[\\.\\s_])r(?:ight)?(?:$|[\\.\\s_])", RegexOptions.IgnoreCase);
                if (isLeft && !isRight)
                    side[index] = -1;
                else if (isRight && !isLeft)
                    side[index] = 1;
                else
                {
                    // A single bone that is neither or both ends the split, and the whole
                    // wing-weighted region is returned as one unmirrored piece.
                    allSided = false;
                    break;
                }
            }

            if (!allSided)
            {
                Mesh mesh = ExtractWingSubmesh(smr, boneHint, weightThreshold, out List<string> matchedBoneNames, out int wholeTriCount);
                if (mesh == null) return null;
                return new List<WingPieceSpec>
                {
                    new WingPieceSpec { Mesh = mesh, Material = smr.sharedMaterial, MirrorX = 1f, RotationSign = 1f }
                };
            }

            // Right is added first, so it becomes pieces[0], whose bounds set the first-pass scale
            // in ApplyTuning. The left piece gets RotationSign -1 but no mirroring, because its
            // geometry already belongs to the other side.
            Mesh right = ExtractWingSubmeshBySide(smr, bones, side, 1, weightThreshold, out int triCount);
            Mesh left = ExtractWingSubmeshBySide(smr, bones, side, -1, weightThreshold, out triCount);
            var pieces = new List<WingPieceSpec>();
            if (right != null)
                pieces.Add(new WingPieceSpec { Mesh = right, Material = smr.sharedMaterial, MirrorX = 1f, RotationSign = 1f });
            if (left != null)
                pieces.Add(new WingPieceSpec { Mesh = left, Material = smr.sharedMaterial, MirrorX = 1f, RotationSign = -1f });
            // Null when neither side kept a triangle, so ResolveFromHatchling moves on to the next
            // renderer.
            return pieces.Count > 0 ? pieces : null;
        }

        /// <summary>
        /// Gathers the bone indices tagged with wantSide (1 for right, -1 for left) and builds
        /// their submesh; the mesh must be CPU-readable for its weights and triangles to be read.
        /// </summary>
        private static Mesh ExtractWingSubmeshBySide(SkinnedMeshRenderer smr, Transform[] bones, Dictionary<int, int> side, int wantSide, float weightThreshold, out int triCount)
        {
            triCount = 0;
            Mesh source = smr.sharedMesh;
            if (source == null || !source.isReadable) return null;

            var boneSet = new HashSet<int>();
            foreach (KeyValuePair<int, int> entry in side)
            {
                if (entry.Value == wantSide) boneSet.Add(entry.Key);
            }
            if (boneSet.Count == 0) return null;

            return BuildWeightedSubmesh(smr, source, boneSet, weightThreshold, "GlacialBreathWingSide_" + wantSide, out triCount);
        }

        /// <summary>
        /// Works like the side variant, but selects every bone whose name contains the hint
        /// whatever its side; matchedBoneNames lists those names in bone order.
        /// </summary>
        private static Mesh ExtractWingSubmesh(SkinnedMeshRenderer smr, string boneHint, float weightThreshold, out List<string> matchedBoneNames, out int triCount)
        {
            matchedBoneNames = new List<string>();
            triCount = 0;
            Mesh source = smr.sharedMesh;
            if (source == null) return null;
            if (!source.isReadable) return null;

            Transform[] bones = smr.bones;
            if (bones == null || bones.Length == 0) return null;

            var boneSet = new HashSet<int>();
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                if (bones[i].name.IndexOf(boneHint, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    boneSet.Add(i);
                    matchedBoneNames.Add(bones[i].name);
                }
            }
            if (boneSet.Count == 0) return null;

            return BuildWeightedSubmesh(smr, source, boneSet, weightThreshold, "GlacialBreathWing_" + smr.name, out triCount);
        }

        /// <summary>
        /// boneSet 본들의 가중치 합이 임계값 이상인 정점을 고르고,
        /// 세 꼭짓점 중 둘 이상이 선택된 삼각형만으로 현재 포즈의 베이크 메시에서 새 메시를 만듦.
        /// </summary>
        private static Mesh BuildWeightedSubmesh(SkinnedMeshRenderer smr, Mesh source, HashSet<int> boneSet, float weightThreshold, string meshName, out int triCount)
        {
            triCount = 0;
            BoneWeight[] weights;
            try
            {
                // If the weights cannot be read, or the mesh has none, the result is null.
                weights = source.boneWeights;
            }
            catch
            {
                return null;
            }
            if (weights == null || weights.Length == 0) return null;

            int vertexCount = source.vertexCount;
            var selected = new bool[vertexCount];
            // Only the four slots of a BoneWeight are summed. Example: slot 0 on a wing bone at
            // 0.3 and slot 2 at 0.25 give 0.55, which passes a 0.5 threshold. Vertices without a
            // weight entry stay unselected.
            for (int i = 0; i < vertexCount && i < weights.Length; i++)
            {
                BoneWeight w = weights[i];
                float sum = 0f;
                if (boneSet.Contains(w.boneIndex0)) sum += w.weight0;
                if (boneSet.Contains(w.boneIndex1)) sum += w.weight1;
                if (boneSet.Contains(w.boneIndex2)) sum += w.weight2;
                if (boneSet.Contains(w.boneIndex3)) sum += w.weight3;
                selected[i] = sum >= weightThreshold;
            }

            Mesh baked;
            try
            {
                baked = new Mesh();
                // Positions and normals come from a bake of the current pose, which during
                // resolving is the spread pose set up by PoseForMaxWingSpread.
                smr.BakeMesh(baked);
            }
            catch
            {
                return null;
            }

            Vector3[] srcVerts = baked.vertices;
            Vector3[] srcNormals = baked.normals;
            // UVs and triangle indices come from the unskinned mesh, which works because a bake
            // keeps the vertex order. Triangles from all submeshes end up in one submesh.
            Vector2[] srcUv = source.uv;
            int[] triangles = source.triangles;

            var newVerts = new List<Vector3>();
            var newNormals = new List<Vector3>();
            var newUv = new List<Vector2>();
            var newTriangles = new List<int>();
            var remap = new Dictionary<int, int>();

            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int v0 = triangles[i];
                int v1 = triangles[i + 1];
                int v2 = triangles[i + 2];
                int hits = (selected[v0] ? 1 : 0) + (selected[v1] ? 1 : 0) + (selected[v2] ? 1 : 0);
                // A triangle is kept when at least two of its corners are selected, so border
                // triangles are not dropped; the third corner is copied even if it was not
                // selected.
                if (hits < 2) continue;
                newTriangles.Add(RemapVertex(v0, remap, newVerts, newNormals, newUv, srcVerts, srcNormals, srcUv));
                newTriangles.Add(RemapVertex(v1, remap, newVerts, newNormals, newUv, srcVerts, srcNormals, srcUv));
                newTriangles.Add(RemapVertex(v2, remap, newVerts, newNormals, newUv, srcVerts, srcNormals, srcUv));
            }

            triCount = newTriangles.Count / 3;
            // When no triangle survives, there is no piece.
            if (triCount == 0) return null;

            var mesh = new Mesh { name = meshName };
            mesh.SetVertices(newVerts);
            mesh.SetNormals(newNormals);
            mesh.SetUVs(0, newUv);
            mesh.SetTriangles(newTriangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Returns the new index for an original vertex and appends the vertex on first use, so
        /// shared corners stay shared. Example: kept triangles (7,3,9) and (3,9,12) become (0,1,2)
        /// and (1,2,3). Out-of-range indices get a zero position, an up normal and a zero UV.
        /// </summary>
        private static int RemapVertex(int origIndex, Dictionary<int, int> remap, List<Vector3> newVerts, List<Vector3> newNormals, List<Vector2> newUv, Vector3[] srcVerts, Vector3[] srcNormals, Vector2[] srcUv)
        {
            if (remap.TryGetValue(origIndex, out int index)) return index;
            index = newVerts.Count;
            newVerts.Add(origIndex < srcVerts.Length ? srcVerts[origIndex] : Vector3.zero);
            newNormals.Add(srcNormals != null && origIndex < srcNormals.Length ? srcNormals[origIndex] : Vector3.up);
            newUv.Add(srcUv != null && origIndex < srcUv.Length ? srcUv[origIndex] : Vector2.zero);
            remap[origIndex] = index;
            return index;
        }

        /// <summary>
        /// Tries _fallbackPrefabs in order and takes the first prefab that has renderers named with
        /// "wing". No pose guard is used, so the meshes are baked in whatever pose the prefab
        /// holds.
        /// </summary>
        private static WingMeshResult ResolveFromFallbackPrefabs()
        {
            if (ZNetScene.instance == null) return null;
            foreach (string prefabName in _fallbackPrefabs)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null) continue;

                var wingRenderers = new List<SkinnedMeshRenderer>();
                foreach (SkinnedMeshRenderer smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr.name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0)
                        wingRenderers.Add(smr);
                }
                if (wingRenderers.Count == 0) continue;

                int count = Mathf.Min(2, wingRenderers.Count);
                var pieces = new List<WingPieceSpec>();
                for (int i = 0; i < count; i++)
                {
                    var baked = new Mesh { name = "GlacialBreathWingBaked" + i };
                    wingRenderers[i].BakeMesh(baked);
                    baked.RecalculateBounds();
                    baked.RecalculateNormals();
                    // Material stays null, so these pieces always render with Sprites/Default.
                    pieces.Add(new WingPieceSpec { Mesh = baked, Material = null, MirrorX = 1f, RotationSign = 1f });
                }
                // A single wing renderer is reused for the other side: the same Mesh with X
                // mirrored and the rotation sign flipped. This shared Mesh is why RecenterMesh
                // deduplicates.
                if (count == 1)
                    pieces.Add(new WingPieceSpec { Mesh = pieces[0].Mesh, Material = null, MirrorX = -1f, RotationSign = -1f });

                string log = string.Format("{0}(후순위 폴백), 렌더러{1}개({2})", prefabName, count,
                    string.Join("/", wingRenderers.GetRange(0, count).ConvertAll(r => r.name)));
                return new WingMeshResult { Pieces = pieces, SourceLog = log };
            }
            return null;
        }

        private static GameObject CreateFallback(Player player)
        {
            if (ZNetScene.instance == null) return null;
            GameObject frostPrefab = ZNetScene.instance.GetPrefab("vfx_Frost");
            if (frostPrefab == null) return null;

            Character character = player;
            Transform bone = null;
            foreach (string boneName in _candidateBones)
            {
                bone = WeaponBoneAttach.FindBoneByName(character, boneName);
                if (bone != null) break;
            }
            Transform attach = bone != null ? bone : player.transform;
            Transform playerT = player.transform;

            var root = new GameObject("SA_GlacialBreathWingsFallback");
            root.transform.SetParent(attach, false);
            // The offset is computed as in ApplyTuning, but only the position is set, so the root
            // keeps the bone's rotation.
            Vector3 worldOffset = playerT.right * Plugin.GbWingOffsetX.Value
                + playerT.up * Plugin.GbWingOffsetY.Value
                + playerT.forward * Plugin.GbWingOffsetZ.Value;
            root.transform.localPosition = attach.InverseTransformVector(worldOffset);

            float scale = Mathf.Max(0.01f, Plugin.GbWingScale.Value);
            // The lossy scale is read once after parenting and divided out, so the effect size and
            // the 0.4 side offset are in world units. Example: a lossy scale of 0.01 with scale 1
            // gives a local scale of 100 and an offset of ±40.
            Vector3 ls = root.transform.lossyScale;
            foreach (float sideSign in new[] { -1f, 1f })
            {
                GameObject effect = UnityEngine.Object.Instantiate(frostPrefab, root.transform);
                effect.transform.localPosition = new Vector3(sideSign * 0.4f / Mathf.Max(0.0001f, ls.x), 0f, 0f);
                effect.transform.localScale = new Vector3(
                    scale / Mathf.Max(0.0001f, ls.x),
                    scale / Mathf.Max(0.0001f, ls.y),
                    scale / Mathf.Max(0.0001f, ls.z));
                // Each copy loses its TimedDestruction components, and every particle system under
                // it is set to loop.
                foreach (TimedDestruction timed in effect.GetComponentsInChildren<TimedDestruction>(true))
                    UnityEngine.Object.Destroy(timed);
                foreach (ParticleSystem ps in effect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.loop = true;
                }
            }
            return root;
        }

        /// <summary>
        /// Tried in this order by ResolveFromFallbackPrefabs; prefabs that are not found are
        /// skipped.
        /// </summary>
        private static readonly string[] _fallbackPrefabs = new[]
        {
            "Aspect_Fader", "Fader", "Valkyrie", "FallenValkyrie"
        };

        /// <summary>
        /// Attach bones in order of preference, used by both TryCreate and CreateFallback.
        /// </summary>
        private static readonly string[] _candidateBones = new[]
        {
            "Chest", "Spine2", "Spine1", "Spine"
        };

        /// <summary>
        /// One wing piece holds a mesh shared by every instance and its source material or null. It
        /// also holds MirrorX, ±1, which multiplies the local X scale, and RotationSign, ±1, which
        /// multiplies the Y and Z angles.
        /// </summary>
        private sealed class WingPieceSpec
        {
            internal Mesh Mesh;
            internal Material Material;
            internal float MirrorX;
            internal float RotationSign;
        }

        /// <summary>
        /// Cached outcome of ResolveOnce; SourceLog describes which prefab and method produced the
        /// pieces.
        /// </summary>
        private sealed class WingMeshResult
        {
            internal List<WingPieceSpec> Pieces;
            internal string SourceLog;
        }

        /// <summary>
        /// Per-instance state on each wing root, kept in a static set so settings can be reapplied
        /// to every live instance.
        /// </summary>
        private sealed class WingInstanceHandle : MonoBehaviour
        {
            private static readonly HashSet<WingInstanceHandle> _active = new HashSet<WingInstanceHandle>();

            internal List<MeshRenderer> Renderers;
            internal List<Material> OwnedMaterials;
            internal List<float> MirrorX;
            internal List<float> RotationSign;
            internal Transform Bone;
            internal Transform PlayerT;

            internal static List<WingInstanceHandle> ActiveSnapshot() => new List<WingInstanceHandle>(_active);

            /// <summary>
            /// OnDestroy undoes this registration and destroys only the materials listed as owned,
            /// never the shared meshes or the source materials.
            /// </summary>
            private void Awake() => _active.Add(this);

            private void OnDestroy()
            {
                _active.Remove(this);
                if (OwnedMaterials == null) return;
                foreach (Material mat in OwnedMaterials)
                {
                    if (mat != null) UnityEngine.Object.Destroy(mat);
                }
                OwnedMaterials.Clear();
            }
        }

        /// <summary>본들의 로컬 위치/회전/스케일을 저장했다가 복원.</summary>
        private sealed class PoseGuard
        {
            private readonly Transform[] _bones;
            private readonly Vector3[] _pos;
            private readonly Quaternion[] _rot;
            private readonly Vector3[] _scale;

            /// <summary>
            /// The arrays share the bones' indexing, and the bones array is stored as given rather
            /// than copied.
            /// </summary>
            internal PoseGuard(Transform[] bones)
            {
                _bones = bones;
                _pos = new Vector3[bones.Length];
                _rot = new Quaternion[bones.Length];
                _scale = new Vector3[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    _pos[i] = bones[i].localPosition;
                    _rot[i] = bones[i].localRotation;
                    _scale[i] = bones[i].localScale;
                }
            }

            /// <summary>파괴된 Transform(null)은 건너뜀.</summary>
            internal void Restore()
            {
                for (int i = 0; i < _bones.Length; i++)
                {
                    if (_bones[i] == null) continue;
                    _bones[i].localPosition = _pos[i];
                    _bones[i].localRotation = _rot[i];
                    _bones[i].localScale = _scale[i];
                }
            }
        }
    }

}
