// Stand-in for the Unity engine's object model: objects, GameObject, components, Transform,
// ScriptableObject, Resources and Time, with the MonoBehaviour life cycle called by method name.
// Engine is the stand-in's own: the frame loop that the host's part runs, one frame at a time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>Marks a non-public field that Instantiate copies, as Unity serializes it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags;

        // A destroyed object compares equal to null, as in Unity.
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>No scene is ever unloaded here, so every object already outlives a load.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Unlike Unity, which defers a destroy until the end of the current frame, this stub
        /// destroys at once, so the object already compares equal to null on the next line, and
        /// OnDisable and OnDestroy run before Destroy returns.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj))
                return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList())
                    DestroyImmediate(child.gameObject);
                foreach (Component c in go.components.ToList())
                    if (!(c is Transform))
                        DestroyImmediate(c);
                go.transform.SetParent(null, false);
                Engine.Objects.Remove(go);
            }
            else if (obj is Component comp)
            {
                if (comp.awoken && comp is Behaviour b && b.enabled && comp.gameObject.activeInHierarchy)
                    Engine.Send(comp, "OnDisable");
                if (comp.awoken)
                    Engine.Send(comp, "OnDestroy");
                comp.gameObject.components.Remove(comp);
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// sortMode is ignored, so the results come in the order the objects were created. Only
        /// components on active game objects are returned, so asking for GameObject itself finds
        /// nothing in this stub.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Engine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        /// <summary>
        /// Clones a GameObject hierarchy (or a component's, or a ScriptableObject) with the fields that
        /// Unity serializes; references inside the cloned hierarchy point at the clones.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!(original is Component) && !(original is GameObject))
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType());
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }

            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            root.transform.SetParent(parent, worldPositionStays);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform))
                    CopyFields(c, pair.Value, map);
            foreach (Component c in root.GetComponentsInChildren<Component>())
                Engine.Wake(c);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.SetActive(source.activeSelf);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform)
                    continue;
                var clone = (Component)Activator.CreateInstance(c.GetType());
                clone.gameObject = go;
                go.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unlike Unity's serializer, which writes out copies of serialized lists and
                    // arrays, this copy assigns each field's value as it stands. A clone therefore
                    // shares any list, array or other reference object with its original, apart
                    // from Unity objects found in the map and UnityEvent fields.
                    if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsInitOnly || f.IsNotSerialized)
                        continue;
                    object value = f.GetValue(source);
                    // Listeners added at run time are not serialized, so a clone starts with none.
                    if (value is UnityEvent)
                        value = new UnityEvent();
                    else if (value is Object o && map.TryGetValue(o, out Object mapped))
                        value = mapped;
                    f.SetValue(target, value);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Objects.Add(this);
        }

        /// <summary>Components that were never awake get Awake at the next frame once active.</summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            Engine.Wake(c);
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent(typeof(T)) is Component c)
                    return (T)(object)c;
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In Unity, enabled is a property whose setter sends OnEnable or OnDisable. Here it is a
        /// plain field, so a change sends nothing, and Engine picks up the new value only at its
        /// next check.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity, which sends Awake and OnEnable to a new ScriptableObject, this stub only
        /// calls the parameterless constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>Position and rotation only; scale stays 1.</summary>
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == other)
                    return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>The game's resources by path, filled by the host's part.</summary>
        public static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object o) ? o as T : null;

        public static T[] LoadAll<T>(string path) where T : Object => assets
            .Where(a => path.Length == 0 || a.Key.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Value).OfType<T>().ToArray();
    }

    /// <summary>The frame loop that the host's part runs.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour b in Running())
            {
                Wake(b);
                if (!b.started && IsRunning(b))
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            Broadcast("Update");
            Broadcast("LateUpdate");
            GUI.draws.Clear();
            GUI.color = Color.white;
            Broadcast("OnGUI");
        }

        /// <summary>Destroys every object and starts time again, so a new host starts clean.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToList())
                if (go.transform.parent == null)
                    Object.DestroyImmediate(go);
            Resources.assets.Clear();
            GUI.draws.Clear();
            Time.time = 0f;
        }

        private static List<MonoBehaviour> Running() =>
            Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        private static bool IsRunning(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Running())
                if (b.started && IsRunning(b))
                    Send(b, message);
        }

        internal static void Wake(Component c)
        {
            if (c.awoken || !(c is MonoBehaviour b) || !c.gameObject.activeInHierarchy)
                return;
            c.awoken = true;
            Send(b, "Awake");
            if (b.enabled && !b.destroyed)
                Send(b, "OnEnable");
        }

        internal static void Send(Component c, string message)
        {
            try
            {
                c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
