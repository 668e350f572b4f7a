// Stand-in for the game engine (namespace UnityEngine), which these machines do not have: only the
// members the mod calls, plus the frame loop that the host's part runs. Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string _name;

        protected Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null.
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject g)
            {
                // Destruction and the detach from the parent happen at once here, and OnDestroy
                // runs inside this call. Unity instead delays destroying an object until after the
                // current frame's update loop.
                g.transform.SetParent(null, false);
                Kill(g);
            }
            else if (o is Component c)
            {
                // A component destroyed on its own gets no OnDestroy call in this stub. Unity
                // calls OnDestroy on a MonoBehaviour destroyed this way.
                c.go.components.Remove(c);
                c.destroyed = true;
                Live.Remove(c);
            }
        }

        private static void Kill(GameObject g)
        {
            foreach (Transform child in g.transform.children.ToList())
                Kill(child.go);
            foreach (Component c in g.components)
            {
                if (c is MonoBehaviour) Call(c, "OnDestroy");
                c.destroyed = true;
                Live.Remove(c);
            }
            g.destroyed = true;
            Live.Remove(g);
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);

        // Copies the whole hierarchy under parent, keeping local poses, active states and components.
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            // instantiateInWorldSpace is ignored here: the copy always keeps the original's local
            // pose under the new parent. Unity keeps the world pose when that argument is true. No
            // Awake or OnEnable runs on the copies either.
            GameObject copy = Copy(original, parent);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject Copy(GameObject o, Transform parent)
        {
            var g = new GameObject(o.name) { active = o.active };
            Transform t = g.transform, s = o.transform;
            t.SetParent(parent, false);
            t.localPosition = s.localPosition;
            t.localRotation = s.localRotation;
            t.localScale = s.localScale;
            foreach (Component c in o.components.Where(c => !(c is Transform)))
            {
                var k = (Component)c.MemberwiseClone();
                k.go = g;
                Live.Add(k);
                g.components.Add(k);
            }
            foreach (Transform child in s.children)
                Copy(child.go, t);
            return g;
        }

        /// <summary>
        /// Inactive objects are found too, and sortMode is ignored. Unity's FindAnyObjectByType and
        /// FindObjectsByType leave inactive objects out by default.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        internal bool activeInHierarchy => active && (transform.parent == null || transform.parent.go.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { go = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            void Collect(Transform t)
            {
                if (!includeInactive && !t.go.active) return;
                found.AddRange(t.go.components.OfType<T>());
                foreach (Transform child in t.children) Collect(child);
            }
            Collect(transform);
            return found.ToArray();
        }
    }

    public class MonoBehaviour : Component { }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // Distance along the ray to the box, in the box's own space, scale and rotation included.
        internal bool Hit(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 o = transform.InverseTransformPoint(origin), e = transform.InverseTransformPoint(origin + direction) - o;
            float[] os = { o.x, o.y, o.z }, es = { e.x, e.y, e.z }, cs = { center.x, center.y, center.z }, ss = { size.x, size.y, size.z };
            float lo = 0f, hi = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float min = cs[i] - ss[i] / 2f, max = cs[i] + ss[i] / 2f;
                if (Math.Abs(es[i]) < 1e-9f)
                {
                    if (os[i] < min || os[i] > max) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (min - os[i]) / es[i], t2 = (max - os[i]) / es[i];
                lo = Math.Max(lo, Math.Min(t1, t2));
                hi = Math.Min(hi, Math.Max(t1, t2));
            }
            distance = lo;
            return lo <= hi;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            localPosition = p == null ? pos : p.InverseTransformPoint(pos);
            localRotation = p == null ? rot : Quaternion.Inverse(p.rotation) * rot;
        }

        public Vector3 position => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        public Quaternion rotation => _parent == null ? localRotation : _parent.rotation * localRotation;
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Vector3 up => rotation * Vector3.up;

        internal Vector3 TransformPoint(Vector3 p)
        {
            Vector3 x = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? x : _parent.TransformPoint(x);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 x = _parent == null ? p : _parent.InverseTransformPoint(p);
            x = Quaternion.Inverse(localRotation) * (x - localPosition);
            return new Vector3(x.x / localScale.x, x.y / localScale.y, x.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        public void LookAt(Vector3 target, Vector3 worldUp)
        {
            Vector3 dir = target - position;
            if (dir.sqrMagnitude < 1e-10f) return;
            Quaternion world = Quaternion.LookRotation(dir, worldUp);
            localRotation = _parent == null ? world : Quaternion.Inverse(_parent.rotation) * world;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public void Normalize()
        {
            float m = (float)Math.Sqrt(sqrMagnitude);
            this = m > 1e-5f ? this / m : zero;
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        internal static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    // The engine's conventions: a positive Y rotation turns +x toward -z, Euler applies z, then x, then y.
    public struct Quaternion
    {
        internal N.Quaternion q;

        private Quaternion(N.Quaternion q) { this.q = q; }

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        public static Quaternion Euler(float x, float y, float z)
        {
            const float r = (float)Math.PI / 180f;
            return new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitY, y * r)
                                  * N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitX, x * r)
                                  * N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitZ, z * r));
        }

        public static Quaternion Inverse(Quaternion a) => new Quaternion(N.Quaternion.Inverse(a.q));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);

        public static Vector3 operator *(Quaternion a, Vector3 v)
        {
            N.Vector3 r = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), a.q);
            return new Vector3(r.X, r.Y, r.Z);
        }

        // The rotation whose +z is forward and whose +y leans toward up.
        internal static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward, r = Vector3.Cross(up, forward);
            f.Normalize();
            r.Normalize();
            Vector3 u = Vector3.Cross(f, r);
            return new Quaternion(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(
                r.x, r.y, r.z, 0f, u.x, u.y, u.z, 0f, f.x, f.y, f.z, 0f, 0f, 0f, 0f, 1f)));
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Sign(float v) => v >= 0f ? 1f : -1f;
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        // Against the live, active box colliders; the nearest hit within maxDistance. There are no layers here.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                                   int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            // layerMask is ignored, and only BoxColliders are tested. A ray that starts inside a
            // box hits it at distance 0, where Unity reports no hit for that collider. Distances
            // are counted in lengths of direction rather than after normalizing it as Unity does,
            // so maxDistance is in world units only for a unit-length direction.
            float best = maxDistance;
            foreach (BoxCollider c in Object.Live.OfType<BoxCollider>())
            {
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore || !c.go.activeInHierarchy) continue;
                if (c.Hit(origin, direction, out float d) && d <= best)
                {
                    best = d;
                    hitInfo.collider = c;
                }
            }
            return hitInfo.collider != null;
        }
    }

    // The engine's frame loop, which the host's part runs.
    public static class Engine
    {
        // Advances both clocks by dt and calls Update on every live, active MonoBehaviour.
        public static void RunFrame(float dt)
        {
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            // Only Update is called here. Start, which Unity runs before a script's first Update,
            // never runs in this stub.
            foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToList())
                if (!b.destroyed && b.go.activeInHierarchy)
                    Object.Call(b, "Update");
        }

        // Destroys every object and sets the clocks back to zero, for a new world.
        public static void Reset()
        {
            foreach (GameObject g in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
                Object.Destroy(g);
            Object.Live.Clear();
            Time.unscaledTime = 0f;
            Time.deltaTime = 0f;
        }
    }
}
