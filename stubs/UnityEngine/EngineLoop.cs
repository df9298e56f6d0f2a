// Stand-in for the Unity engine (UnityEngine namespace): frame loop, lifecycle, coroutines and time, written from the plug-in's calls; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Every frame advances time by exactly this step, so deltaTime is always 1/60 times
        /// timeScale, whereas Unity measures real frame time. For example, at timeScale 0.5
        /// deltaTime is about 0.00833 each frame.
        /// </summary>
        internal const double Step = 1.0 / 60.0;
        internal static double _time, _unscaled;
        internal static int _frame;
        public static float time => (float)_time;
        public static float deltaTime => (float)(Step * timeScale);
        public static float unscaledTime => (float)_unscaled;
        public static int frameCount => _frame;
        public static float timeScale { get; set; } = 1f;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }
    public class WaitForSecondsRealtime { public float waitTime; public WaitForSecondsRealtime(float time) => waitTime = time; }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal bool done, endOfFrame;
        internal int resumeFrame;
        internal double resumeTime, resumeRealtime;
        internal Coroutine waitFor;
    }

    // host side: drives the engine.
    public static class EngineLoop
    {
        public static void Frame()
        {
            Time._frame++;
            Time._unscaled += Time.Step;
            Time._time += Time.Step * Time.timeScale;
            InputSystem.InputHost.BeginFrame();
            Engine.RunStarts();
            // FixedUpdate runs exactly once per frame here, before Update. Unity instead runs it
            // zero or more times per frame, depending on its fixed timestep.
            Engine.RunMessage(Engine.Msg.FixedUpdate);
            Engine.RunMessage(Engine.Msg.Update);
            Engine.RunCoroutines(false);
            UIElements.PanelHost.Tick();
            Engine.RunMessage(Engine.Msg.LateUpdate);
            Engine.RunCoroutines(true);
            Engine.FlushDestroy();
        }
        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static void Reset()
        {
            foreach (var go in Object.All.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent is null).ToArray()) Engine.DestroyNow(go);
            foreach (var o in Object.All) o.destroyed = true;
            Object.All.Clear(); Engine.Behaviours.Clear(); Engine.Coroutines.Clear(); Engine.PendingDestroy.Clear();
            Time._time = Time._unscaled = 0; Time._frame = 0; Time.timeScale = 1f;
            Random.InitState(0);
            Physics.gravity = new Vector3(0, -9.81f, 0);
            InputSystem.InputHost.Reset();
            UIElements.PanelHost.Reset();
        }
        // host side: a prefab is a GameObject outside the scene; its components do not run until Instantiate copies it.
        public static GameObject NewPrefab(string name)
        {
            var go = new GameObject(name);
            go.isPrefab = true;
            return go;
        }
        // host side: input forwarded to the input stand-in.
        public static void PressKey(InputSystem.Key key) => InputSystem.InputHost.PressKey(key);
        public static void ReleaseKey(InputSystem.Key key) => InputSystem.InputHost.ReleaseKey(key);
        public static void PressButton(string gamepadButtonName) => InputSystem.InputHost.PressButton(gamepadButtonName);
    }

    internal static class Engine
    {
        internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }
        static readonly string[] MsgNames = Enum.GetNames(typeof(Msg));
        static readonly Dictionary<Type, MethodInfo[]> Messages = new();
        internal static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();
        internal static readonly List<Object> PendingDestroy = new();

        static MethodInfo Find(Type type, Msg msg)
        {
            if (!Messages.TryGetValue(type, out var table))
            {
                table = new MethodInfo[MsgNames.Length];
                for (int i = 0; i < table.Length; i++)
                    for (var t = type; t != null && t != typeof(MonoBehaviour) && table[i] == null; t = t.BaseType)
                        table[i] = t.GetMethod(MsgNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[type] = table;
            }
            return table[(int)msg];
        }

        internal static void Call(MonoBehaviour mb, Msg msg)
        {
            var m = Find(mb.GetType(), msg);
            if (m == null) return;
            try
            {
                // Any message whose method returns an IEnumerator is started as a coroutine here,
                // Awake included. Unity runs only some messages, such as Start, as coroutines and
                // cannot run Awake as one.
                var result = m.Invoke(mb, null);
                if (result is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static bool InScene(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c._go.activeInHierarchy,
            _ => true,
        };

        internal static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Call(mb, Msg.Awake); }
            if (mb._enabled && !mb.destroyed && mb._go.activeInHierarchy) Call(mb, Msg.OnEnable);
        }

        internal static void ActivityChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (var g in ActiveSubtree(go).ToArray())
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb.destroyed) continue;
                    if (now) { if (g.activeInHierarchy) AwakeAndEnable(mb); }
                    else
                    {
                        StopCoroutines(mb);
                        if (mb.awoken && mb._enabled) Call(mb, Msg.OnDisable);
                    }
                }
        }

        static IEnumerable<GameObject> ActiveSubtree(GameObject go)
        {
            yield return go;
            foreach (var child in go.transform._children.ToArray())
                if (child._go._activeSelf) foreach (var g in ActiveSubtree(child._go)) yield return g;
        }

        static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb._enabled && mb._go.activeInHierarchy;

        internal static void RunStarts()
        {
            foreach (var mb in Behaviours.ToArray())
                if (!mb.started && Runs(mb)) { mb.started = true; Call(mb, Msg.Start); }
        }

        internal static void RunMessage(Msg msg)
        {
            foreach (var mb in Behaviours.ToArray())
                if (mb.started && Runs(mb)) Call(mb, msg);
        }

        // Destroy work ------------------------------------------------------------------------
        internal static void FlushDestroy()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in batch) if (!o.destroyed) DestroyNow(o);
            }
            Object.All.RemoveAll(o => o.destroyed);
            Behaviours.RemoveAll(b => b.destroyed);
            Coroutines.RemoveAll(c => c.done);
        }

        internal static void DestroyNow(Object o)
        {
            switch (o)
            {
                case GameObject go:
                    DestroyTree(go, go.activeInHierarchy);
                    go.transform._parent?._children.Remove(go.transform);
                    go.transform._parent = null;
                    break;
                case Transform t:
                    Debug.LogError($"Can't destroy Transform component of '{t.name}'.");
                    break;
                case Component c:
                    DestroyComponent(c, c._go.activeInHierarchy);
                    c._go.components.Remove(c);
                    break;
                default:
                    o.destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray()) DestroyComponent(c, active);
            foreach (var child in go.transform._children.ToArray()) DestroyTree(child._go, active && child._go._activeSelf);
            go.destroyed = true;
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                if (mb.awoken)
                {
                    if (active && mb._enabled) Call(mb, Msg.OnDisable);
                    Call(mb, Msg.OnDestroy);
                }
            }
            c.destroyed = true;
        }

        // Instantiate -------------------------------------------------------------------------
        static readonly HashSet<Type> CoreTypes = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };
        static readonly Dictionary<Type, FieldInfo[]> CopyFields = new();

        /// <summary>
        /// Every instance field up the hierarchy is copied unless it is marked NonSerialized,
        /// private fields included, and dictionaries and hash sets are copied too. Unity's
        /// Instantiate copies only serialized fields, so private fields without SerializeField
        /// start at their defaults there.
        /// </summary>
        static FieldInfo[] FieldsOf(Type type)
        {
            if (CopyFields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !CoreTypes.Contains(t); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsNotSerialized));
            return CopyFields[type] = list.ToArray();
        }

        internal static T Instantiate<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (!Object.Alive(original)) throw new ArgumentException("nothing to copy: the original is null or destroyed");
            var srcGo = original as GameObject ?? (original as Component)?._go;
            if (srcGo is null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                foreach (var f in FieldsOf(original.GetType())) f.SetValue(copy, CopyValue(f.GetValue(original), null));
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = Shell(srcGo, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && pair.Value is Component to)
                {
                    if (from is Transform ft && to is Transform tt) { tt._localPosition = ft._localPosition; tt._localRotation = ft._localRotation; tt._localScale = ft._localScale; }
                    if (from is Behaviour fb) ((Behaviour)to)._enabled = fb._enabled;
                    to.hideFlags = from.hideFlags;
                    foreach (var f in FieldsOf(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            root.name = srcGo.name + "(Clone)";
            var rt = root.transform;
            if (position.HasValue) { rt._localPosition = position.Value; rt._localRotation = rotation.Value; }
            else if (worldPositionStays) { rt._localPosition = srcGo.transform.position; rt._localRotation = srcGo.transform.rotation; rt._localScale = srcGo.transform.lossyScale; }
            if (parent is not null && Object.Alive(parent))
            {
                rt._parent = parent; parent._children.Add(rt);
                if (position.HasValue) { rt.position = position.Value; rt.rotation = rotation.Value; }
                else if (worldPositionStays) { rt.position = srcGo.transform.position; rt.rotation = srcGo.transform.rotation; rt.localScale = srcGo.transform.lossyScale; }
            }
            bool prefab = parent is not null && parent._go.isPrefab;
            foreach (var g in root.Subtree(true)) g.isPrefab = prefab;
            if (root.activeInHierarchy) ActivityChanged(root, false);
            return (T)map[original];
        }

        static GameObject Shell(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform.GetType()) { isPrefab = true, tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            go._activeSelf = src._activeSelf;
            map[src] = go; map[src.transform] = go.transform;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._go = go; go.components.Add(copy);
                if (copy is MonoBehaviour mb) Behaviours.Add(mb);
                map[c] = copy;
            }
            foreach (var child in src.transform._children)
            {
                var cg = Shell(child._go, map);
                cg.transform._parent = go.transform; go.transform._children.Add(cg.transform);
            }
            return go;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out var r) ? r : o;
                case string or Delegate: return v;
                case Array a:
                    var na = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e) na.SetValue(CopyValue(e, map), i);
                    return na;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) nl.Add(e is Object ? CopyValue(e, map) : e);
                    return nl;
                case ICloneable c: return c.Clone();
                case IEnumerable when v.GetType().IsGenericType && (v.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>) || v.GetType().GetGenericTypeDefinition() == typeof(HashSet<>)):
                    return Activator.CreateInstance(v.GetType(), v);
                default: return v;
            }
        }

        // Coroutines --------------------------------------------------------------------------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!Object.Alive(owner) || !owner._go.activeInHierarchy)
            {
                Debug.LogError($"{owner?.name} is inactive: its coroutine does not start");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Coroutines.Add(co);
            StepCoroutine(co);
            return co;
        }

        static void StopCoroutines(MonoBehaviour mb) { foreach (var co in Coroutines) if (co.owner == (object)mb) co.done = true; }

        static void StepCoroutine(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { Finish(co); return; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (co.done) return;
                if (!moved) { co.stack.Pop(); continue; }
                co.resumeFrame = Time._frame + 1;
                switch (top.Current)
                {
                    case WaitForEndOfFrame: co.endOfFrame = true; return;
                    case WaitForSeconds w: co.resumeTime = Time._time + w.seconds; return;
                    case WaitForSecondsRealtime w: co.resumeRealtime = Time._unscaled + w.waitTime; return;
                    case Coroutine c: co.waitFor = c; return;
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    default: return;
                }
            }
        }

        // A coroutine waiting on a finished one resumes at once.
        static void Finish(Coroutine co)
        {
            co.done = true;
            foreach (var waiter in Coroutines.ToArray())
                if (waiter.waitFor == co && !waiter.done && Object.Alive(waiter.owner) && waiter.owner._go.activeInHierarchy) { waiter.waitFor = null; StepCoroutine(waiter); }
        }

        internal static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in Coroutines.ToArray())
            {
                if (co.done) continue;
                if (!Object.Alive(co.owner) || !co.owner._go.activeInHierarchy) { co.done = true; continue; }
                if (endOfFrame)
                {
                    if (!co.endOfFrame) continue;
                    co.endOfFrame = false;
                }
                else
                {
                    if (co.endOfFrame || Time._frame < co.resumeFrame || Time._time + 1e-5 < co.resumeTime || Time._unscaled + 1e-5 < co.resumeRealtime) continue;
                    if (co.waitFor != null && !co.waitFor.done) continue;
                }
                co.waitFor = null; co.resumeTime = co.resumeRealtime = 0;
                StepCoroutine(co);
            }
        }
    }
}
