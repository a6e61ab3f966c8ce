// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour): objects hold their components, parents and children; a host
// drives Awake/Update/LateUpdate/OnRenderObject/OnDestroy through Engine. Not the engine: no
// rendering, no scene files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a live list of objects, a component list per GameObject with the Transform first, and
    /// a parent/child tree on Transform; component lookups scan those lists, and destroying a
    /// GameObject destroys its children and components at once. Behaviours get Awake as they are
    /// added, then Start, Update, LateUpdate and OnRenderObject from Engine.Frame, which the host
    /// must call; unlike Unity, nothing runs by itself and no scene is loaded.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId = 1;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _id = _nextId++;
        internal bool Destroyed;
        private string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }

        public int GetInstanceID() { return _id; }

        public override string ToString() { return name; }

        public override int GetHashCode() { return _id; }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.Destroyed;
            bool bNull = (object)b == null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return o != null; }

        /// <summary>
        /// Destroys at once, unlike Unity, which defers destruction to the end of the frame; the
        /// overload below also ignores its delay t.
        /// </summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }

        public static void Destroy(Object obj, float t) { DestroyImmediate(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.Destroyed) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            return FindObjectsByType(typeof(T), mode).Cast<T>().ToArray();
        }

        /// <summary>
        /// The sort mode is ignored; results come in creation order.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode mode)
        {
            return Live.Where(o => !o.Destroyed && type.IsInstanceOfType(o) &&
                !(o is Component c && !c.gameObject.activeInHierarchy)).ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = GameObject.CloneTree(source, parent);
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Components.Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Components[0].Attach(this);
            // As with an instantiated prefab, every component exists before any of them wakes.
            List<Component> added = new List<Component>();
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) added.Add(AddComponent(type, false));
            foreach (Component c in added) Engine.Started(c);
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return _activeSelf; } }
        /// <summary>Every live object belongs to the one loaded scene.</summary>
        public SceneManagement.Scene scene { get { return new SceneManagement.Scene { Loaded = !Destroyed }; } }
        public bool activeInHierarchy
        {
            get { return _activeSelf && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only sets the flag: unlike Unity, no OnEnable, OnDisable or first Awake is sent.
        /// </summary>
        public void SetActive(bool value) { _activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type) { return AddComponent(type, true); }

        /// <summary>
        /// Awake is called even on an inactive GameObject, where Unity waits until the object is
        /// activated.
        /// </summary>
        private Component AddComponent(Type type, bool wake)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Components.Add(c);
            c.Attach(this);
            if (wake) Engine.Started(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c)); }
        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return transform.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return transform.GetComponentInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
        public Component GetComponentInParent(Type type) { return transform.GetComponentInParent(type); }
        public T[] GetComponentsInChildren<T>() { return transform.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public T[] GetComponentsInParent<T>() { return transform.GetComponentsInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return transform.GetComponentsInParent<T>(includeInactive); }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (Component c in Components.ToArray()) c.OnDestroyed();
            transform.SetParent(null);
            base.OnDestroyed();
        }

        /// <summary>
        /// Unlike Unity, the tag is not copied, every instance field is copied rather than only
        /// serialized ones, and references to objects inside the copied tree still point at the
        /// source.
        /// </summary>
        internal static GameObject CloneTree(GameObject source, Transform parent)
        {
            GameObject copy = new GameObject(source.name + "(Clone)");
            copy.layer = source.layer;
            copy._activeSelf = source._activeSelf;
            copy.transform.SetParent(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            List<Component> clones = new List<Component>();
            foreach (Component c in source.Components.Skip(1))
            {
                Component clone = copy.AddComponent(c.GetType(), false);
                clones.Add(clone);
                foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (f.DeclaringType != typeof(Component) && f.DeclaringType != typeof(Object)) f.SetValue(clone, f.GetValue(c));
            }
            foreach (Component c in clones) Engine.Started(c);
            foreach (Transform child in source.transform.Children) CloneTree(child.gameObject, copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject owner) { _gameObject = owner; }

        public GameObject gameObject { get { return _gameObject; } }
        public Transform transform { get { return _gameObject.transform; } }
        public override string name { get { return _gameObject != null ? _gameObject.name : base.name; } set { if (_gameObject != null) _gameObject.name = value; } }
        public string tag { get { return _gameObject.tag; } }

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return _gameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T), false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return transform.Walk(includeInactive).SelectMany(t => t.gameObject.Components).FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        }

        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return transform.Walk(includeInactive).SelectMany(t => t.gameObject.Components).Where(c => !c.Destroyed).OfType<T>().ToArray();
        }

        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
        /// <summary>
        /// includeInactive is ignored: components on inactive parents are returned, which Unity
        /// leaves out by default.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.Components.Where(c => !c.Destroyed).OfType<T>());
            return found.ToArray();
        }

        internal override void OnDestroyed()
        {
            if (Destroyed) return;
            Engine.Destroyed(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Unlike Unity, the first step runs on the next Engine.Frame, and yielded values such as
        /// waits are ignored: each frame advances the routine by one step.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Engine.Coroutines.Add(routine);
            return new Coroutine();
        }

        /// <summary>
        /// Empty body: unlike Unity, started coroutines keep running.
        /// </summary>
        public void StopAllCoroutines() { }

        /// <summary>
        /// The delay time is ignored and the method runs at once; Unity calls it after that many
        /// seconds.
        /// </summary>
        public void Invoke(string methodName, float time) { Engine.Call(this, methodName); }
    }

    public class ScriptableObject : Object { }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return _parent; } set { SetParent(value); } }
        public Transform root { get { return _parent == null ? this : _parent.root; } }
        public int childCount { get { return Children.Count; } }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 lossyScale { get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); } }

        public void SetParent(Transform p) { SetParent(p, true); }

        /// <summary>
        /// Only position and rotation are kept; unlike Unity, the world scale is not preserved.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            _parent?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
        public Transform GetChild(int index) { return Children[index]; }
        public int GetSiblingIndex() { return _parent == null ? 0 : _parent.Children.IndexOf(this); }
        public void SetSiblingIndex(int index) { if (_parent == null) return; _parent.Children.Remove(this); _parent.Children.Insert(Math.Min(index, _parent.Children.Count), this); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        /// <summary>
        /// Matches direct children by name only; Unity also accepts a slash-separated path.
        /// </summary>
        public Transform Find(string n) { return Children.FirstOrDefault(c => c.name == n); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public void LookAt(Vector3 target) { Vector3 d = target - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d); }

        public IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }

        internal IEnumerable<Transform> Walk(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in Children.ToList())
                foreach (Transform t in child.Walk(includeInactive)) yield return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// x and y are always 0 here, while Unity offsets the rect by the pivot.
        /// </summary>
        public Rect rect { get { return new Rect(0, 0, sizeDelta.x, sizeDelta.y); } }
    }

    /// <summary>The host's side of the engine: runs frames, advances Time and calls the
    /// Awake/Start/Update/LateUpdate/OnRenderObject/OnDestroy messages of live behaviours.</summary>
    public static class Engine
    {
        internal static readonly List<IEnumerator> Coroutines = new List<IEnumerator>();
        private static readonly List<Behaviour> Pending = new List<Behaviour>();

        internal static void Call(object target, string method)
        {
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null && m.GetParameters().Length == 0) m.Invoke(target, null);
        }

        internal static void Started(Component c)
        {
            if (c is Behaviour b)
            {
                Call(b, "Awake");
                Pending.Add(b);
            }
        }

        internal static void Destroyed(Component c)
        {
            if (c is Behaviour) Call(c, "OnDestroy");
        }

        /// <summary>Runs one frame of length deltaTime: Start for new behaviours, then Update,
        /// one step of each coroutine, LateUpdate, and OnRenderObject as the frame is drawn.</summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            foreach (Behaviour b in Pending.ToArray()) { Pending.Remove(b); if (!b.Destroyed) Call(b, "Start"); }
            foreach (Behaviour b in Object.Live.OfType<Behaviour>().ToArray())
                if (!b.Destroyed && b.isActiveAndEnabled) Call(b, "Update");
            foreach (IEnumerator routine in Coroutines.ToArray())
                if (!routine.MoveNext()) Coroutines.Remove(routine);
            foreach (string message in new[] { "LateUpdate", "OnRenderObject" })
                foreach (Behaviour b in Object.Live.OfType<Behaviour>().ToArray())
                    if (!b.Destroyed && b.isActiveAndEnabled) Call(b, message);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }
}
