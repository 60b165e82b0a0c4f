/*
 * Loads AssetBundles together with their dependency chains, from local disk, StreamingAssets or
 * the web. BundleLoad.Create keeps one shared instance per bundle name in a static list. Start
 * cancels any earlier run, and Load loads each dependency in turn, then the bundle itself, then
 * fires callback once. AssetGroup holds a base URL, its manifest and the per-bundle AssetInfo
 * entries that lookups search. BaseDownloader runs its subclass's check once, picks the local or
 * remote group for a bundle, and has the subclass Download the bundle and its dependencies before
 * returning the BundleLoad for the caller to start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Thread = System.Threading.Thread;
public static class Extentsion
{
    /// <summary>
    /// Returns every file below dir, recursing into each subfolder and sorting the whole list by
    /// full path; a null or missing folder gives an empty list.
    /// </summary>
    public static List<FileInfo> CollectFiles(this DirectoryInfo dir)
    {
        List<FileInfo> array = new List<FileInfo>();
        if (dir != null && dir.Exists)
        {
            array.AddRange(dir.GetFiles());
            foreach (var item in dir.GetDirectories())
            {
                array.AddRange(item.CollectFiles());
            }
            array.Sort((x, y) => { return x.FullName.CompareTo(y.FullName); });
        }
        return array;
    }
}
public class BundleLoad : IDisposable
{
    public bool loading { get; private set; }
    public AssetUpdateManager manager;
    /// <summary>
    /// Looked up by name among all loaded bundles on each read, so a bundle loaded by any instance
    /// counts; null when no bundle with this name is loaded.
    /// </summary>
    public AssetBundle Bundle { get { return AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => b.name.Equals(Bundlename));  } }
    /// <summary>
    /// Filled by Load with the instance of each dependency, and emptied by Dispose.
    /// </summary>
    public List<BundleLoad> dependenciesBundle = new List<BundleLoad>();
    public string Bundlename = "";
    public bool IsDone { get; private set; }
    public string Error { get; private set; }
    /// <summary>
    /// Base folder or URL that Load combines with the file name.
    /// </summary>
    string strStorage;
    /// <summary>
    /// Replaced by a fresh source at the start of each Load; cancelling it stops that run at its
    /// next check.
    /// </summary>
    private CancellationTokenSource token = new CancellationTokenSource();
    /// <summary>
    /// Registry that Create searches, so callers share one instance per bundle.
    /// </summary>
    public static List<BundleLoad> BundleLoads = new List<BundleLoad>();
    private AssetBundleManifest _manifest;

    private BundleLoad() { }

    public static BundleLoad Create(string path, string bundlename, AssetBundleManifest manifest)
    {
        // Matched on the part before the first dot, ignoring case, so "UI.unity3d" and "ui" return
        // the same instance; the existing one keeps its own path and manifest.
        BundleLoad bundleLoad = BundleLoads.Find(b => string.Equals(b.Bundlename.Split('.')[0], bundlename.Split('.')[0], StringComparison.CurrentCultureIgnoreCase));
        if (bundleLoad != null)
        {
            return bundleLoad;
        }
        bundleLoad = new BundleLoad(path, bundlename, manifest);
        BundleLoads.Add(bundleLoad);
        return bundleLoad;
    }

    private BundleLoad(string path, string bundlename, AssetBundleManifest manifest)
    {
        _manifest = manifest;
        this.strStorage = path;
        this.Bundlename = bundlename;
        // With a manifest, the name is replaced by the manifest's own spelling; if the manifest
        // lacks it, the name stays empty and Load reports null at once.
        if (manifest != null)
        {
            Bundlename = "";
            foreach (var b in manifest.GetAllAssetBundles())
            {
                if (string.Equals(b, bundlename, StringComparison.CurrentCultureIgnoreCase))
                {
                    Bundlename = b;
                    return;
                }
            }
        }
    }

    public Task Start()
    {
        // Cancelling first makes a Load still in flight stop at its next check; Load then creates
        // a new source for its own run.
        if (token != null)
        {
            token?.Cancel();
        }
        return Load();
    }

    private async Task Load()
    {
        // An unresolved name finishes without loading: subscribers get null and IsDone is left
        // unchanged.
        if (string.IsNullOrEmpty(Bundlename))
        {
            this.callback?.Invoke(null);
            return;
        }
        Error = "";
        token = new CancellationTokenSource();
        List<string> dependencies = new List<string>();
        GetDependencies(Bundlename, dependencies);
        if (dependencies.Count > 0)
        {
            Debug.Log(string.Format("{0}有{1}个关联包\n{2}", Bundlename, dependencies.Count, string.Join(",", dependencies.ToArray())));
            foreach (var d in dependencies)
            {
                BundleLoad dependBundle;
                // With a manager, each dependency comes from CreateBundle, so it is shared and
                // sourced like any other bundle; without one, a fresh instance with no manifest is
                // made on this bundle's storage path.
                if (manager != null)
                {
                    dependBundle = await manager.CreateBundle(d);
                }
                else
                {
                    dependBundle = new BundleLoad(strStorage, d, null);
                }
                if (token.IsCancellationRequested) { return; }
                dependenciesBundle.Add(dependBundle);
                // Dependencies load one after another, each finishing before the next one and
                // before this bundle.
                await dependBundle.Start();
                if (token.IsCancellationRequested) { return; }
            }
        }
        if (token.IsCancellationRequested) { return; }
        while (loading) await Task.Yield();
        if (Bundle == null)
        {
            loading = true;
            string fileName = Bundlename;
            // Takes the manifest's spelling of the name as the file name; the last
            // case-insensitive match wins.
            if (_manifest != null)
            {
                foreach (var b in _manifest.GetAllAssetBundles())
                {
                    if (string.Equals(b, Bundlename, StringComparison.CurrentCultureIgnoreCase))
                    {
                        fileName = b;
                    }
                }
            }
            string url;
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                case RuntimePlatform.IPhonePlayer:
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WebGLPlayer:
                default:
                    url = Path.Combine(strStorage, fileName).Replace('\\', '/');
                    string localfilepath = url.Substring("file://".Length);
                    if (System.IO.File.Exists(localfilepath))
                    {
                        url = localfilepath;
                    }
                    break;
            }
            Debug.Log($"加载bundle:\"{url}\"");
            AssetBundle bundle = null;
            // Paths under StreamingAssets and existing files load with LoadFromFileAsync;
            // everything else goes through UnityWebRequest.
            if (url.StartsWith(Application.streamingAssetsPath, StringComparison.CurrentCultureIgnoreCase) || System.IO.File.Exists(url))
            {
                AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(url);
                while (!request.isDone)
                {
                    await Task.Delay(10);
                    if (token.IsCancellationRequested) { loading = false; return; }
                }
                if (request.assetBundle != null)
                {
                    bundle = request.assetBundle;
                }
                request = null;
            }
            else
            {
                Debug.Log($"url={url}");
                // With a manifest, the request is keyed by file name and manifest hash so that
                // Unity's bundle cache can serve a matching copy; a CRC of 0 skips the CRC check.
                using (UnityWebRequest webRequest = _manifest == null ?
                    UnityWebRequestAssetBundle.GetAssetBundle(url) :
                    UnityWebRequestAssetBundle.GetAssetBundle(url, new CachedAssetBundle(fileName, _manifest.GetAssetBundleHash(fileName)), 0))
                {
                    webRequest.disposeDownloadHandlerOnDispose = true;
                    var op = webRequest.SendWebRequest();
                    while (!op.isDone)
                    {
                        await Task.Delay(10);
                        // Returning here clears loading, so a later Load on this instance does
                        // not wait in the loop above for ever.
                        if (token.IsCancellationRequested) { webRequest.Dispose(); loading = false; return; }
                    }

                    // Network or HTTP failures go into Error, and the null-bundle note below is
                    // appended to them.
                    if (webRequest.isNetworkError || webRequest.isHttpError)
                    {
                        Error = webRequest.error;
                    }
                    else
                    {
                        bundle = DownloadHandlerAssetBundle.GetContent(webRequest);
                    }
                    webRequest.Dispose();
                    op = null;
                }
            }
            if (bundle != null)
            {
                Debug.Log("加载bundle:" + bundle.name + "完成");
            }
            else
            {
                // A failed load leaves a message in Error; a successful one leaves it empty.
                Error += $"{url} 下的assetBundle = null";
            }
            if (!string.IsNullOrEmpty(Error))
            {
                Debug.LogError(Error);
            }
            url = null;
            bundle = null;
        }
        // Load sets IsDone only here; a cancelled run returns earlier and leaves IsDone as it was.
        loading = false;
        IsDone = true;
        // Subscribers are called once, with the loaded bundle or null, then dropped, so a later
        // Start does not call them again.
        if (this.callback != null)
        {
            if (this.Bundle != null)
            {
                this.callback(this.Bundle);
            }
            else
            {
                this.callback(null);
            }
        }
        this.callback = null;
    }

    public void GetDependencies(List<string> dependencies)
    {
        GetDependencies(Bundlename, dependencies);
    }

    /// <summary>
    /// Walks the manifest depth-first; the Contains check keeps each name once and stops on cycles.
    /// Without a manifest, nothing is added.
    /// </summary>
    void GetDependencies(string bundle, List<string> dependencies)
    {
        if (_manifest != null)
        {
            foreach (var s in _manifest.GetAllDependencies(bundle))
            {
                if (!dependencies.Contains(s))
                {
                    dependencies.Add(s);
                    GetDependencies(s, dependencies);
                }
            }
        }
    }

    public Object LoadAsset(string path, Type type)
    {
        if (Bundle != null)
        {
            string[] names = Bundle.GetAllAssetNames();
            foreach (var assetName in names)
            {
                // Matches by file name without folder or extension, using an ordinal compare; the
                // first match that loads as type wins. Null comes back when the bundle isn't
                // loaded or nothing matches.
                if (string.Equals(Path.GetFileNameWithoutExtension(assetName), Path.GetFileNameWithoutExtension(path)))
                {
                    Object obj = Bundle.LoadAsset(assetName, type);
                    if (obj != null)
                    {
                        return obj;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Cancels this load, disposes dependencies that have not finished and forgets the rest; the
    /// AssetBundle is not unloaded and the instance stays in BundleLoads.
    /// </summary>
    public void Dispose()
    {
        if (token != null)
        {
            token.Cancel();
        }
        foreach (var item in dependenciesBundle)
        {
            if (!item.IsDone)
            {
                item.Dispose();
            }
        }
        dependenciesBundle.Clear();
        IsDone = true;
    }

    public event Action<float> onProcessChange;

    public event Action<AssetBundle> callback;
}
public class AssetGroup
{
    public string baseUrl; // assetbundle资源所在父目录url，非完整路径
    public AssetBundleManifest assetBundleManifest;
    public List<AssetInfo> assetInfos = new List<AssetInfo>();

    public AssetGroup(string url)
    {
        baseUrl = url;
    }

    /// <summary>
    /// Compares case-insensitively with the name as given or with ".unity3d" appended, so "ui"
    /// finds "UI.unity3d"; returns the first hit, or null if none.
    /// </summary>
    public AssetInfo Find(string bundleName)
    {
        return assetInfos.Find(a => string.Equals(bundleName, a.bundleName, StringComparison.CurrentCultureIgnoreCase) || string.Equals(bundleName + ".unity3d", a.bundleName, StringComparison.CurrentCultureIgnoreCase));
    }
}
public class AssetInfo
{
    public string bundleName;

    public string fullPath;

    /// <summary>
    /// Manifest hash that CreateBundle compares between groups to decide where a bundle is read
    /// from.
    /// </summary>
    public Hash128 hash;

    public override string ToString()
    {
        return bundleName + "\t" + fullPath;
    }
}
public abstract class BaseDownloader
{
    protected AssetGroup assetGroup;
    protected AssetGroup localGroup;
    protected AssetUpdateManager manager;

    public BaseDownloader(AssetUpdateManager manager, AssetGroup assetGroup, AssetGroup localGroup)
    {
        this.manager = manager;
        this.assetGroup = assetGroup;
        this.localGroup = localGroup;
    }

    /// <summary>
    /// Holds the first check task so the check runs once; every later caller awaits that same task.
    /// </summary>
    Task checkingAssets;

    /// <summary>
    /// The download flag of the first call wins, and later calls such as LoadBundle's
    /// CheckAssets(false) only wait; a failed check rethrows to each awaiter.
    /// </summary>
    public async Task CheckAssets(bool download)
    {
        if (checkingAssets == null)
        {
            checkingAssets = checkAssetsTask(download);
        }
        await checkingAssets;
    }

    protected abstract Task checkAssetsTask(bool download);


    public async Task<BundleLoad> LoadBundle(string bundleName)
    {
        await CheckAssets(false);
        // The remote manifest is preferred; the local one is used when the remote group has none.
        AssetBundleManifest manifest = assetGroup.assetBundleManifest ?? localGroup.assetBundleManifest;
        AssetInfo info = localGroup.Find(bundleName);
        BundleLoad bundleLoad = null;
        // A local entry is used only if its file exists on disk; otherwise the remote group's base
        // URL becomes the load path.
        if (info != null && File.Exists(info.fullPath))
        {
            bundleLoad = BundleLoad.Create(localGroup.baseUrl, info.bundleName, manifest);
        }
        else
        {
            info = assetGroup.Find(bundleName);
            if (info != null)
            {
                bundleLoad = BundleLoad.Create(assetGroup.baseUrl, info.bundleName, assetGroup.assetBundleManifest ?? localGroup.assetBundleManifest);
            }
        }
        if (bundleLoad != null)
        {
            // Download is requested in parallel for every dependency and for the bundle itself,
            // whichever group was chosen; their bool results are not read.
            List<Task<bool>> tasks = new List<Task<bool>>();
            List<string> dependencies = new List<string>();
            bundleLoad.GetDependencies(dependencies);
            foreach (var item in dependencies)
            {
                tasks.Add(Download(item, manager.CancellationToken));
            }
            tasks.Add(Download(bundleName, manager.CancellationToken));
            await Task.WhenAll(tasks);
        }
        // Returns null once play mode has ended, even after the downloads finish.
        if (!Application.isPlaying)
        {
            return null;
        }
        return bundleLoad;
    }

    /// <summary>
    /// Takes the local entry first and the remote one otherwise; null if neither group has it.
    /// </summary>
    public AssetInfo GetAssetInfo(string bundleName)
    {
        AssetInfo info = localGroup.Find(bundleName);
        if (info == null)
        {
            info = assetGroup.Find(bundleName);
        }
        return info;
    }

    /// <summary>
    /// Subclasses fetch one bundle and report success; LoadBundle calls this with the manager's
    /// quit token.
    /// </summary>
    public abstract Task<bool> Download(string bundleName, CancellationToken token);

    /// <summary>
    /// Subclasses cannot chain to this constructor, so they must call the three-argument one.
    /// </summary>
    private BaseDownloader() { }
}
