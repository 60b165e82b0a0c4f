/*
 * Runs the VELTALIX toolkit in the player: asset and file loading through Resources, sprites on UI
 * images, sound with callbacks, main-thread dispatch from workers, frame and time waits, and three
 * kinds of object pool. Several of these hold process-wide state: bound loaders, the asset cache,
 * AudioMgr.Instance, the Loom queue, MonoMgr and the named cache pools. Tests that bind a loader
 * therefore remove it in finally. Most tests call TestWorld.Ensure first, and no frame runs unless
 * Host.Frame or Host.RunUntil is called, so each timing assertion counts on the frames run between
 * calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using VELTALIX;
using Xunit;
using static UnityEngine.Object;
using Registry = UnityEngine.Resources;

/// <summary>Loading, sound, scheduling and pools in the running player.</summary>
public class ToolkitTests
{
    /// <summary>
    /// An empty subclass that gives BaseMonoBehaviour a type argument, so PlayAndCall can be called
    /// on an instance of it.
    /// </summary>
    public class TkCaller : BaseMonoBehaviour<TkCaller> { }

    static readonly byte[] RedBluePng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAYAAAD0In+KAAAADklEQVR4nGP4z8AAQv8BD/kD/YURmXYAAAAASUVORK5CYII=");

    /// <summary>
    /// Writes the bytes under Application.persistentDataPath, creating any missing directories, and
    /// returns the full path; the loading tests use this to show that a file there takes precedence
    /// over a registered asset.
    /// </summary>
    static string Persistent(string relative, byte[] data)
    {
        var path = Path.Combine(Application.persistentDataPath, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        return path;
    }

    // ---- ResourcesLoad ----

    [Fact]
    public void LoadAsyncTriesTheBoundLoadersInTurnAndCachesUntilUnloaded()
    {
        TestWorld.Ensure();
        var asset = new TextAsset("built-in");
        Registry.Register("toolkit/async", asset);
        var tried = new List<string>();
        // Records each toolkit path it is asked for and completes with an empty array, which the
        // loader chain treats as no result.
        ASyncLoader empty = (path, type, complete) => { if (path.Contains("toolkit")) tried.Add(path); complete(new UnityEngine.Object[0]); };
        Resources.BindLoader(empty);
        try
        {
            TextAsset got = null;
            // The padded path is trimmed before any loader sees it, as the recorded
            // "toolkit/async" shows.
            var wait = Resources.LoadAsync<TextAsset>(" toolkit/async ", a => got = a);
            // The bound loader had nothing, so the built-in one answers on a later frame.
            Assert.Equal(new[] { "toolkit/async" }, tried);
            Assert.True(wait.keepWaiting);
            // The fallback to the built-in loader finishes on a later frame, within the limit of
            // 5.
            Assert.True(Host.RunUntil(() => !wait.keepWaiting, 5));
            Assert.Same(asset, got);

            got = null;
            // A cached asset returns no wait object, and the callback runs before LoadAsync
            // returns without asking any loader.
            Assert.Null(Resources.LoadAsync<TextAsset>("toolkit/async", a => got = a));
            Assert.Same(asset, got);
            Assert.Single(tried);
            // Unloading drops the asset from the cache, so the next load asks the bound loader
            // again and returns a wait object, even with a null callback.
            Resources.UnloadAsset(asset);
            Assert.NotNull(Resources.LoadAsync<TextAsset>("toolkit/async", null));
            Assert.Equal(2, tried.Count);
        }
        finally { Resources.RemoveLoader(empty); }
    }

    [Fact]
    public void LoadStringAndLoadTexturePreferAPersistentFileToTheAsset()
    {
        TestWorld.Ensure();
        Host.Frame(); // this thread becomes the main thread
        Registry.Register("toolkit/conf", new TextAsset("from asset"));
        var file = Persistent("toolkit/conf.json", System.Text.Encoding.UTF8.GetBytes("from file"));
        // The name carries no extension; the file is found as "toolkit/conf.json" under
        // persistentDataPath.
        Assert.Equal("from file", Resources.LoadString("toolkit/conf"));
        string async = null;
        Resources.LoadStringAsync("toolkit/conf", s => async = s);
        Assert.True(Host.RunUntil(() => async != null, 5));
        Assert.Equal("from file", async);
        // The read has let go of the file.
        using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        File.Delete(file);
        // Once the file is gone, the registered asset is used; a name with neither file nor asset
        // gives "" rather than null.
        Assert.Equal("from asset", Resources.LoadString("toolkit/conf"));
        Assert.Equal("", Resources.LoadString("toolkit/none"));

        Persistent("toolkit/pic.png", RedBluePng);
        // The picture is found by name under persistentDataPath with a .png extension.
        var texture = Resources.LoadTexture("toolkit/pic");
        Assert.Equal((2, 1), (texture.width, texture.height));
        Assert.Equal(new Color(0, 0, 1, 1), texture.GetPixel(1, 0));
        // The texture is made on the main thread, as Unity requires.
        int thread = -1;
        // The callback records the texture and the thread it ran on.
        Resources.LoadTextureAsync("toolkit/pic", t => (texture, thread) = (t, Environment.CurrentManagedThreadId));
        Assert.True(Host.RunUntil(() => thread != -1, 5));
        // The callback must run on the test thread, which became the main thread at the Host.Frame
        // call above.
        Assert.Equal((Environment.CurrentManagedThreadId, 2), (thread, texture.width));
    }

    [Fact]
    public void LoadAllTakesTheFirstLoaderWithData()
    {
        TestWorld.Ensure();
        Registry.Register("toolkit/all/a", new TextAsset("built-in"));
        var bound = new TextAsset("bound");
        // This loader answers only for "toolkit/all" and returns null for any other path.
        SyncLoader loader = (path, type) => path == "toolkit/all" ? new UnityEngine.Object[] { bound } : null;
        Resources.BindLoader(loader);
        // Only the bound loader's asset is returned; the built-in "toolkit/all/a" is not merged
        // in, because the first loader that returns data ends the search.
        try { Assert.Equal(new[] { bound }, Resources.LoadAll<TextAsset>("toolkit/all")); }
        finally { Resources.RemoveLoader(loader); }
    }

    [Fact]
    public void ImageLoadImageSetsTheSpriteAndFitsItsAspect()
    {
        TestWorld.Ensure();
        // A 200 by 100 sprite has an aspect ratio of 200 / 100 = 2.
        var sprite = Sprite.Create(new Texture2D(200, 100), new Rect(0, 0, 200, 100), Vector2.zero);
        Registry.Register("toolkit/wide", sprite);
        var image = new GameObject("tk image", typeof(RectTransform)).AddComponent<Image>();
        try
        {
            // Besides setting the sprite, LoadImage leaves an AspectRatioFitter on the image, set
            // to FitInParent with the sprite's ratio.
            image.LoadImage("toolkit/wide");
            Assert.Same(sprite, image.sprite);
            var fitter = image.GetComponent<AspectRatioFitter>();
            Assert.Equal(AspectRatioFitter.AspectMode.FitInParent, fitter.aspectMode);
            Assert.Equal(2f, fitter.aspectRatio);

            // A missing path returns null and keeps the previous sprite, while an empty path
            // clears the sprite.
            Assert.Null(image.LoadImage("toolkit/missing"));
            Assert.Same(sprite, image.sprite);
            image.LoadImage("");
            Assert.Null(image.sprite);
        }
        finally { DestroyImmediate(image.gameObject); }
    }

    // ---- AudioMgr and BaseMonoBehaviour.PlayAndCall ----

    [Fact]
    public void PlayAndCallCallsBackWhenTheSoundAndTheDelayHavePassed()
    {
        TestWorld.Ensure();
        // 2000 samples at 10000 Hz make a 0.2 second clip.
        Registry.Register("Sound/tk_beep", AudioClip.Create("tk_beep", 2000, 1, 10000, false));
        var caller = new GameObject("tk caller").AddComponent<TkCaller>();
        try
        {
            float start = Time.time, calledAt = -1;
            caller.PlayAndCall("tk_beep", () => calledAt = Time.time, 0.1f);
            // The clip starts on AudioMgr's sound source as soon as PlayAndCall is called.
            Assert.True(AudioMgr.Instance.SoundPlaying());
            Assert.True(Host.RunUntil(() => calledAt >= 0, 5));
            Assert.True(calledAt - start >= 0.3f - 1e-4f, "called after " + (calledAt - start));
            Assert.False(AudioMgr.Instance.SoundPlaying());

            // A clip that is not found waits only the delay, be the source's clip none or an older one.
            foreach (var old in new[] { null, AudioClip.Create("tk_long", 100000, 1, 10000, false) })
            {
                AudioMgr.Instance.s_asSound.clip = old;
                bool called = false;
                caller.PlayAndCall("tk_none", () => called = true);
                Assert.True(Host.RunUntil(() => called, 2));
            }

            // A call replaces the earlier one, also from its action, and StopPlayAndCall stops the last.
            int calls = 0;
            caller.PlayAndCall("tk_beep", () => calls++);
            caller.PlayAndCall("", () => caller.PlayAndCall("tk_beep", () => calls++));
            Host.Frame();
            // By now the empty-name call may already have started its nested call; either way,
            // StopPlayAndCall cancels whichever is pending, so no callback runs within 0.5
            // seconds.
            caller.StopPlayAndCall();
            Host.RunUntil(() => calls > 0, 0.5f);
            Assert.Equal(0, calls);
        }
        finally { DestroyImmediate(caller.gameObject); }
    }

    [Fact]
    public void SoundEffect1ReusesAnIdleSourceAndAddsOneWhenAllAreBusy()
    {
        TestWorld.Ensure();
        var audio = AudioMgr.Instance;
        var list = audio.soundEffect1List;
        // At 100 Hz, slow lasts 1000 / 100 = 10 seconds and quick lasts 5 / 100 = 0.05 seconds.
        var slow = AudioClip.Create("slow", 1000, 1, 100, false);
        var quick = AudioClip.Create("quick", 5, 1, 100, false);
        // Everything is stopped first so that each source already in the list starts out idle.
        audio.StopSoundEffect1();
        int before = list.Count;
        // before + 1 slow clips fill every existing source and force one new source to be added.
        for (int i = 0; i <= before; i++) audio.PlaySoundEffect1(slow);
        audio.PlaySoundEffect1(quick);
        // With every source busy with slow, quick needs one more source, so the list grows to
        // before + 2.
        Assert.Equal(before + 2, list.Count);
        // The last source added is the one playing quick.
        var source = list[before + 1];
        Assert.True(Host.RunUntil(() => !source.isPlaying, 5));
        audio.PlaySoundEffect1(quick);
        // Once quick has ended, its source is idle again and is reused, so the list does not grow.
        Assert.Equal(before + 2, list.Count);
        Assert.True(source.isPlaying);
        audio.StopSoundEffect1();
        Assert.False(audio.SoundEffect1Playing());
    }

    // ---- Loom, MonoMgr, WaitTimeMgr, WaitForFrame ----

    [Fact]
    public void LoomRunsAWorkersActionsOnTheMainThreadOnLaterFrames()
    {
        TestWorld.Ensure();
        Assert.NotNull(Loom.Current);
        // A frame on this thread makes it the main thread, as IsMainThread confirms below.
        Host.Frame();
        int ranOn = 0;
        float queuedAt = Time.time, delayedAt = -1;
        Exception error = null;
        // A throwing action does not cost the others of its frame.
        Action fail = () => throw new InvalidOperationException("tk loom");
        // Queuing runs on a worker, and any exception is kept in error so the test can assert that
        // queuing from another thread does not throw.
        var worker = new Thread(() =>
        {
            try
            {
                Loom.QueueOnMainThread(fail);
                Loom.QueueOnMainThread(() => ranOn = Thread.CurrentThread.ManagedThreadId);
                Loom.QueueOnMainThread(fail, 0.2f);
                Loom.QueueOnMainThread(() => delayedAt = Time.time, 0.2f);
            }
            catch (Exception e) { error = e; }
        });
        worker.Start();
        worker.Join();
        Assert.Null(error);
        // Nothing runs until a frame, even though the worker has finished queuing.
        Assert.Equal(0, ranOn);
        Host.Frame();
        // One frame runs the undelayed actions on the test thread; the throwing action queued
        // before this one did not stop it.
        Assert.Equal(Thread.CurrentThread.ManagedThreadId, ranOn);
        // Actions queued with 0.2 seconds of delay have not run yet.
        Assert.Equal(-1, delayedAt);
        Assert.True(Host.RunUntil(() => delayedAt >= 0, 5));
        // The 1e-4 tolerance allows for float rounding in Time.time.
        Assert.True(delayedAt - queuedAt >= 0.2f - 1e-4f);

        // The main thread's delayed action waits too.
        Assert.True(Loom.IsMainThread);
        float mainAt = -1;
        queuedAt = Time.time;
        // Even when queued from the main thread, a delayed action is not run at once; it waits 0.1
        // seconds.
        Loom.QueueOnMainThread(() => mainAt = Time.time, 0.1f);
        Assert.Equal(-1, mainAt);
        Assert.True(Host.RunUntil(() => mainAt >= 0, 5));
        Assert.True(mainAt - queuedAt >= 0.1f - 1e-4f);
    }

    [Fact]
    public void MonoMgrRefusesASecondAddAndCallsBackAfterACoroutineAndTheDelay()
    {
        TestWorld.Ensure();
        int updates = 0;
        Action update = () => updates++;
        MonoMgr.AddUpdateAction(update);
        // Adding the same delegate a second time is refused, so one frame adds 1; after removal,
        // another frame adds nothing, leaving 1.
        MonoMgr.AddUpdateAction(update);
        Host.Frame();
        MonoMgr.RemoveUpdateAction(update);
        Host.Frame();
        Assert.Equal(1, updates);

        float endedAt = -1, calledAt = -1;
        IEnumerator Work() { yield return null; endedAt = Time.time; }
        // The callback is due 0.1 seconds after the coroutine ends, which here is one frame after
        // it starts.
        MonoMgr.StartCoroutine(Work(), () => calledAt = Time.time, 0.1f);
        Assert.True(Host.RunUntil(() => calledAt >= 0, 5));
        Assert.True(endedAt >= 0 && calledAt - endedAt >= 0.1f - 1e-4f);
    }

    [Fact]
    public void WaitTimeMgrCancelStopsOnlyThatWait()
    {
        TestWorld.Ensure();
        bool cancelled = false, kept = false, ready = false, untilCalled = false;
        // WaitTime returns a handle, and CancelWait sets the caller's variable to null through the
        // ref.
        var wait = WaitTimeMgr.WaitTime(0.05f, () => cancelled = true);
        WaitTimeMgr.WaitTime(0.05f, () => kept = true);
        // The WaitUntil callback runs only once the condition is true when checked on a frame.
        WaitTimeMgr.WaitUntil(new WaitUntil(() => ready), () => untilCalled = true);
        WaitTimeMgr.CancelWait(ref wait);
        Assert.Null(wait);
        // Cancelling one wait leaves the other wait of the same length running.
        Assert.True(Host.RunUntil(() => kept, 5));
        Assert.False(cancelled);
        Assert.False(untilCalled);
        ready = true;
        // One frame after the condition turns true, the callback has run.
        Host.Frame();
        Assert.True(untilCalled);
    }

    [Fact]
    public void WaitForFrameWaitsItsCountButAtLeastTwoFrames()
    {
        TestWorld.Ensure();
        var waited = new List<int>();
        // Counts the frames from the start of the coroutine until the wait ends.
        IEnumerator Wait(int count) { int start = Time.frameCount; yield return new WaitForFrame(count); waited.Add(Time.frameCount - start); }
        MonoMgr.StartCoroutine(Wait(0));
        MonoMgr.StartCoroutine(Wait(3));
        Assert.True(Host.RunUntil(() => waited.Count == 2, 5));
        // A count of 0 still waits 2 frames, while 3 waits 3; the shorter wait finishes first,
        // hence the order.
        Assert.Equal(new[] { 2, 3 }, waited);
    }

    // ---- the pools ----

    [Fact]
    public void GameObjectPoolReusesAReleasedObject()
    {
        TestWorld.Ensure();
        var parent = new GameObject("tk pool parent");
        var prefab = new GameObject("tk pooled");
        prefab.transform.SetParent(parent.transform);
        try
        {
            // Building the pool deactivates the prefab, so the prefab itself is never handed out
            // active.
            var pool = new GameObjectPool(prefab);
            Assert.False(prefab.activeSelf);
            var first = pool.GetObject();
            Assert.True(first.activeSelf);
            // Pooled objects are created under the prefab's parent.
            Assert.Same(parent.transform, first.transform.parent);
            pool.ReleaseObj(first);
            Assert.False(first.activeSelf);
            // A released object is handed out again before any new one is made.
            Assert.Same(first, pool.GetObject());
            var second = pool.GetObject();
            Assert.NotSame(first, second);
            // An idle object destroyed from outside is skipped: a new live one is handed out.
            pool.ReleaseObj(second);
            DestroyImmediate(second);
            var third = pool.GetObject();
            Assert.True(third != null && third.activeSelf);

            // first was still handed out, yet Destroy removes it as well; the frame is needed
            // before both compare equal to null.
            pool.Destroy();
            Host.Frame();
            Assert.True(first == null && second == null);
        }
        finally { DestroyImmediate(parent); }
    }

    [Fact]
    public void ObjectPoolTakesBackOnlyItsOwnObjectsOnceAndPrepareTopsUp()
    {
        int created = 0;
        // Only create does any work: it counts the objects made, and the get and release actions
        // do nothing.
        var pool = new ObjectPool<object>(() => { created++; return new object(); }, o => { }, o => { });
        // Prepare(2) makes two idle objects, which a and b then take without further creation.
        pool.Prepare(2);
        var a = pool.GetObject();
        var b = pool.GetObject();
        Assert.Equal(2, created);
        pool.ReleaseObj(a);
        // Releasing a twice and releasing a foreign object are both ignored; otherwise c would be
        // a or the foreign object instead of a third new object.
        pool.ReleaseObj(a);
        pool.ReleaseObj(new object());
        Assert.Same(a, pool.GetObject());
        var c = pool.GetObject();
        Assert.True(c != a && c != b && created == 3);
        // All three objects made are handed out, yet Prepare(3) creates none, so its target counts
        // every object made, not only idle ones.
        pool.Prepare(3);
        Assert.Equal(3, created);
    }

    [Fact]
    public void CachePoolMgrGrowsByOneWhenNoObjectIsFree()
    {
        TestWorld.Ensure();
        var template = new GameObject("tk template");
        GameObject container = null;
        try
        {
            // The pool named "tk.pool" starts with one copy of the template.
            CachePoolMgr.CreateObjectPool("tk.pool", template, 1);
            var first = CachePoolMgr.GetOne("tk.pool");
            // Copies sit under a container object, which is kept so the finally block can remove
            // it.
            container = first.transform.parent.gameObject;
            // A copy still under its container counts as free, so GetOne returns it again; once
            // detached, it is taken and the pool makes one more.
            Assert.Same(first, CachePoolMgr.GetOne("tk.pool"));
            first.transform.SetParent(null);
            var second = CachePoolMgr.GetOne("tk.pool");
            Assert.NotSame(first, second);
            Assert.Same(container.transform, second.transform.parent);
            second.transform.SetParent(null);

            // RemoveObject accepts only the pool's own copies; the returned copy goes back under
            // the container, so GetOne hands it out again.
            Assert.True(CachePoolMgr.RemoveObject("tk.pool", first));
            Assert.False(CachePoolMgr.RemoveObject("tk.pool", template));
            Assert.Same(first, CachePoolMgr.GetOne("tk.pool"));
            // An unknown pool name gives null.
            Assert.Null(CachePoolMgr.GetOne("tk.none"));

            // Clearing destroys the copies and forgets the name, so GetOne returns null
            // afterwards.
            CachePoolMgr.ClearCachePool("tk.pool");
            Host.Frame();
            Assert.True(first == null && second == null);
            Assert.Null(CachePoolMgr.GetOne("tk.pool"));
        }
        finally
        {
            DestroyImmediate(template);
            // The container is destroyed here in case ClearCachePool left it in place.
            if (container != null) DestroyImmediate(container);
        }
    }
}
