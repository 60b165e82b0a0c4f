// Stand-in for Unity's player loop (not Unity's code): the frame loop, Time, coroutines, AsyncOperation,
// the main thread's SynchronizationContext and scene loading; the host drives it through Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Time also has timeScale, unscaledTime and maximumDeltaTime; none exist here, so
    /// WaitForSeconds and deltaTime always follow real time.
    /// </summary>
    public static class Time
    {
        static float s_Time;
        public static float time { get { Host.CheckMainThread("get_time"); return s_Time; } internal set => s_Time = value; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>What the host does: resets the world, loads a scene, runs frames.</summary>
    public static class Host
    {
        internal static Thread mainThread;
        static MainThreadContext context;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static TimeSpan lastFrame, startTime;
        static bool firstSceneLoaded;
        static List<MethodInfo> initializers;

        internal static bool OnMainThread => Thread.CurrentThread == mainThread;

        /// <summary>Unity's API throws when a script calls it from another thread.</summary>
        internal static void CheckMainThread(string member)
        {
            if (mainThread != null && !OnMainThread)
                throw new UnityException(member + " can only be called from the main thread.");
        }

        /// <summary>A fresh empty world on the calling thread, which becomes the main thread.</summary>
        public static void Reset()
        {
            foreach (var go in World.objects) go.destroyed = true;
            World.objects.Clear();
            World.behaviours.Clear();
            World.destroyQueue.Clear();
            Resources.registry.Clear();
            Time.time = Time.deltaTime = 0;
            Time.frameCount = 0;
            lastFrame = startTime = clock.Elapsed;
            firstSceneLoaded = false;
            mainThread = Thread.CurrentThread;
            context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            Application.isPlaying = true;
        }

        /// <summary>Creates objects as assets (prefabs): they get no messages and are not in the scene.</summary>
        public static void Assets(Action build)
        {
            World.buildingAssets++;
            try { build(); }
            finally { World.buildingAssets--; }
        }

        /// <summary>Builds a scene as its scene file would, then wakes it as Unity does after loading it; a Single load first destroys what is not kept with DontDestroyOnLoad.</summary>
        public static void LoadScene(string name, Action build, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var go in World.objects.Where(g => g.live && g.transform.parent == null && !g.dontDestroy).ToList())
                    World.DestroyNow(go);
            var existing = new HashSet<GameObject>(World.objects);
            World.deferWake++;
            try { build(); }
            finally { World.deferWake--; }
            foreach (var go in World.objects.Where(g => !existing.Contains(g) && g.transform.parent == null).ToList())
                World.Wake(go, null);
            SceneManager.RaiseLoaded(new Scene(), mode);
            if (firstSceneLoaded) return;
            firstSceneLoaded = true;
            // Every method marked with RuntimeInitializeOnLoadMethodAttribute runs here, after the
            // first scene loaded since Reset is built and woken, whatever its load type: Unity
            // runs BeforeSceneLoad and the earlier types before the scene loads and only the
            // default AfterSceneLoad ones afterwards.
            initializers = initializers ?? AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine"))
                .SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))).ToList();
            foreach (var m in initializers)
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        /// <summary>Runs one frame, paced by Application.targetFrameRate, on the calling thread, which is the main thread from then on.</summary>
        public static void Frame()
        {
            if (Application.targetFrameRate > 0)
            {
                var wait = lastFrame + TimeSpan.FromSeconds(1.0 / Application.targetFrameRate) - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(context);
            var now = clock.Elapsed;
            // Real elapsed time with no upper limit: Unity caps deltaTime at
            // Time.maximumDeltaTime, a third of a second by default, so a long stall here yields a
            // larger step than Unity would give.
            Time.deltaTime = (float)(now - lastFrame).TotalSeconds;
            lastFrame = now;
            Time.time = (float)(now - startTime).TotalSeconds;
            Time.frameCount++;
            context.RunPending();
            foreach (var mb in World.Running())
                if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; Messages.Call(mb, "Start"); }
            // No FixedUpdate is sent, while Unity calls it on each fixed physics step before
            // Update; nor is OnGUI or any per-frame message other than Start, Update and
            // LateUpdate.
            foreach (var mb in World.Running()) if (mb.started && mb.isActiveAndEnabled) Messages.Call(mb, "Update");
            foreach (var mb in World.Running())
                foreach (var co in mb.coroutines.ToList()) co.Tick();
            foreach (var mb in World.Running()) if (mb.started && mb.isActiveAndEnabled) Messages.Call(mb, "LateUpdate");
            var queue = World.destroyQueue.ToList();
            World.destroyQueue.Clear();
            queue.ForEach(World.DestroyNow);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>Runs frames until done() holds or the time is up; tells whether it held.</summary>
        public static bool RunUntil(Func<bool> done, float timeoutSeconds)
        {
            var end = clock.Elapsed + TimeSpan.FromSeconds(timeoutSeconds);
            while (!done())
            {
                if (clock.Elapsed > end) return false;
                Frame();
            }
            return true;
        }

        /// <summary>Sends a message such as OnApplicationPause or OnApplicationFocus to every behaviour.</summary>
        public static void SendToAll(string message, params object[] args)
        {
            foreach (var mb in World.Running()) Messages.Call(mb, message, args);
        }

        internal static void Post(Action action) => context.Post(_ => action(), null);
    }

    /// <summary>The main thread's context: Post runs on the next frame, Send at once on the main thread.</summary>
    sealed class MainThreadContext : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue) queue.Enqueue((d, state));
        }
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Host.OnMainThread)
            {
                d(state);
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } catch (Exception e) { error = e; } finally { done.Set(); } }, state);
                done.Wait();
            }
            if (error != null) throw new TargetInvocationException(error);
        }

        internal void RunPending()
        {
            int count;
            lock (queue) count = queue.Count;
            for (int i = 0; i < count; i++)
            {
                (SendOrPostCallback d, object state) item;
                lock (queue) item = queue.Dequeue();
                try { item.d(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>The scene's objects and behaviours, and the lifecycle messages that follow their state.</summary>
    static class World
    {
        internal static int buildingAssets, deferWake;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> destroyQueue = new List<Object>();

        internal static void Track(GameObject go) => objects.Add(go);
        internal static IEnumerable<GameObject> AllLive() => objects.Where(g => g.live).ToList();
        internal static List<MonoBehaviour> Running() => behaviours.Where(b => !b.destroyed).ToList();

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                behaviours.Add(mb);
                Messages.Call(mb, "Awake");
            }
            if (mb.enabled && mb.gameObject.activeInHierarchy) Messages.Call(mb, "OnEnable");
        }
        static void Deactivate(MonoBehaviour mb)
        {
            if (mb.awoken && mb.enabled) Messages.Call(mb, "OnDisable");
            mb.StopAllCoroutines();
        }

        /// <summary>Awakes the given components, or the whole active hierarchy, of a live object.</summary>
        internal static void Wake(GameObject go, IEnumerable<Component> only)
        {
            if (deferWake > 0 || !go.live || !go.activeInHierarchy) return;
            var list = only != null ? only.OfType<MonoBehaviour>() :
                go.transform.SelfAndDescendants().Where(t => t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<MonoBehaviour>());
            foreach (var mb in list.ToList().Where(m => !m.awoken)) Activate(mb);
        }

        internal static void AfterActivityChange(GameObject go, List<GameObject> before)
        {
            if (deferWake > 0 || !go.live) return;
            var after = go.transform.SelfAndDescendants().Select(t => t.gameObject).Where(g => g.activeInHierarchy).ToList();
            foreach (var g in before.Except(after)) g.components.OfType<MonoBehaviour>().ToList().ForEach(Deactivate);
            foreach (var g in after.Except(before)) g.components.OfType<MonoBehaviour>().ToList().ForEach(Activate);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                var tree = go.transform.SelfAndDescendants().Select(t => t.gameObject).ToList();
                foreach (var g in tree.Where(g => g.activeInHierarchy && g.live)) g.components.OfType<MonoBehaviour>().ToList().ForEach(Deactivate);
                foreach (var mb in tree.SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(m => m.awoken).ToList())
                    Messages.Call(mb, "OnDestroy");
                go.transform.m_Parent?.children.Remove(go.transform);
                foreach (var g in tree)
                {
                    g.components.ForEach(c => c.destroyed = true);
                    g.destroyed = true;
                    objects.Remove(g);
                }
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (c.gameObject.activeInHierarchy) Deactivate(mb);
                    if (mb.awoken) Messages.Call(mb, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    /// <summary>Runs at once to its first yield, then resumes after Update on the frames its yield allows.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        object waitFor;
        float resumeAt;
        int startFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Step()
        {
            try
            {
                if (!routine.MoveNext())
                {
                    Stop();
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e, owner);
                Stop();
                return;
            }
            waitFor = routine.Current;
            startFrame = Time.frameCount;
            if (waitFor is WaitForSeconds w) resumeAt = Time.time + w.seconds;
            else if (waitFor is IEnumerator nested && !(waitFor is CustomYieldInstruction)) waitFor = owner.StartCoroutine(nested);
        }

        internal void Tick()
        {
            if (done) return;
            bool ready;
            switch (waitFor)
            {
                case WaitForSeconds _: ready = Time.time >= resumeAt; break;
                case Coroutine c: ready = c.done; break;
                case CustomYieldInstruction y: ready = !y.keepWaiting; break;
                case AsyncOperation op: ready = op.isDone; break;
                default: ready = Time.frameCount > startFrame; break;
            }
            if (ready) Step();
        }

        internal void Stop()
        {
            done = true;
            owner.coroutines.Remove(this);
        }
    }

    /// <summary>
    /// Unlike Unity's AsyncOperation, there is no progress, priority or allowSceneActivation;
    /// isDone simply turns true with no intermediate state.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_Done;
        bool m_Raised;
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_Done;
        /// <summary>Raised on the main thread; a handler added after that runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (m_Raised) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        internal void SetDone() => m_Done = true;
        internal void RaiseCompleted()
        {
            m_Done = true;
            m_Raised = true;
            var handlers = m_Completed;
            m_Completed = null;
            handlers?.Invoke(this);
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    /// <summary>
    /// Unlike Unity's Scene, this carries no name, path, build index or handle, so sceneLoaded
    /// handlers receive the same empty value for every load.
    /// </summary>
    public struct Scene { }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
    }
}
