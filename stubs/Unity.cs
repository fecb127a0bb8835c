// Stand-in for the Unity engine (UnityEngine): objects that read false once destroyed, components on
// GameObjects in a parent/child tree, Awake at AddComponent, a frame step that calls Update, Vector3
// maths, Physics over sphere colliders and Time. Written from the plug-in's calls, not Unity's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextID;
        private readonly int m_instanceID = ++s_nextID;
        private bool m_destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => m_instanceID;

        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_instanceID;

        /// <summary>
        /// Here destruction takes effect at once, so the object reads false and its OnDestroy runs
        /// within this call. Unity delays the actual destruction until after the current frame's
        /// Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.m_destroyed = true;
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            m_components.Add(component);
            (component as MonoBehaviour)?.Attach();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component && component is T found) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>()
        {
            if (!this) return new T[0];
            return m_components.Where(c => c).OfType<T>()
                .Concat(transform.m_children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        private protected override void OnDestroyed()
        {
            foreach (Transform child in transform.m_children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in m_components) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    // No rotation: a child's position is its parent's plus its local offset.
    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition;
        /// <summary>
        /// A plain field that stays +z unless set. In Unity, forward is derived from the rotation.
        /// </summary>
        public Vector3 forward = Vector3.forward;

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                m_parent?.m_children.Add(this);
            }
        }

        public Vector3 position
        {
            get => m_parent ? m_parent.position + localPosition : localPosition;
            set => localPosition = m_parent ? value - m_parent.position : value;
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        // Awake runs at once, as for an active object.
        internal void Attach()
        {
            s_live.Add(this);
            Send("Awake");
        }

        private protected override void OnDestroyed()
        {
            s_live.Remove(this);
            Send("OnDestroy");
        }

        private void Send(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }

        // The host's frame step: Update on every live behaviour.
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in s_live.ToArray())
            {
                if (behaviour) behaviour.Send("Update");
            }
        }
    }

    // Every collider is a sphere at its transform.
    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();

        public float radius = 0.5f;

        public Collider()
        {
            s_all.Add(this);
        }

        private protected override void OnDestroyed() => s_all.Remove(this);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
    }

    // Layers are not modelled: every live collider counts.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            foreach (Collider collider in Collider.s_all)
            {
                Vector3 toCentre = collider.transform.position - origin;
                float along = Vector3.Dot(toCentre, dir);
                float inside = collider.radius * collider.radius - (toCentre.sqrMagnitude - along * along);
                if (inside < 0f) continue;
                float distance = along - MathF.Sqrt(inside);
                if (distance < 0f || distance > maxDistance) continue;
                maxDistance = distance;
                hitInfo = new RaycastHit { point = origin + dir * distance, collider = collider };
            }
            return hitInfo.collider;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Collider.s_all.Where(c => Vector3.Distance(c.transform.position, position) <= c.radius + radius).ToArray();
        }
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        /// <summary>
        /// Wall-clock seconds since the stopwatch started, so two reads in one frame can differ.
        /// Unity's Time.time holds the time at the start of the frame.
        /// </summary>
        public static float time => (float)s_clock.Elapsed.TotalSeconds;
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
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

        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>
        /// A zero vector gives NaN components here, whereas Unity's normalized returns the zero
        /// vector when the length is tiny.
        /// </summary>
        public Vector3 normalized => this * (1f / MathF.Sqrt(sqrMagnitude));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }
}
