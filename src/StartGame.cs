/*
 * Boot entry point: caps the frame rate, logs a device and graphics summary, initialises
 * AppManager, then awaits the asset check through AssetServerDownloader.
 */
using ChildAPP.Manager;
using System;
using System.Text;
using UnityEngine;

public class StartGame : MonoBehaviour
{
    async void Start()
    {
        // vSyncCount must be 0, otherwise Unity ignores targetFrameRate and follows the display
        // refresh.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 30;

        // The summary is built as one string so it appears as a single log entry.
        var sysinfo = new StringBuilder();
        sysinfo.AppendLine("SystemInfos :");
        sysinfo.AppendLine("platform:" + Application.platform);
        sysinfo.AppendLine("operatingSystem:" + SystemInfo.operatingSystem);
        sysinfo.AppendLine("ScreenSolution:" + string.Format("{0}x{1}", Screen.width, Screen.height));
        sysinfo.AppendLine("deviceModel:" + SystemInfo.deviceModel);
        sysinfo.AppendLine("deviceName:" + SystemInfo.deviceName);
        sysinfo.AppendLine("deviceType:" + SystemInfo.deviceType);
        sysinfo.AppendLine("deviceUId:" + SystemInfo.deviceUniqueIdentifier);
        sysinfo.AppendLine("gDId:" + string.Format("{0}", SystemInfo.graphicsDeviceID));
        sysinfo.AppendLine("gDName:" + SystemInfo.graphicsDeviceName);
        sysinfo.AppendLine("gDVdr:" + SystemInfo.graphicsDeviceVendor);
        sysinfo.AppendLine("gDVer:" + SystemInfo.graphicsDeviceVersion);
        sysinfo.AppendLine("gDVdrID:" + string.Format("{0}", SystemInfo.graphicsDeviceVendorID));
        sysinfo.AppendLine("graphicsMemorySize:" + string.Format("{0}", SystemInfo.graphicsMemorySize));
        sysinfo.AppendLine("systemMemorySize:" + string.Format("{0}", SystemInfo.systemMemorySize));
        sysinfo.AppendLine("UnityVersion:" + Application.unityVersion);
        sysinfo.AppendLine("IsPro:" + Application.HasProLicense());
        Debug.Log(sysinfo);

        // Init runs first; the asset check is then started through AppManager.assetUpdateManager,
        // and Start returns to Unity at the await until it finishes.
        AppManager.Init();
        await AppManager.assetUpdateManager.StartCheckAssets<AssetServerDownloader>(false);
    }

    // Update is called once per frame
    void Update()
    {
    }
}
