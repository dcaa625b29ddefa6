// Stand-in for the Unity engine's rendering, animation, audio and effect components. Nothing is drawn:
// members hold the values the mod sets. The Animator keeps its speed, triggers and current state. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// This always returns a new Shader, even for a name that matches no shader, where Unity
        /// returns null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
        public bool isSupported => true;
    }

    public class Texture : Object { public int width { get; set; } public int height { get; set; } public FilterMode filterMode { get; set; } public TextureWrapMode wrapMode { get; set; } }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public class Texture2D : Texture
    {
        Color[] m_pixels;
        public Texture2D(int w, int h) { width = w; height = h; m_pixels = new Color[w * h]; }
        public Texture2D(int w, int h, TextureFormat f, bool mip) : this(w, h) { }
        public void SetPixel(int x, int y, Color c) => m_pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
        public void SetPixels(Color[] c) => m_pixels = (Color[])c.Clone();
        public void Apply() { }
        /// <summary>
        /// Each read makes a new 4 by 4 texture whose pixels are the default Color, so it is
        /// transparent black rather than Unity's white.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(4, 4);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t, rect = r };
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu) => Create(t, r, pivot);
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public int renderQueue { get; set; }
        public Texture mainTexture { get; set; }
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var kv in m.m_props) m_props[kv.Key] = kv.Value; }
        /// <summary>
        /// This is true for any name, where Unity answers true only when the material's shader has
        /// that property.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void SetColor(string n, Color c) => m_props[n] = c;
        public Color GetColor(string n) => m_props.TryGetValue(n, out var v) ? (Color)v : Color.white;
        public void SetFloat(string n, float f) => m_props[n] = f;
        public float GetFloat(string n) => m_props.TryGetValue(n, out var v) ? (float)v : 0f;
        public void SetInt(string n, int i) => m_props[n] = (float)i;
        public void SetTexture(string n, Texture t) => m_props[n] = t;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => m_props[n] = c;
        public void SetFloat(string n, float f) => m_props[n] = f;
        public void Clear() => m_props.Clear();
    }

    public class Mesh : Object
    {
        /// <summary>
        /// Each read returns the same array, where Unity's vertices getter returns a copy, so
        /// writing into it here changes the mesh.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public bool isReadable { get; set; } = true;
        public Vector2[] uv { get; set; } = new Vector2[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetColors(List<Color> c) { }
        public void SetTriangles(List<int> t, int sub) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int sub) => triangles = t;
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; }
        public void MarkDynamic() { }
    }

    public class MeshFilter : Component
    {
        /// <summary>
        /// This is the same object as sharedMesh. Unity's mesh getter first gives the filter its
        /// own copy of a shared mesh.
        /// </summary>
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get => materials.Length > 0 ? materials[0] : null; set => sharedMaterial = value; }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => sharedMaterials = new[] { value }; }
        Material[] m_materials = new Material[0];
        bool m_instanced;
        /// <summary>The first read gives this renderer its own copies, as Unity does.</summary>
        public Material[] materials
        {
            get { if (!m_instanced) { m_materials = m_materials.Select(m => m == null ? null : new Material(m)).ToArray(); m_instanced = true; } return m_materials; }
            set => sharedMaterials = value;
        }
        public Material[] sharedMaterials { get => m_materials; set { m_materials = value; m_instanced = false; } }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int sortingOrder { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.one);
        /// <summary>
        /// Neither call does anything. Set values never reach the renderer, and GetPropertyBlock
        /// leaves the block as it was, where Unity copies the renderer's values into it.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock b) { }
        public void GetPropertyBlock(MaterialPropertyBlock b) { }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var m = GetComponent<MeshFilter>()?.mesh;
                if (m == null) return base.bounds;
                // The mesh box is scaled but rotation is ignored, so a turned renderer reports
                // upright bounds, while Unity's bounds enclose the rotated mesh.
                return new Bounds(transform.TransformPoint(m.bounds.center), Vector3.Scale(m.bounds.size, transform.lossyScale));
            }
        }
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        /// <summary>
        /// This hands over the shared mesh's rest-pose vertex array itself, with no bone
        /// deformation, where Unity bakes the current skinned pose into new vertices.
        /// </summary>
        public void BakeMesh(Mesh mesh) { mesh.vertices = sharedMesh != null ? sharedMesh.vertices : new Vector3[0]; }
    }

    public enum LineAlignment { View, TransformZ }
    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public void SetPosition(int i, Vector3 p) => m_positions[i] = p;
        public Vector3 GetPosition(int i) => m_positions[i];
        public void SetPositions(Vector3[] ps) { Array.Resize(ref m_positions, Math.Max(m_positions.Length, ps.Length)); Array.Copy(ps, m_positions, ps.Length); }
    }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public bool emitting { get; set; } = true;
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float minVertexDistance { get; set; }
        public void Clear() { }
    }

    public struct Keyframe { public float time, value; public Keyframe(float t, float v) { time = t; value = v; } }
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        /// <summary>
        /// This gives a straight line, unlike Unity, whose keys get flat tangents that ease in and
        /// out.
        /// </summary>
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => Linear(t0, v0, t1, v1);
        /// <summary>
        /// Values are interpolated linearly between neighbouring keys sorted by time, ignoring the
        /// tangents Unity evaluates. For example, keys (0,0) and (2,10) give 5 at t = 1.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys == null || keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Mesh, ConeVolume, Circle = 10, SingleSidedEdge, MeshRenderer, SkinnedMeshRenderer, BoxShell, BoxEdge, Donut, Rectangle, Sprite, SpriteRenderer }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float c) : this() { constant = c; constantMin = c; constantMax = c; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color c) : this() { color = c; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
        internal class Settings
        {
            public MinMaxCurve startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, startSpeed = 5f, startLifetime = 5f, rateOverTime = 10f, widthOverTrail = 1f, gravityModifier = 0f, startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public bool loop = true, playOnAwake = true, shapeEnabled = true, trailsEnabled, emissionEnabled = true, startSize3D;
            public float duration = 5f, radius = 1f, angle = 25f, simulationSpeed = 1f;
            public int maxParticles = 1000;
            public Vector3 position, scale = Vector3.one, rotation;
            public ParticleSystemScalingMode scalingMode;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        }
        internal Settings m_settings = new Settings();
        internal override void ResetRuntimeState() { var s = m_settings; m_settings = (Settings)typeof(Settings).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(s, null); }
        public struct MainModule
        {
            internal Settings s;
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startSizeX { get => s.startSizeX; set => s.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.startSizeY; set => s.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.startSizeZ; set => s.startSizeZ = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }
        public struct ShapeModule
        {
            internal Settings s;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public Vector3 position { get => s.position; set => s.position = value; }
            public Vector3 scale { get => s.scale; set => s.scale = value; }
            public Vector3 rotation { get => s.rotation; set => s.rotation = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
        }
        public struct TrailModule
        {
            internal Settings s;
            public bool enabled { get => s.trailsEnabled; set => s.trailsEnabled = value; }
            public MinMaxCurve widthOverTrail { get => s.widthOverTrail; set => s.widthOverTrail = value; }
        }
        public struct EmissionModule
        {
            internal Settings s;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }
        public MainModule main => new MainModule { s = m_settings };
        public ShapeModule shape => new ShapeModule { s = m_settings };
        public TrailModule trails => new TrailModule { s = m_settings };
        public EmissionModule emission => new EmissionModule { s = m_settings };
        public bool isPlaying { get; private set; }
        public bool isEmitting => isPlaying;
        /// <summary>
        /// particleCount is always 0, and Emit, Simulate and Clear do nothing, so no particles ever
        /// exist. Play and Stop only flip isPlaying, which isEmitting mirrors.
        /// </summary>
        public int particleCount => 0;
        public void Play() => isPlaying = true;
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior b = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
        public void Simulate(float t) { }
    }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
        public float maxParticleSize { get; set; }
        public float minParticleSize { get; set; }
        public float lengthScale { get; set; }
        public float velocityScale { get; set; }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class AudioClip : Object { public float length { get; set; } }
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, even past the clip's end, where Unity clears it when
        /// playback finishes.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c, float v = 1f) { }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This returns the first Camera found, with no check of the MainCamera tag that Unity
        /// uses.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public float fieldOfView { get; set; } = 60f;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            if (Mathf.Abs(l.z) < 1e-4f) l.z = 1e-4f;
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(Screen.width * 0.5f + l.x / l.z * f, Screen.height * 0.5f + l.y / l.z * f, l.z);
        }
        /// <summary>
        /// This ignores p and always returns the camera's forward ray from its position, where
        /// Unity aims through the given screen point.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 p) => new Ray(transform.position, transform.forward);
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter { public string name; public AnimatorControllerParameterType type; public int nameHash => Animator.StringToHash(name); }
    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }
    public class AnimationClip : Object { public float length { get; set; } = 1f; public void SampleAnimation(GameObject go, float time) { } }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }
    public struct AnimatorClipInfo { public AnimationClip clip { get; set; } public float weight { get; set; } }
    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; set; }
        public int shortNameHash { get; set; }
        public float normalizedTime { get; set; }
        public float length { get; set; }
        public float speed { get; set; }
        public int tagHash { get; set; }
        public bool IsName(string n) => Animator.StringToHash(n) == shortNameHash || Animator.StringToHash(n) == fullPathHash;
        public bool IsTag(string t) => Animator.StringToHash(t) == tagHash;
    }
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }
    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftHand = 17, RightHand = 18, RightLowerArm = 16, LeftLowerArm = 15 }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public float speed { get; set; } = 1f;
        public int layerCount => 1;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public AnimatorStateInfo current { get; set; }
        /// <summary>
        /// This is a simple string hash whose numbers differ from Unity's StringToHash, though
        /// equal strings still give equal ints.
        /// </summary>
        public static int StringToHash(string n)
        {
            unchecked { int h = 23; foreach (char c in n) h = h * 31 + c; return h; }
        }
        public void SetTrigger(string n) => SetTrigger(StringToHash(n));
        /// <summary>
        /// A trigger stays set until ResetTrigger, where Unity's controller uses it up. Setting one
        /// also makes current a state named by the trigger's hash.
        /// </summary>
        public void SetTrigger(int id) { m_values[id] = true; current = new AnimatorStateInfo { shortNameHash = id, fullPathHash = id, length = 1f, speed = 1f }; }
        public void ResetTrigger(string n) => ResetTrigger(StringToHash(n));
        public void ResetTrigger(int id) => m_values.Remove(id);
        public void SetBool(string n, bool v) => m_values[StringToHash(n)] = v;
        public void SetBool(int id, bool v) => m_values[id] = v;
        public bool GetBool(string n) => GetBool(StringToHash(n));
        public bool GetBool(int id) => m_values.TryGetValue(id, out var v) && v is bool b && b;
        public void SetFloat(string n, float v) => m_values[StringToHash(n)] = v;
        public void SetFloat(int id, float v) => m_values[id] = v;
        public float GetFloat(string n) => GetFloat(StringToHash(n));
        public float GetFloat(int id) => m_values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInteger(string n, int v) => m_values[StringToHash(n)] = v;
        public void SetInteger(int id, int v) => m_values[id] = v;
        public int GetInteger(int id) => m_values.TryGetValue(id, out var v) && v is int i ? i : 0;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer) => new AnimatorClipInfo[0];
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layer) => new AnimatorClipInfo[0];
        /// <summary>
        /// The animator is never in a transition and reports no next state or clip info. Because
        /// Update does nothing, current.normalizedTime stays 0 after any Play or CrossFade.
        /// </summary>
        public bool IsInTransition(int layer) => false;
        public void CrossFadeInFixedTime(string n, float d) => current = new AnimatorStateInfo { shortNameHash = StringToHash(n), fullPathHash = StringToHash(n), length = 1f, speed = 1f };
        public void CrossFadeInFixedTime(int id, float d, int layer = -1, float fixedTimeOffset = 0f) => current = new AnimatorStateInfo { shortNameHash = id, fullPathHash = id, length = 1f, speed = 1f };
        public void CrossFade(string n, float d) => CrossFadeInFixedTime(n, d);
        public void Play(string n) => CrossFadeInFixedTime(n, 0f);
        public void Update(float dt) { }
        public Transform GetBoneTransform(HumanBodyBones b) => null;
    }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, UpArrow = 273, DownArrow, RightArrow, LeftArrow, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6 }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode k) => s_held.Contains(k);
        /// <summary>
        /// The down and up flags last until EndFrame clears them, so they read true for a single
        /// frame only if EndFrame runs once per frame.
        /// </summary>
        public static bool GetKeyDown(KeyCode k) => s_down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => s_up.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static Vector3 mousePosition { get; set; }
        public static bool anyKey => s_held.Count > 0;
        /// <summary>Host side: presses or releases a key (stand-in only).</summary>
        public static void SetKey(KeyCode k, bool down)
        {
            if (down && s_held.Add(k)) s_down.Add(k);
            if (!down && s_held.Remove(k)) s_up.Add(k);
        }
        internal static void EndFrame() { s_down.Clear(); s_up.Clear(); }
        internal static void ReleaseAll() { s_held.Clear(); s_down.Clear(); s_up.Clear(); }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor { public static bool visible { get; set; } public static CursorLockMode lockState { get; set; } }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) => $"{(int)(Mathf.Clamp01(c.r) * 255):X2}{(int)(Mathf.Clamp01(c.g) * 255):X2}{(int)(Mathf.Clamp01(c.b) * 255):X2}";
        public static string ToHtmlStringRGBA(Color c) => ToHtmlStringRGB(c) + $"{(int)(Mathf.Clamp01(c.a) * 255):X2}";
        /// <summary>
        /// This accepts 6 or 8 hex digits with or without a leading #. Unity needs the # for hex
        /// and also reads 3- and 4-digit forms and color names.
        /// </summary>
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = Color.white; s = s?.TrimStart('#');
            if (s == null || (s.Length != 6 && s.Length != 8)) return false;
            try
            {
                float P(int i) => Convert.ToInt32(s.Substring(i, 2), 16) / 255f;
                c = new Color(P(0), P(2), P(4), s.Length == 8 ? P(6) : 1f);
                return true;
            }
            catch (FormatException) { return false; }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; set; } }
}
