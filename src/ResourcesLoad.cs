/*
 * Loads Unity assets by path through a chain of loader delegates: registered sync or async loaders
 * run in registration order, with Unity's own Resources.LoadAll or LoadAsync last, and the first
 * non-empty result wins. Results are cached per trimmed path, so a later request for the same path
 * and type returns the cached object without running any loader. The text and texture helpers
 * first look for a file on disk, either the path itself or a match under persistentDataPath, and
 * otherwise go through the asset loaders. UnloadAsset drops an asset from the cache before Unity
 * unloads it. This class is itself named Resources, so its calls into Unity's class spell out
 * UnityEngine.Resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ResourcesLoad : Resources
{
}

public delegate UnityEngine.Object[] SyncLoader(string path, Type type);

public delegate void ASyncLoader(string path, Type type, Action<UnityEngine.Object[]> complete);

public class Resources
{
    protected Resources()
    {
    }

    [RuntimeInitializeOnLoadMethod]
    public static void Init()
    {
    }

    /// <summary>
    /// One path can hold several cached objects of different types, such as a Sprite, a Texture2D
    /// and a T[] from LoadAll; lookups pick the first entry that passes a type test.
    /// </summary>
    static Dictionary<string, List<object>> saved = new Dictionary<string, List<object>>();
    private static readonly string[] textExt = { ".txt", ".xml", ".json" };
    private static readonly string[] textureExt = { ".png", ".jpg" };

    static List<SyncLoader> syncLoaderList = new List<SyncLoader>();
    static List<ASyncLoader> aSyncLoaderList = new List<ASyncLoader>();

    /// <summary>
    /// Binding the same delegate twice registers it twice, so it runs twice per load; RemoveLoader
    /// removes only the first registration.
    /// </summary>
    public static void BindLoader(SyncLoader method)
    {
        syncLoaderList.Add(method);
    }

    public static void RemoveLoader(SyncLoader method)
    {
        try
        {
            syncLoaderList.Remove(method);
        }
        catch
        {
        }
    }

    public static void BindLoader(ASyncLoader method)
    {
        aSyncLoaderList.Add(method);
    }

    public static void RemoveLoader(ASyncLoader method)
    {
        try
        {
            aSyncLoaderList.Remove(method);
        }
        catch
        {
        }
    }

    public static T Load<T>(string path) where T : UnityEngine.Object
    {
        path = path?.Trim();
        if (string.IsNullOrEmpty(path))
        {
            Debug.LogError("path空路径");
            return default(T);
        }

        // A cached object that Unity has destroyed fails the t != null test, so the search moves
        // on and the loaders run again.
        if (saved.ContainsKey(path))
        {
            foreach (var obj in saved[path])
            {
                if (obj is T t && t != null)
                    return t;
            }
        }

        Debug.Log("Load Resources:" + path);
        T data = default(T);
        // Looping over a copy lets a loader bind or remove loaders while this loop runs. Unity's
        // loader is appended only if it is not already registered, so it runs once, and last
        // unless it was bound earlier.
        var list = new List<SyncLoader>(syncLoaderList); //拷贝列表
        if (!list.Contains(DefaultResoucesLoad))
            list.Add(DefaultResoucesLoad);

        foreach (var v in list)
        {
            UnityEngine.Object[] datas = null;
            try
            {
                datas = v(path, typeof(T));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            if (datas != null && datas.Length > 0)
            {
                // Only the first returned object is used; if it is not a T, this loader counts as
                // a miss and the next one is tried.
                data = datas[0] as T;
            }

            if (data != null)
                break;
        }

        if (data != null)
        {
            // Renames the loaded asset itself to the last path segment, for example
            // "UI/Icons/coin" becomes "coin".
            data.name = Path.GetFileName(path);
            saved.GetObject(path).Add(data);
            return data;
        }
        else
        {
            Debug.LogError("<color=#3EFF00FF>加载失败:" + path + "</color>");
            return default(T);
        }
    }

    /// <summary>
    /// 延迟加载
    /// </summary>
    public static CustomYieldInstruction LoadAsync<T>(string path, Action<T> complete) where T : UnityEngine.Object
    {
        path = path?.Trim();
        if (string.IsNullOrEmpty(path))
        {
            Debug.LogError("空路径");
            return null;
        }

        // A cache hit calls complete right away and returns null instead of a wait object.
        if (saved.ContainsKey(path))
        {
            foreach (var obj in saved[path])
            {
                if (obj != null && obj is T t)
                {
                    if (complete != null)
                        complete(t);
                    return null;
                }
            }
        }

        Debug.Log("Load ResourcesAsync:" + path);
        var loaders = new Queue<ASyncLoader>(aSyncLoaderList); //拷贝列表
        if (!loaders.Contains(DefaultResourcesAsyncLoad))
            loaders.Enqueue(DefaultResourcesAsyncLoad);

        // Set on success and on failure alike, so the returned WaitUntil ends either way; on
        // failure complete is not called.
        bool isDone = false;

        _ForeachAsyncLoad<T>(loaders, path, (T[] list) =>
        {
            if (list != null && list.Length != 0)
            {
                var data = list[0];
                saved.GetObject(path).Add(data);
                if (complete != null)
                    complete(data);
                isDone = true;
            }
            else
            {
                Debug.LogError("<color=#3EFF00FF>加载失败:" + path + "</color>");
                isDone = true;
            }
        });

        return new WaitUntil(() => isDone);
    }

    /// <summary>
    /// Tries the queued loaders one at a time, where each empty result dequeues the next, until the
    /// queue is empty and complete gets null. Every loader must call its callback, or the chain
    /// stops and isDone never becomes true.
    /// </summary>
    private static void _ForeachAsyncLoad<T>(Queue<ASyncLoader> loaders, string path, Action<T[]> complete)
        where T : UnityEngine.Object
    {
        if (loaders.Count == 0)
        {
            complete(null);
            return;
        }

        var l = loaders.Dequeue();
        Action<UnityEngine.Object[]> c = list =>
        {
            if (list != null && list.Length != 0)
            {
                // Cast throws if any returned object is not a T.
                complete?.Invoke(list.Cast<T>().ToArray());
            }
            else
            {
                _ForeachAsyncLoad(loaders, path, complete);
            }
        };
        try
        {
            l(path, typeof(T), c);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            // A loader that throws before calling back is treated as an empty result, so the next
            // loader is tried.
            c(null);
        }
    }

    /// <summary>
    /// 加载一个文件夹下的同类资源
    /// </summary>
    public static T[] LoadAll<T>(string path) where T : UnityEngine.Object
    {
        path = path?.Trim();
        if (string.IsNullOrEmpty(path))
        {
            Debug.LogError("空路径");
            return null;
        }

        // LoadAll shares its cache keys with Load, and its results are stored as T[] arrays, so
        // `is T[]` separates them from single assets.
        if (saved.ContainsKey(path))
        {
            foreach (var obj in saved[path])
            {
                if (obj != null && obj is T[] t)
                    return t;
            }
        }

        T[] data = null;

        var list = new List<SyncLoader>(syncLoaderList); //拷贝列表
        if (!list.Contains(DefaultResoucesLoad))
            list.Add(DefaultResoucesLoad);
        // As in Load, the first loader that returns data wins, and the built-in loader runs last.
        foreach (var v in list)
        {
            UnityEngine.Object[] datas = null;
            try
            {
                datas = v(path, typeof(T));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            if (datas != null && datas.Length > 0)
            {
                // OfType drops objects that are not T, so this can be an empty array, and the loop
                // then goes on to the next loader.
                data = datas.OfType<T>().ToArray();
            }

            if (data != null && data.Length > 0)
                break;
        }

        // data keeps the last non-empty loader result after filtering, which may be an empty
        // array; that array is still cached and returned. Null comes back only when no loader
        // returned anything.
        if (data != null)
        {
            saved.GetObject(path).Add(data);
        }

        return data;
    }

    #region 加载本地文本

    /// <summary>
    /// Returns path unchanged if it names an existing file. Otherwise walks down from
    /// persistentDataPath one path segment at a time: at each level it tries segment + extension in
    /// ext order, then enters the subdirectory named by the segment. For "cfg/items" with the text
    /// extensions it tries cfg.txt, cfg.xml and cfg.json, then enters cfg and tries items.txt and
    /// so on. A match for an earlier segment wins over a deeper one.
    /// </summary>
    private static string GetLocalTextPath(string path, IList<string> ext)
    {
        if (File.Exists(path))
        {
            return path;
        }

        DirectoryInfo info = new DirectoryInfo(Application.persistentDataPath);

        string[] split = path.Split('/','\\');

        for (int i = 0; i < split.Length; i++)
        {
            if (info != null && info.Exists)
            {
                for (int e = 0; e < ext.Count; e++)
                {
                    var files = info.GetFiles(split[i] +  ext[e]);
                    if (files.Length > 0)
                    {
                        return files[0].FullName;
                    }
                }

                // When no such subdirectory exists, info becomes null and the remaining segments
                // are skipped, so the original path is returned.
                info = info.GetDirectories(split[i]).FirstOrDefault();
            }
        }

        return path;
    }

    public static UnityEngine.Object[] DefaultResoucesLoad(string path, Type type)
    {
        var datas = UnityEngine.Resources.LoadAll(path, type);
        // An empty result becomes null, so Load and LoadAll count it as a miss.
        return datas != null && datas.Length != 0 ? datas : null;
    }

    public static void DefaultResourcesAsyncLoad(string path, Type type, Action<UnityEngine.Object[]> complete)
    {
        // Wraps Unity's single loaded asset in an array, or passes null when nothing was found at
        // the path.
        var r = UnityEngine.Resources.LoadAsync(path, type);
        r.completed += (operation) =>
        {
            if (r.asset != null)
            {
                complete(new UnityEngine.Object[] { r.asset });
            }
            else
            {
                complete(null);
            }
        };
    }

    /// <summary>
    /// A file on disk comes first and is decoded as UTF-8; an empty file counts as missing. A
    /// TextAsset from the loaders comes next, and an empty string is returned when both fail.
    /// </summary>
    public static string LoadString(string path)
    {
        var bytes = LoadLocalFile(path, textExt);
        if (bytes != null && bytes.Length > 0)
        {
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        var asset = Load<TextAsset>(path);
        if (asset != null)
        {
            return asset.text;
        }

        return "";
    }

    /// <summary>
    /// Same order as LoadString, but it reports through complete; the asset fallback goes through
    /// LoadAsync and its cache.
    /// </summary>
    public static void LoadStringAsync(string path, Action<string> complete)
    {
        LoadLocalFileAsync(path, textExt, (bytes) =>
        {
            if (bytes != null && bytes.Length > 0)
            {
                var txt = System.Text.Encoding.UTF8.GetString(bytes);
                complete(txt);
            }
            else
            {
                LoadAsync<TextAsset>(path, (asset) =>
                {
                    if (asset != null)
                    {
                        complete(asset.text);
                    }
                    else
                    {
                        complete("");
                    }
                });
            }
        });
    }

    #endregion

    #region 加载本地或远程图片

    public static Texture2D LoadTexture(string path)
    {
        var bytes = LoadLocalFile(path, textureExt);
        if (bytes != null && bytes.Length > 0)
        {
            // LoadImage replaces the 1x1 placeholder and resizes the texture to the image. A
            // texture read from disk is not cached, so each call makes a new Texture2D.
            var tex = new Texture2D(1, 1);
            tex.LoadImage(bytes);
            tex.Apply();
            return tex;
        }

        var asset = Load<Texture2D>(path);
        if (asset != null)
        {
            return asset;
        }

        return null;
    }

    public static void LoadTextureAsync(string path, Action<Texture2D> complete)
    {
        LoadLocalFileAsync(path, textureExt, (bytes) =>
        {
            if (bytes != null && bytes.Length > 0)
            {
                var tex = new Texture2D(1, 1);
                tex.LoadImage(bytes);
                tex.Apply();
                complete(tex);
            }
            else
            {
                LoadAsync<Texture2D>(path, (asset) =>
                {
                    if (asset != null)
                    {
                        complete(asset);
                    }
                    else
                    {
                        complete(null);
                    }
                });
            }
        });
    }

    /// <summary>
    /// Returns null when GetLocalTextPath finds no existing file.
    /// </summary>
    public static byte[] LoadLocalFile(string path, IList<string> ext)
    {
        string fullPath = GetLocalTextPath(path, ext);

        if (File.Exists(fullPath))
        {
            Debug.Log("Load File:" + path + "\n" +fullPath);
            return File.ReadAllBytes(fullPath);
        }
        return null;
    }

    /// <summary>
    /// The read finishes on a stream callback, which closes the stream and posts complete, once,
    /// back to the calling (main) thread, where Unity's API can be used.
    /// </summary>
    public static void LoadLocalFileAsync(string path, IList<string> ext, Action<byte[]> complete)
    {
        // A missing file, or a failure while opening it, calls complete(null) on the caller's
        // thread before this method returns.
        string fullPath = GetLocalTextPath(path, ext);
        if (File.Exists(fullPath))
        {
            Debug.Log("Load FileAsync:" + path + "\n" +fullPath);
            var context = System.Threading.SynchronizationContext.Current;
            try
            {
                var stream = File.OpenRead(fullPath);
                var bytes = new byte[stream.Length];

                stream.BeginRead(bytes, 0, bytes.Length, (ar) =>
                {
                    try
                    {
                        using (stream) stream.EndRead(ar);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        // The buffer is dropped after a read failure, so complete receives null
                        // rather than partly filled bytes.
                        bytes = null;
                    }
                    context.Post(_ => complete(bytes), null);
                }, stream);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                complete(null);
            }
        }
        else
        {
            complete(null);
        }
    }

    #endregion

    #region API

    public static T[] FindObjectsOfTypeAll<T>() where T : UnityEngine.Object
    {
        return UnityEngine.Resources.FindObjectsOfTypeAll<T>();
    }

    public static UnityEngine.Object[] FindObjectsOfTypeAll(Type type)
    {
        return UnityEngine.Resources.FindObjectsOfTypeAll(type);
    }

    /// <summary>
    /// 加载一个内置的资源
    /// Editor_resources.unity3d/Builtin Extra
    /// </summary>
    public static T GetBuiltinResource<T>(string path) where T : UnityEngine.Object
    {
        return UnityEngine.Resources.GetBuiltinResource<T>(path);
    }

    public static UnityEngine.Object GetBuiltinResource(Type type, string path)
    {
        return UnityEngine.Resources.GetBuiltinResource(type, path);
    }

    public static void UnloadAsset(UnityEngine.Object assetToUnload)
    {
        List<string> keys = new List<string>();
        // Keys are gathered first and removed after the loop, because removing from the dictionary
        // while enumerating it would throw. Arrays cached by LoadAll are not matched by one of
        // their elements.
        foreach (var pair in saved)
        {
            if (pair.Value.Contains(assetToUnload))
            {
                pair.Value.Remove(assetToUnload);
                if (pair.Value.Count == 0)
                    keys.Add(pair.Key);
            }
        }

        foreach (var key in keys)
        {
            saved.Remove(key);
        }
        
        UnityEngine.Resources.UnloadAsset(assetToUnload);
    }

    public static AsyncOperation UnloadUnusedAssets()
    {
        return UnityEngine.Resources.UnloadUnusedAssets();
    }

    #endregion
}
