/*
 * Keeps local asset bundles in step with a remote group, plus a variant that only checks which
 * bundles exist. AssetServerDownloader compares the hash saved in a ".hash" file beside each local
 * bundle with the remote hash and fetches mismatches over HTTP. A static table of running
 * downloads lets concurrent requests for the same URL share one task. StremingAssetsLoader probes
 * each bundle named in the manifest with a UnityWebRequest, drops missing ones from the group, and
 * its Download does nothing. Both load the group manifest first when it is not set yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// 从资源服务器下载资源
/// </summary>
public class AssetServerDownloader : BaseDownloader {
    public AssetServerDownloader(AssetUpdateManager manager, AssetGroup assetGroup, AssetGroup localGroup) :
        base(manager, assetGroup, localGroup) {
    }

    /// <summary>
    /// With download false this only registers local bundles already on disk. With true each bundle
    /// is awaited one after another, and a cancelled token stops the walk after the current one.
    /// </summary>
    protected override async Task checkAssetsTask(bool download) {
        if (assetGroup.assetBundleManifest == null) {
            assetGroup.assetBundleManifest = await manager.LoadManifiest(assetGroup);
        }

        foreach (var assetInfo in assetGroup.assetInfos) {
            if (download)
                await Download(assetInfo.bundleName, manager.CancellationToken);
            if (manager.CancellationToken.IsCancellationRequested)
                return;
            // A record created here is added to localGroup only if its file exists and a hash can
            // be read, whereas Download adds its record at once.
            var localAsset = localGroup.Find(assetInfo.bundleName);
            if (localAsset == null) {
                localAsset = new AssetInfo();
                localAsset.bundleName = assetInfo.bundleName;
                localAsset.fullPath = Path.Combine(localGroup.baseUrl, assetInfo.bundleName).Replace("\\", "/");
            }

            if (File.Exists(localAsset.fullPath)) {
                // The sidecar is read only when the record has no hash yet, so a hash already in
                // memory wins.
                if (localAsset.hash == default(Hash128) && File.Exists(localAsset.fullPath + ".hash")) {
                    localAsset.hash = Hash128.Parse(File.ReadAllText(localAsset.fullPath + ".hash"));
                }

                if (localAsset.hash != default(Hash128) && !localGroup.assetInfos.Contains(localAsset))
                    localGroup.assetInfos.Add(localAsset);
            }
        }
    }

    /// <summary>
    /// Shared by every instance and keyed by the remote URL, so two groups asking for the same
    /// bundle await one task; guarded by locking the dictionary itself.
    /// </summary>
    private static Dictionary<string, Task<bool>> DownloadingList = new Dictionary<string, Task<bool>>();
    /// <summary>
    /// Active HTTP clients; StartDownload uses the count to cap how many downloads run at once.
    /// </summary>
    private static List<HttpClient> DownloadingClient = new List<HttpClient>();

    /// <summary>
    /// Returns false when the remote group has no such bundle and true when the local file already
    /// matches its hash. Otherwise it returns the result of the download.
    /// </summary>
    public override async Task<bool> Download(string bundleName, System.Threading.CancellationToken token) {
        AssetInfo assetInfo = assetGroup.Find(bundleName);
        if (assetInfo == null) {
            return false;
        }

        // The name from the remote record is used from here on for lookups and paths.
        bundleName = assetInfo.bundleName;
        AssetInfo local = localGroup.Find(bundleName);
        if (local == null) {
            local = new AssetInfo();
            local.bundleName = bundleName;
            local.fullPath = Path.Combine(localGroup.baseUrl, bundleName).Replace("\\", "/");
            localGroup.assetInfos.Add(local);
        }

        if (local.hash == default(Hash128) && File.Exists(local.fullPath + ".hash")) {
            local.hash = Hash128.Parse(File.ReadAllText(local.fullPath + ".hash"));
        }

        // A local record with no readable sidecar keeps the default hash, which matches only a
        // default remote hash, so such a bundle is fetched again.
        if (File.Exists(local.fullPath) && local.hash.Equals(assetInfo.hash)) {
            return true;
        }

        Task<bool> task;
        lock (DownloadingList) {
            // Stale files are deleted only when no download for this URL is running, so a running
            // task's output is not removed from under it.
            if (!DownloadingList.ContainsKey(assetInfo.fullPath)) {
                if (File.Exists(local.fullPath)) {
                    try {
                        File.Delete(local.fullPath);
                    } catch (Exception e) {
                        Debug.LogException(e);
                    }
                }

                if (File.Exists(local.fullPath + ".hash")) {
                    try {
                        File.Delete(local.fullPath + ".hash");
                    } catch (Exception e) {
                        Debug.LogException(e);
                    }
                }
            }

            if (DownloadingList.ContainsKey(assetInfo.fullPath)) {
                task = DownloadingList[assetInfo.fullPath];
            } else {
                // Runs on the thread pool; a token already cancelled keeps the task from starting,
                // and the await below then throws.
                task = Task.Run(() => { return StartDownload(assetInfo, local, token); },
                    token);
                DownloadingList.Add(assetInfo.fullPath, task);
            }
        }

        try {
            return await task;
        } finally {
            // A finished download is dropped, so a failed or cancelled one can be started again.
            lock (DownloadingList) {
                // Removed only while the entry is still this task, so a waiter finishing late does
                // not drop a newer download of the same URL.
                if (DownloadingList.TryGetValue(assetInfo.fullPath, out var running) && running == task)
                    DownloadingList.Remove(assetInfo.fullPath);
            }
        }
    }

    private async Task<bool> StartDownload(AssetInfo assetInfo, AssetInfo local,
        System.Threading.CancellationToken token) {
        // Waits in 100 ms steps while more than three clients are registered; a cancel ends the
        // wait and the method returns false.
        while (DownloadingClient.Count > 3 && !token.IsCancellationRequested) {
            await Task.Delay(100);
        }

        if (token.IsCancellationRequested) {
            return false;
        }

        HttpClient httpClient = new HttpClient();
        lock (DownloadingClient) {
            DownloadingClient.Add(httpClient);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(local.fullPath));
        // The body goes to a .tmp file first, so the final path gets the file only after the copy
        // completes.
        FileStream fileStream = File.Create(local.fullPath + ".tmp");
        try {
            Debug.Log("<color=yellow>Download Task " + assetInfo.fullPath + "</color>");
            var response = await httpClient.GetAsync(assetInfo.fullPath, token);
            if (token.IsCancellationRequested) {
                // Thrown to reach the empty catch below, which ends a cancelled download quietly
                // with false.
                throw new ObjectDisposedException("");
            }

            var statecode = response.StatusCode;
            if (response.IsSuccessStatusCode) {
                await response.Content.CopyToAsync(fileStream);
                fileStream.Close();
                fileStream = null;
                // The sidecar is written after the move, so a run stopped between the two leaves
                // no matching hash and Download fetches the bundle again.
                File.Move(local.fullPath + ".tmp", local.fullPath);
                File.WriteAllText(local.fullPath + ".hash", assetInfo.hash.ToString());
                if (!localGroup.assetInfos.Contains(local))
                    localGroup.assetInfos.Add(local);
                return true;
            } else {
                Debug.LogError((int) statecode + ":" + statecode.ToString());
                return false;
            }
        } catch (ObjectDisposedException) {
        } catch (Exception e) {
            Debug.LogException(e);
        } finally {
            if (httpClient != null) {
                lock (DownloadingClient) {
                    if (DownloadingClient.Contains(httpClient)) {
                        DownloadingClient.Remove(httpClient);
                    }
                }

                try {
                    httpClient.Dispose();
                } catch (Exception e) {
                    Debug.LogException(e);
                }
            }

            // fileStream is still set only when the copy did not finish, so the partial .tmp file
            // is closed and deleted.
            if (fileStream != null) {
                try {
                    fileStream.Close();
                    File.Delete(fileStream.Name);
                } catch (Exception e) {
                    Debug.LogException(e);
                }
            }
        }

        // Reached after any caught exception, cancellation included.
        return false;
    }
}

/// <summary>
/// 从本地资源服务器下载资源
/// </summary>
public class StremingAssetsLoader : BaseDownloader {
    public StremingAssetsLoader(AssetUpdateManager manager, AssetGroup assetGroup, AssetGroup localGroup) :
        base(manager, assetGroup, localGroup) {
    }

    /// <summary>
    /// Each bundle named in the manifest is probed, and those that cannot be loaded are removed
    /// from assetGroup.assetInfos; no files are written.
    /// </summary>
    protected override async Task checkAssetsTask(bool download) {
        if (assetGroup.assetBundleManifest == null) {
            assetGroup.assetBundleManifest = await manager.LoadManifiest(assetGroup);
        }

        if (assetGroup.assetBundleManifest != null) {
            foreach (var assetbundleName in assetGroup.assetBundleManifest.GetAllAssetBundles()) {
                var www = UnityWebRequestAssetBundle.GetAssetBundle(assetGroup.baseUrl + "/" + assetbundleName);
                bool isHaveAsset = false;
                www.SendWebRequest();
                // Spins on the calling thread until the request is done or has received data
                // without error, which already shows the bundle exists.
                while (!www.isDone) {
                    if (www.downloadProgress > 0 && !www.isNetworkError && !www.isHttpError) {
                        isHaveAsset = true;
                        break;
                    }
                }
                // A small file can finish before any progress is seen; finished without error, it is there.
                isHaveAsset = isHaveAsset || (!www.isNetworkError && !www.isHttpError);

                www.Dispose();

                if (!isHaveAsset) {
                    var remove = assetGroup.Find(assetbundleName);
                    if (remove != null) {
                        assetGroup.assetInfos.Remove(remove);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Bundles are read where they are, so there is nothing to fetch and every name reports
    /// success.
    /// </summary>
    public override async Task<bool> Download(string bundleName, System.Threading.CancellationToken token) {
        return true;
    }
}
