// Stand-in for Unity's object model (Object, GameObject, Component, MonoBehaviour, Transform) and its
// frame loop: enough of the engine for the plugin and the host to run without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var root = Copier.Root(original);
            root.transform.localPosition = position; root.transform.localRotation = rotation;
            return Copier.Finish(original, root, null);
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var root = Copier.Root(original);
            return Copier.Finish(original, root, parent);
        }
        /// <summary>
        /// Destruction happens at once here, while Unity postpones Destroy until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            // A Transform is only flagged as destroyed here and stays on its GameObject, while
            // Unity refuses to destroy a Transform and logs an error.
            if (o is GameObject go) go.Kill();
            else if (o is Component c && !(c is Transform)) c.gameObject.Remove(c);
            else o.destroyed = true;
        }
        /// <summary>
        /// Does nothing in this stub, which has no scenes; Unity keeps the object's root alive
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        /// <summary>
        /// The sort mode is ignored here: results come in GameObject creation order, then component
        /// order, even when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            All.Add(this);
            var transformType = types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Attach(transformType);
            foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        internal GameObject(string name, Type transformType, bool active)
        {
            this.name = name; this.active = active; All.Add(this);
            transform = (Transform)Attach(transformType);
        }

        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; components.Add(c);
            return c;
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Lifecycle.Activate(this);
            else if (was && !activeInHierarchy) Lifecycle.Deactivate(this);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = Attach(type);
            if (activeInHierarchy) Lifecycle.Wake(c);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray()) foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }
        internal void Remove(Component c)
        {
            if (activeInHierarchy) Lifecycle.Disable(c);
            Lifecycle.Call(c, "OnDestroy", c is MonoBehaviour m && m.awake);
            components.Remove(c); c.destroyed = true;
        }
        internal void Kill()
        {
            if (activeInHierarchy) Lifecycle.Deactivate(this);
            foreach (var g in Tree().Reverse().ToList())
            {
                foreach (var c in g.components.ToArray())
                    Lifecycle.Call(c, "OnDestroy", c is MonoBehaviour m && m.awake);
                foreach (var c in g.components) c.destroyed = true;
                g.destroyed = true; All.Remove(g);
            }
            transform.Link(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (gameObject.activeInHierarchy) Lifecycle.Call(this, value ? "OnEnable" : "OnDisable", true);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { internal bool awake; }

    /// <summary>Runs Awake, OnEnable, OnDisable, OnDestroy, Update and LateUpdate as Unity does.</summary>
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static void Call(Component c, string method, bool when = true)
        {
            if (!when || !(c is MonoBehaviour)) return;
            var key = (c.GetType(), method);
            if (!methods.TryGetValue(key, out var info))
            {
                for (var t = c.GetType(); info == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = info;
            }
            if (info == null) return;
            try { info.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour m) || m.destroyed) return;
            if (!m.awake) { m.awake = true; Call(m, "Awake"); }
            if (m.enabled && !m.destroyed && m.gameObject.activeInHierarchy) Call(m, "OnEnable");
        }
        internal static void Disable(Component c) => Call(c, "OnDisable", c is MonoBehaviour m && m.awake && m.enabled);
        internal static void Activate(GameObject root)
        {
            foreach (var g in root.Tree(false).ToList()) foreach (var c in g.components.ToArray()) Wake(c);
        }
        internal static void Deactivate(GameObject root)
        {
            foreach (var c in root.components.ToArray()) Disable(c);
            foreach (var child in root.transform.children.ToArray()) if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }
    }

    /// <summary>The engine's player loop, driven by the host: one Frame call is one frame.</summary>
    public static class Engine
    {
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime; Time.time += deltaTime;
            foreach (var method in new[] { "Update", "LateUpdate" })
                foreach (var b in Behaviours()) if (b && b.isActiveAndEnabled) Lifecycle.Call(b, method);
        }
        /// <summary>Sends OnApplicationQuit to every active behaviour, then destroys every object.</summary>
        public static void Quit()
        {
            foreach (var b in Behaviours()) if (b && b.gameObject.activeInHierarchy) Lifecycle.Call(b, "OnApplicationQuit");
            foreach (var g in GameObject.All.Where(g => !g.transform.parent).ToList()) Object.DestroyImmediate(g);
        }
        static List<MonoBehaviour> Behaviours() => GameObject.All.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run, while Unity seeds its generator
        /// differently at each startup.
        /// </summary>
        static readonly System.Random generator = new System.Random(1);
        /// <summary>
        /// max is never returned here, because NextDouble is below 1, while Unity's float Range
        /// includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)generator.NextDouble() * (max - min);
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard error rather than to Unity's console.
        /// </summary>
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    /// <summary>Makes the copies for Instantiate: the whole hierarchy, fields copied and inner references remapped.</summary>
    internal static class Copier
    {
        static Dictionary<Object, Object> map;
        internal static GameObject Root(Object original)
        {
            var source = original is Component c ? c.gameObject : (GameObject)original;
            map = new Dictionary<Object, Object>();
            var copy = Clone(source);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToList()) if (pair.Key is Component from) CopyFields(from, pair.Value);
            return copy;
        }
        internal static T Finish<T>(T original, GameObject root, Transform parent) where T : Object
        {
            var result = (T)map[original];
            root.transform.Link(parent);
            if (root.activeInHierarchy) Lifecycle.Activate(root);
            return result;
        }
        static GameObject Clone(GameObject source)
        {
            var copy = new GameObject(source.name, source.transform.GetType(), source.activeSelf) { layer = source.layer };
            map[source] = copy; map[source.transform] = copy.transform;
            copy.transform.CopyFrom(source.transform);
            foreach (var c in source.components) if (!(c is Transform)) map[c] = copy.Attach(c.GetType());
            foreach (var child in source.transform.children) Clone(child.gameObject).transform.Link(copy.transform);
            return copy;
        }
        static IEnumerable<FieldInfo> Fields(Type type, Type stop)
        {
            for (var t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsNotSerialized && Serializable(f.FieldType))
                        yield return f;
        }
        static bool Serializable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || (t.IsValueType && !t.IsGenericType) ||
            (t.IsArray && Serializable(t.GetElementType())) ||
            (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])) ||
            (t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType);
        static void CopyFields(object from, object to)
        {
            foreach (var f in Fields(from.GetType(), typeof(Component))) f.SetValue(to, Copy(f.GetValue(from)));
        }
        static object Copy(object value)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(Copy(array.GetValue(i)), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Copy(item));
                    return newList;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            var copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
            foreach (var f in Fields(type, null)) f.SetValue(copy, Copy(f.GetValue(value)));
            return copy;
        }
    }
}
