/*
 * Checks and loads hot-update AssetBundles from three sources, each held as an AssetGroup: a
 * remote URL, a local folder and a StreamingAssets folder. StartCheckAssets must run first. It
 * builds the StreamingAssets loader and a downloader of a caller-chosen type, lets each fill its
 * group, then sets startChecked. CreateBundle waits for that flag, compares manifest hashes across
 * the groups and hands the request to the loader whose copy matches the remote one. LoadManifiest
 * is the shared step that reads a group's manifest bundle into its asset list.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using CommonTool;
using System.Threading.Tasks;
using System.Threading;

/// <summary>
/// 热更管理类
/// </summary>
public class AssetUpdateManager
{
    /// <summary>
    /// 最终下载地址资源组
    /// </summary>
    AssetGroup remoteGroup;
    /// <summary>
    /// 本地资源组
    /// </summary>
    AssetGroup localGroup;

    /// <summary>
    /// StreamingAssets资源组
    /// </summary>
    AssetGroup streamingAssetsGroup;

    /// <summary>
    /// Built in StartCheckAssets over streamingAssetsGroup and localGroup; null until then.
    /// </summary>
    StremingAssetsLoader streamingAssetsLoader;

    /// <summary>
    /// Instance of the type argument given to StartCheckAssets, over remoteGroup and localGroup; it
    /// serves every bundle that the StreamingAssets copy does not.
    /// </summary>
    BaseDownloader assetDownloader;

    bool startChecked;

    /// <summary>
    /// Cancelled when the application quits; its token is the one BaseDownloader.LoadBundle passes
    /// to each Download call.
    /// </summary>
    private CancellationTokenSource tokenSource = new CancellationTokenSource();

    public AssetBundleManifest Manifest { private set; get; }

    public CancellationToken CancellationToken { get { return tokenSource.Token; } }

    public AssetUpdateManager(string remoteUrl, string localPath, string streamingAssetsRoot)
    {
        remoteGroup = new AssetGroup(remoteUrl);
        localGroup = new AssetGroup(localPath);
        if (!streamingAssetsRoot.StartsWith(Application.streamingAssetsPath) && !streamingAssetsRoot.StartsWith("file://" + Application.streamingAssetsPath))
        {
            streamingAssetsRoot = Application.streamingAssetsPath + "/" + streamingAssetsRoot;
        }
        if (Directory.Exists(streamingAssetsRoot))
        {
            streamingAssetsRoot = "file://" + streamingAssetsRoot;
        }
        streamingAssetsGroup = new AssetGroup(streamingAssetsRoot);

        ApplicationHandler.onApplcationQuit.AddListener(() => { tokenSource.Cancel(); });
    }

    public async Task StartCheckAssets<T>(bool download = false) where T : BaseDownloader
    {
        try
        {
            streamingAssetsLoader = new StremingAssetsLoader(this, streamingAssetsGroup, localGroup);
            // T must have a public constructor taking (AssetUpdateManager, AssetGroup,
            // AssetGroup), or Activator throws here.
            assetDownloader = (BaseDownloader)Activator.CreateInstance(typeof(T), this, remoteGroup, localGroup);
            // StreamingAssets is checked first and never downloads; the download flag reaches only
            // the remote downloader.
            await streamingAssetsLoader.CheckAssets(false);
            await assetDownloader.CheckAssets(download);
            Debug.Log($"AssetGroupChecked\nremote:{remoteGroup.assetInfos.Count}\nlocal:{localGroup.assetInfos.Count}\nstreamingAssets:{streamingAssetsGroup.assetInfos.Count}");
        }
        finally
        {
            // Set last, even when the check throws: CreateBundle spins until this is true.
            startChecked = true;
        }
    }

    public async Task<AssetBundleManifest> LoadManifiest(AssetGroup assetGroup)
    {
        // The manifest is a bundle named after the platform folder, for example baseUrl +
        // "/Android" on Android.
        using (UnityWebRequest webRequest = UnityWebRequestAssetBundle.GetAssetBundle(assetGroup.baseUrl + "/" + GetPlatformName()))
        {
            Debug.Log($"Load Manifest {assetGroup.baseUrl + "/" + GetPlatformName()}");
            UnityWebRequestAsyncOperation asyncOperation = webRequest.SendWebRequest();
            // Polled in 10 ms steps until the request finishes; no cancellation is checked here.
            while (!asyncOperation.isDone)
            {
                await Task.Delay(10);
            }
            if (string.IsNullOrEmpty(webRequest.error))
            {
                AssetBundle bundle = DownloadHandlerAssetBundle.GetContent(webRequest);
                // The manifest asset is looked up by its lower-case name; Unload(false) frees the
                // bundle but keeps the loaded manifest object alive.
                assetGroup.assetBundleManifest = bundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest".ToLower());
                bundle.Unload(false);
                if (assetGroup.assetBundleManifest != null)
                {
                    // Each listed bundle becomes an AssetInfo with its full URL and manifest hash;
                    // entries are appended to the list, not replaced.
                    foreach (string assetbundle in assetGroup.assetBundleManifest.GetAllAssetBundles())
                    {
                        AssetInfo info = new AssetInfo();
                        info.bundleName = assetbundle;
                        info.fullPath = assetGroup.baseUrl + "/" + assetbundle;
                        info.hash = assetGroup.assetBundleManifest.GetAssetBundleHash(assetbundle);
                        assetGroup.assetInfos.Add(info);
                    }
                }
                return assetGroup.assetBundleManifest;
            }
            else
            {
                // A 404 on a file URL, meaning no manifest in a local folder, returns null
                // silently; any other failure is logged.
                if (!webRequest.url.StartsWith("file") || webRequest.responseCode != 404 /*文件找不到*/)
                {
                    Debug.LogError(webRequest.url + "\n" + webRequest.error);
                }
                return null;
            }
        }
    }

    public async Task<BundleLoad> CreateBundle(string bundleName)
    {
        // Waits until StartCheckAssets has finished or thrown; before that the groups are empty
        // and the loaders unset.
        while (!startChecked)
        {
            await Task.Yield();
        }
        AssetInfo localInfo = localGroup.Find(bundleName);
        AssetInfo remoteInfo = remoteGroup.Find(bundleName);
        AssetInfo streamingInfo = streamingAssetsGroup.Find(bundleName);
        BundleLoad bundleLoad;
        // Order of choice: a local copy whose hash equals the remote one goes to the downloader.
        // Failing that, a StreamingAssets copy with the remote hash is read from StreamingAssets.
        // Anything else, including a bundle the remote group lacks, goes to the downloader.
        if (localInfo != null && remoteInfo != null && localInfo.hash.Equals(remoteInfo.hash))
        {
            bundleLoad = await assetDownloader.LoadBundle(bundleName);
        }
        else if (streamingInfo != null && remoteInfo != null && streamingInfo.hash.Equals(remoteInfo.hash))
        {
            bundleLoad = await streamingAssetsLoader.LoadBundle(bundleName);
        }
        else
        {
            bundleLoad = await assetDownloader.LoadBundle(bundleName);
        }
        if (bundleLoad != null)
        {
            // Linking the manager lets BundleLoad.Load resolve dependencies through CreateBundle
            // as well.
            bundleLoad.manager = this;
        }
        return bundleLoad;
    }

    public static string GetPlatformName()
    {
        // The returned name is the folder the manifest bundle is stored under. The Windows player
        // maps to StandaloneWindows64, and other platforms use the enum name.
        switch (Application.platform)
        {
            case RuntimePlatform.IPhonePlayer:
                return "iOS";
            case RuntimePlatform.Android:
                return "Android";
            case RuntimePlatform.WindowsPlayer:
                return "StandaloneWindows64";
            default:
                return Application.platform.ToString();
        }
    }

    /// <summary>
    /// 获取当前时间为版本号
    /// </summary>
    public static Version TodayVersion()
    {
        // Builds the version from local time. Major is the two-digit year minus 17, minor is MMdd
        // read as a number, and build is HHmm read as a number. At 09:05 the build is 905, because
        // int.Parse drops leading zeros.
        var now = DateTime.Now;
        int year = int.Parse(now.ToString("yy"));
        int monthDay = int.Parse(now.ToString("MMdd"));
        int hourMinute = int.Parse(now.ToString("HHmm"));
        return new Version(year - 17, monthDay, hourMinute);
    }

}
