/*
 * Drives four things against PetServer: the asset update manager, image loading from the web and
 * the cache, the backend client and CommonTool.WebRequest. The Net fixture starts PetServer on a
 * free loopback port and installs it as the default proxy for both HttpClient and WebRequest.
 * Remote URLs are reached through that proxy. Www points at the folder the server serves, so tests
 * can compare results with the files themselves. Manager simulates a new start: it clears bundle
 * state, writes a shipped manifest into the fixture's StreamingAssets and waits for the asset
 * check, while Ship writes the matching shipped bundle file. Async results are pumped by
 * Host.RunUntil through Wait and Load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ChildAPP.Manager;
using ChildAPP.Model;
using UnityEngine;
using Xunit;
using ZALRIZA;

/// <summary>
/// Asset update, web images, the backend client and WebRequest against the server stand-in,
/// started on a free loopback port and reached as the proxy, as the app reaches it through
/// http_proxy.
/// </summary>
public class NetworkTests : IClassFixture<NetworkTests.Net>
{
    /// <summary>
    /// Base URL of the Android bundles. Its host is a folder under Www, so the same files are also
    /// read directly from disk.
    /// </summary>
    const string Remote = "http://file.petapp.example/yoyo_project/parentAssets/Android";
    static readonly string Www = PetServer.Server.Www + "/file.petapp.example/";
    /// <summary>
    /// Set by the fixture so tests can check a loaded asset by reference with Assert.Same.
    /// </summary>
    static GameObject BundlePet;

    /// <summary>The server as the proxy and a StreamingAssets folder of their own, for these tests only.</summary>
    public sealed class Net : IDisposable
    {
        /// <summary>
        /// Captured so Dispose can put both default proxies back.
        /// </summary>
        readonly IWebProxy proxy = HttpClient.DefaultProxy, webProxy = WebRequest.DefaultWebProxy;
        /// <summary>
        /// Saved because several tests replace AppManager.assetUpdateManager.
        /// </summary>
        readonly AssetUpdateManager manager = AppManager.assetUpdateManager;
        readonly string streaming;

        public Net()
        {
            TestWorld.Ensure();
            streaming = Application.streamingAssetsPath;
            // The created path ends in Android/shared, so Parent.Parent is net-streaming. This
            // makes the Android and shared subfolders exist for Ship and Manager.
            Application.streamingAssetsPath = Directory.CreateDirectory(Local("net-streaming/Android/shared")).Parent.Parent.FullName;
            Application.platform = RuntimePlatform.Android;
            WebRequest.DefaultWebProxy = HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + PetServer.Server.Start(0), true);
            // App data and the loader binding are set up only when no earlier setup did it, so
            // existing state is kept.
            if (AppManager.Appdata == null)
            {
                AppManager.Appdata = new Appdata();
                Loader.BindLoading();
            }
            const string pet = "assets/bundleassets/pet/bundlepet";
            BundlePet = UnityEngine.Resources.Load<GameObject>(pet);
            // When no resource exists at the pet path, a new object is registered there. Loads
            // through the pet bundle can then return it.
            if (BundlePet == null) Host.Assets(() => UnityEngine.Resources.Register(pet, BundlePet = new GameObject("BundlePet")));
        }

        public void Dispose()
        {
            PetServer.Server.Stop();
            (HttpClient.DefaultProxy, WebRequest.DefaultWebProxy) = (proxy, webProxy);
            // Falls back to the current manager if none had been saved.
            AppManager.assetUpdateManager = manager ?? AppManager.assetUpdateManager;
            Application.streamingAssetsPath = streaming;
            Resources.UnloadAsset(BundlePet);
            // Leaves no bundle state behind for tests that run after this class.
            NewStart();
        }
    }

    /// <summary>As in a new process: no bundle loaded or being downloaded.</summary>
    static void NewStart()
    {
        // Unloads every bundle and clears the BundleLoad registry. It also clears
        // AssetServerDownloader's private static DownloadingList through reflection, so no load or
        // download carries over.
        foreach (var b in AssetBundle.GetAllLoadedAssetBundles()) b.Unload(true);
        BundleLoad.BundleLoads.Clear();
        ((IDictionary)typeof(AssetServerDownloader).GetField("DownloadingList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
    }

    /// <summary>
    /// Fails if the task has not completed within RunUntil's limit of 20, or if it ended faulted.
    /// </summary>
    static void Wait(Task task) => Assert.True(Host.RunUntil(() => task.IsCompleted, 20) && !task.IsFaulted);
    static T Wait<T>(Task<T> task) { Wait((Task)task); return task.Result; }

    static T Load<T>(string path) where T : UnityEngine.Object
    {
        T got = null;
        // The asset arrives through the callback. A null wait counts as already done; otherwise it
        // is polled until keepWaiting is false.
        var wait = Resources.LoadAsync<T>(path, a => got = a);
        Assert.True(Host.RunUntil(() => wait == null || !wait.keepWaiting, 20));
        return got;
    }

    /// <summary>
    /// Each manifest line after the header is "bundle hash", so this returns the second field of
    /// the bundle's line in the served manifest.
    /// </summary>
    static string RemoteHash(string bundle) => File.ReadAllLines(Www + "yoyo_project/parentAssets/Android/Android").First(l => l.StartsWith(bundle + " ")).Split(' ')[1];

    /// <summary>
    /// Writes a shipped bundle file holding its name and one asset name, one per line. Returns the
    /// manifest line for Manager.
    /// </summary>
    static string Ship(string bundle, string hash, string asset)
    {
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "Android", bundle), bundle + "\n" + asset + "\n");
        return bundle + " " + hash;
    }

    static string Local(string folder) => Path.Combine(TestWorld.Folder, folder);

    /// <summary>A new start of the app, StreamingAssets shipping the given manifest lines.</summary>
    static AssetUpdateManager Manager(string local, params string[] shipped)
    {
        NewStart();
        // The shipped manifest's first line is the platform name, followed by one "bundle hash"
        // line per shipped bundle.
        File.WriteAllLines(Path.Combine(Application.streamingAssetsPath, "Android", "Android"), shipped.Prepend("Android"));
        var manager = new AssetUpdateManager(Remote, Local(local), "Android");
        Wait(manager.StartCheckAssets<AssetServerDownloader>(false));
        return manager;
    }

    static string[] AssetsOf(AssetUpdateManager manager, string bundle)
    {
        var load = Wait(manager.CreateBundle(bundle));
        Wait(load.Start());
        // Each copy (cached, shipped or served) lists different asset names, so the result shows
        // which copy was loaded.
        return load.Bundle.GetAllAssetNames();
    }

    [Fact]
    public void BundlesAreDownloadedWithTheirHashAndReusedOnTheNextStart()
    {
        const string skin = "shared/petskin.unity3d", pet = "pet/bundlepet.unity3d";
        // Loading Pet/BundlePet goes through the pet bundle. The order of loaded bundles shows
        // that its skin dependency loads first.
        AppManager.assetUpdateManager = Manager("ab-reuse", Ship(skin, RemoteHash(skin), "assets/bundleassets/shared/petskin.mat"));
        Assert.Same(BundlePet, Load<GameObject>("Pet/BundlePet"));
        Assert.Equal(new[] { skin, pet }, AssetBundle.GetAllLoadedAssetBundles().Select(b => b.name));
        foreach (var bundle in new[] { skin, pet })
            Assert.Equal(RemoteHash(bundle), File.ReadAllText(Path.Combine(Local("ab-reuse"), bundle + ".hash")));

        var log = new List<string>();
        // Collects log lines from any thread under a lock, to see where the second start loads
        // from.
        Application.LogCallback collect = (text, trace, type) => { lock (log) log.Add(text); };
        Application.logMessageReceivedThreaded += collect;
        var next = Manager("ab-reuse", Ship(skin, RemoteHash(skin), "assets/bundleassets/shared/petskin.mat"));
        var load = Wait(next.CreateBundle("pet/bundlepet"));
        Wait(load.Start());
        Application.logMessageReceivedThreaded -= collect;
        Assert.Same(BundlePet, load.LoadAsset("pet/bundlepet", typeof(GameObject)));
        // The second start, over the same cache folder, loads the pet bundle from the cached file
        // and logs no download task.
        Assert.Contains(log, l => l.Contains("ab-reuse/pet/bundlepet.unity3d"));
        Assert.DoesNotContain(log, l => l.Contains("Download Task"));
    }

    [Fact]
    public void CreateBundleTakesTheCachedCopyThenTheShippedCopyThenDownloads()
    {
        const string skin = "shared/petskin.unity3d";
        string hash = RemoteHash(skin), served = "assets/bundleassets/shared/petskin.mat";
        void Cache(string local, string hashText)
        {
            Directory.CreateDirectory(Local(local) + "/shared");
            File.WriteAllText(Path.Combine(Local(local), skin), skin + "\nassets/cached.mat\n");
            File.WriteAllText(Path.Combine(Local(local), skin + ".hash"), hashText);
        }
        Cache("ab-cached", hash);
        // A cached copy whose hash matches wins over the shipped one. With no cache, a shipped
        // copy matching the remote hash is used. A shipped hash unlike the remote one makes the
        // manager download the served bundle and record the remote hash beside it.
        Assert.Equal(new[] { "assets/cached.mat" }, AssetsOf(Manager("ab-cached", Ship(skin, hash, "assets/shipped.mat")), skin));
        Assert.Equal(new[] { "assets/shipped.mat" }, AssetsOf(Manager("ab-shipped", Ship(skin, hash, "assets/shipped.mat")), skin));
        Assert.Equal(new[] { served }, AssetsOf(Manager("ab-other", Ship(skin, new string('0', 32), "assets/shipped.mat")), skin));
        Assert.Equal(hash, File.ReadAllText(Path.Combine(Local("ab-other"), skin + ".hash")));

        // The remote hash changed since the cached copy was downloaded: it is downloaded again.
        Cache("ab-stale", "0123456789abcdef0123456789abcdef");
        Assert.Equal(new[] { served }, AssetsOf(Manager("ab-stale"), skin));
        Assert.Equal(hash, File.ReadAllText(Path.Combine(Local("ab-stale"), skin + ".hash")));
    }

    [Fact]
    public void DependenciesLoadFirstAndAMissingBundleGivesNull()
    {
        var manager = AppManager.assetUpdateManager = Manager("ab-deps");
        var load = Wait(manager.CreateBundle("pet/bundlepet"));
        Wait(load.Start());
        // The pet bundle lists the skin as its only dependency, and the skin is loaded before it.
        Assert.Equal(new[] { "shared/petskin.unity3d" }, load.dependenciesBundle.Select(d => d.Bundlename));
        Assert.Equal(new[] { "shared/petskin.unity3d", "pet/bundlepet.unity3d" }, AssetBundle.GetAllLoadedAssetBundles().Select(b => b.name));
        // A bundle absent from the manifest gives a null load, and loading an asset from it gives
        // null.
        Assert.Null(Wait(manager.CreateBundle("pet/nothing")));
        Assert.Null(Load<GameObject>("Pet/Nothing"));
    }

    [Fact]
    public void ADamagedShippedManifestLeavesBundlesLoadable()
    {
        NewStart();
        // With an empty shipped manifest the test only requires the check to complete, not to
        // succeed. The skin is then fetched from the server.
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "Android", "Android"), "");
        var manager = new AssetUpdateManager(Remote, Local("ab-damaged"), "Android");
        var check = manager.StartCheckAssets<AssetServerDownloader>(false);
        Assert.True(Host.RunUntil(() => check.IsCompleted, 20));
        Assert.Equal(new[] { "assets/bundleassets/shared/petskin.mat" }, AssetsOf(manager, "shared/petskin.unity3d"));
    }

    [Fact]
    public void AFailedDownloadIsTriedAgainAndADisposedLoadStartsAgain()
    {
        const string skin = "shared/petskin.unity3d";
        var manager = Manager("ab-retry");
        var proxy = HttpClient.DefaultProxy;
        // A proxy on port 1 makes the download fail. The finally block restores the server proxy
        // before anything else runs.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:1", true);
        try { Wait(manager.CreateBundle(skin)); }
        finally { HttpClient.DefaultProxy = proxy; }
        // The failed download leaves no bundle file, and the next CreateBundle downloads it again.
        Assert.False(File.Exists(Path.Combine(Local("ab-retry"), skin)));
        var load = Wait(manager.CreateBundle(skin));
        Assert.True(File.Exists(Path.Combine(Local("ab-retry"), skin)));

        // Disposed while its request runs, then started again through the shared registry.
        var first = load.Start();
        // Dispose runs while Start's request is in flight. The first task still completes without
        // fault, and a new CreateBundle and Start through the shared registry gives this same load
        // object a bundle.
        load.Dispose();
        Wait(first);
        Wait(Wait(manager.CreateBundle(skin)).Start());
        Assert.NotNull(load.Bundle);
    }

    [Fact]
    public void WebImagesAreCachedUnderANameThatIsTheSameInEveryRun()
    {
        // The query string is part of the image path. The expected cache name carries a fixed hex
        // part, so a repeated run finds the same file.
        var sprite = Load<Sprite>("prop/table.png?x-oss-process=image/resize,p_90");
        Assert.Equal(new Rect(0, 0, 4, 2), sprite.rect);
        Assert.True(File.Exists(AppManager.Appdata.cachePath + "/prop/table.png@B0CFB9A176FF493F58370B5F3C862DF1.png"));
    }

    [Fact]
    public void ImagesComeFromALocalFileOrTheCacheBeforeTheNetwork()
    {
        // A full URL is fetched through the proxy, and its bytes are cached under the URL's path.
        var texture = Load<Texture2D>("http://file.petapp.example/pet/cat.png");
        Assert.Equal((4, 4), (texture.width, texture.height));
        Assert.Equal(File.ReadAllBytes(Www + "pet/cat.png"), File.ReadAllBytes(AppManager.Appdata.cachePath + "/pet/cat.png"));
        // The cached copy of the 4x4 bowl is the 2x4 lamp, and it wins.
        Directory.CreateDirectory(AppManager.Appdata.cachePath + "/prop");
        File.Copy(Www + "prop/lamp.png", AppManager.Appdata.cachePath + "/prop/bowl.png", true);
        Assert.Equal(2, Load<Sprite>("prop/bowl.png").rect.width);
        // A path that is a file on disk is read directly, giving the lamp's width of 2.
        Assert.Equal(2, Load<Texture2D>(Www + "prop/lamp.png").width);
        // An image that is neither cached nor served gives null.
        Assert.Null(Load<Sprite>("pet/none.png"));
    }

    [Fact]
    public void CallerRequestsTheBackend()
    {
        ResponseData<List<PetInfo>> pets = null;
        new Caller().GetPetList(r => pets = r);
        Assert.True(Host.RunUntil(() => pets != null, 20));
        // The list comes back in the order the server returns it, and HandleWebMessage accepts the
        // reply.
        Assert.Equal(new[] { "Cat", "Dog", "BundlePet" }, pets.data.Select(p => p.modelName));
        Assert.True(AppManager.HandleWebMessage(pets));
    }

    [Fact]
    public void NicknamesAreStoredAndUploadedImagesServed()
    {
        var caller = new Caller();
        ResponseData<string> changed = null;
        ResponseData<StudentPet> pet = null;
        // The nickname, quotes included, is stored as given and read back unchanged.
        caller.SendChangeNickName(7, "\"Nova\"", r => changed = r);
        Assert.True(Host.RunUntil(() => changed != null, 20));
        caller.GetStudentPetInfo(7, 1, r => pet = r);
        Assert.True(Host.RunUntil(() => pet != null, 20));
        Assert.Equal("\"Nova\"", pet.data.petInfo.nickName);

        ResponseData<UploadCallbackData> upload = null;
        TELVELIO.UploadImage("net-upload.png", File.ReadAllBytes(Www + "prop/table.png"), 7, r => upload = r);
        Assert.True(Host.RunUntil(() => upload != null, 20));
        // The reply gives a relative folder, and the uploaded file name under it is loadable as an
        // image.
        Assert.Equal("upload/7/", upload.data.relativeUrl);
        Assert.Equal(4, Load<Texture2D>(upload.data.relativeUrl + "net-upload.png").width);
    }

    [Fact]
    public void EmptyDataUnparsableBodiesHttpErrorsAndTimeoutsEachReachTheCallbackOnce()
    {
        var empty = new List<ResponseData<string>>();
        var unparsable = new List<ResponseData<string>>();
        var missing = new List<ResponseData<string>>();
        var late = new List<ResponseData<string>>();
        // Covers four failure shapes: a reply with empty data, a body not parsable as string data,
        // a 404, and a timeout against a listener that accepts connections but never answers.
        new Caller().SendChangeNickName(1, "Tom", empty.Add);
        TELVELIO.TelvelioRequest<string>(new TelvelioRequest(Caller.PetGetpetlist), unparsable.Add);
        TELVELIO.TelvelioRequest<string>(new TelvelioRequest("pet/nothing"), missing.Add);
        // A server that never answers (loopback is not proxied).
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        string backend = TELVELIO.BaseURL;
        // The URL is taken during the call, so restoring BaseURL right afterwards leaves this
        // request aimed at the silent port.
        TELVELIO.BaseURL = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/";
        TELVELIO.TelvelioRequest<string>(new TelvelioRequest(Caller.PetGetpetlist) { timeout = 1 }, late.Add);
        TELVELIO.BaseURL = backend;
        Assert.True(Host.RunUntil(() => empty.Count + unparsable.Count + missing.Count + late.Count == 4, 20));
        // Runs three more frames so that any second callback would show up in the counts below.
        Host.Frames(3);
        silent.Stop();
        Assert.Equal((1, 1, 1, 1), (empty.Count, unparsable.Count, missing.Count, late.Count));
        // A timeout reports code 0 and a "Request timeout" message. HTTP replies keep their status
        // code, with data null when it is empty or unparsable.
        Assert.Equal((0, null), (late[0].code, late[0].data));
        Assert.StartsWith("Request timeout", late[0].msg);
        Assert.Equal((200, null), (empty[0].code, empty[0].data));
        Assert.Contains("\"data\":\"\"", empty[0].text);
        Assert.Equal((200, null), (unparsable[0].code, unparsable[0].data));
        Assert.Equal((404, null), (missing[0].code, missing[0].data));
        Assert.StartsWith("HTTP/1.1 404 Not Found", missing[0].msg);
    }

    [Fact]
    public void VersionRequestLeavesOutAnEmptyVersionAndIsNewComparesWithTheApp()
    {
        // Both an empty version and "0.0" are left out of the request dictionary.
        Assert.False(new VersionRequest("petapp", "").ToDictionary().ContainsKey("version"));
        Assert.False(new VersionRequest("petapp", "0.0").ToDictionary().ContainsKey("version"));
        Assert.Equal("1.0.0", new VersionRequest("petapp", "1.0.0").ToDictionary()["version"]);
        ResponseData<VersionData> reply = null;
        TELVELIO.CheckUpdate(new VersionRequest("petapp", "1.0.0"), r => reply = r);
        Assert.True(Host.RunUntil(() => reply != null, 20));
        string version = Application.version;
        // IsNew depends on Application.version, which is restored after the two checks.
        Application.version = "1.0.9";
        Assert.True(reply.data.IsNew());
        Application.version = "1.1.0";
        Assert.False(reply.data.IsNew());
        Application.version = version;
    }

    static string Download(string path, string url = Remote + "/Android", int percent = 100)
    {
        // The finish event reports the final path, or null when the connection drops. GetProgress
        // reports the percentage reached.
        var request = new CommonTool.WebRequest(url, path);
        var done = new TaskCompletionSource<string>();
        request.finish += p => done.TrySetResult(p);
        request.Start();
        Assert.True(done.Task.Wait(20000));
        Assert.Equal(percent, request.GetProgress());
        return done.Task.Result;
    }

    /// <summary>A server of its own (loopback is not proxied) that ignores Range: it answers HEAD
    /// and then GET with the whole length, and the GET with the body's first bytes.</summary>
    static string Plain(byte[] body, int sent)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            // Serves exactly two connections, HEAD and then GET. Both get a 200 with the full
            // Content-Length and no Content-Range.
            for (int i = 0; i < 2; i++)
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var request = new byte[4096];
                    stream.Read(request);
                    stream.Write(System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    // The GET body is cut to sent bytes, so with sent 0 the response has headers
                    // only before the connection closes.
                    if (request[0] == 'G') stream.Write(body, 0, sent);
                }
            listener.Stop();
        });
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/Android";
    }

    [Fact]
    public void WebRequestDownloadsToAFile()
    {
        string path = Local("dl/file");
        Directory.CreateDirectory(Local("dl"));
        Assert.Equal(path, Download(path));
        Assert.Equal(File.ReadAllBytes(Www + "yoyo_project/parentAssets/Android/Android"), File.ReadAllBytes(path));
        // No .tmp or .hash file is left after a finished download.
        Assert.False(File.Exists(path + ".tmp") || File.Exists(path + ".hash"));
    }

    [Fact]
    public void WebRequestResumesWithRangeUnlessTheETagChanged()
    {
        var served = File.ReadAllBytes(Www + "yoyo_project/parentAssets/Android/Android");
        // The test expects the server's ETag to be the lowercase hex MD5 of the body, and stores
        // it as the partial file's hash.
        string etag = Convert.ToHexStringLower(MD5.HashData(served)), path = Local("dl/resume");
        Directory.CreateDirectory(Local("dl"));
        // The partial file's first bytes are not the server's: resuming keeps them.
        File.WriteAllText(path + ".tmp", "XXXXXXXXXX");
        File.WriteAllText(path + ".hash", etag);
        Assert.Equal(path, Download(path));
        // A matching ETag resumes after the 10 partial bytes, so the file is those bytes followed
        // by the rest of the served body.
        Assert.Equal("XXXXXXXXXX"u8.ToArray().Concat(served.Skip(10)), File.ReadAllBytes(path));

        File.Delete(path);
        File.WriteAllText(path + ".tmp", "XXXXXXXXXX");
        // A stored hash that differs from the ETag discards the partial file, and the whole body
        // is downloaded.
        File.WriteAllText(path + ".hash", new string('0', 32));
        Assert.Equal(path, Download(path));
        Assert.Equal(served, File.ReadAllBytes(path));

        var results = new List<string>();
        CommonTool.WebRequest.Download(Remote + "/Android", Local("dl/static"), results.Add);
        CommonTool.WebRequest.Download(Remote + "/None", Local("dl/none"), results.Add);
        Assert.True(Host.RunUntil(() => results.Count == 2, 20));
        // The static Download reports the path on success and a status text on failure. Ordering
        // by length puts the shorter status text first.
        Assert.Equal(new[] { "404:NotFound", Local("dl/static") }, results.OrderBy(r => r.Length));
    }

    [Fact]
    public void WebRequestStartsOverWhenRangeIsIgnoredAndEndsWhenTheConnectionDrops()
    {
        var served = File.ReadAllBytes(Www + "yoyo_project/parentAssets/Android/Android");
        string path = Local("dl/norange");
        Directory.CreateDirectory(Local("dl"));
        File.WriteAllText(path + ".tmp", "XXXXXXXXXX");
        // The server ignores Range and sends every byte, so the 10 partial bytes are dropped and
        // the file starts over.
        Assert.Equal(path, Download(path, Plain(served, served.Length)));
        Assert.Equal(served, File.ReadAllBytes(path));
        // A 200 with no body ends the download with a null result and 0 percent progress.
        Assert.Null(Download(Local("dl/dropped"), Plain(served, 0), 0));
    }
}
