// A stand-in for the Unity engine, not Unity itself: objects and components as Unity treats them, the frame loop,
// vectors and box-collider physics, with only what the mod and the stand-in game call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        public int GetInstanceID() { return id; }

        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a.destroyed;
            var bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return id; }

        public static void DontDestroyOnLoad(Object target) { if (target is GameObject go) go.kept = true; }

        public static void Destroy(Object target)
        {
            // Destruction happens at once here, with children, components and OnDestroy included.
            // Unity waits until the end of the frame, so there the object stays usable for the
            // rest of it.
            if (target == null) return;
            if (target is GameObject go) go.Destroy();
            else if (target is Component c) c.Remove();
            else target.destroyed = true;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = original.Copy(null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.WakeAll();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            // instantiateInWorldSpace is ignored: the copy keeps the original's local position
            // under the new parent. Unity, given true, keeps the copy's world position instead.
            var copy = original.Copy(parent);
            copy.WakeAll();
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        bool activeSelf = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) WakeAll();
        }

        public T AddComponent<T>() where T : Component { return (T)Add(typeof(T)); }

        internal Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            var found = GetComponent<T>();
            if (found != null) return found;
            foreach (var child in transform.children)
                if (includeInactive || child.gameObject.activeInHierarchy)
                    if ((found = child.gameObject.GetComponentInChildren<T>(includeInactive)) != null) return found;
            return null;
        }

        // Wakes what has not woken yet, here and below, once the object is active.
        internal void WakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) c.Wake();
            foreach (var child in transform.children.ToArray()) child.gameObject.WakeAll();
        }

        // A copy as Instantiate makes it: each component anew, with its public fields copied.
        internal GameObject Copy(Transform parent)
        {
            // A top copy made under a parent keeps its name here. Unity appends "(Clone)" to that
            // copy's name as well.
            var copy = new GameObject(parent == null ? name + "(Clone)" : name) { layer = layer, activeSelf = activeSelf };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.rotation = transform.rotation;
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var made = (Component)Activator.CreateInstance(c.GetType());
                made.gameObject = copy;
                // Every public field is copied, whatever its type. Unity copies serialized fields
                // instead, which include private ones marked SerializeField and leave out types it
                // cannot serialize.
                foreach (var field in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    field.SetValue(made, field.GetValue(c));
                copy.components.Add(made);
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal void Destroy()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.Destroy();
            foreach (var c in components.ToArray()) c.Remove();
            transform.SetParent(null, true);
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal bool awake;

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        internal virtual void Wake() { awake = true; }
        internal virtual void Remove() { destroyed = true; gameObject.components.Remove(this); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    /// The frame loop: Awake when woken, Update each frame while live and active, OnDestroy when destroyed.
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal override void Wake()
        {
            if (awake) return;
            awake = true;
            live.Add(this);
            Call("Awake");
        }

        internal override void Remove()
        {
            var woken = awake && !destroyed;
            base.Remove();
            live.Remove(this);
            if (woken) Call("OnDestroy");
        }

        internal void Call(string method)
        {
            var type = GetType();
            if (!methods.TryGetValue((type, method), out var found))
            {
                for (var t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = found;
            }
            try { found?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {name}.{method}: {e.InnerException}"); }
        }

        /// One frame: time moves on, then each live, active behaviour's Update runs.
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (var b in live.ToArray())
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) b.Call("Update");
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 position
        {
            // Positions add up along the parents without rotation or scale, which this stub lacks.
            // Unity turns and scales a child's local position by its parent's.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var at = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = at;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public override string ToString() { return $"({x:0.00}, {y:0.00}, {z:0.00})"; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var half = angle * Mathf.Deg2Rad / 2f;
            var a = axis.normalized * (float)Math.Sin(half);
            return new Quaternion(a.x, a.y, a.z, (float)Math.Cos(half));
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var f = from.normalized; var t = to.normalized;
            var c = Vector3.Cross(f, t);
            var q = new Quaternion(c.x, c.y, c.z, 1f + Vector3.Dot(f, t));
            if (q.w < 1e-5f) return AngleAxis(180f, Math.Abs(f.x) < 0.9f ? Vector3.Cross(f, Vector3.right) : Vector3.Cross(f, Vector3.up));
            var m = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Matrix4x4
    {
        public static Matrix4x4 identity => new Matrix4x4();
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static int RoundToInt(float v) { return (int)Math.Round(v); }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static int frameCount;
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        /// <summary>
        /// NextDouble stays below 1, so max itself never comes out. Unity's float Range includes
        /// max.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "", "", "", "", "", "", "", "", "character", "piece", "terrain", "item", "", "",
            "static_solid", "piece_nonsolid", "", "", "", "Default_small", "", "", "", "", "", "", "", "vehicle" };

        public static int NameToLayer(string name) { return Array.IndexOf(names, name); }

        public static int GetMask(params string[] layers)
        {
            var mask = 0;
            foreach (var layer in layers) if (NameToLayer(layer) >= 0) mask |= 1 << NameToLayer(layer);
            return mask;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    /// An axis-aligned box around its object's position.
    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);
        internal Vector3 Min => transform.position + center - size / 2f;
        internal Vector3 Max => transform.position + center + size / 2f;
    }

    public static class Physics
    {
        /// <summary>
        /// Only BoxColliders take part, and each is a box aligned with the world axes. Unity also
        /// tests other collider shapes and turns each box with its object.
        /// </summary>
        static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction triggers)
        {
            foreach (var go in GameObject.all.ToArray())
                if (!go.destroyed && go.activeInHierarchy && (mask & (1 << go.layer)) != 0)
                    foreach (var c in go.components)
                        if (c is BoxCollider box && (!box.isTrigger || triggers == QueryTriggerInteraction.Collide)) yield return box;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = new RaycastHit { distance = float.MaxValue };
            var d = direction.normalized;
            foreach (var box in Boxes(layerMask, triggers))
            {
                float near = 0f, far = maxDistance;
                var axis = -1;
                var min = box.Min; var max = box.Max;
                for (var i = 0; i < 3 && near <= far; i++)
                {
                    float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, v = i == 0 ? d.x : i == 1 ? d.y : d.z;
                    float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                    if (Math.Abs(v) < 1e-7f) { if (o < lo || o > hi) far = -1f; continue; }
                    float a = (lo - o) / v, b = (hi - o) / v;
                    if (a > b) (a, b) = (b, a);
                    if (a > near) { near = a; axis = i; }
                    if (b < far) far = b;
                }
                // A ray that starts inside a box hits it here. Every axis leaves near at 0 and
                // axis at -1, so the hit has distance 0 and a zero normal. Unity's Raycast reports
                // no hit on a collider the ray starts in.
                if (near > far || near >= hit.distance) continue;
                var normal = Vector3.zero;
                if (axis == 0) normal.x = -Math.Sign(d.x); else if (axis == 1) normal.y = -Math.Sign(d.y); else if (axis == 2) normal.z = -Math.Sign(d.z);
                hit = new RaycastHit { point = origin + d * near, normal = normal, distance = near, collider = box };
            }
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, triggers);
        }

        static bool Touches(BoxCollider box, Vector3 p, float radius)
        {
            var min = box.Min; var max = box.Max;
            var closest = new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
            return (closest - p).sqrMagnitude <= radius * radius;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (var box in Boxes(layerMask, triggers)) if (Touches(box, position, radius)) return true;
            return false;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction triggers)
        {
            var n = 0;
            foreach (var box in Boxes(layerMask, triggers))
                if (n < results.Length && Touches(box, position, radius)) results[n++] = box;
            return n;
        }
    }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// Nothing moves a body by its linearVelocity here. In Unity the physics step does that.
        /// </summary>
        public Vector3 linearVelocity;
        public float mass = 1f;
        public Vector3 position => transform.position;
    }

    public sealed class Material : Object { }

    public sealed class MeshRenderer : Component
    {
        public Material sharedMaterial;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                // This returns the first active object's enabled Camera. Unity returns the first
                // enabled camera tagged MainCamera.
                foreach (var go in GameObject.all)
                    if (go.activeInHierarchy && go.GetComponent<Camera>() is Camera c && c.enabled) return c;
                return null;
            }
        }
    }

    /// Keeps what is set.
    public sealed class Mesh : Object
    {
        public readonly List<Vector3> vertices = new List<Vector3>();
        public readonly List<int> triangles = new List<int>();
        public Rendering.IndexFormat indexFormat;
        public int vertexCount => vertices.Count;
        public void Clear() { vertices.Clear(); triangles.Clear(); }
        public void SetVertices(List<Vector3> v) { vertices.Clear(); vertices.AddRange(v); }
        /// <summary>
        /// Normals and UVs are discarded here, while Unity keeps them on the mesh.
        /// </summary>
        public void SetNormals(List<Vector3> v) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> t, int submesh) { triangles.Clear(); triangles.AddRange(t); }
        public void RecalculateBounds() { }
    }

    public sealed class MaterialPropertyBlock { }

    /// Counts what would be drawn.
    public static class Graphics
    {
        public static int Draws;
        public static Mesh LastDrawn;

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows)
        {
            Draws++;
            LastDrawn = mesh;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
