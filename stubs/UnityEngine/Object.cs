// Stand-in for Unity (UnityEngine core objects): Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, ScriptableObject and the StandIn driver.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using MonoMod.RuntimeDetour;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        string objectName;

        public Object() { live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Unlike Unity, which defers destruction to the end of the frame, this runs OnDestroy and
        /// marks the object destroyed immediately.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) if (!(c is Transform)) Destroy(c);
                go.transform.SetParent(null, true);
                Forget(go.transform);
            }
            try { if (obj is MonoBehaviour b && b.awoken) Lifecycle.Run(b, "OnDestroy"); }
            finally { Forget(obj); }
        }

        static void Forget(Object obj) { obj.destroyed = true; live.Remove(obj); }

        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().Where(o => !(o is Component c) || c.gameObject != null && c.gameObject.activeInHierarchy).ToArray();

        public static GameObject Instantiate(GameObject original) => Clone(original);

        // Clones the hierarchy, remaps references into it, then runs Awake on the clone's behaviours.
        static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            var copies = new List<Component>();
            GameObject root = CloneTree(original, null, map, copies);
            root.name = original.name + "(Clone)";
            foreach (Component c in copies) Remap(c, map);
            // Only Awake runs on the clone; Unity's Instantiate would also run OnEnable.
            foreach (Component c in copies)
                if (c is MonoBehaviour b && !b.awoken && b.gameObject.activeInHierarchy) Lifecycle.Awake(b);
            return root;
        }

        static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map, List<Component> copies)
        {
            var go = new GameObject(original.name) { layer = original.layer };
            go.activeSelf = original.activeSelf;
            map[original] = go;
            map[original.transform] = go.transform;
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform || c.destroyed) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included;
                // Unity copies only serialized fields, and the others start from their
                // initializers.
                var copy = (Component)c.MemberwiseClone();
                copy.go = go;
                copy.destroyed = false;
                if (copy is MonoBehaviour b) { b.awoken = false; b.started = false; }
                live.Add(copy);
                go.components.Add(copy);
                map[c] = copy;
                copies.Add(copy);
            }
            foreach (Transform child in original.transform.children) CloneTree(child.gameObject, go.transform, map, copies);
            return go;
        }

        static void Remap(object target, Dictionary<Object, Object> map)
        {
            for (Type t = target.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        if (f.GetValue(target) is Object v && map.TryGetValue(v, out Object c)) f.SetValue(target, c);
                    }
                    else if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()) && f.GetValue(target) is Array a)
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object v && map.TryGetValue(v, out Object c)) copy.SetValue(c, i);
                        f.SetValue(target, copy);
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        Scene ownScene = SceneManager.GetActiveScene();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            this.components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        // A prefab (StandIn.Prefab) and its children are never active: no Awake, Update, physics or lookup.
        public bool activeInHierarchy => !destroyed && !prefab && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool prefab;
        internal bool InPrefab => prefab || transform.parent != null && transform.parent.gameObject.InPrefab;
        public Scene scene { get => transform.parent != null ? transform.parent.gameObject.scene : ownScene; internal set => ownScene = value; }

        /// <summary>
        /// This only flips the flag: unlike Unity, activating runs no Awake or OnEnable, and
        /// deactivating runs no OnDisable. Behaviours that were never awoken stay out of
        /// StandIn.Tick.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) Lifecycle.Awake(b);
            return c;
        }

        IEnumerable<Component> Live => components.Where(c => !c.destroyed);
        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        /// <summary>
        /// There is no setter override, so assigning name on a component stores it in the
        /// component's own field, which this getter never reads. Unity renames the GameObject
        /// instead.
        /// </summary>
        public override string name { get => go?.name; }
        public T GetComponent<T>() => go.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here; Unity runs OnEnable and OnDisable when it changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// World position is the parent's position plus localPosition; the parent's rotation and
        /// scale are ignored, unlike in Unity.
        /// </summary>
        public Vector3 position
        {
            get => parent != null ? parent.position + localPosition : localPosition;
            set => localPosition = parent != null ? value - parent.position : value;
        }
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity runs Awake and OnEnable on a new ScriptableObject; this only constructs it.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    // Runs the lifecycle messages through the call table, so hooks on them apply.
    static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Awake(MonoBehaviour b) { b.awoken = true; Run(b, "Awake"); }

        internal static void Run(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = method;
            }
            if (method != null) CallTable.Call(method, b);
        }
    }

    /// <summary>Stand-in only: the host's frame loop and test reset.</summary>
    public static class StandIn
    {
        /// <summary>One frame: Start for behaviours not yet started, then FixedUpdate, then Update, for live, enabled behaviours on active GameObjects.</summary>
        public static void Tick()
        {
            foreach (MonoBehaviour b in Ready().Where(b => !b.started).ToArray())
                if (Runs(b)) { b.started = true; Lifecycle.Run(b, "Start"); }
            MonoBehaviour[] started = Ready().Where(b => b.started).ToArray();
            foreach (MonoBehaviour b in started) if (Runs(b)) Lifecycle.Run(b, "FixedUpdate");
            foreach (MonoBehaviour b in started) if (Runs(b)) Lifecycle.Run(b, "Update");
        }

        static IEnumerable<MonoBehaviour> Ready() => Object.live.OfType<MonoBehaviour>().Where(Runs).ToArray();
        static bool Runs(MonoBehaviour b) => b && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>A GameObject that stands for a prefab asset: its behaviours are not awoken or ticked, it is
        /// not in the world, and Instantiate makes live copies of it. Reset keeps it.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { prefab = true };

        /// <summary>Destroys every live object (running OnDestroy) except assets: ScriptableObjects and prefabs.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.live.ToArray()) if (o is GameObject go && !go.InPrefab) Object.Destroy(o);
            foreach (Object o in Object.live.ToArray())
                if (!(o is ScriptableObject || o is Transform || o is GameObject || o is Component c && c.gameObject != null && c.gameObject.InPrefab)) Object.Destroy(o);
        }
    }
}
