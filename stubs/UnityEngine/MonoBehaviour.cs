// Stand-in for UnityEngine.MonoBehaviour, coroutines, yield instructions and Time (UnityEngine.CoreModule), plus the
// frame step that host/ and tests call (EngineLoop: not a Unity type; it plays the engine's player loop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour
    {
        internal bool m_awoken, m_started, m_enabledCalled;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        internal sealed class Hooks
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnGUI;
        }
        static readonly Dictionary<Type, Hooks> s_hooks = new Dictionary<Type, Hooks>();
        internal Hooks hooks
        {
            get
            {
                var t = GetType();
                lock (s_hooks)
                {
                    if (s_hooks.TryGetValue(t, out var h)) return h;
                    h = new Hooks
                    {
                        Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"), Update = Find(t, "Update"),
                        LateUpdate = Find(t, "LateUpdate"), FixedUpdate = Find(t, "FixedUpdate"), OnDisable = Find(t, "OnDisable"),
                        OnDestroy = Find(t, "OnDestroy"), OnGUI = Find(t, "OnGUI"),
                    };
                    return s_hooks[t] = h;
                }
            }
        }
        internal static MethodInfo Find(Type t, string name, int args = 0)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == args && !m.IsGenericMethodDefinition) return m;
            return null;
        }
        internal object Call(MethodInfo m, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
            catch (Exception e) { Debug.LogException(e, this); }
            return null;
        }
        internal void CallByName(string name, object arg)
        {
            var m = arg == null ? Find(GetType(), name, 0) ?? Find(GetType(), name, 1) : Find(GetType(), name, 1) ?? Find(GetType(), name, 0);
            if (m == null) return;
            Call(m, m.GetParameters().Length == 1 ? new[] { arg } : new object[0]);
        }

        internal void Activate()
        {
            if (!m_alive) return;
            if (!m_awoken) { m_awoken = true; EngineLoop.Track(this); Call(hooks.Awake); }
            if (m_alive && enabled && !m_enabledCalled && gameObject.activeInHierarchy) { m_enabledCalled = true; Call(hooks.OnEnable); }
        }
        internal void Deactivate()
        {
            StopAllCoroutines();
            if (m_enabledCalled) { m_enabledCalled = false; Call(hooks.OnDisable); }
        }
        internal void EnabledChanged(bool value)
        {
            if (value) Activate();
            else if (m_enabledCalled) { m_enabledCalled = false; Call(hooks.OnDisable); }
        }
        internal void Teardown()
        {
            if (!m_alive) return;
            m_dying = true;
            StopAllCoroutines();
            CancelInvoke();
            if (m_enabledCalled) { m_enabledCalled = false; Call(hooks.OnDisable); }
            if (m_awoken) { m_awoken = false; Call(hooks.OnDestroy); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            EngineLoop.s_coroutines.Add(c);
            c.Advance();
            return c;
        }
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Find(GetType(), methodName, value == null ? 0 : 1);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, value == null ? new object[0] : new[] { value }));
        }
        public void StopCoroutine(Coroutine routine) { routine?.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in m_coroutines.ToArray()) if (c.m_root == routine) c.Stop(); }
        /// <summary>
        /// The body is empty in this stub, so naming a method stops nothing. In Unity, this
        /// overload stops the coroutines that were started on this behaviour with StartCoroutine
        /// under that method name.
        /// </summary>
        public void StopCoroutine(string methodName) { }
        public void StopAllCoroutines() { foreach (var c in m_coroutines.ToArray()) c.Stop(); }

        public void Invoke(string methodName, float time) { EngineLoop.s_invokes.Add(new EngineLoop.Invocation { owner = this, method = methodName, due = Time.time + time, rate = -1 }); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { EngineLoop.s_invokes.Add(new EngineLoop.Invocation { owner = this, method = methodName, due = Time.time + time, rate = repeatRate }); }
        public void CancelInvoke() { EngineLoop.s_invokes.RemoveAll(i => i.owner == (object)this); }
        public void CancelInvoke(string methodName) { EngineLoop.s_invokes.RemoveAll(i => i.owner == (object)this && i.method == methodName); }
        public bool IsInvoking() { return EngineLoop.s_invokes.Any(i => i.owner == (object)this); }
        public bool IsInvoking(string methodName) { return EngineLoop.s_invokes.Any(i => i.owner == (object)this && i.method == methodName); }

        public static void print(object message) { Debug.Log(message); }
    }

    public partial class YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
    public partial class WaitForSeconds { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting { get { if (m_until < 0) m_until = Time.realtimeSinceStartup + waitTime; if (Time.realtimeSinceStartup < m_until) return true; m_until = -1; return false; } }
    }
    public partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_pred;
        public WaitUntil(Func<bool> predicate) { m_pred = predicate; }
        public override bool keepWaiting => !m_pred();
    }
    public partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_pred;
        public WaitWhile(Func<bool> predicate) { m_pred = predicate; }
        public override bool keepWaiting => m_pred();
    }

    public partial class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_until;
        internal int m_readyFrame;
        internal bool m_done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_root = routine; m_stack.Push(routine); }

        internal void Stop() { m_done = true; m_owner.m_coroutines.Remove(this); }

        internal bool Ready(int phase)
        {
            if (m_done) return false;
            switch (m_wait)
            {
                case WaitForEndOfFrame _: return phase == 2;
                case WaitForFixedUpdate _: return phase == 1;
                case WaitForSeconds _: return phase == 0 && Time.frameCount >= m_readyFrame && Time.time >= m_until;
                case Coroutine c: return phase == 0 && Time.frameCount >= m_readyFrame && c.m_done;
                case CustomYieldInstruction y: return phase == 0 && Time.frameCount >= m_readyFrame && !y.keepWaiting;
                default: return phase == 0 && Time.frameCount >= m_readyFrame;
            }
        }

        internal void Advance()
        {
            while (!m_done)
            {
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, m_owner); Stop(); return; }
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator nested && !(cur is CustomYieldInstruction)) { m_stack.Push(nested); continue; }
                m_wait = cur;
                if (cur is WaitForSeconds w) m_until = Time.time + w.m_Seconds;
                m_readyFrame = Time.frameCount + 1;
                return;
            }
        }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// In this stub, isDone is always true and progress is always 1. In Unity, isDone stays
        /// false and progress climbs toward 1 until the operation finishes.
        /// </summary>
        public bool isDone => true;
        public float progress => 1f;
        public int priority { get; set; }
        /// <summary>
        /// In this stub, a handler runs at once as it is added and is never kept, and removing a
        /// handler does nothing. In Unity, a handler added to an operation that is still running is
        /// stored and called when the operation completes.
        /// </summary>
        public event Action<AsyncOperation> completed { add { value?.Invoke(this); } remove { } }
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// In this stub, this value grows only by the dt passed to EngineLoop.Step. In Unity, it
        /// follows the wall clock whatever the frame timing.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static bool inFixedTimeStep { get; internal set; }
    }

    // The engine's player loop, stepped by host/ and tests: EngineLoop.Step(dt) runs one frame.
    public static class EngineLoop
    {
        internal sealed class Invocation { public MonoBehaviour owner; public string method; public float due, rate; }
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> s_invokes = new List<Invocation>();
        static readonly List<KeyValuePair<Object, float>> s_destroy = new List<KeyValuePair<Object, float>>();

        internal static void Track(MonoBehaviour mb) { s_behaviours.Add(mb); }
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        static int Order(Type t)
        {
            if (!s_order.TryGetValue(t, out var o)) s_order[t] = o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
            return o;
        }
        internal static void ScheduleDestroy(Object obj, float t) { s_destroy.Add(new KeyValuePair<Object, float>(obj, Time.time + Mathf.Max(0, t))); }

        public static void Run(int frames, float dt = 1f / 60f) { for (int i = 0; i < frames; i++) Step(dt); }

        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            s_behaviours.RemoveAll(b => !b.m_alive || !b.m_awoken);
            var snapshot = s_behaviours.OrderBy(b => Order(b.GetType())).ToArray();

            foreach (var b in snapshot)
                if (!b.m_started && b.m_alive && b.isActiveAndEnabled) { b.m_started = true; var r = b.Call(b.hooks.Start) as IEnumerator; if (r != null && b.isActiveAndEnabled) b.StartCoroutine(r); }

            var frameDelta = Time.deltaTime;
            // Each Step runs exactly one fixed step, whatever dt is. For example, Step(0.1f) still
            // adds only 0.02 to fixedTime. Unity instead runs zero or more FixedUpdate passes per
            // frame, as many as the accumulated time calls for.
            Time.deltaTime = Time.fixedDeltaTime; Time.fixedTime += Time.fixedDeltaTime; Time.inFixedTimeStep = true;
            foreach (var b in snapshot) if (b.m_started && b.hooks.FixedUpdate != null && b.isActiveAndEnabled) b.Call(b.hooks.FixedUpdate);
            Physics.StepBodies(Time.fixedDeltaTime);
            RunCoroutines(1);
            Time.inFixedTimeStep = false; Time.deltaTime = frameDelta;

            foreach (var b in snapshot) if (b.m_started && b.hooks.Update != null && b.isActiveAndEnabled) b.Call(b.hooks.Update);

            foreach (var inv in s_invokes.ToArray())
            {
                if (inv.due > Time.time || !s_invokes.Contains(inv)) continue;
                if (!inv.owner.m_alive) { s_invokes.Remove(inv); continue; }
                if (inv.rate > 0) inv.due += inv.rate; else s_invokes.Remove(inv);
                var m = MonoBehaviour.Find(inv.owner.GetType(), inv.method);
                if (m != null) inv.owner.Call(m); else Debug.LogError("Trying to Invoke method: " + inv.owner.GetType().Name + "." + inv.method + " couldn't be called.");
            }
            RunCoroutines(0);

            foreach (var b in snapshot) if (b.m_started && b.hooks.LateUpdate != null && b.isActiveAndEnabled) b.Call(b.hooks.LateUpdate);
            RunCoroutines(2);

            var due = s_destroy.Where(kv => kv.Value <= Time.time).ToList();
            foreach (var kv in due) s_destroy.Remove(kv);
            foreach (var kv in due) Object.DestroyNow(kv.Key);
        }

        static void RunCoroutines(int phase)
        {
            s_coroutines.RemoveAll(c => c.m_done);
            foreach (var c in s_coroutines.ToArray())
                if (c.m_owner.m_alive && c.Ready(phase)) c.Advance();
        }
    }
}
