// Stand-in for the Unity engine, which can't be had here: only the members that Vindsail, the example and the
// tests call. Objects, components, transforms, box colliders, input and the frame loop (Engine.Step, the
// stand-in's own) work for real; nothing is drawn or heard, and render and sound types hold what is set.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public class Object
    {
        public string name;

        /// <summary>Removes a component, or an object with its children, and calls OnDestroy, as the engine does.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction here happens at once. Unity defers Destroy until after the current
            // frame's Update loop, so there the object stays usable until then.
            if (obj is Component component) component.gameObject.Remove(component);
            if (obj is not GameObject gone) return;
            foreach (GameObject child in GameObject.s_all.ToArray())
            {
                if (!child.transform.IsChildOf(gone.transform)) continue;
                GameObject.s_all.Remove(child);
                foreach (Component part in child.Components()) child.Remove(part);
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        private readonly List<Component> m_components = new List<Component>();
        private readonly List<Component> m_asleep = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            s_all.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (!value) return;
            // Components added while the object was inactive wake when it is first activated.
            Component[] waking = m_asleep.ToArray();
            m_asleep.Clear();
            foreach (Component component in waking) Engine.Send(component, "Awake");
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            if (activeSelf) Engine.Send(component, "Awake");
            else m_asleep.Add(component);
            return component;
        }

        public T GetComponent<T>() => m_components.Find(component => component is T) is T found ? found : default;

        internal Component[] Components() => m_components.ToArray();

        internal void Remove(Component component)
        {
            m_components.Remove(component);
            // OnDestroy goes to every removed component here, even those on objects never
            // activated. Unity sends OnDestroy only to objects that have been active.
            Engine.Send(component, "OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            // Objects are tried in creation order, and only the holder's own activeSelf is
            // checked. Unity searches depth-first from this object, and without includeInactive it
            // skips objects made inactive through a parent.
            GameObject holder = GameObject.s_all.Find(obj => obj.transform.IsChildOf(transform) && (includeInactive || obj.activeSelf) && obj.GetComponent<T>() != null);
            return holder == null ? default : holder.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>The engine's loop, left to the host: one Step is one frame.</summary>
    public static class Engine
    {
        /// <summary>Advances Time, then calls FixedUpdate, Update and OnGUI on every live behaviour of an active object.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            // FixedUpdate runs once per Step with the same dt, and Start is never sent. Unity runs
            // FixedUpdate on its own fixed timestep, zero or more times a frame, and sends Start
            // before a behaviour's first Update.
            Broadcast("FixedUpdate");
            Broadcast("Update");
            GUI.s_drawn.Clear();
            // OnGUI is sent once per Step. Unity calls it once per GUI event, usually more than
            // once a frame.
            Broadcast("OnGUI");
            // A press is down for one frame.
            Input.s_down.Clear();
        }

        private static void Broadcast(string message)
        {
            foreach (GameObject obj in GameObject.s_all.ToArray())
            {
                // Only the object's own activeSelf is checked. Unity also skips objects whose
                // parent is inactive.
                if (!obj.activeSelf) continue;
                foreach (Component component in obj.Components())
                {
                    if (component is Behaviour { enabled: true }) Send(component, message);
                }
            }
        }

        /// <summary>Calls the message's method, private ones too, on the component's class or the nearest base.</summary>
        internal static void Send(Component target, string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type owner = target.GetType(); owner != typeof(Component); owner = owner.BaseType)
            {
                MethodInfo method = owner.GetMethod(message, flags, Type.EmptyTypes);
                if (method == null) continue;
                method.Invoke(target, null);
                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Transform : Component
    {
        private Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>The world position; everything here sets it on roots only, where it is the local one.</summary>
        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = value;
        }

        public Quaternion rotation => m_parent == null ? localRotation : m_parent.rotation * localRotation;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>Keeps the local pose, as with worldPositionStays false, the only way it is called.</summary>
        public void SetParent(Transform parent, bool worldPositionStays) => m_parent = parent;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }

        /// <summary>True for this transform itself and anything below it.</summary>
        public bool IsChildOf(Transform parent) => this == parent || (m_parent != null && m_parent.IsChildOf(parent));
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public void Normalize() => this = normalized;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 step = target - current;
            return step.magnitude <= maxDistanceDelta ? target : current + step / step.magnitude * maxDistanceDelta;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Degrees about z, then x, then y, the engine's order.</summary>
        public static Quaternion Euler(float x, float y, float z) => Turn(new Vector3(0f, 1f, 0f), y) * Turn(new Vector3(1f, 0f, 0f), x) * Turn(new Vector3(0f, 0f, 1f), z);

        private static Quaternion Turn(Vector3 axis, float degrees)
        {
            Vector3 u = axis * MathF.Sin(degrees * MathF.PI / 360f);
            return new Quaternion(u.x, u.y, u.z, MathF.Cos(degrees * MathF.PI / 360f));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + w·t + u × t, with u the vector part and t = 2(u × v).
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float MoveTowards(float current, float target, float maxDelta) => MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }

        /// <summary>Nothing is drawn, so there are no normals or bounds to work out.</summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// material is a plain property here. Unity's material getter makes and returns this
        /// renderer's own copy of sharedMaterial.
        /// </summary>
        public Material material { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public bool useWorldSpace { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();

        /// <summary>Only the shaders that the host has loaded are found.</summary>
        public static Shader Find(string name) => s_loaded.GetValueOrDefault(name);

        /// <summary>The stand-in's own call: the host loads a shader, as the game loads its bundles.</summary>
        public static void Load(string name) => s_loaded[name] = new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; }

        /// <summary>The stand-in's shaders have the two properties that mainTexture and color stand for.</summary>
        public bool HasProperty(string name) => name == "_MainTex" || name == "_Color";

        public void SetTexture(string name, Texture value)
        {
            if (name == "_MainTex") mainTexture = value;
        }

        public void SetColor(string name, Color value)
        {
            if (name == "_Color") color = value;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => (this.width, this.height) = (width, height);

        /// <summary>Nothing is drawn, so the pixels are not kept and there is no GPU to upload them to.</summary>
        public void SetPixels(Color[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class AudioClip : Object
    {
        private float[] m_data;
        private int m_frequency;

        /// <summary>
        /// This divides the interleaved sample count by frequency. A clip with more than one
        /// channel therefore reports channels times Unity's length, which counts sample frames.
        /// </summary>
        public float length => m_data.Length / (float)m_frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, m_frequency = frequency, m_data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            data.CopyTo(m_data, offsetSamples);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float m_started = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        /// <summary>
        /// playOnAwake changes nothing here, because nothing plays until Play. Unity starts a set
        /// clip on Awake when it is true.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        /// <summary>True for the clip's length after Play.</summary>
        public bool isPlaying => clip != null && Time.time < m_started + clip.length;

        public void Play() => m_started = Time.time;
    }

    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Velocity is only stored here: nothing moves the transform or applies gravity, as Unity's
        /// physics step would.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
    }

    public class Collider : Component
    {
    }

    /// <summary>An axis-aligned box: its transform's rotation and scale don't turn or size it.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// <summary>
        /// Fills results with the box colliders that the ray crosses within maxDistance, on the layers the mask
        /// keeps, and returns how many. There are no triggers, so the query setting changes nothing.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (GameObject obj in GameObject.s_all)
            {
                BoxCollider box = obj.GetComponent<BoxCollider>();
                if (box == null || !obj.activeSelf || (layerMask & (1 << obj.layer)) == 0 || count == results.Length) continue;
                // The slab test: the ray is inside the box from its latest entry into an axis's slab to its
                // earliest exit from one.
                Vector3 centre = box.transform.TransformPoint(box.center);
                float enter = 0f;
                float exit = maxDistance;
                for (int axis = 0; axis < 3; axis++)
                {
                    float near = (centre[axis] - box.size[axis] * 0.5f - origin[axis]) / direction[axis];
                    float far = (centre[axis] + box.size[axis] * 0.5f - origin[axis]) / direction[axis];
                    enter = MathF.Max(enter, MathF.Min(near, far));
                    exit = MathF.Min(exit, MathF.Max(near, far));
                }
                // A ray that starts inside a box hits it here at distance 0, and distance is
                // measured in lengths of direction. Unity's raycasts don't report colliders they
                // start inside, and they treat direction as normalized.
                if (enter <= exit) results[count++] = new RaycastHit { collider = box, distance = enter };
            }
            return count;
        }
    }

    /// <summary>
    /// These values are not Unity's, where KeyCode.A is 97. GetKeyDown matches by name, so only the
    /// names count here.
    /// </summary>
    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    /// <summary>The keys and the game's buttons, by name, as the host presses, holds and releases them.</summary>
    public static class Input
    {
        internal static readonly HashSet<string> s_down = new HashSet<string>();
        private static readonly HashSet<string> s_held = new HashSet<string>();

        public static void Press(string name) => s_down.Add(name);
        public static void Hold(string name) => s_held.Add(name);
        public static void Release(string name) => s_held.Remove(name);
        public static void ReleaseAll() => s_held.Clear();

        /// <summary>
        /// An unknown name gives false here. Unity throws an ArgumentException for a button not set
        /// up in its input manager.
        /// </summary>
        public static bool GetButton(string name) => s_held.Contains(name) || s_down.Contains(name);
        public static bool GetButtonDown(string name) => s_down.Contains(name);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key.ToString());
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>Keeps the labels drawn this frame, in place of a screen.</summary>
    public static class GUI
    {
        internal static readonly List<string> s_drawn = new List<string>();

        public static IReadOnlyList<string> Drawn => s_drawn;

        public static void Label(Rect position, string text) => s_drawn.Add(text);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
