// Stand-in for the Unity engine's UnityEngine.Object, GameObject, Component, Transform, Behaviour and
// MonoBehaviour (UnityEngine.CoreModule): a plain scene of live objects in this process, with Unity's
// null semantics (a destroyed Object == null), hierarchy lookups, AddComponent calling Awake, Destroy
// calling OnDestroy, and coroutines that StandInLoop steps frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextInstanceId;
        private readonly int _instanceId;
        private string _name = string.Empty;

        public Object()
        {
            _instanceId = ++_nextInstanceId;
            Live.Add(this);
        }

        internal bool IsDestroyed { get; private set; }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID() => _instanceId;

        /// <summary>
        /// Destruction happens at once here, with OnDestroy run before Destroy returns; Unity waits
        /// until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.IsDestroyed) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            IsDestroyed = true;
            Live.Remove(this);
        }

        /// <summary>Active scene objects only: components on inactive GameObjects and assets are left out.</summary>
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) =>
            Live.Where(o => type.IsInstanceOfType(o) && o.IsInActiveScene()).ToArray();

        internal virtual bool IsInActiveScene() => false;

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = left is null || left.IsDestroyed;
            bool rightNull = right is null || right.IsDestroyed;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;

        public override int GetHashCode() => _instanceId;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here: Unity also runs OnEnable or OnDisable, and Awake on first
        /// activation, for the object's components.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and, as Unity does, calls its Awake at once when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, nonPublic: true);
            Attach(component);
            // Only Awake runs here; Unity also calls OnEnable right after it.
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.InvokeMessage("Awake");
            }
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(this, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectInChildren<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.Components.OfType<T>());
            foreach (Transform child in gameObject.transform.Children)
            {
                CollectInChildren(child.gameObject, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current is object; current = current.parent)
            {
                T component = current.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }

        /// <summary>Finds an active GameObject by name, or by a path of names such as "Root/Child".</summary>
        public static GameObject Find(string name)
        {
            string[] path = name.Trim('/').Split('/');
            return Live.OfType<GameObject>().FirstOrDefault(go => go.activeInHierarchy && MatchesPath(go, path));
        }

        private static bool MatchesPath(GameObject gameObject, string[] path)
        {
            Transform current = gameObject.transform;
            for (int i = path.Length - 1; i >= 0; i--)
            {
                if (current is null || current.gameObject.name != path[i]) return false;
                current = current.parent;
            }
            return true;
        }

        internal override bool IsInActiveScene() => activeInHierarchy;

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in Components.ToArray()) Destroy(component);
            transform.SetParent(null);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override bool IsInActiveScene() => gameObject.activeInHierarchy && (!(this is Behaviour b) || b.enabled);

        internal override void OnDestroyed()
        {
            gameObject.Components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }

        /// <summary>World position; a parent's movement is not carried to its children.</summary>
        public Vector3 position { get; set; }

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        /// <summary>
        /// Transforms are never found here, whereas Unity's FindObjectsOfType returns those on
        /// active objects.
        /// </summary>
        internal override bool IsInActiveScene() => false;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            StandInLoop.Coroutines.Add(coroutine);
            // As in Unity, the routine runs up to its first yield before StartCoroutine returns.
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.Done = true;
        }

        internal override void OnDestroyed()
        {
            InvokeMessage("OnDestroy");
            base.OnDestroyed();
        }

        internal void InvokeMessage(string methodName)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private float _resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal bool Done { get; set; }

        internal void Step()
        {
            if (Done) return;
            // A coroutine ends with its owner: destroyed or deactivated objects stop their routines.
            if (_owner == null || !_owner.gameObject.activeInHierarchy)
            {
                Done = true;
                return;
            }
            if (Time.realtimeSinceStartup < _resumeAt) return;
            if (!_routine.MoveNext())
            {
                Done = true;
                return;
            }
            // Only WaitForSeconds delays, and on real time; any other yielded value, a nested
            // coroutine included, resumes at the next Step, while Unity waits on scaled time and
            // for nested coroutines to finish.
            _resumeAt = _routine.Current is WaitForSeconds wait ? Time.realtimeSinceStartup + wait.Seconds : 0f;
        }
    }

    public sealed class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake and OnEnable are not called here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: assets, inactive and active scene objects.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}
