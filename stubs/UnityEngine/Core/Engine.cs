// Stand-in for Unity's player loop (host-only API: Engine.Tick/Run), with Time, Debug and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> s_roots = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_enabled = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> s_destroy = new List<(Object, float)>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static long s_sequence;
        private static bool s_sorted = true;

        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static readonly List<string> Log = new List<string>();
        public static bool Echo = true;
        public static IReadOnlyList<GameObject> Roots => s_roots;

        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds - dt * 0.5f; t += dt) Tick(dt);
        }

        public static void Tick(float dt = 0.02f)
        {
            FlushDestroys();
            // Both deltaTime and fixedDeltaTime are overwritten with the scaled frame step on
            // every tick, so a value assigned to Time.fixedDeltaTime lasts only until the next
            // Tick; in Unity fixedDeltaTime keeps its assigned value and is not multiplied by
            // timeScale.
            Time.s_deltaTime = Time.s_fixedDeltaTime = dt * Time.timeScale;
            Time.s_time += dt * Time.timeScale;
            Time.s_unscaledTime += dt;
            Time.s_frameCount++;
            if (!s_sorted)
            {
                s_enabled.Sort((a, b) => a.m_order != b.m_order ? a.m_order.CompareTo(b.m_order) : a.m_sequence.CompareTo(b.m_sequence));
                s_sorted = true;
            }
            var behaviours = s_enabled.ToArray();
            foreach (var b in behaviours)
                if (b.m_enabledState && !b.m_started) { b.m_started = true; Call(b, "Start"); }
            // FixedUpdate runs exactly once per tick, with the tick's own step. Unity runs it zero
            // or more times per frame on its own fixed timestep.
            foreach (var b in behaviours) if (b.m_enabledState) Call(b, "FixedUpdate");
            foreach (var b in behaviours) if (b.m_enabledState) Call(b, "Update");
            foreach (var c in s_coroutines.ToArray()) if (!c.m_done && c.Ready()) Step(c);
            s_coroutines.RemoveAll(c => c.m_done);
            foreach (var b in behaviours) if (b.m_enabledState) Call(b, "LateUpdate");
            FlushDestroys();
        }

        internal static void AddRoot(GameObject go)
        {
            if (go.m_inRoots) return;
            go.m_inRoots = true;
            s_roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            if (!go.m_inRoots) return;
            go.m_inRoots = false;
            s_roots.Remove(go);
        }

        internal static IEnumerable<Component> AllComponents(bool includeInactive) =>
            s_roots.ToArray().SelectMany(r => r.Descendants(includeInactive)).SelectMany(g => g.m_components.ToArray());

        internal static void Activate(GameObject go)
        {
            foreach (var g in go.Descendants(false).ToArray())
                foreach (var b in g.m_components.OfType<MonoBehaviour>().ToArray())
                    if (g.activeInHierarchy && !b.m_destroyed) Wake(b);
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                Call(b, "Awake");
            }
            if (b.m_enabled && !b.m_destroyed && b.m_gameObject.activeInHierarchy) SetEnabledState(b, true);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var g in go.Descendants(true).ToArray())
                foreach (var b in g.m_components.OfType<MonoBehaviour>().ToArray())
                    SetEnabledState(b, false);
            s_coroutines.ForEach(c => { if (!c.m_owner.m_gameObject.activeInHierarchy) c.m_done = true; });
        }

        internal static void SetEnabledState(MonoBehaviour b, bool value)
        {
            if (b.m_enabledState == value) return;
            b.m_enabledState = value;
            if (value)
            {
                if (b.m_order == int.MinValue)
                    b.m_order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
                b.m_sequence = ++s_sequence;
                s_enabled.Add(b);
                s_sorted = false;
                Call(b, "OnEnable");
            }
            else
            {
                s_enabled.Remove(b);
                Call(b, "OnDisable");
            }
        }

        internal static void DestroyLater(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            s_destroy.Add((obj, Time.s_time + t));
        }

        private static void FlushDestroys()
        {
            var due = s_destroy.Where(d => d.at <= Time.s_time).ToList();
            s_destroy.RemoveAll(d => d.at <= Time.s_time);
            foreach (var d in due) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var all = go.Descendants(true).ToArray();
                    foreach (var g in all)
                        foreach (var b in g.m_components.OfType<MonoBehaviour>().ToArray()) SetEnabledState(b, false);
                    foreach (var g in all)
                        foreach (var b in g.m_components.OfType<MonoBehaviour>().ToArray()) if (b.m_awoken) Call(b, "OnDestroy");
                    go.transform.Detach();
                    foreach (var g in all)
                    {
                        foreach (var c in g.m_components) Forget(c);
                        g.m_destroyed = true;
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component component:
                    if (component is MonoBehaviour mb)
                    {
                        SetEnabledState(mb, false);
                        if (mb.m_awoken) Call(mb, "OnDestroy");
                    }
                    component.m_gameObject?.m_components.Remove(component);
                    Forget(component);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        private static void Forget(Component c)
        {
            c.m_destroyed = true;
            if (c is Collider collider) Physics.s_colliders.Remove(collider);
            if (c is MonoBehaviour mb)
                s_coroutines.ForEach(co => { if (co.m_owner == mb) co.m_done = true; });
        }

        private static MethodInfo Message(Type type, string name)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return s_messages[(type, name)] = m;
            }
        }

        internal static void Call(MonoBehaviour b, string name)
        {
            var method = Message(b.GetType(), name);
            if (method == null || b.m_destroyed) return;
            try
            {
                var result = method.Invoke(b, null);
                if (result is IEnumerator routine) StartCoroutine(b, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            if (!owner.m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                c.m_done = true;
                return c;
            }
            s_coroutines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            c.m_wait = null;
            c.m_frame = Time.s_frameCount;
            try
            {
                while (c.m_stack.Count > 0 && !c.m_done)
                {
                    var top = c.m_stack.Peek();
                    if (!top.MoveNext()) { c.m_stack.Pop(); continue; }
                    switch (top.Current)
                    {
                        case IEnumerator nested: c.m_stack.Push(nested); continue;
                        case WaitForSeconds w: c.m_wait = w; c.m_resumeAt = Time.s_time + w.m_Seconds; return;
                        case null: c.m_wait = c; return;
                        // Any other yielded object resumes on the next tick whatever its kind,
                        // whereas Unity gives instructions such as WaitForFixedUpdate and
                        // WaitForEndOfFrame their own points in the frame.
                        default: c.m_wait = top.Current; return;
                    }
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            c.m_done = true;
        }

        internal static void Report(string line)
        {
            Log.Add(line);
            if (Echo) Console.WriteLine(line);
        }
    }

    public static class Time
    {
        internal static float s_time, s_deltaTime = 0.02f, s_fixedDeltaTime = 0.02f, s_unscaledTime;
        internal static int s_frameCount;
        public static float time => s_time;
        public static float deltaTime => s_deltaTime;
        public static float fixedDeltaTime { get => s_fixedDeltaTime; set => s_fixedDeltaTime = value; }
        /// <summary>
        /// This advances by the unscaled tick steps passed to Tick, not by wall-clock time as in
        /// Unity.
        /// </summary>
        public static float realtimeSinceStartup => s_unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_frameCount;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_resumeAt;
        internal int m_frame;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal bool Ready() => m_frame < Time.s_frameCount && m_wait switch
        {
            WaitForSeconds _ => Time.s_time >= m_resumeAt - 1e-5f,
            Coroutine other when other != this => other.m_done,
            _ => true
        };
    }

    public static class Debug
    {
        public static void LogError(object message) => Engine.Report("[Error  :   Unity] " + message);
        public static void LogException(Exception exception)
        {
            Engine.Exceptions.Add(exception);
            Engine.Report("[Error  :   Unity] " + exception);
        }
    }
}
