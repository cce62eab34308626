// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components,
// transforms and the frame loop. It keeps the engine's rules that the plugin relies on and draws
// nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool m_destroyed;

        /// <summary>
        /// Each object keeps its own name here, so a component's name is not its game object's; in
        /// Unity, a component's name is its game object's name.
        /// </summary>
        public string name { get; set; }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            if (Alive(obj))
            {
                StandInLoop.s_pendingDestroys.Add(obj);
            }
        }

        /// <summary>
        /// This is empty here, since this world never loads scenes; Unity keeps such an object
        /// alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
        }

        public static GameObject Instantiate(GameObject original) => Instantiate(original, original.transform.position, original.transform.localRotation);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, null);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.localRotation = rotation;
            StandInLoop.Wake(copy);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Results come in the order objects were created and components added; Unity does not
            // promise any order.
            return StandInLoop.LiveObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().ToArray();
        }

        /// <summary>
        /// Copies the hierarchy with its components' fields; references into the copied hierarchy
        /// are bound to the copy and [Serializable] values are copied, as the engine does. Nothing
        /// wakes here.
        /// </summary>
        internal static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            foreach (KeyValuePair<Object, Object> pair in map.Where(p => p.Key is Component && !(p.Key is Transform)).ToList())
            {
                CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map);
            }
            copy.transform.SetParentSilently(parent);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { m_activeSelf = original.m_activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.m_components.Skip(1))
            {
                var clone = (Component)RuntimeHelpers.GetUninitializedObject(component.GetType());
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in original.transform.m_children)
            {
                CopyTree(child.gameObject, map).transform.SetParentSilently(copy.transform);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields without NonSerialized are copied too, and the copy's
                    // constructor never runs. Unity copies only the fields it serializes, public
                    // ones and those marked SerializeField, into a freshly constructed component.
                    if (!field.IsNotSerialized)
                    {
                        field.SetValue(to, CopyValue(field.GetValue(from), map));
                    }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            }
            Type type = value?.GetType();
            // A List is a core-library type, so here the copy shares the original's list; Unity
            // gives the copy its own serialized list.
            if (type == null || !type.IsClass || type.Assembly == typeof(object).Assembly || !type.IsDefined(typeof(SerializableAttribute), false))
            {
                return value;
            }
            object copy = RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, type, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            m_components.Add(new Transform { m_gameObject = this });
            StandInLoop.s_objects.Add(this);
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only Awake is sent here. OnEnable and OnDisable never run in this stub, while Unity
            // sends them when an object's active state in the hierarchy changes.
            m_activeSelf = value;
            StandInLoop.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (activeInHierarchy)
            {
                component.Wake();
            }
            return component;
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return new T[0];
            }
            return m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        [NonSerialized] internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Wake()
        {
            if (!m_awoken && !m_destroyed)
            {
                m_awoken = true;
                Call("Awake");
            }
        }

        /// <summary>
        /// Calls the engine message of that name at any visibility, as the engine finds it.
        /// </summary>
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_started;
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => m_parent;

        public Vector3 position
        {
            // World position adds only the parents' local positions and ignores their rotation and
            // scale, which Unity applies.
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        /// <summary>
        /// Only direct children are matched, by whole name; Unity's Find also accepts a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string name) => m_children.FirstOrDefault(c => c.gameObject.name == name);

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            SetParentSilently(parent);
            if (worldPositionStays)
            {
                position = world;
            }
            StandInLoop.Wake(gameObject);
        }

        internal void SetParentSilently(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    /// <summary>
    /// The stand-in's own frame loop, which the host drives: the engine's Start, Update, OnDestroy
    /// and end-of-frame destroys.
    /// </summary>
    public static class StandInLoop
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Object> s_pendingDestroys = new List<Object>();

        internal static IEnumerable<GameObject> LiveObjects() => s_objects.Where(g => !g.m_destroyed).ToList();

        /// <summary>
        /// Advances Time.time by deltaTime, runs the work given (the host's own part of the
        /// frame), then Start and Update of every enabled behaviour of active objects, then the
        /// destroys.
        /// </summary>
        public static void RunFrame(float deltaTime, Action work = null)
        {
            Time.time += deltaTime;
            work?.Invoke();
            foreach (GameObject go in LiveObjects())
            {
                foreach (MonoBehaviour behaviour in go.m_components.OfType<MonoBehaviour>().ToList())
                {
                    if (behaviour.m_destroyed || !behaviour.enabled || !behaviour.m_awoken || !go.activeInHierarchy)
                    {
                        continue;
                    }
                    if (!behaviour.m_started)
                    {
                        behaviour.m_started = true;
                        behaviour.Call("Start");
                    }
                    // Only Start and Update are sent; LateUpdate and FixedUpdate, which Unity also
                    // calls each frame or physics step, never run here.
                    behaviour.Call("Update");
                }
            }
            ApplyDestroys();
        }

        /// <summary>
        /// A new world: every live object is destroyed and the clock starts at zero.
        /// </summary>
        public static void Reset()
        {
            s_pendingDestroys.AddRange(LiveObjects().Where(g => g.transform.parent == null));
            ApplyDestroys();
            s_objects.Clear();
            Time.time = 0f;
        }

        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            foreach (Component component in go.m_components.ToList())
            {
                component.Wake();
            }
            foreach (Transform child in go.transform.m_children.ToList())
            {
                Wake(child.gameObject);
            }
        }

        private static void ApplyDestroys()
        {
            while (s_pendingDestroys.Count > 0)
            {
                Object obj = s_pendingDestroys[0];
                s_pendingDestroys.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Component component in go.m_components.ToList())
                {
                    DestroyNow(component);
                }
                foreach (Transform child in go.transform.m_children.ToList())
                {
                    DestroyNow(child.gameObject);
                }
                go.transform.SetParentSilently(null);
                s_objects.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component.m_awoken)
                {
                    component.Call("OnDestroy");
                }
                if (!(component is Transform))
                {
                    component.gameObject.m_components.Remove(component);
                }
            }
            obj.m_destroyed = true;
        }
    }
}
