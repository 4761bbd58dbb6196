// Stand-in for Unity's player loop: Time, coroutines and yield instructions, and EngineLoop (stand-in only),
// which the host calls to run start-up hooks and advance frames: Start, Update, coroutines, LateUpdate, then destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Advances only by the deltas passed to EngineLoop.Tick, not with the wall clock as
        /// Unity's does, so a WaitForSecondsRealtime also waits on ticked time here.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Returns the raw deltaTime with no smoothing across frames, unlike Unity, which smooths
        /// it.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        /// <summary>
        /// Widens the float time, so it carries only float precision, unlike Unity's
        /// double-precision clock.
        /// </summary>
        public static double timeAsDouble => time;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float resumeAt;
        internal bool done;
        internal int frame;
        internal List<Coroutine> waiters;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// No end-of-frame phase exists here: Advance treats this like any value it does not recognise,
    /// so the coroutine resumes at the next frame's coroutine step, after Update. Unity resumes it
    /// at the end of the current frame.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// No fixed-update step exists here: the coroutine resumes at the next frame's coroutine step,
    /// after Update. Unity resumes it after the next FixedUpdate.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float? until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until == null) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = null;
                return false;
            }
        }
        public override void Reset() { until = null; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    /// <summary>Stand-in only: the frame loop the host drives.</summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static int? pendingScene;
        private static bool ticking;

        /// <summary>Called by SceneManager.LoadScene after every object (bar DontDestroyOnLoad ones) is destroyed.</summary>
        public static Action SceneLoader;
        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>Exceptions thrown by game callbacks; each is also logged, and the frame goes on as in Unity.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] static method in Unity's order.
        /// If loadScene is given it runs between BeforeSceneLoad and AfterSceneLoad.</summary>
        public static void RunInitializers(Action loadScene = null)
        {
            var found = new List<(RuntimeInitializeLoadType type, MethodInfo method)>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = asm.GetName().Name ?? "";
                if (n.StartsWith("System") || n.StartsWith("Microsoft") || n == "netstandard" || n == "mscorlib") continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) found.Add((a.LoadType, m));
                    }
            }
            for (var type = RuntimeInitializeLoadType.SubsystemRegistration; type <= RuntimeInitializeLoadType.AfterSceneLoad; type++)
            {
                if (type == RuntimeInitializeLoadType.AfterSceneLoad && loadScene != null) Guard(loadScene);
                foreach (var (t, m) in found)
                    if (t == type) Guard(() => m.Invoke(null, null));
            }
        }

        /// <summary>Advances one frame of dt real seconds.</summary>
        public static void Tick(float deltaSeconds)
        {
            ticking = true;
            try
            {
                Time.frameCount++;
                Time.unscaledDeltaTime = deltaSeconds;
                Time.unscaledTime += deltaSeconds;
                Time.realtimeSinceStartup += deltaSeconds;
                // deltaTime is not capped, unlike Unity, where Time.maximumDeltaTime limits it; a
                // single long tick therefore gives a large scaled step.
                Time.deltaTime = deltaSeconds * Time.timeScale;
                Time.time += Time.deltaTime;
                Time.timeSinceLevelLoad += Time.deltaTime;

                var snapshot = behaviours.ToArray();
                foreach (var mb in snapshot)
                    if (!mb.destroyed && !mb.started && mb.awoken && mb.isActiveAndEnabled)
                    {
                        mb.started = true;
                        Send(mb, "Start");
                    }
                // No FixedUpdate messages are ever sent, and there is no physics step, unlike
                // Unity, which runs FixedUpdate on its fixed timestep before Update.
                foreach (var mb in snapshot)
                    if (mb.started && mb.isActiveAndEnabled) Send(mb, "Update");
                StepCoroutines();
                foreach (var mb in snapshot)
                    if (mb.started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
                ProcessDestroys();
                if (pendingScene is int scene) { pendingScene = null; LoadSceneNow(scene); }
            }
            finally { ticking = false; }
        }

        /// <summary>Every live component of type T (or GameObject), inactive ones too unless asked otherwise.</summary>
        public static List<T> All<T>(bool includeInactive = true)
        {
            var list = new List<T>();
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.components) if (!c.destroyed && c is T t) list.Add(t);
            }
            return list;
        }

        /// <summary>Every live GameObject without a parent.</summary>
        public static List<GameObject> Roots() => objects.FindAll(go => !go.destroyed && go.transform.parent == null);

        /// <summary>Destroys everything at once and resets the clock (for a fresh start in one process).</summary>
        public static void Reset()
        {
            foreach (var go in Roots()) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); doomed.Clear();
            pendingScene = null; QuitRequested = false; Exceptions.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = Time.timeSinceLevelLoad = 0f;
            Time.frameCount = 0; Time.timeScale = 1f;
        }

        internal static List<T> Find<T>(bool includeInactive) where T : Object => All<T>(includeInactive);

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Added(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            if (!mb.gameObject.activeInHierarchy) return;
            mb.awoken = true;
            Send(mb, "Awake");
            if (mb.enabled && !mb.destroyed && !mb.onEnabledCalled && mb.gameObject.activeInHierarchy) { mb.onEnabledCalled = true; Send(mb, "OnEnable"); }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.destroyed || mb.gameObject == null || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled && !mb.onEnabledCalled)
            {
                if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
                mb.onEnabledCalled = true;
                Send(mb, "OnEnable");
            }
            else if (!mb.enabled && mb.onEnabledCalled) { mb.onEnabledCalled = false; Send(mb, "OnDisable"); }
        }

        /// <summary>go's activeInHierarchy has just changed: it and every descendant that follows it get the messages.</summary>
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (nowActive)
                {
                    if (go.activeInHierarchy && !mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
                    if (go.activeInHierarchy && mb.enabled && !mb.onEnabledCalled) { mb.onEnabledCalled = true; Send(mb, "OnEnable"); }
                }
                else
                {
                    if (mb.onEnabledCalled) { mb.onEnabledCalled = false; Send(mb, "OnDisable"); }
                    StopAllCoroutines(mb);
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if ((object)obj == null || obj.destroyed) return;
            doomed.Add((obj, Time.time + Math.Max(0f, t)));
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                Gather(go, all);
                foreach (var g in all)
                    foreach (var c in g.components.ToArray())
                        if (c is MonoBehaviour mb && mb.onEnabledCalled) { mb.onEnabledCalled = false; Send(mb, "OnDisable"); }
                foreach (var g in all)
                    foreach (var c in g.components.ToArray())
                        if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Send(mb, "OnDestroy");
                go.transform.parentTransform?.children.Remove(go.transform);
                go.transform.parentTransform = null;
                foreach (var g in all)
                {
                    foreach (var c in g.components) Forget(c);
                    g.destroyed = true;
                    objects.Remove(g);
                }
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Can't destroy Transform component of " + c.name); return; }
                if (c is MonoBehaviour mb)
                {
                    if (mb.onEnabledCalled) { mb.onEnabledCalled = false; Send(mb, "OnDisable"); }
                    if (mb.awoken) Send(mb, "OnDestroy");
                }
                c.gameObject?.components.Remove(c);
                Forget(c);
            }
            else obj.destroyed = true;
        }

        private static void Gather(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.transform.children) Gather(child.gameObject, into);
        }

        private static void Forget(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb) { behaviours.Remove(mb); StopAllCoroutines(mb); }
        }

        private static void ProcessDestroys()
        {
            if (doomed.Count == 0) return;
            var due = doomed.FindAll(d => d.at <= Time.time);
            doomed.RemoveAll(d => d.at <= Time.time);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        internal static void RequestScene(int buildIndex)
        {
            // Called outside a Tick, this loads the scene at once; during a Tick, the load is put
            // off to the end of that Tick. Unity's SceneManager.LoadScene instead finishes loading
            // in the next frame.
            if (ticking) pendingScene = buildIndex;
            else LoadSceneNow(buildIndex);
        }

        private static void LoadSceneNow(int buildIndex)
        {
            foreach (var go in Roots()) if (!go.keepOnLoad) DestroyNow(go);
            doomed.RemoveAll(d => d.obj.destroyed);
            SceneManager.SetActive(buildIndex);
            Time.timeSinceLevelLoad = 0f;
            if (SceneLoader != null) Guard(SceneLoader);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, root = routine, frame = Time.frameCount };
            co.stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co) { if (co != null) co.done = true; }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in coroutines) if (co.owner == (object)owner && co.root == routine) co.done = true;
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines) if (co.owner == (object)owner) co.done = true;
        }

        private static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { Finish(co); return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(e); Finish(co); return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case CustomYieldInstruction custom:
                        if (!custom.keepWaiting) continue;
                        co.wait = custom;
                        return;
                    case IEnumerator inner:
                        co.stack.Push(inner);
                        continue;
                    case Coroutine other:
                        if (other.done) continue;
                        (other.waiters ??= new List<Coroutine>()).Add(co);
                        co.wait = other;
                        return;
                    case WaitForSeconds seconds:
                        co.resumeAt = Time.time + seconds.seconds;
                        co.wait = seconds;
                        return;
                    default:
                        co.wait = y;
                        return;
                }
            }
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            if (co.waiters == null) return;
            foreach (var w in co.waiters)
                if (!w.done && w.wait == co)
                {
                    w.wait = null;
                    w.frame = Time.frameCount;
                    Advance(w);
                }
            co.waiters = null;
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.wait)
            {
                case WaitForSeconds _: return Time.time >= co.resumeAt;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                case Coroutine other: return other.done;
                default: return true;
            }
        }

        private static void StepCoroutines()
        {
            int count = coroutines.Count;
            for (int i = 0; i < count && i < coroutines.Count; i++)
            {
                var co = coroutines[i];
                if (co.done || co.frame == Time.frameCount) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                bool ready;
                try { ready = Ready(co); }
                catch (Exception e) { Report(e); co.done = true; continue; }
                if (!ready) continue;
                co.frame = Time.frameCount;
                co.wait = null;
                Advance(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // ---- messages ----

        private static void Send(MonoBehaviour mb, string message)
        {
            var type = mb.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (method != null) break;
                }
                messages[(type, message)] = method;
            }
            if (method == null) return;
            object result = null;
            try { result = method.Invoke(mb, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            if (result is IEnumerator routine && !mb.destroyed && mb.gameObject.activeInHierarchy) StartCoroutine(mb, routine);
        }

        private static void Guard(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            catch (Exception e) { Report(e); }
        }

        private static void Report(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogError(e.ToString());
        }
    }
}
