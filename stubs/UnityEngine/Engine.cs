// Stand-in for Unity's engine services (not Unity's code): Debug and the log events, Application,
// Screen, SystemInfo, QualitySettings and the Resources registry that the host fills.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, WebGLPlayer = 17 }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }
    public enum DeviceType { Handheld = 1 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public static class Debug
    {
        /// <summary>
        /// Always true in this stub, while in Unity it is true only in the editor and in
        /// development builds, so code it guards also runs here in what stands for a release build.
        /// </summary>
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);

        /// <summary>Prints the entry and raises the log events with a Unity-style stack trace, one line a frame.</summary>
        static void Write(LogType type, string condition, Exception exception)
        {
            var frames = (exception != null ? new StackTrace(exception, false) : new StackTrace(2, false)).GetFrames() ?? new StackFrame[0];
            var trace = new StringBuilder();
            foreach (var m in frames.Select(f => f.GetMethod()).Where(m => m?.DeclaringType != null))
                trace.Append(m.DeclaringType.FullName).Append(':').Append(m.Name)
                    .Append(" (").Append(string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name))).Append(")\n");
            var stackTrace = trace.ToString();
            Console.WriteLine((type == LogType.Log ? "" : type + ": ") + condition);
            Application.RaiseLog(condition, stackTrace, type);
        }
    }

    public static class Application
    {
        static readonly Dictionary<LogType, StackTraceLogType> traceTypes = new Dictionary<LogType, StackTraceLogType>();

        /// <summary>
        /// Settable so the host can choose which platform the game code branches on, whereas
        /// Unity's Application.platform is read-only and reports the platform that is actually
        /// running.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath { get; set; } = "";
        public static string temporaryCachePath { get; set; } = "";
        public static string streamingAssetsPath { get; set; } = "";
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "2019.4.0f1";
        public static bool isEditor => false;
        public static bool isPlaying { get; internal set; }
        public static int targetFrameRate { get; set; } = -1;

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>The main-thread event is raised at once on the main thread, or on the next frame from another thread.</summary>
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (Host.OnMainThread) logMessageReceived?.Invoke(condition, stackTrace, type);
            else if (Host.mainThread != null) Host.Post(() => logMessageReceived?.Invoke(condition, stackTrace, type));
        }

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => traceTypes[logType] = stackTraceType;
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => traceTypes.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;
        public static bool HasProLicense() => false;

        /// <summary>Prints the page call that a WebGL player would make.</summary>
        public static void ExternalCall(string functionName, params object[] args) =>
            Console.WriteLine("ExternalCall " + functionName + "(" + string.Join(", ", args.Select(a => a is string s ? "\"" + s + "\"" : a)) + ")");

        public static void Quit()
        {
            Host.SendToAll("OnApplicationQuit");
            isPlaying = false;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, with fixed portrait defaults, whereas Unity's Screen.width and Screen.height
        /// are read-only and report the real window or display size.
        /// </summary>
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string deviceModel => "Stand-in device";
        public static string deviceName => Environment.MachineName;
        public static DeviceType deviceType => DeviceType.Handheld;
        public static string deviceUniqueIdentifier => "00000000000000000000000000000000";
        public static int graphicsDeviceID => 0;
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "none";
        public static string graphicsDeviceVersion => "NULL 1.0";
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsMemorySize => 0;
        /// <summary>
        /// Taken from the memory the .NET garbage collector counts as available, shifted right by
        /// 20 into MiB, rather than the installed memory Unity reports; 8 GiB available gives 8192.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    /// <summary>The registry of built-in assets by path that the host fills; paths ignore case.</summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string path, Object asset) => registry[path] = asset;

        static Object As(Object asset, Type type) =>
            type.IsInstanceOfType(asset) ? asset : asset is GameObject go && typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;

        public static Object Load(string path, Type type) => registry.TryGetValue(path, out var a) ? As(a, type) : null;
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object[] LoadAll(string path, Type type) =>
            registry.Where(p => p.Key.Equals(path, StringComparison.OrdinalIgnoreCase) || p.Key.StartsWith(path.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .Select(p => As(p.Value, type)).Where(a => a != null).ToArray();

        /// <summary>Completes on a later frame.</summary>
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest();
            Host.Post(() =>
            {
                request.asset = Load(path, type);
                request.RaiseCompleted();
            });
            return request;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            World.objects.Cast<Object>().Concat(World.objects.SelectMany(g => g.components)).Concat(registry.Values).Distinct()
                .Where(o => type.IsInstanceOfType(o) && o).ToArray();
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        /// <summary>
        /// Reads the same host-filled registry as Load, whereas Unity keeps its built-in resources
        /// apart from assets in Resources folders.
        /// </summary>
        public static Object GetBuiltinResource(Type type, string path) => Load(path, type);

        /// <summary>Nothing is held in memory apart from the registry, which a later Load reads again.</summary>
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            Host.Post(op.RaiseCompleted);
            return op;
        }
    }
}

namespace UnityEngine
{
    /// <summary>Hands on to System.Text.Json, with fields included as Unity's serializer has them.</summary>
    public static class JsonUtility
    {
        static System.Text.Json.JsonSerializerOptions Options(bool pretty) =>
            new System.Text.Json.JsonSerializerOptions { IncludeFields = true, WriteIndented = pretty };

        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// Unlike Unity's JsonUtility, System.Text.Json here also writes and reads public
        /// properties, and it leaves out private fields marked SerializeField.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : System.Text.Json.JsonSerializer.Serialize(obj, obj.GetType(), Options(prettyPrint));
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, System.Type type) => System.Text.Json.JsonSerializer.Deserialize(json, type, Options(false));
    }
}
