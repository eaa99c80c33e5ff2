// Stand-in for the engine's object model (UnityEngine): Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour, ScriptableObject and Time. Engine.Frame stands in for the
// player loop: one call is one frame. Awake, LateUpdate, OnDisable and OnDestroy are sent as the
// engine sends them.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // False when null or destroyed.
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        // A GameObject goes with its children and components.
        public static void Destroy(Object o)
        {
            // Destruction happens at once here, OnDisable and OnDestroy included, while the engine
            // finishes it after the current frame's update.
            if (!o) return;
            o.destroyed = true;
            o.Destroyed();
        }

        internal virtual void Destroyed() { }
        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public void SetActive(bool value)
        {
            // Only deactivating sends anything here; activating sends no OnEnable, unlike the
            // engine.
            var leaving = value ? new MonoBehaviour[0] : GetComponentsInChildren<MonoBehaviour>().Where(m => m.enabled).ToArray();
            activeSelf = value;
            foreach (var m in leaving) m.Send("OnDisable");
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            // Awake goes out here even on an inactive GameObject and OnEnable never does, while
            // the engine holds Awake until the object is active and follows it with OnEnable.
            if (c is MonoBehaviour m) { MonoBehaviour.live.Add(m); m.Send("Awake"); }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        // Depth first, this object included; inactive objects only when asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var c in t.children) Walk(c);
            }
            Walk(transform);
            return found.ToArray();
        }

        internal override void Destroyed()
        {
            foreach (var c in transform.children.ToArray()) Destroy(c.gameObject);
            foreach (var c in components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Destroyed() => gameObject.components.Remove(this);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling enabled sends no OnEnable or OnDisable here, unlike the engine.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        // Messages are methods of any access, looked up by name, as the engine does.
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        internal override void Destroyed()
        {
            if (enabled && gameObject.activeInHierarchy) Send("OnDisable");
            Send("OnDestroy");
            live.Remove(this);
            base.Destroyed();
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : System.Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            // Only position and rotation are kept when worldPositionStays is true; the engine also
            // changes localScale to keep the world scale.
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent ? parent.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => localToWorldMatrix.GetColumn(3);
            set => localPosition = parent ? parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        // Exact for uniform scales, as the engine's is.
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }

        internal override void Destroyed()
        {
            SetParent(null, false);
            base.Destroyed();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    // Not the engine's: the player loop's stand-in.
    public static class Engine
    {
        // One frame of dt seconds: LateUpdate to every enabled MonoBehaviour on an active
        // GameObject, in DefaultExecutionOrder.
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.unscaledTime += dt;
            foreach (var m in MonoBehaviour.live.OrderBy(m => m.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray())
                if (m && m.enabled && m.gameObject.activeInHierarchy) m.Send("LateUpdate");
        }
    }
}
