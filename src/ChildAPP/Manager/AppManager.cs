/*
 * Sets the app up at startup and holds the state that controllers and views share. Init sets frame
 * rate, culture and log stack traces, creates the Android platform bridge, the data container, the
 * network caller and the asset update manager, hooks exceptions into alerts, starts cache cleanup,
 * reads cached JSON, finds the controllers and dispatches "InitFinish". The data callbacks store
 * each response in Appdata and ask for a refresh of the controllers through StartTaskRefresh,
 * which merges requests made while one is pending. HandleWebMessage and AlertMessage turn response
 * codes into alert text. Init must run before anything reads Appdata, Caller or UICtrl.
 */
using ChildAPP.Controller;
using ChildAPP.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELTALIX;
using ZALRIZA;
using UnityEngine;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using Debug = UnityEngine.Debug;

namespace ChildAPP.Manager
{
    public class AppManager
    {
        public static UICtrl UICtrl;
        public static PetCtrl PetCtrl;
        /// <summary>
        /// Controllers refreshed by taskRefreshCtrls in list order; filled by InitCtrl with the pet
        /// controller first, then the UI controller.
        /// </summary>
        private static List<BaseCtrl> CtrlList = new List<BaseCtrl>();
        public static Appdata Appdata;
        public static Caller Caller;
        public static PetMode Mode = PetMode.MyPet;
        public static AssetUpdateManager assetUpdateManager;
        public static AssetBundleManifest oldManifest = null;
        public static IPlatformInterface PlatformInterface;
        /// <summary>
        /// Stack traces already shown as alerts; only the last entry is compared, so a trace
        /// repeated back to back alerts once, while A, B, A alerts for A twice.
        /// </summary>
        static List<string> traceCollect = new List<string>();
        public static void Init()
        {
            Application.targetFrameRate = 45;
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("zh-cn");
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("zh-cn");
            // Assert and Log entries carry stack traces only in the editor or debug builds;
            // release builds log them without traces.
            Application.SetStackTraceLogType(LogType.Assert, Application.isEditor || Debug.isDebugBuild ? StackTraceLogType.Full : StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Log, Application.isEditor || Debug.isDebugBuild ? StackTraceLogType.ScriptOnly : StackTraceLogType.None);

            //初始化平台接口
            if (!Application.isEditor)
            {
                // Only Android gets a platform interface; in the editor and on other players
                // PlatformInterface stays null, which ReadData checks.
                if (Application.platform == RuntimePlatform.Android)
                {
                    var s = new GameObject("PlatForm");
                    PlatformInterface = s.AddComponent<AndroidPlatformInterface>();
                }
            }

            Appdata = new Appdata();
            //初始化网络层
            Caller = new Caller();
            // Remote asset root and local bundle folder are both keyed by platform name, the
            // remote one as AssetUrl + "/" + platform name.
            assetUpdateManager = new AssetUpdateManager($"{Appdata.AssetUrl}/{AssetUpdateManager.GetPlatformName()}",
                Application.persistentDataPath + "/AssetBundle", AssetUpdateManager.GetPlatformName());

            // The handler is on both the main-thread and threaded log events, so an exception on
            // the main thread can arrive twice; the last-trace check in LogExceptionToUI drops the
            // repeat.
            Application.logMessageReceived += LogExceptionToUI;
            Application.logMessageReceivedThreaded += LogExceptionToUI;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Loader.BindLoading();

            // The cache path is read here and passed as task state, so the worker thread never
            // reads Application itself.
            Task.Factory.StartNew((obj) =>
            {
                CleanOldCache(obj.ToString());
            }, Application.temporaryCachePath);

            // StartTaskRefresh defers its loop with Task.Yield, so a refresh started while
            // ReadData runs still sees the controllers that InitCtrl adds next.
            ReadData();
            InitCtrl();

            Debug.Log("AppManager init finish");
            VELTALIX.EventCenter.Instance.DispatchEvent("InitFinish");
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {

            // The stack trace passed is this handler's; the exception's own trace is in the
            // ExceptionObject text.
            LogExceptionToUI(e.ExceptionObject.ToString(), new System.Diagnostics.StackTrace().ToString(), LogType.Exception);
        }

        private static void ReadData()
        {
            var pInfo = Application.persistentDataPath + "/PetInfoList.json";
            // Off Android there is no PlatformInterface to read the cached files with.
            if (AppManager.PlatformInterface != null && File.Exists(pInfo))
            {
                Debug.Log("读取PetInfoList " + pInfo);
                AppManager.PlatformInterface.GetPetList(File.ReadAllText(pInfo));
            }
            var pPaopao = Application.persistentDataPath + "/PropList.json";
            if (AppManager.PlatformInterface != null && File.Exists(pPaopao))
            {
                Debug.Log("读取PropList " + pPaopao);
                AppManager.PlatformInterface.GetPropDataList(File.ReadAllText(pPaopao));
            }
        }

        private static void InitCtrl()
        {
            // FindObjectOfType gives one instance per type, or null if the scene has none.
            PetCtrl = UnityEngine.Object.FindObjectOfType<PetCtrl>();
            UICtrl = UnityEngine.Object.FindObjectOfType<UICtrl>();
            CtrlList.Add(PetCtrl);
            CtrlList.Add(UICtrl);
        }

        static void LogExceptionToUI(string condition, string stacktrace, LogType type)
        {
            if (type == LogType.Exception)
            {
                // Lua exceptions never become alerts here.
                if (condition.Contains("LuaException")) return;
                if (stacktrace.Contains("LogExceptionToUI")) return;
                // Traces containing "LogException" are dropped, which also covers this handler
                // itself and exceptions logged with Debug.LogException, as HandleWebMessage does
                // on failure.
                if (stacktrace.Contains("LogException")) return;
                if (traceCollect.LastOrDefault() == stacktrace)
                    return;
                traceCollect.Add(stacktrace);
                try
                {
                    // The alert shows the message plus the first two trace lines; a one-line trace
                    // throws IndexOutOfRangeException, which is caught below and logged as an
                    // error, a log type this handler ignores.
                    condition += "\n" + stacktrace.Split('\n')[0] + "\n" + stacktrace.Split('\n')[1];
                    UICtrl.ShowAlertBox("<color=red>" + condition + "</color>");
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }
        /// <summary>
        /// Calls action with the payload cast to T only when the event carries data; a payload of
        /// another type throws InvalidCastException.
        /// </summary>
        static void GetEventInfo<T>(EventInfo info, Action<T> action)
        {
            if (info.data != null)
            {
                action((T)info.data);
            }
        }

        /// <summary>
        /// Same as HandleWebMessage, with the custom message table as the second argument.
        /// </summary>
        public static bool HandleWebMessagee<T>(ResponseData<T> zybResponseData, IDictionary<int, string> customMessage, bool showOkMessage = false) where T : class
        {
            return HandleWebMessage(zybResponseData, showOkMessage, customMessage);
        }

        /// <summary>
        /// 用来处理请求的返回值，必要时弹出message
        /// 返回true表示code=200
        /// </summary>
        public static bool HandleWebMessage<T>(ResponseData<T> zybResponseData, bool showOkMessage = false, IDictionary<int, string> customMessage = null) where T : class
        {
            try
            {
                // Text choice: a custom message for the code wins; otherwise 200 to 202 stay
                // silent unless showOkMessage, and other codes keep the server text or fall back
                // to the code, e.g. 404 with empty text becomes "404:NotFound". Only exactly 200
                // returns true, so 201 and 202 are silent but false.
                HttpStatusCode code = zybResponseData.HttpCode;
                string message = zybResponseData.msg;
                if (customMessage != null && customMessage.ContainsKey((int)code))
                {
                    message = customMessage[(int)code];
                }
                else
                {
                    if ((int)code >= 200 && (int)code <= 202)
                    {
                        if (!showOkMessage)
                        {
                            message = "";
                        }
                    }
                    else if (string.IsNullOrEmpty(message))
                    {
                        message = (int)code + ":" + code.ToString();
                    }
                }
                AlertMessage(code, message);
                return (int)code == 200;
            }
            catch (Exception e)
            {
                // Any exception, such as a null response, is logged and counts as failure.
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Empty text shows nothing. Text containing "timeout" in any case becomes the timeout
        /// message; code 0 without it gets the network-error prefix. Codes outside 2xx are also
        /// logged as errors, e.g. "500:InternalServerError" plus the text.
        /// </summary>
        public static void AlertMessage(HttpStatusCode code, string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            string codemsg = (int)code + ":" + code;

            if ((int)code == 0 || msg.IndexOf("timeout", 0, StringComparison.OrdinalIgnoreCase) > -1)
            {
                if (msg.IndexOf("timeout", 0, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    msg = "网络超时";
                }
                else
                {
                    msg = "网络异常\n" + msg;
                }
            }
            if ((int)code < 200 || (int)code >= 300)
            {
                UnityEngine.Debug.LogError(codemsg + " " + msg);
            }
            if (!string.IsNullOrEmpty(msg))
            {
                UICtrl.ShowAlertBox(msg);
            }

        }


        /// <summary>
        /// Walks the folder tree and deletes files whose creation or last write time is more than
        /// seven days old; e.g. a file created ten days ago but rewritten yesterday is still
        /// deleted, since creation time is checked first. A folder that cannot be listed is skipped
        /// with its subtree.
        /// </summary>
        static void CleanOldCache(string path)
        {
            // Declared first so the lambda can call itself for each subfolder.
            Action<DirectoryInfo> findFiles = null;
            List<FileInfo> cacheFiles = new List<FileInfo>();
            findFiles += (DirectoryInfo dir) =>
            {
                try
                {
                    foreach (var file in dir.GetFiles())
                    {
                        if (file.CreationTime < DateTime.Now.AddDays(-7))
                        {
                            cacheFiles.Add(file);
                            continue;
                        }
                        if (file.LastWriteTime < DateTime.Now.AddDays(-7))
                        {
                            cacheFiles.Add(file);
                            continue;
                        }
                    }
                }
                catch { }
                try
                {
                    foreach (var file in dir.GetDirectories())
                    {
                        findFiles(file);
                    }
                }
                catch { }
            };
            var parentDir = new DirectoryInfo(path);
            findFiles(parentDir);
            foreach (var file in cacheFiles)
            {
                file.Delete();
            }
        }

        #region caller回调处理
        /// <summary>
        /// RefreshStudentPet runs on its own without being awaited; it waits for both lists before
        /// showing the mode.
        /// </summary>
        public static void GetStudetPetInfo(StudentPet response)
        {
            Appdata.studentPet = response;
            AppManager.RefreshStudentPet();
        }

        static async Task RefreshStudentPet()
        {
            // Yields until both the pet list and the prop list have arrived, then re-applies the
            // current mode, which dispatches the mode events and refreshes the controllers.
            while (Appdata.PetInfoList == null || Appdata.PropList == null)
            {
                await Task.Yield();
            }
            AppManager.ShowMode(Mode);
        }

        public static void GetPropList(PropItemList response)
        {
            Appdata.PropList = response;
            // Sorted by type, then level, then name, as PropItem.CompareTo defines.
            Appdata.PropList.allProp.Sort();
            StartTaskRefresh();
        }

        public static void GetPetList(List<PetInfo> response)
        {
            Appdata.PetInfoList = response;
            // Sorted by map number, as PetInfo.CompareTo defines.
            Appdata.PetInfoList.Sort();
            StartTaskRefresh();
        }

        public static void GetStudentHealthRecord(HealthRecord data)
        {
            Appdata.HelthRecord = data;
            StartTaskRefresh();
        }
        /// <summary>
        /// Dispatches "Mode" first; in MyPet mode also dispatches the current pet, null if the
        /// student pet has not arrived, then refreshes the controllers.
        /// </summary>
        public static void ShowMode(PetMode i)
        {
            Debug.Log("Mode " + i);
            Mode = i;
            EventCenter.Instance.DispatchEvent("Mode", i);
            if (Mode == PetMode.MyPet)
            {
                EventCenter.Instance.DispatchEvent("PetInfo", Appdata.studentPet?.petInfo);
            }
            StartTaskRefresh();
        }
        #endregion
        /// <summary>
        /// Not null while a refresh is pending; calls to StartTaskRefresh in that time are dropped,
        /// so several data callbacks in one step lead to one Refresh per controller.
        /// </summary>
        static Task taskRefresh;
        static void StartTaskRefresh()
        {
            if (taskRefresh != null)
            {
                return;
            }
            taskRefresh = taskRefreshCtrls();
        }
        /// <summary>
        /// 数据刷新的时候刷新各个ctrl
        /// </summary>
        static async Task taskRefreshCtrls()
        {
            // Yielding first returns control to the caller, so callbacks arriving in the same step
            // find taskRefresh set and merge into this refresh.
            await Task.Yield();
            try
            {
                // A controller that was not found is skipped; one that throws still lets later
                // refreshes start.
                foreach (var ctrl in CtrlList)
                {
                    ctrl?.Refresh();
                }
            }
            finally
            {
                taskRefresh = null;
            }
        }
    }
}
