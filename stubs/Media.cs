// Stand-in for Unity's audio, rendering, animation, particles, physics, navmesh and events.
// They hold their values plainly; audio prints each clip it starts, Animation advances and
// samples its playing clip, physics tests rays against BoxColliders, the navmesh is flat everywhere.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] data;
        /// <summary>
        /// This counts every stored value, so a clip made with two channels reports twice its
        /// per-channel length, and length doubles with it. Unity's samples is per channel.
        /// </summary>
        public int samples => data.Length;
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], frequency = frequency };
        public bool SetData(float[] values, int offset) { for (var i = 0; i < values.Length; i++) data[(offset + i) % data.Length] = values[i]; return true; }
        public bool GetData(float[] values, int offset) { for (var i = 0; i < values.Length; i++) values[i] = data[(offset + i) % data.Length]; return true; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        private float playedAt = -1f;
        public bool isPlaying => playedAt >= 0f && clip && (loop || Time.time - playedAt < clip.length);

        public void Play() { if (!clip) return; playedAt = Time.time; Print(clip); }
        public void Stop() => playedAt = -1f;
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { if (c) Print(c); }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume = 1f)
        {
            if (!c) return;
            var go = new GameObject("One shot audio") { transform = { position = position } };
            go.AddComponent<AudioSource>().PlayOneShot(c, volume);
            Destroy(go, c.length);
        }
        private void Print(AudioClip c) => Console.WriteLine($"[sound] {name}: {c.name} ({c.samples} samples)");
    }

    public class AudioListener : Behaviour { }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000f; }

    // One device; while recording, its looping clip fills from Source as time passes.
    public static class Microphone
    {
        public static Func<int, float> Source = n => 0f;
        private static AudioClip recording;
        private static int position, heard;
        private static float pending;
        public static string[] devices => new[] { "Microphone" };
        /// <summary>
        /// The device name and loop flag are ignored: the clip always wraps when full, whereas
        /// Unity stops recording at the end when loop is false.
        /// </summary>
        public static AudioClip Start(string device, bool loop, int lengthSec, int frequency)
        {
            recording = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            position = heard = 0;
            pending = 0f;
            return recording;
        }
        public static void End(string device) => recording = null;
        public static int GetPosition(string device) => recording ? position : 0;
        internal static void Advance(float dt)
        {
            if (!recording) return;
            pending += dt * recording.frequency;
            for (; pending >= 1f; pending--, position = (position + 1) % recording.samples)
                recording.SetData(new[] { Source(heard++) }, position);
        }
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Texture
    {
        internal Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false) { this.width = width; this.height = height; }
        /// <summary>
        /// Both textures start with no pixels and hold nothing white or black, unlike Unity's
        /// filled textures.
        /// </summary>
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        public static Texture2D blackTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        public void SetPixels(Color[] colors) => pixels = colors;
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Takes the PNG's size from its header; the pixels are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only data whose second to fourth bytes spell PNG is accepted here; Unity's LoadImage
            // also reads JPG.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// This always returns a new shader, whereas Unity gives null for a name it does not know.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var v in source.values) values[v.Key] = v.Value;
            keywords.UnionWith(source.keywords);
        }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        /// <summary>
        /// This is true only for a property already set on this material; Unity answers from the
        /// shader's property list.
        /// </summary>
        public bool HasProperty(int id) => values.ContainsKey(id);
        public void SetTexture(string n, Texture t) => values[Shader.PropertyToID(n)] = t;
        public Texture GetTexture(string n) => values.TryGetValue(Shader.PropertyToID(n), out var v) ? v as Texture : null;
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetFloat(string n, float f) => SetFloat(Shader.PropertyToID(n), f);
        public void SetFloat(int id, float f) => values[id] = f;
        public float GetFloat(string n) => values.TryGetValue(Shader.PropertyToID(n), out var v) ? (float)v : 0f;
        public void EnableKeyword(string k) => keywords.Add(k);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[1];
        private bool own;
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        // The first read gives this renderer its own copies, as Unity does.
        public Material[] materials
        {
            get
            {
                if (!own) { sharedMaterials = sharedMaterials.Select(m => m ? new Material(m) : m).ToArray(); own = true; }
                return sharedMaterials.ToArray();
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; public Transform[] bones = new Transform[0]; public Transform rootBone; }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;
        public int[] triangles;
    }

    public class Light : Behaviour { }
    public class Animator : Behaviour { }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        /// <summary>
        /// Values are interpolated in a straight line between neighbouring keys. Unity uses each
        /// key's tangents, and keys built from time and value alone have flat tangents, so Unity
        /// eases in and out where this curve is linear.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (var i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t);
            return keys[keys.Length - 1].value;
        }
    }

    public class AnimationClip : Object
    {
        private readonly List<(string path, string property, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();
        public float length;
        public bool legacy;
        public WrapMode wrapMode;
        public bool isLooping => wrapMode == WrapMode.Loop;
        public void SetCurve(string path, Type type, string property, AnimationCurve curve)
        {
            curves.Add((path, property, curve));
            length = Math.Max(length, curve.keys.Length > 0 ? curve.keys[curve.keys.Length - 1].time : 0f);
        }

        // Writes each Transform curve's value at time onto the bone at its path.
        public void SampleAnimation(GameObject root, float time)
        {
            // Properties other than local position, scale and rotation are skipped, whereas Unity
            // samples any animated property.
            foreach (var (path, property, curve) in curves)
            {
                var t = root.transform.Find(path);
                if (!t) continue;
                var v = curve.Evaluate(time);
                var axis = property[property.Length - 1];
                if (property.StartsWith("localPosition")) t.localPosition = Set(t.localPosition, axis, v);
                else if (property.StartsWith("localScale")) t.localScale = Set(t.localScale, axis, v);
                else if (property.StartsWith("localRotation"))
                {
                    var q = t.localRotation;
                    if (axis == 'x') q.x = v; else if (axis == 'y') q.y = v; else if (axis == 'z') q.z = v; else q.w = v;
                    t.localRotation = q;
                }
            }
        }

        private static Vector3 Set(Vector3 p, char axis, float v) { if (axis == 'x') p.x = v; else if (axis == 'y') p.y = v; else p.z = v; return p; }
    }

    [Serializable]
    public class AnimationState
    {
        public AnimationClip clip;
        public string name;
        public WrapMode wrapMode;
        public float speed = 1f, time;
        public bool enabled;
        public float length => clip.length;
        public float normalizedTime => clip.length > 0f ? time / clip.length : 1f;
    }

    public class Animation : Behaviour, IEnumerable
    {
        public List<AnimationState> states = new List<AnimationState>();
        public AnimationCullingType cullingType;
        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => states.GetEnumerator();
        public void AddClip(AnimationClip clip, string name) => states.Add(new AnimationState { clip = clip, name = name, wrapMode = clip.wrapMode });
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public int GetClipCount() => states.Count;
        public bool IsPlaying(string name) => this[name]?.enabled == true;
        /// <summary>
        /// The switch happens at once: fadeLength is unused and the other states stop immediately,
        /// whereas Unity blends over fadeLength.
        /// </summary>
        public void CrossFade(string name, float fadeLength)
        {
            var s = this[name];
            if (s == null) return;
            foreach (var other in states) if (other != s) other.enabled = false;
            if (!s.enabled) s.time = 0f;
            s.enabled = true;
        }

        private void Update()
        {
            foreach (var s in states.Where(s => s.enabled))
            {
                s.time += Time.deltaTime * s.speed;
                var t = s.time;
                // PingPong is treated like Once here and stops after one pass, unlike Unity, which
                // plays the clip back and forth.
                if (s.wrapMode == WrapMode.Loop && s.length > 0f) t %= s.length;
                else if (s.time > s.length && s.wrapMode != WrapMode.ClampForever) s.enabled = false;
                s.clip.SampleAnimation(gameObject, Math.Min(t, s.length));
            }
        }
    }

    /// <summary>
    /// SetKeys keeps nothing, and MinMaxCurve and MinMaxGradient below discard their values, so
    /// particle settings hold no data in this stub.
    /// </summary>
    public class Gradient { public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { } }
    public struct GradientColorKey { public GradientColorKey(Color col, float time) { } }
    public struct GradientAlphaKey { public GradientAlphaKey(float alpha, float time) { } }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere }
    public enum ParticleSystemRenderMode { Billboard }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float min, float max) { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v, v);
        }
        public struct MinMaxGradient
        {
            public static implicit operator MinMaxGradient(Color c) => default;
            public static implicit operator MinMaxGradient(Gradient g) => default;
        }
        public class MainModule
        {
            public float duration;
            public bool loop;
            public MinMaxCurve startLifetime, startSpeed, startSize, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles;
        }
        public class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime; }
        public class ShapeModule { public ParticleSystemShapeType shapeType; public float radius; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public bool isPlaying { get; private set; } = true;
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => isPlaying = false;
    }

    public class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode; public float sortingFudge; }

    public class PhysicsMaterial : Object { }
    public class Rigidbody : Component { public Vector3 centerOfMass; }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicsMaterial sharedMaterial;
    }

    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1; }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    // Rays and spheres are tested against the BoxColliders on the masked layers.
    public static class Physics
    {
        private static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Where(b => b.enabled && (mask & 1 << b.gameObject.layer) != 0 && !(b.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var n = 0;
            foreach (var box in Boxes(layerMask, q))
            {
                if (n == results.Length) break;
                var t = box.transform;
                Vector3 a = t.InverseTransformPoint(origin) - box.center, b = t.InverseTransformPoint(origin + direction.normalized * maxDistance) - box.center;
                float enter = 0f, exit = 1f;
                for (var i = 0; i < 3 && enter <= exit; i++)
                {
                    float s = i == 0 ? a.x : i == 1 ? a.y : a.z, d = (i == 0 ? b.x : i == 1 ? b.y : b.z) - s;
                    var half = (i == 0 ? box.size.x : i == 1 ? box.size.y : box.size.z) / 2f;
                    if (Math.Abs(d) < 1e-9f) { if (Math.Abs(s) > half) exit = -1f; continue; }
                    float t0 = (-half - s) / d, t1 = (half - s) / d;
                    enter = Math.Max(enter, Math.Min(t0, t1));
                    exit = Math.Min(exit, Math.Max(t0, t1));
                }
                // A ray that starts inside a box hits it at distance 0, whereas Unity's raycasts
                // skip colliders that contain the origin.
                if (enter <= exit) results[n++] = new RaycastHit { collider = box, distance = enter * maxDistance, point = origin + direction.normalized * (enter * maxDistance) };
            }
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Boxes(layerMask, q).Any(box =>
            {
                var p = box.transform.InverseTransformPoint(position) - box.center;
                var h = box.size / 2f;
                var closest = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
                return Vector3.Distance(box.transform.TransformPoint(closest + box.center), position) <= radius;
            });
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; }

    // A flat navmesh everywhere: every point is on it and no straight run is cut.
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = new NavMeshHit { position = sourcePosition }; return true; }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask) { hit = new NavMeshHit { position = targetPosition }; return false; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() { foreach (var l in listeners.ToList()) l(); }
    }
}
