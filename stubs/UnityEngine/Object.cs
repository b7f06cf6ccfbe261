// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour.
// What the mod relies on: a destroyed object compares equal to null; Awake then OnEnable run when a behaviour
// is added to, or instantiated in, an active hierarchy (later on SetActive(true) when a parent is inactive);
// Destroy runs OnDisable and OnDestroy; Instantiate clones a whole hierarchy, and a MonoBehaviour clone gets
// only the public fields of the original.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly HashSet<Object> s_live = new HashSet<Object>();
        internal bool m_destroyed;
        private string m_name = "";

        public Object() { s_live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once in this stub, unlike Unity, where Destroy waits until the end of the
        /// current frame and only DestroyImmediate acts straight away.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed() { m_destroyed = true; s_live.Remove(this); }

        /// <summary>
        /// Does nothing in this stub; Unity moves the object to a scene that is kept when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, null, position, rotation);

        private static Object CloneObject(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            // Only game objects can be cloned in this stub, whereas Unity's Instantiate also takes
            // a component, cloning its whole game object, and other objects such as
            // ScriptableObjects.
            if (!(original is GameObject source)) throw new NotSupportedException("The stand-in instantiates game objects only.");
            var map = new Dictionary<object, object>();
            GameObject clone = source.CloneShape(map);
            clone.name = source.name + "(Clone)";
            Transform t = clone.transform;
            if (parent != null) t.AttachTo(parent);
            else { t.localPosition = source.transform.position; t.localRotation = source.transform.rotation; }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            foreach (var pair in map.ToList()) if (pair.Key is Component c) ((Component)pair.Value).CopyFrom(c, map);
            clone.RefreshActivation();
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
        }

        public Transform transform => (Transform)m_components[0];
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshActivation();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Behaviour b) b.RefreshState();
            return c;
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            if (includeInactive || activeInHierarchy) CollectInChildren(result, includeInactive);
            return result.ToArray();
        }

        private void CollectInChildren<T>(List<T> result, bool includeInactive)
        {
            if (!includeInactive && !m_activeSelf) return;
            result.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.CollectInChildren(result, includeInactive);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        /// <summary>Runs Awake, OnEnable and OnDisable on this hierarchy's behaviours as its active state asks.</summary>
        internal void RefreshActivation()
        {
            foreach (Component c in m_components.ToList()) if (c is Behaviour b && !b.m_destroyed) b.RefreshState();
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.RefreshActivation();
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.DestroyHierarchy();
            foreach (Component c in m_components.Skip(1).ToList()) c.DestroyComponent();
            transform.AttachTo(null);
            transform.MarkDestroyed();
            MarkDestroyed();
        }

        /// <summary>Copies the hierarchy and creates (still unfilled) clones of its components.</summary>
        internal GameObject CloneShape(Dictionary<object, object> map)
        {
            var clone = new GameObject(name) { layer = layer };
            clone.m_activeSelf = m_activeSelf;
            map[this] = clone;
            map[transform] = clone.transform;
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            clone.transform.localScale = transform.localScale;
            foreach (Component c in m_components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = clone;
                clone.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in transform.m_children)
                child.gameObject.CloneShape(map).transform.AttachTo(clone.transform);
            return clone;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>What the engine serialises: every field of its own components, the public fields of a MonoBehaviour.
        /// References into the cloned hierarchy are pointed at the clones.</summary>
        internal void CopyFrom(Component original, Dictionary<object, object> map)
        {
            if (original is Transform) return;
            // A MonoBehaviour clone gets its public fields only, whereas Unity also copies private
            // fields marked SerializeField and leaves out fields of types it cannot serialise,
            // such as dictionaries, which this stub copies by reference.
            bool publicOnly = original is MonoBehaviour;
            for (Type t = original.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | (publicOnly ? 0 : BindingFlags.NonPublic);
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    object value = f.GetValue(original);
                    // Arrays are copied one level deep, and references held inside them are not
                    // pointed at the clones; lists are shared with the original, whereas Unity
                    // gives the clone its own serialised lists and arrays.
                    if (value is Array array) value = array.Clone();
                    else if (value != null && map.TryGetValue(value, out object mapped)) value = mapped;
                    f.SetValue(this, value);
                }
            }
            if (original is Behaviour b) ((Behaviour)this).m_enabled = b.m_enabled;
        }

        internal virtual void DestroyComponent()
        {
            if (this is Transform) return;
            m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken, m_onEnableCalled, m_started;

        public bool enabled
        {
            get => m_enabled;
            set { m_enabled = value; if (m_gameObject != null) RefreshState(); }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal void RefreshState()
        {
            if (m_destroyed) return;
            bool active = m_gameObject.activeInHierarchy;
            if (active && !m_awoken) { m_awoken = true; Call("Awake"); }
            if (m_destroyed) return;
            bool enable = active && m_enabled;
            if (enable && !m_onEnableCalled) { m_onEnableCalled = true; Call("OnEnable"); }
            else if (!enable && m_onEnableCalled) { m_onEnableCalled = false; Call("OnDisable"); }
        }

        internal override void DestroyComponent()
        {
            if (m_onEnableCalled) { m_onEnableCalled = false; Call("OnDisable"); }
            if (m_awoken) Call("OnDestroy");
            base.DestroyComponent();
        }

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool HasMessage(string message) => FindMessage(GetType(), message) != null;

        /// <summary>Calls a message method (Awake, Update...) the way the engine does: private or not, and an
        /// exception is logged, not thrown back into the engine.</summary>
        internal void Call(string message)
        {
            MethodInfo m = FindMessage(GetType(), message);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return s_messages[(type, message)] = found;
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }
}
