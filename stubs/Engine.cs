// Stand-in for the game engine (namespace UnityEngine), which cannot be had here. It holds only the members
// that the plug-in and the game's stand-in call, and does their part plainly: objects hold components and
// children, Instantiate copies a hierarchy, Destroy removes it, behaviours get Awake, Start and Update.
// EngineLoop is the host's side of it: one call runs one frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// The copy keeps the original's name, unlike Unity, which appends "(Clone)" to the name of
        /// an instantiated object.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();
        /// <summary>
        /// Destruction happens at once here, while Unity defers Destroy to the end of the current
        /// frame. In this stub the object tests as null on the very next line.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o) { if (o) o.Remove(); }

        internal virtual Object Copy() => (Object)MemberwiseClone();
        internal virtual void Remove() => Destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
        }

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes. Unity also sends OnEnable or OnDisable to the object's
        /// behaviours, which this stub never does.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            EngineLoop.Added(c);
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject g, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            into.AddRange(g.GetComponents<T>());
            foreach (Transform child in g.transform.Children.ToList()) Collect(child.gameObject, includeInactive, into);
        }

        /// <summary>A copy of this object with its children and components; references between them point into the copy.</summary>
        internal override Object Copy()
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(this, map);
            foreach (Object o in map.Values.ToList())
                if (o is Component c && !(c is Transform)) Remap(c, map);
            copy.transform.localPosition = transform.position;
            copy.transform.localRotation = transform.rotation;
            foreach (Component c in copy.GetComponentsInChildren<Component>(true)) EngineLoop.Added(c);
            return copy;
        }

        private static GameObject CopyTree(GameObject g, Dictionary<Object, Object> map)
        {
            var n = new GameObject(g.name) { layer = g.layer, _active = g._active };
            map[g] = n;
            map[g.transform] = n.transform;
            n.transform.localPosition = g.transform.localPosition;
            n.transform.localRotation = g.transform.localRotation;
            n.transform.localScale = g.transform.localScale;
            foreach (Component c in g.Components)
            {
                if (c is Transform || !c) continue;
                Component k = c.Clone();
                k.gameObject = n;
                n.Components.Add(k);
                map[c] = k;
            }
            foreach (Transform child in g.transform.Children)
                CopyTree(child.gameObject, map).transform.Attach(n.transform);
            return n;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object to)) f.SetValue(c, to);
        }

        internal override void Remove()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Remove();
            foreach (Component c in Components) c.Destroyed = true;
            transform.Attach(null);
            base.Remove();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component Clone() => (Component)MemberwiseClone();
        internal override void Remove()
        {
            gameObject.Components.Remove(this);
            base.Remove();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 p = position; Quaternion r = rotation;
                Attach(value);
                position = p; rotation = r;
            }
        }

        internal void Attach(Transform p)
        {
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public Vector3 center;
        public bool isTrigger;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float[]> _arrays = new Dictionary<string, float[]>();
        public Material(string name) { this.name = name; }
        public void SetFloatArray(string property, float[] values) => _arrays[property] = (float[])values.Clone();
        public float[] GetFloatArray(string property) => _arrays.TryGetValue(property, out float[] v) ? (float[])v.Clone() : null;

        internal override Object Copy()
        {
            var m = new Material(name);
            foreach (var kv in _arrays) m._arrays[kv.Key] = (float[])kv.Value.Clone();
            return m;
        }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// A plain field in this stub. Unity's Renderer.material getter makes a per-renderer copy
        /// of the shared material on first access, but here the copy only happens when the renderer
        /// is cloned.
        /// </summary>
        public Material material;
        internal override Component Clone()
        {
            var r = (Renderer)base.Clone();
            if (material != null) r.material = Instantiate(material);
            return r;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public sealed class Mesh : Object
    {
        private List<int[]> _triangles = new List<int[]>();
        public Vector3[] vertices = new Vector3[0];

        public int vertexCount => vertices.Length;
        public int subMeshCount { get => _triangles.Count; set { while (_triangles.Count < value) _triangles.Add(new int[0]); } }
        public int[] GetTriangles(int submesh) => (int[])_triangles[submesh].Clone();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetTriangles(int[] triangles, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _triangles[submesh] = (int[])triangles.Clone(); }

        /// <summary>
        /// Computed from the vertices on every read. Unity stores bounds, which change only when
        /// vertices are assigned or RecalculateBounds is called.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return default(Bounds);
                Vector3 lo = vertices[0], hi = vertices[0];
                foreach (Vector3 v in vertices)
                {
                    lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                    hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        internal override Object Copy()
        {
            var m = (Mesh)MemberwiseClone();
            m.Destroyed = false;
            m.vertices = (Vector3[])vertices.Clone();
            m._triangles = _triangles.Select(t => (int[])t.Clone()).ToList();
            return m;
        }
    }

    public sealed class Texture2D : Object
    {
        private Color[] _pixels;
        public int width { get; }
        public int height { get; }
        /// <summary>How often Apply uploaded the pixels.</summary>
        public int updateCount { get; private set; }

        public Texture2D(int width, int height)
        {
            this.width = width; this.height = height;
            _pixels = new Color[width * height];
        }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException($"{colors.Length} pixels for a {width} x {height} texture");
            _pixels = (Color[])colors.Clone();
        }
        /// <summary>
        /// Only counts calls in updateCount, a member that Unity's Texture2D lacks. Nothing is
        /// uploaded anywhere.
        /// </summary>
        public void Apply() => updateCount++;
    }

    public sealed class AudioClip : Object
    {
        public AudioClip(string name) { this.name = name; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, since no clip ever finishes here. In Unity it turns
        /// false when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first enabled, active camera in Live order. Unity instead picks the enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => EngineLoop.Live.OfType<Camera>().FirstOrDefault(c => c && c.enabled && c.gameObject.activeInHierarchy);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed at Vulkan unless the host sets it, whereas Unity reports the device actually in
        /// use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; internal set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public bool Equals(Vector2Int o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is Vector2Int v && Equals(v);
        public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    }

    public struct RectInt
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public int xMin => x;
        public int yMin => y;
        public int xMax => x + width;
        public int yMax => y + height;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
    }

    /// <summary>The host's side of the engine: it runs frames. Components get Awake when they are added, Start
    /// before the first frame they are active in, and Update every frame while they are active and enabled.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Component> Live = new List<Component>();
        private static readonly List<MonoBehaviour> Unstarted = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, MethodInfo[]> Messages = new Dictionary<Type, MethodInfo[]>();

        internal static void Added(Component c)
        {
            Live.Add(c);
            if (!(c is MonoBehaviour b)) return;
            Unstarted.Add(b);
            // A behaviour added while inactive never gets Awake here, only Start later. Unity
            // sends Awake when such an object first becomes active.
            if (c.gameObject.activeInHierarchy) Send(b, 0);
        }

        /// <summary>One frame of dt seconds.</summary>
        public static void RunFrame(float dt)
        {
            Time.deltaTime = dt;
            Live.RemoveAll(c => !c);
            foreach (MonoBehaviour b in Unstarted.ToList())
            {
                if (!b) { Unstarted.Remove(b); continue; }
                if (!b.enabled || !b.gameObject.activeInHierarchy) continue;
                Unstarted.Remove(b);
                Send(b, 1);
            }
            foreach (MonoBehaviour b in Live.OfType<MonoBehaviour>().ToList())
                if (b && b.enabled && b.gameObject.activeInHierarchy && !Unstarted.Contains(b)) Send(b, 2);
        }

        private static void Send(MonoBehaviour b, int message)
        {
            Type t = b.GetType();
            if (!Messages.TryGetValue(t, out MethodInfo[] m))
                Messages[t] = m = new[] { "Awake", "Start", "Update" }.Select(n => Find(t, n)).ToArray();
            try { m[message]?.Invoke(b, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine($"[Error  :  Engine] {t.Name}: {e.InnerException}"); }
        }

        private static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
