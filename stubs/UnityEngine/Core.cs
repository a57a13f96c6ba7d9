// Stand-in for the Unity engine (UnityEngine.dll): a plain object model with the life cycle the
// plug-in relies on. AddComponent runs Awake, EngineLoop.Tick advances Time and runs Start/Update,
// Object.Destroy runs OnDestroy. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public partial class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool _destroyed;

        private string _name = "";
        /// <summary>A component's name is its GameObject's, as in Unity.</summary>
        public string name
        {
            get { return this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : _name; }
            set { if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value; else _name = value; }
        }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return _id; }

        private static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o._destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        /// <summary>
        /// Unlike Unity, which defers destruction to the end of the frame and waits out the delay,
        /// this stub ignores delay and destroys the object, its children and its components at
        /// once, running OnDestroy before returning.
        /// </summary>
        public static void Destroy(Object obj, float delay)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else obj._destroyed = true;
        }
        public static void DestroyImmediate(Object obj) { Destroy(obj); }
        /// <summary>
        /// Empty in this stub, unlike Unity, which keeps the target's root object alive when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)CloneObject(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)CloneObject(original, parent); }
        /// <summary>
        /// worldPositionStays is ignored here: the copy always keeps its local position under the
        /// parent, whereas Unity, given true, keeps the original's world position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)CloneObject(original, parent); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)CloneObject(original, null);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null) { go.transform.position = position; go.transform.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original) { return CloneObject(original, null); }

        private static Object CloneObject(Object original, Transform parent)
        {
            if (original is GameObject go) return go.CloneInto(parent);
            if (original is Component c) { GameObject copy = c.gameObject.CloneInto(parent); return copy.GetComponent(c.GetType()); }
            Object o = (Object)original.MemberwiseClone();
            return o;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            // Only components are searched, so asking for GameObject gives an empty array in this
            // stub, while Unity returns the matching GameObjects.
            IEnumerable<T> found = GameObject.All.Where(g => inactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.GetInstanceID());
            return found.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(); }
        public static T FindFirstObjectByType<T>() where T : Object { return FindObjectOfType<T>(); }
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            Type tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Transform tr = (Transform)Activator.CreateInstance(tt);
            tr.Attach(this);
            Components.Add(tr);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy
        {
            get { return !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public bool CompareTag(string t) { return tag == t; }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) BroadcastActive(after);
        }

        private void BroadcastActive(bool on)
        {
            foreach (Component c in Components.ToArray())
                if (c is MonoBehaviour mb) mb.OnActiveChanged(on);
            foreach (Transform child in transform.Children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.BroadcastActive(on);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.Attach(this);
            Components.Add(c);
            if (c is MonoBehaviour mb) mb.Created();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.Destroyed();
            c._destroyed = true;
            Components.Remove(c);
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return Components.FirstOrDefault(c => type.IsInstanceOfType(c)); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { return Components.OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        /// <summary>
        /// Compares the whole name only; Unity also accepts a slash-separated hierarchy path, which
        /// this stub treats as a plain name.
        /// </summary>
        public static GameObject Find(string name) { return All.FirstOrDefault(g => !g._destroyed && g.activeInHierarchy && g.name == name); }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in Components.ToArray())
                if (c is MonoBehaviour mb) mb.Destroyed();
            foreach (Component c in Components) c._destroyed = true;
            transform.SetParent(null);
            _destroyed = true;
            All.Remove(this);
        }

        internal GameObject CloneInto(Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(parent, map);
            foreach (Object o in map.Values)
                if (o is Component c) c.RemapAfterClone(map);
            foreach (Object o in map.Values.ToArray())
                if (o is MonoBehaviour mb) mb.Created();
            return copy;
        }

        private GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            // No "(Clone)" is added when the name already ends with it; Unity appends it again, so
            // copying "Box(Clone)" gives "Box(Clone)(Clone)" there but stays "Box(Clone)" here.
            GameObject copy = new GameObject(name.EndsWith("(Clone)") || map.Count > 0 ? name : name + "(Clone)");
            map[this] = copy;
            copy.layer = layer; copy.tag = tag; copy._activeSelf = _activeSelf;
            Transform tr = (Transform)transform.CloneFor(copy);
            copy.Components[0] = tr;
            map[transform] = tr;
            if (parent != null) tr.SetParent(parent, false);
            foreach (Component c in Components.Skip(1))
            {
                Component cc = c.CloneFor(copy);
                copy.Components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.CloneTree(tr, map);
            return copy;
        }
    }

    public partial class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject { get { return _gameObject; } }
        public Transform transform { get { return _gameObject.transform; } }
        public string tag { get { return _gameObject.tag; } set { _gameObject.tag = value; } }
        internal void Attach(GameObject go) { _gameObject = go; name = go.name; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return gameObject.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public bool CompareTag(string t) { return gameObject.CompareTag(t); }

        internal Component CloneFor(GameObject owner)
        {
            Component c = (Component)MemberwiseClone();
            c._destroyed = false;
            c._gameObject = owner;
            c.OnCloned();
            return c;
        }

        // Fields that point into the cloned hierarchy are pointed at the copies, as Unity does.
        internal void RemapAfterClone(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "_gameObject" || !typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    Object v = f.GetValue(this) as Object;
                    if (!ReferenceEquals(v, null) && map.TryGetValue(v, out Object nv)) f.SetValue(this, nv);
                }
        }

        /// <summary>Called on the copy right after Instantiate copied the fields: deep-copy data here.</summary>
        protected virtual void OnCloned() { }
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy) mb.OnActiveChanged(value);
            }
        }
        public bool isActiveAndEnabled { get { return _enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private bool _awoken, _started;

        private void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(this, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    return;
                }
            }
        }

        internal void Created()
        {
            Live.Add(this);
            if (gameObject.activeInHierarchy) { _awoken = true; Call("Awake"); if (enabled) Call("OnEnable"); }
        }

        internal void OnActiveChanged(bool on)
        {
            if (on && !_awoken) { _awoken = true; Call("Awake"); }
            if (!enabled) return;
            Call(on ? "OnEnable" : "OnDisable");
        }

        internal void Destroyed()
        {
            if (!Live.Remove(this)) return;
            if (_awoken)
            {
                if (isActiveAndEnabled) Call("OnDisable");
                Call("OnDestroy");
            }
        }

        internal void Tick(string method)
        {
            if (_destroyed || !isActiveAndEnabled) return;
            if (!_started) { _started = true; Call("Start"); }
            Call(method);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Runs the whole routine at once and ignores what it yields, so waits take no time and
            // the routine finishes before StartCoroutine returns; Unity resumes it over later
            // frames.
            while (routine != null && routine.MoveNext()) { }
            return new Coroutine();
        }
        /// <summary>
        /// Empty in this stub: routines have already run to the end when started, so nothing is
        /// left to stop.
        /// </summary>
        public void StopAllCoroutines() { }
        /// <summary>
        /// Calls the method at once and ignores time; Unity calls it after time seconds.
        /// CancelInvoke is empty for the same reason.
        /// </summary>
        public void Invoke(string methodName, float time) { Call(methodName); }
        public void CancelInvoke() { }
    }

    public sealed partial class Coroutine { }

    /// <summary>
    /// Not part of Unity: drives the frames of this stand-in. Each Tick advances Time and runs
    /// Start (once), Update and LateUpdate on every live, enabled MonoBehaviour.
    /// </summary>
    public static partial class EngineLoop
    {
        public static void Tick(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour mb in MonoBehaviour.Live.ToArray()) mb.Tick("Update");
            foreach (MonoBehaviour mb in MonoBehaviour.Live.ToArray()) mb.Tick("LateUpdate");
        }

        /// <summary>Destroys every object: a fresh world for the next start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.transform.parent == null) Object.Destroy(go);
            GameObject.All.Clear();
            MonoBehaviour.Live.Clear();
            Input.Reset();
        }
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get { return time; } }
        /// <summary>
        /// In this stub both equal time, which only EngineLoop.Tick advances; in Unity
        /// realtimeSinceStartup counts real seconds whether or not frames run.
        /// </summary>
        public static float realtimeSinceStartup { get { return time; } }
        public static float deltaTime { get; private set; } = 0.02f;
        public static float unscaledDeltaTime { get { return deltaTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
    }
}
