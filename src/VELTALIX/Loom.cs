/*
 * Lets code on any thread schedule work to run inside Unity's main-thread Update, either at once
 * or after a delay, and runs background work on the .NET thread pool with a cap on how many
 * actions run together. One Loom component on a persistent GameObject owns two lock-guarded
 * queues. QueueOnMainThread adds to them from any thread, and Update takes the due items out under
 * the lock and runs them outside it. Each queued item records the caller's stack when it is
 * created, so delayed actions can be logged with where they were queued from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// 在多个线程中排队并在unity线程/可能在.NET 2.0中运行的actions，在后台运行线程上运行操作
/// <para>线程中对Unity API的调用会报错：can only be called from the main thread</para>
/// </summary>
namespace VELTALIX
{
    public class Loom : MonoBehaviour
    {
        public class DelayedQueueItem
        {
            public float time;
            public Action action;
            /// <summary>
            /// Text of the frames that led to the queue call, printed when a delayed item runs.
            /// </summary>
            public readonly StringBuilder trace;

            public DelayedQueueItem()
            {
                // File and line data are requested only in debug builds; elsewhere the file part
                // reads "null" and the line is 0.
                var stackTrace = new StackTrace(isDebugBuild);
                trace = new StringBuilder();
                // Walks from the outermost frame inward and inserts each frame at the front, so
                // the text lists the innermost caller first. Leading System frames are skipped,
                // and the walk stops at Loom's QueueOnMainThread frame.
                for (var i = stackTrace.FrameCount - 1; i >= 0; i--)
                {
                    var frame = stackTrace.GetFrame(i);
                    var method = frame.GetMethod();

                    var fileName = frame.GetFileName();
                    // Paths under the working directory are made relative; only backslash
                    // separators match the prefix.
                    fileName = fileName == null ? "null" : fileName.Replace(Environment.CurrentDirectory + "\\", "");

                    var type = method.DeclaringType;

                    var declaringNamespace = type == null ? null : type.Namespace;

                    // Frames are skipped only while the text is still empty, so System frames
                    // further in are kept.
                    if (this.trace.Length == 0 && declaringNamespace != null && declaringNamespace.StartsWith("System"))
                        continue;

                    if (type == typeof(Loom) && method.Name == nameof(QueueOnMainThread))
                        break;

                    // Outside the editor, when Log stack traces are set below Full, each frame
                    // replaces the text, so only the frame that called QueueOnMainThread remains.
                    if (!isEditor && logType < StackTraceLogType.Full)
                        this.trace.Remove(0, this.trace.Length);

                    this.trace.Insert(0, string.Format("{0}.{1} (at {2}:{3})\n", type, method, fileName,
                        frame.GetFileLineNumber()));
                }
            }
        }

        /// <summary>
        /// 创建线程数量
        /// </summary>
        public static int maxThreads = 8;
        /// <summary>
        /// Number of background actions counted against maxThreads; changed only through
        /// Interlocked.
        /// </summary>
        private static int numThreads;

        private static Loom _current;
        /// <summary>
        /// 只读变量
        /// </summary>
        public static Loom Current
        {
            get
            {
                // After OnDisable clears the instance, Initialize does nothing because initialized
                // is already true, so Current stays null and QueueOnMainThread stops queuing.
                if (_current == null)
                {
                    Initialize();
                }
                return _current;
            }
        }

        // 队列 - 执行 - 将其移除
        /// <summary>
        /// 动作集合：行动 - 执行 - 放到集合里
        /// </summary>
        private List<DelayedQueueItem> _actions = new List<DelayedQueueItem>();
        /// <summary>
        /// 当前动作集合
        /// </summary>
        private List<DelayedQueueItem> _currentActions = new List<DelayedQueueItem>();
        /// <summary>
        /// 延迟执行集合
        /// </summary>
        private List<DelayedQueueItem> _delayed = new List<DelayedQueueItem>();
        /// <summary>
        /// 当前延迟执行集合
        /// </summary>
        private List<DelayedQueueItem> _currentDelayed = new List<DelayedQueueItem>();


        private static bool initialized; //是否初始化
        private static int mainThreadId; //主线程ID
        private static float frameTime; //Time.time of the latest frame, for threads that cannot read Time

        public static bool IsMainThread //是否在主线程
        {
            get
            {
                // mainThreadId is set in Start, so until then it is 0 and this is false on every
                // thread, the main one included; zero-delay calls made before Start are queued
                // rather than run at once.
                return mainThreadId == Thread.CurrentThread.ManagedThreadId;
            }
        }

        private static bool isDebugBuild; //是否调试模式
        private static bool isEditor; //是否编辑中
        private static StackTraceLogType logType; //日志类型

        #region 初始化

        /// <summary>
        /// Unity calls this once after the first scene loads; the initialized flag makes later
        /// calls from Current and RunAsync return at once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        public static void Initialize()
        {
            if (!initialized)
            {
                initialized = true;

                var g = new GameObject("Loom");
                DontDestroyOnLoad(g);
                _current = g.AddComponent<Loom>();
                // These Unity settings are cached here, so DelayedQueueItem, which may be built on
                // a worker thread, reads plain fields instead of calling Unity.
                isDebugBuild = UnityEngine.Debug.isDebugBuild;
                isEditor = Application.isEditor;
                logType = Application.GetStackTraceLogType(UnityEngine.LogType.Log);
            }
        }

        /// <summary>
        /// 在mainthread上排队
        /// </summary>
        /// <param name="action"></param>
        public static void QueueOnMainThread(Action action)
        {
            QueueOnMainThread(action, 0f);
        }

        /// <summary>
        /// 在至少一段指定的时间内在主线程上执行的动作
        /// </summary>
        /// <param name="action">行动</param>
        /// <param name="time">时间</param>
        public static void QueueOnMainThread(Action action, float time)
        {
            // When called on the main thread with no delay, the action runs at once.
            if (IsMainThread && time == 0)
            {
                action();
                return;
            }

            // The due time is absolute. A worker calling with 2 when the last frame's Time.time
            // was 10.5 stores 12.5, and the item runs in the first Update where Time.time is at
            // least 12.5.
            if (time != 0)
            {
                if (Current != null)
                    lock (Current._delayed)
                    {
                        Current._delayed.Add(new DelayedQueueItem { time = (IsMainThread ? Time.time : frameTime) + time, action = action });
                    }
            }
            else
            {
                if (Current != null)
                    lock (Current._actions)
                    {
                        // Items without a delay run on the next Update in the order they were
                        // added.
                        Current._actions.Add(new DelayedQueueItem { action = action });
                    }
            }
        }

        /// <summary>
        /// 在一个单独的线程中运行
        /// </summary>
        /// <param name="a">动作</param>
        /// <returns></returns>
        public static Thread RunAsync(Action a)
        {
            // The loop below blocks the caller, 1 ms at a time, until fewer than maxThreads
            // actions are running; with the default of 8, a ninth call waits for one of them to
            // finish.
            Initialize();
            //等待直到小于最大线程
            while (Interlocked.Increment(ref numThreads) > maxThreads)
            {
                // Undoes this attempt's increment before sleeping, so only admitted callers stay
                // counted.
                Interlocked.Decrement(ref numThreads);
                Thread.Sleep(1);
            }
            ThreadPool.QueueUserWorkItem(RunAction, a);
            // Always returns null; the work runs on a pool thread, not on a Thread the caller
            // could hold.
            return null;
        }

        /// <summary>
        /// 线程池：线程运行的动作
        /// </summary>
        /// <param name="action"></param>
        private static void RunAction(object action)
        {
            // Exceptions from the action are caught without logging. The finally block frees the
            // slot in every case, so waiting RunAsync callers can go on.
            try
            {
                ((Action)action)();
            }
            catch
            {
            }
            finally
            {
                Interlocked.Decrement(ref numThreads);
            }
        }
        #endregion

        void Awake()
        {
            // Set here as well as in Initialize, so _current points to this component as soon as
            // AddComponent returns.
            _current = this;
        }

        void Start()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        void OnDisable()
        {
            if (_current == this)
            {
                _current = null;
            }
        }

        /// <summary>
        /// 每一帧执行动作
        /// </summary>
        void Update()
        {
            // Cached each frame for worker threads that compute delayed due times.
            frameTime = Time.time;
            // The queue is copied and cleared under the lock and the actions run outside it, so
            // other threads can keep queuing meanwhile; items queued during the run wait for the
            // next frame.
            lock (_actions)
            {
                _currentActions.Clear();
                _currentActions.AddRange(_actions);
                _actions.Clear();
            }//_actions执行后清空
            foreach (var a in _currentActions)
            {
                try
                {
                    a.action();
                }
                catch (Exception e)
                {
                    // An exception is logged and the remaining actions still run.
                    UnityEngine.Debug.LogException(e);
                }
            }

            lock (_delayed)
            {
                _currentDelayed.Clear();
                // Only items whose due time has passed are taken; the rest stay for later frames.
                _currentDelayed.AddRange(_delayed.Where(d => d.time <= Time.time));

                foreach (var item in _currentDelayed)
                {
                    _delayed.Remove(item);
                }
            }

            foreach (var delayed in _currentDelayed)
            {
                // Each delayed action is logged with its method and recorded trace before it runs.
                UnityEngine.Debug.Log("Loom Invoke " + delayed.action.Method.DeclaringType + "." + delayed.action.Method.Name + "\n" + delayed.trace);
                try
                {
                    delayed.action();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }//_currentDelayed 中的action执行完毕
        }
    }
}
