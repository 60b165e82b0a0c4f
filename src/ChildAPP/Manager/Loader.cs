/*
 * Registers two loaders with the project's Resources so assets requested by path are served from
 * asset bundles or from images on disk, in the cache or on the server. AsyncLoadGameObject handles
 * GameObject and ScriptableObject types through AppManager.assetUpdateManager. WebLoadImage
 * handles Texture2D and Sprite: it reads a local file, else a cached copy, else downloads, and
 * writes new downloads into the cache folder. A loader given a type it does not handle, or a load
 * that yields nothing, calls complete with an empty array. AppManager.Init must have created
 * assetUpdateManager and Appdata first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace ChildAPP.Manager
{
    public class Loader
    {

        public static void BindLoading()
        {
            Resources.BindLoader(new ASyncLoader(AsyncLoadGameObject));
            Resources.BindLoader(new ASyncLoader(WebLoadImage));
        }

        /// <summary>
        /// async void, so the caller gets the result only through complete.
        /// </summary>
        private async static void AsyncLoadGameObject(string path, Type type, Action<UnityEngine.Object[]> complete)
        {
            List<UnityEngine.Object> objects = new List<UnityEngine.Object>();
            if (type == typeof(UnityEngine.GameObject) || type.IsSubclassOf(typeof(ScriptableObject)))
            {
                // Lowered before the bundle lookup; the asset name is the lowered file name
                // without extension, e.g. "UI/PetPanel.prefab" gives "petpanel".
                path = path.ToLower();
                BundleLoad request = await AppManager.assetUpdateManager.CreateBundle(path);
                if (request != null)
                {
                    await request.Start();
                    var asset = request.LoadAsset(Path.GetFileNameWithoutExtension(path), type);
                    if (asset != null)
                    {
                        objects.Add(asset);
                    }
                }
            }
            complete(objects.ToArray());
        }

        private static void WebLoadImage(string path, Type type, Action<UnityEngine.Object[]> complete)
        {
            List<UnityEngine.Object> objects = new List<UnityEngine.Object>();
            if ((type == typeof(Texture2D) || type == typeof(Sprite)))
            {
                // Relative paths are joined onto uploadUrl; paths already starting with http are
                // used as they are.
                string url = path.StartsWith("http") ? path : AppManager.Appdata.uploadUrl + "/" + path;
                string cachePath = "";
                if (path.StartsWith("http"))
                {
                    cachePath = Regex.Replace(path, Model.Strings.regex_host, "");
                }
                else
                {
                    cachePath = path;
                }
                if (cachePath.Contains("?"))
                {
                    var parts = cachePath.Split('?');
                    parts[1] = UnityWebRequest.EscapeURL(parts[1]);
                    // The query string becomes a hash in the file name, so URLs that differ only
                    // in the query get separate cache files. MD5 gives the same name in every run,
                    // so a file cached in one run is found in the next.
                    cachePath = parts[0] + "@" + Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(parts[1]))) + Path.GetExtension(parts[0]);
                }

                cachePath = AppManager.Appdata.cachePath + "/" + cachePath;
                bool isFile = File.Exists(path);
                // A cache path that resolves outside the cache folder, e.g. through ".." segments,
                // is neither read from nor written to the cache; the image loads from its URL
                // instead.
                bool canCache = IsInsideFolder(AppManager.Appdata.cachePath, cachePath);
                bool isCache = canCache && File.Exists(cachePath);

                // Source order: local file first, then the cached copy, then the network.
                url = isFile ? "file://" + path : (isCache ? "file://" + cachePath : url);
                UnityWebRequest request = UnityWebRequestTexture.GetTexture(url);
                request.SendWebRequest().completed += (AsyncOperation asyncOperation) =>
                {
                    if (!request.isHttpError && !request.isNetworkError)
                    {
                        Texture2D t = DownloadHandlerTexture.GetContent(request);
                        if (type == typeof(Texture2D))
                        {
                            objects.Add(t);
                        }
                        else if (type == typeof(Sprite))
                        {
                            // The sprite covers the whole texture with its pivot at the centre.
                            objects.Add(Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f)));
                        }
                        // Only fresh network downloads are cached, as the raw bytes received,
                        // after creating the folders they need.
                        if (!isFile && !isCache && canCache)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                            File.WriteAllBytes(cachePath, request.downloadHandler.data);
                        }
                    }
                    // The texture is kept; the request and its download handler are released.
                    request.Dispose();
                    complete(objects.ToArray());
                };
                return;
            }
            complete(objects.ToArray());
        }

        /// <summary>
        /// Compares full paths; the trailing slash keeps a sibling folder whose name starts with
        /// the cache folder's name from counting as inside. A path that cannot be resolved counts
        /// as outside.
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            try
            {
                string root = Path.GetFullPath(folder + "/");
                string full = Path.GetFullPath(file);
                return full.StartsWith(root, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
