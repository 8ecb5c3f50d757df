// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour and their attributes. Not Unity: objects live in a plain list, messages (Awake,
// OnEnable, Update, ...) are found by name, and Destroy takes effect at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject joins a static list when it is built, and AddComponent sets a thread-static
    /// marker so the Component constructor can find its owner. Activation changes and Destroy then
    /// drive Awake, OnEnable, OnDisable and OnDestroy through Behaviour.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public Type m_Type0;
    }

    public class Object
    {
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        /// <summary>A destroyed object tests false and equals null, as in Unity.</summary>
        public static implicit operator bool(Object obj) => !IsNull(obj);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
        private static bool IsNull(Object obj) => obj is null || obj.destroyed;

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// Only the given object's scene changes, even when it is a child, and its children keep
        /// their own scene; Unity accepts only root objects here and moves the whole hierarchy with
        /// them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is not null) go.scene = SceneManager.DontDestroyOnLoadScene;
        }

        /// <summary>
        /// Only components are searched, so asking for GameObject finds nothing in this stub, while
        /// Unity's FindObjectOfType can return a GameObject.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.All.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        [ThreadStatic] internal static GameObject Constructing;
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = (Transform)AddComponent(typeof(Transform));
            All.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public Scene scene { get; internal set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            var subtree = Subtree().ToList();
            var before = subtree.Select(g => g.activeInHierarchy).ToList();
            _active = value;
            for (var i = 0; i < subtree.Count; i++)
            {
                if (subtree[i].activeInHierarchy == before[i]) continue;
                foreach (var behaviour in subtree[i].Components.OfType<Behaviour>().ToList()) behaviour.HierarchyActiveChanged(!before[i]);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(required.m_Type0) is null) AddComponent(required.m_Type0);
            }
            var previous = Constructing;
            Constructing = this;
            Component component;
            try { component = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
            finally { Constructing = previous; }
            Components.Add(component);
            if (component is Behaviour behaviour && activeInHierarchy) behaviour.HierarchyActiveChanged(true);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (var child in transform.Children.ToList())
                foreach (var g in child.gameObject.Subtree()) yield return g;
        }

        internal override void DestroyNow()
        {
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var component in Components.ToList()) component.DestroyNow();
            transform.SetParent(null);
            All.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        private static long _created;

        protected Component()
        {
            // A component made with new throws here, where Unity only logs a warning for a
            // MonoBehaviour created that way.
            gameObject = GameObject.Constructing ?? throw new InvalidOperationException("Components are made with GameObject.AddComponent.");
            CreationIndex = ++_created;
        }

        internal long CreationIndex { get; }
        public GameObject gameObject { get; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        /// <summary>
        /// A Transform goes through this path too and is removed from its GameObject, while Unity
        /// refuses to destroy a Transform and logs an error.
        /// </summary>
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour behaviour) behaviour.RunDestroyMessages();
            gameObject.Components.Remove(this);
            destroyed = true;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>Only links the hierarchy: poses are kept in world space.</summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            this.parent?.Children.Remove(this);
            this.parent = parent;
            parent?.Children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool _enabled = true;
        internal bool Awoken;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (Awoken && gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject.activeInHierarchy;

        internal void HierarchyActiveChanged(bool active)
        {
            if (active && !Awoken)
            {
                Awoken = true;
                Send("Awake");
            }
            if (_enabled) Send(active ? "OnEnable" : "OnDisable");
        }

        internal void RunDestroyMessages()
        {
            if (!Awoken) return;
            if (isActiveAndEnabled) Send("OnDisable");
            Send("OnDestroy");
        }

        internal bool HasMessage(string message) => Find(GetType(), message) is not null;

        internal void Send(string message)
        {
            var method = Find(GetType(), message);
            if (method is null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out var found)) return found;
            for (var t = type; t is not null && found is null; t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            return Messages[(type, message)] = found;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;

        internal int ExecutionOrder => GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
    }
}
