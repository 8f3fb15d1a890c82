// Stand-in for Unity's engine core: objects, game objects, components, transforms and the frame
// loop (Awake, Start, Update, LateUpdate, end-of-frame Destroy with OnDestroy), Instantiate,
// Time, Application, Resources and ScriptableObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> All = new();
        internal bool destroyed, destroyQueued;
        public string name { get; set; } = "";
        public Object() { All.Add(this); }

        static bool Dead(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object target) => Engine.QueueDestroy(target);
        public static void DestroyImmediate(Object target) => Engine.DestroyNow(target);
        /// <summary>
        /// Does nothing here; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// For a component, this copies only that component and leaves it on the same game object,
        /// outside its component list; Unity copies the whole game object and returns the copy's
        /// component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject();
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original);
            if (copy is GameObject go) { go.transform.position = position; go.transform.rotation = rotation; }
            return copy;
        }
        /// <summary>Live components of active scene objects; prefabs and assets are left out.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            All.OfType<T>().Where(o => !o.destroyed && o is Component c && c.gameObject.activeInHierarchy).ToArray();

        internal virtual Object CloneObject()
        {
            // Every field is copied, private or not; Unity's Instantiate copies only serialized
            // fields and leaves the rest at their initial values.
            var copy = (Object)MemberwiseClone();
            copy.destroyed = copy.destroyQueued = false;
            All.Add(copy);
            return copy;
        }
    }

    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new(); }
    public class Sprite : Object { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool prefab;
        public Transform transform { get; }
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }
        public bool activeInHierarchy => activeSelf && (transform.parent == null ? !prefab : transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (activeInHierarchy) Engine.AwakeTree(this);
        }
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) Engine.Awake(component);
            return component;
        }
        public T GetComponent<T>()
        {
            foreach (var c in components) if (!c.destroyed && c is T t) return t;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (go.destroyed || (!includeInactive && !go.activeSelf)) return;
                foreach (var c in go.components) if (!c.destroyed && c is T t) found.Add(t);
                foreach (var child in go.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        internal override Object CloneObject()
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(this, null, map);
            foreach (var pair in map)
                if (pair.Value is Component c && c is not Transform) Engine.Remap(c, map);
            if (copy.activeInHierarchy) Engine.AwakeTree(copy);
            return copy;
        }
        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, activeSelf = source.activeSelf };
            map[source] = copy; map[source.transform] = copy.transform;
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var clone = (Component)c.CloneObject();
                clone.gameObject = copy; clone.awoken = clone.started = false;
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in source.transform.children.ToArray()) CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awoken, started, isEnabled = true;
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>Gives a copy made by Instantiate its own per-instance state.</summary>
        internal virtual void OnCloned() { }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this calls neither OnEnable nor OnDisable, which Unity would call.
        /// </summary>
        public bool enabled { get => isEnabled; set => isEnabled = value; }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Camera : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position; Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
            if (gameObject.activeInHierarchy) Engine.AwakeTree(gameObject);
        }
    }

    public static class Time
    {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static float unscaledTime => time;
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static event Action quitting;
        public static bool isPlaying => true;
        /// <summary>Ends play as the engine does: raises quitting.</summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    /// <summary>The frame loop the engine runs; the host's part steps it.</summary>
    public static class Engine
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        static readonly List<Object> destroyQueue = new();

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && t != typeof(Component) && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = found;
        }
        internal static void Call(Component c, string message)
        {
            try { Find(c.GetType(), message)?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal static void Awake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Call(c, "Awake");
        }
        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeSelf) return;
            foreach (var c in go.components.ToArray()) Awake(c);
            foreach (var child in go.transform.children.ToArray()) AwakeTree(child.gameObject);
        }
        /// <summary>Copies the references of a cloned component that point inside the copied hierarchy.</summary>
        internal static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Only plain Object fields and Object arrays are remapped; references in lists keep
            // pointing at the original, while Unity remaps serialized lists too.
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                    else if (value is Object[] array && array.Any(e => e is not null && map.ContainsKey(e)))
                    {
                        var copy = (Object[])array.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy[i] is not null && map.TryGetValue(copy[i], out var m)) copy[i] = m;
                        f.SetValue(c, copy);
                    }
                }
            c.OnCloned();
        }

        static IEnumerable<Behaviour> Running() => Object.All.OfType<Behaviour>()
            .Where(b => !b.destroyed && b.isEnabled && b.awoken && b.gameObject.activeInHierarchy).ToArray();

        /// <summary>One frame: Start for new components, then Update, LateUpdate and the queued destroys.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.timeAsDouble += deltaTime;
            Time.frameCount++;
            var running = Running();
            foreach (var b in running) if (!b.started && !b.destroyed) { b.started = true; Call(b, "Start"); }
            foreach (var b in running) if (b.started && !b.destroyed && b.isEnabled) Call(b, "Update");
            foreach (var b in running) if (b.started && !b.destroyed && b.isEnabled) Call(b, "LateUpdate");
            FlushDestroys();
        }
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += deltaTime) Step(deltaTime);
        }

        internal static void QueueDestroy(Object target)
        {
            if (target is null || target.destroyed || target.destroyQueued) return;
            target.destroyQueued = true;
            destroyQueue.Add(target);
        }
        public static void FlushDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray(); destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            Object.All.RemoveAll(o => o.destroyed);
        }
        internal static void DestroyNow(Object target)
        {
            if (target is null || target.destroyed) return;
            if (target is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
            }
            else if (target is Component c && c.awoken) Call(c, "OnDestroy");
            target.destroyed = true;
        }

        /// <summary>Clears the scene between runs; prefabs and assets stay loaded.</summary>
        public static void Reset()
        {
            foreach (var go in Object.All.OfType<GameObject>().Where(g => !g.destroyed && !g.prefab && g.transform.parent == null).ToArray())
                DestroyNow(go);
            FlushDestroys();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.WriteLine(e);
    }
}
