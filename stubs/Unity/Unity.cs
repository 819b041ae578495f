// Stand-in for Unity (UnityEngine, UnityEngine.Rendering, UnityEngine.InputSystem) as Il2CppInterop
// shows it to a mod: only what the mod calls and what the host sets up. Left-handed, as in Unity;
// colliders are axis-aligned boxes, and Physics.Simulate moves non-kinematic bodies for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using N = System.Numerics;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Wrapper of a native object; Pointer is its address, unique per object.</summary>
    public class Il2CppObjectBase
    {
        static long s_next;
        public IntPtr Pointer { get; } = new IntPtr(++s_next);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using Rendering;

    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public int GetInstanceID() => (int)Pointer;
        public static T FindObjectOfType<T>() where T : Component
            => GameObject.All.Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
    }

    public class GameObject : Object
    {
        /// <summary>The scene: every object made, in order. The host clears it for a new scene.</summary>
        public static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        public string name;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name, Transform parent = null)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            transform.Attach(parent);
            All.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : Component => gameObject.components.OfType<T>().ToArray();
        /// <summary>
        /// includeInactive is ignored, and nothing here is ever inactive; in Unity, false leaves
        /// out inactive children.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
            => transform.SelfAndBelow().SelectMany(t => t.GetComponents<T>()).ToArray();
    }

    /// <summary>Local pose under its parent; world pose derived from it, without scale.</summary>
    public class Transform : Component
    {
        Transform _parent;
        readonly List<Transform> _children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent => _parent;

        /// <summary>A new object starts at its parent's origin, as when instantiated under it.</summary>
        internal void Attach(Transform parent)
        {
            _parent = parent;
            parent?._children.Add(this);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;

        public bool IsChildOf(Transform t)
        {
            for (var x = this; x != null; x = x._parent) if (x == t) return true;
            return false;
        }

        internal IEnumerable<Transform> SelfAndBelow() => _children.SelectMany(c => c.SelfAndBelow()).Prepend(this);
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine through at once: nothing here waits on frames.</summary>
        public void StartCoroutine(IEnumerator routine) { while (routine.MoveNext()) { } }
    }

    public class Camera : Behaviour { public float nearClipPlane = 0.3f; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Vector3 size;   // the mesh's box, centred on the transform
        /// <summary>
        /// Only the transform's position moves this box, so it ignores rotation; Unity's
        /// Renderer.bounds grows to enclose the rotated mesh.
        /// </summary>
        public Bounds bounds => new(transform.position, size);
    }

    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        /// <summary>
        /// angularVelocity is stored only: Simulate never turns a body, unlike Unity, which rotates
        /// it by this each step.
        /// </summary>
        public Vector3 velocity, angularVelocity;
        public bool isKinematic;
        /// <summary>
        /// Both settings are stored only and Simulate reads neither, whereas Unity uses them to
        /// choose how the body is swept and drawn.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyInterpolation interpolation;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Vector3 center;
        protected abstract Vector3 Size { get; }
        /// <summary>The world box; rotation is ignored, every collider here is axis-aligned.</summary>
        public Bounds bounds => new(transform.TransformPoint(center), Size);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = new(1f, 1f, 1f);
        protected override Vector3 Size => size;
    }

    public class CharacterController : Collider
    {
        public float height = 2f;
        /// <summary>
        /// A plain field that anyone can set and nothing updates, whereas Unity's
        /// CharacterController.velocity is read-only and follows the controller's movement.
        /// </summary>
        public Vector3 velocity;
        protected override Vector3 Size => new(0.6f, height, 0.6f);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public struct LayerMask
    {
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "Ragdoll", "Terrain" };
        public int value;
        public static string LayerToName(int layer) => layer < s_names.Length ? s_names[layer] : "";
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);   // all but Ignore Raycast
        public static Vector3 gravity = new(0f, -9.81f, 0f);
        static readonly int[] s_ignoredLayers = new int[32];
        static readonly HashSet<(Collider, Collider)> s_ignoredPairs = new();

        public static void IgnoreLayerCollision(int a, int b, bool ignore = true)
        {
            if (ignore) { s_ignoredLayers[a] |= 1 << b; s_ignoredLayers[b] |= 1 << a; }
            else { s_ignoredLayers[a] &= ~(1 << b); s_ignoredLayers[b] &= ~(1 << a); }
        }

        public static bool GetIgnoreLayerCollision(int a, int b) => (s_ignoredLayers[a] & 1 << b) != 0;

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { s_ignoredPairs.Add((a, b)); s_ignoredPairs.Add((b, a)); }
            else { s_ignoredPairs.Remove((a, b)); s_ignoredPairs.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => s_ignoredPairs.Contains((a, b));

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
            => GameObject.All.SelectMany(g => g.components.OfType<Collider>())
                .Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// Where a ray o + t*d enters the box (min, max), in units of d; negative when it starts
        /// inside. False when it misses or the box lies wholly behind.
        /// </summary>
        static bool Enter(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
        {
            float lo = float.NegativeInfinity, hi = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) { t = 0f; return false; }
                    continue;
                }
                float a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i];
                lo = MathF.Max(lo, MathF.Min(a, b));
                hi = MathF.Min(hi, MathF.Max(a, b));
            }
            t = lo;
            return lo <= hi && hi > 0f;
        }

        /// <summary>Every box that the sphere swept from origin meets; none it starts inside, as in Unity.</summary>
        static IEnumerable<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var d = direction.normalized;
            var r = new Vector3(radius, radius, radius);
            foreach (var c in Colliders(mask, q))
            {
                var b = c.bounds;
                // The point reported is the sphere's centre where it first touches, and the box
                // grown by the radius has square corners; Unity sweeps a round sphere and reports
                // the contact point on the collider's surface.
                if (Enter(origin, d, b.min - r, b.max + r, out var t) && t >= 0f && t <= maxDistance)
                    yield return new RaycastHit { point = origin + d * t, distance = t, collider = c };
            }
        }

        static bool First(IEnumerable<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => First(Cast(origin, 0f, direction, maxDistance, layerMask, q), out hit);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => First(Cast(origin, radius, direction, maxDistance, layerMask, q), out hit);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Cast(origin, 0f, direction, maxDistance, layerMask, q).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
            => Colliders(layerMask, q).Where(c =>
            {
                var b = c.bounds;
                var nearest = new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y), Mathf.Clamp(position.z, b.min.z, b.max.z));
                return Vector3.Distance(nearest, position) <= radius;
            }).ToArray();

        /// <summary>
        /// One physics step: each non-kinematic body falls and moves by its velocity, its solid
        /// colliders swept against the colliders without a body; on the first it meets it stops dead.
        /// A body with no solid collider of its own falls through everything.
        /// </summary>
        public static void Simulate(float step)
        {
            var all = GameObject.All.SelectMany(g => g.components).ToList();
            var world = all.OfType<Collider>().Where(c => c.enabled && !c.isTrigger && c.GetComponent<Rigidbody>() == null).ToList();
            foreach (var rb in all.OfType<Rigidbody>().Where(b => !b.isKinematic))
            {
                rb.velocity += gravity * step;
                var move = rb.velocity * step;
                float t = 1f;
                foreach (var own in rb.GetComponents<Collider>().Where(c => c.enabled && !c.isTrigger))
                {
                    var b = own.bounds;
                    foreach (var c in world)
                        // Slightly behind the start still counts, so a body resting on the ground stays.
                        if (!GetIgnoreLayerCollision(own.gameObject.layer, c.gameObject.layer) && !GetIgnoreCollision(own, c)
                            && Enter(b.center, move, c.bounds.min - b.extents, c.bounds.max + b.extents, out var hit)
                            && hit > -1e-3f && hit < t)
                            t = MathF.Max(0f, hit);
                }
                rb.position += move * t;
                if (t < 1f) rb.velocity = Vector3.zero;
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 v, float k) => new(v.x * k, v.y * k);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        internal float this[int i] => i == 0 ? x : i == 1 ? y : z;
        N.Vector3 Num => new(x, y, z);
        static Vector3 Of(N.Vector3 v) => new(v.X, v.Y, v.Z);

        public static Vector3 zero => default;
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 back => new(0f, 0f, -1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => N.Vector3.Dot(a.Num, b.Num);
        public static Vector3 Cross(Vector3 a, Vector3 b) => Of(N.Vector3.Cross(a.Num, b.Num));
        public static Vector3 operator +(Vector3 a, Vector3 b) => Of(a.Num + b.Num);
        public static Vector3 operator -(Vector3 a, Vector3 b) => Of(a.Num - b.Num);
        public static Vector3 operator -(Vector3 a) => Of(-a.Num);
        public static Vector3 operator *(Vector3 a, float k) => Of(a.Num * k);
        public static Vector3 operator *(float k, Vector3 a) => a * k;
        public static Vector3 operator /(Vector3 a, float k) => Of(a.Num / k);
        internal static Vector3 Rotate(Vector3 v, N.Quaternion q) => Of(N.Vector3.Transform(v.Num, q));
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        const float Deg = 180f / MathF.PI;
        N.Quaternion q;
        Quaternion(N.Quaternion q) { this.q = q; }

        public static Quaternion identity => new(N.Quaternion.Identity);

        /// <summary>Unity's order, z then x then y: the same as System.Numerics' roll, pitch, yaw.</summary>
        public static Quaternion Euler(float x, float y, float z) => new(N.Quaternion.CreateFromYawPitchRoll(y / Deg, x / Deg, z / Deg));
        public static Quaternion Inverse(Quaternion r) => new(N.Quaternion.Inverse(r.q));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.q * b.q);
        public static Vector3 operator *(Quaternion r, Vector3 v) => Vector3.Rotate(v, r.q);

        /// <summary>The inverse of Euler, each angle in [0, 360).</summary>
        public Vector3 eulerAngles
        {
            get
            {
                float x = MathF.Asin(Math.Clamp(2f * (q.W * q.X - q.Y * q.Z), -1f, 1f));
                float y = MathF.Atan2(2f * (q.W * q.Y + q.X * q.Z), 1f - 2f * (q.X * q.X + q.Y * q.Y));
                float z = MathF.Atan2(2f * (q.W * q.Z + q.X * q.Y), 1f - 2f * (q.X * q.X + q.Z * q.Z));
                static float Wrap(float rad) => (rad * Deg % 360f + 360f) % 360f;
                return new(Wrap(x), Wrap(y), Wrap(z));
            }
        }
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float MoveTowards(float from, float to, float step) => MathF.Abs(to - from) <= step ? to : from + MathF.Sign(to - from) * step;
    }

    /// <summary>The clock, advanced by MelonLoader's frame loop.</summary>
    public static class Time
    {
        public static float time, unscaledDeltaTime;
        public static int frameCount;
    }

    public static class Random
    {
        static readonly System.Random s_rng = new();
        static float Next => (float)s_rng.NextDouble() * 2f - 1f;

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new(Next, Next, Next); while (v.sqrMagnitude > 1f);
                return v;
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v;
                do v = insideUnitSphere; while (v.sqrMagnitude < 1e-4f);
                return v.normalized;
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    /// <summary>A key or button; the host presses it for one frame.</summary>
    public class ButtonControl { public bool wasPressedThisFrame; }

    public class Vector2Control
    {
        public Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Mouse
    {
        public static readonly Mouse current = new();
        public readonly Vector2Control delta = new();
        public readonly ButtonControl leftButton = new();
    }

    public class Keyboard
    {
        public static readonly Keyboard current = new();
        readonly Dictionary<Key, ButtonControl> _keys = new();
        public ButtonControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new ButtonControl();

        /// <summary>Input lasts one frame: the frame loop clears it at the end of each.</summary>
        public static void EndFrame()
        {
            foreach (var k in current._keys.Values) k.wasPressedThisFrame = false;
            Mouse.current.delta.value = default;
            Mouse.current.leftButton.wasPressedThisFrame = false;
        }
    }
}
