// Stand-in for the Unity engine's object model: objects, game objects, components, transforms and
// the player loop. AddComponent runs Awake; Engine.PlayFrame runs Update then LateUpdate on every
// live enabled MonoBehaviour, the way the engine plays one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public string name;
        public HideFlags hideFlags;

        /// <summary>
        /// Unlike Unity, which delays destruction until the end of the current frame, this stub
        /// destroys at once: children, then components, with OnDestroy run and the component
        /// dropped from its GameObject before the call returns.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb) mb.Invoke("OnDestroy");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target) { }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public readonly Transform transform;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.Attach(this);
            // Only Awake runs here. Unity also calls OnEnable right after Awake on an enabled
            // component, and Start before its first Update, and this stub never calls either.
            if (c is MonoBehaviour mb) mb.Invoke("Awake");
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>
        /// The includeInactive argument is only passed down and never read, because GameObjects
        /// here have no active state. Every descendant is searched, with this object's own
        /// components first.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>(GetComponents<T>());
            foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject go)
        {
            gameObject = go;
            go.components.Add(this);
        }

        public new string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();

        public MonoBehaviour() { all.Add(this); }

        // Calls a message method declared on the type or any of its bases, public or not.
        internal void Invoke(string message)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    /// <summary>
    /// The player loop: one call plays one frame of dt seconds.
    /// </summary>
    public static class Engine
    {
        public static void PlayFrame(float dt)
        {
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.frameCount++;
            Graphics.calls.Clear();
            MonoBehaviour.all.RemoveAll(b => b == null);
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour b in MonoBehaviour.all.ToArray())
                    if (b != null && b.enabled) b.Invoke(message);
        }

        /// <summary>
        /// Destroys every live object, as a scene unload does.
        /// </summary>
        public static void Reset()
        {
            foreach (MonoBehaviour b in MonoBehaviour.all.ToArray()) Object.Destroy(b.gameObject);
            MonoBehaviour.all.Clear();
            Camera.all.Clear();
            Physics.colliders.Clear();
            Graphics.calls.Clear();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get { return parentT; }
            set
            {
                Vector3 p = position; Quaternion r = rotation;
                parentT?.children.Remove(this);
                parentT = value;
                value?.children.Add(this);
                position = p; rotation = r;
            }
        }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        /// <summary>
        /// There is no scale in this stub. Unity's TransformPoint also applies lossy scale, so
        /// points here are only rotated and moved.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        /// <summary>
        /// The order is dropped. Unity uses it to sort script execution, while Engine.PlayFrame
        /// here calls behaviours in the order they were created.
        /// </summary>
        public DefaultExecutionOrder(int order) { }
    }
}
