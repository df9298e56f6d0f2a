// Stand-in for the Unity engine (UnityEngine namespace): object model, written from the plug-in's calls; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }

    public class Object
    {
        internal static readonly List<Object> All = new();
        static int _nextId;
        internal readonly int id;
        internal bool destroyed, destroyPending;
        string _name = "";
        public HideFlags hideFlags;

        public Object() { id = ++_nextId; All.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";
        public int GetInstanceID() => id;

        internal static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object x, Object y)
        {
            if (x is null || y is null) return !Alive(x) && !Alive(y);
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || obj.destroyPending) return;
            obj.destroyPending = true;
            Engine.PendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity accepts DontDestroyOnLoad only for root objects and logs a warning otherwise,
            // while this stub silently marks the root of whatever object it is given, so a child
            // keeps its whole hierarchy alive here.
            if (Alive(go)) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Engine.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Instantiate(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Engine.Instantiate(original, parent, false, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object => All.Where(o => !o.destroyed && o is T && Engine.InScene(o)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => (T)All.FirstOrDefault(o => !o.destroyed && o is T && Engine.InScene(o));
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
    }

    public class GameObject : Object
    {
        internal Transform _transform;
        internal readonly List<Component> components = new();
        internal bool _activeSelf = true, isPrefab, dontDestroyOnLoad;
        public string tag = "Untagged";
        public int layer;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            CreateTransform(components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform));
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal void CreateTransform(Type type)
        {
            var tr = (Transform)Activator.CreateInstance(type, true);
            tr._go = this;
            if (_transform is null) { components.Insert(0, tr); _transform = tr; return; }
            var old = _transform;
            tr._localPosition = old._localPosition; tr._localRotation = old._localRotation; tr._localScale = old._localScale; tr._parent = old._parent;
            if (old._parent is not null) old._parent._children[old._parent._children.IndexOf(old)] = tr;
            foreach (var c in old._children) { c._parent = tr; tr._children.Add(c); }
            components[components.IndexOf(old)] = tr; _transform = tr; old.destroyed = true;
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;
        internal bool ActiveChain => _activeSelf && (_transform._parent is null || _transform._parent._go.ActiveChain);
        public bool activeInHierarchy => !destroyed && !isPrefab && ActiveChain;
        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            Engine.ActivityChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (!componentType.IsInstanceOfType(_transform)) CreateTransform(componentType);
                return _transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) { Engine.Behaviours.Add(mb); if (activeInHierarchy) Engine.AwakeAndEnable(mb); }
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (!includeInactive && !ActiveChain) yield break;
            yield return this;
            foreach (var child in _transform._children.ToArray())
                foreach (var g in child._go.Subtree(includeInactive)) yield return g;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) { foreach (var g in Subtree(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Subtree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = _transform; t is not null; t = t._parent)
            {
                if (!includeInactive && !t._go.ActiveChain) continue;
                var c = t._go.GetComponent<T>(); if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// A tag that was never defined simply matches nothing here and gives null, unlike Unity,
        /// which throws a UnityException for an undefined tag.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => (GameObject)All.FirstOrDefault(o => o is GameObject g && g.tag == tag && g.activeInHierarchy);
    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?._transform;
        internal override string GetName() => _go?.name ?? base.GetName();
        internal override void SetName(string value) { if (_go is not null) _go.name = value; else base.SetName(value); }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb.awoken && !destroyed && _go.activeInHierarchy) Engine.Call(mb, value ? Engine.Msg.OnEnable : Engine.Msg.OnDisable);
            }
        }
        public bool isActiveAndEnabled => _enabled && !destroyed && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 _localPosition, _localScale = Vector3.one;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Transform _parent;
        internal readonly List<Transform> _children = new();

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!Alive(parent)) parent = null;
            if (ReferenceEquals(parent, _parent)) return;
            if (parent is not null && parent.IsChildOf(this)) { Debug.LogError($"Cannot parent {name} under its own child {parent.name}"); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool was = _go.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                _localScale = parent is null ? ws : Div(ws, parent.lossyScale);
            }
            if (parent is not null && parent._go.isPrefab) foreach (var g in _go.Subtree(true)) g.isPrefab = true;
            Engine.ActivityChanged(_go, was);
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        /// <summary>
        /// The property has only a setter in this stub, while Unity's localRotation can also be
        /// read. Code that reads it will not compile against this stub.
        /// </summary>
        public Quaternion localRotation { set => _localRotation = value.Normalized(); }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : (_parent.rotation * _localRotation).Normalized();
            set => _localRotation = (_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value).Normalized();
        }
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 position)
        {
            var p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return _parent is null ? p : _parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (_parent is not null) position = _parent.InverseTransformPoint(position);
            return Div(Quaternion.Inverse(_localRotation) * (position - _localPosition), _localScale);
        }

        public Transform root { get { var t = this; while (t._parent is not null) t = t._parent; return t; } }
        public Transform GetChild(int index) => _children[index];
        public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition { get => new Vector2(_localPosition.x, _localPosition.y); set => _localPosition = new Vector3(value.x, value.y, _localPosition.z); }
        /// <summary>
        /// Unity computes rect from the pivot and anchors. This stub always centres the rectangle
        /// on the origin from sizeDelta alone, so a size of 100 by 40 gives (-50, -20, 100, 40)
        /// whatever the pivot or anchors.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
    }

    public class Camera : Behaviour { }

    /// <summary>
    /// Parameters are only recorded and never read, so no state machine runs. Unlike in Unity,
    /// setting a bool or trigger changes no animation and fires no events.
    /// </summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> _bools = new();
        readonly HashSet<string> _triggers = new();
        public void SetBool(string name, bool value) => _bools[name] = value;
        public void SetTrigger(string name) => _triggers.Add(name);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity, this only runs the constructor. Unity's CreateInstance also calls Awake
        /// and OnEnable on the new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.Where(o => !o.destroyed && o is T).Cast<T>().ToArray();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[exception] " + exception);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}
