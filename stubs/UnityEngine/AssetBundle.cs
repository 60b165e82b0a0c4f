// Stand-in for Unity's asset bundles (not Unity's code). A bundle file is UTF-8 text: the bundle's
// name, then one asset name per line (the asset is the one registered in UnityEngine.Resources under
// that name less its extension); the manifest bundle has one line per bundle: "<bundle> <hash> <dependency>...".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        string[] lines;

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            lock (loaded) return loaded.ToArray();
        }

        /// <summary>Reads the file on another thread; assetBundle is null if it is missing or a bundle of that name is loaded.</summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            Task.Run(() =>
            {
                try { request.assetBundle = Open(File.ReadAllBytes(path), path); }
                catch (Exception e) { Debug.LogError($"Unable to open archive file: {path} ({e.Message})"); }
                request.Finish();
            });
            return request;
        }

        /// <summary>Parses bundle text and loads it, as Unity refuses a second bundle of the same name.</summary>
        internal static AssetBundle Open(byte[] data, string source)
        {
            var lines = Encoding.UTF8.GetString(data).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            if (lines.Length == 0)
            {
                Debug.LogError($"Failed to decompress data for the AssetBundle '{source}'.");
                return null;
            }
            lock (loaded)
            {
                if (loaded.Any(b => b.name == lines[0]))
                {
                    Debug.LogError($"The AssetBundle '{source}' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
                var bundle = new AssetBundle { name = lines[0], lines = lines };
                loaded.Add(bundle);
                return bundle;
            }
        }

        public string[] GetAllAssetNames() => lines.Skip(1).ToArray();

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        /// <summary>By full asset name or file name without extension, ignoring case.</summary>
        public Object LoadAsset(string name, Type type)
        {
            if (name.Equals("assetbundlemanifest", StringComparison.OrdinalIgnoreCase) && type.IsAssignableFrom(typeof(AssetBundleManifest)))
                return new AssetBundleManifest(lines.Skip(1)) { name = "AssetBundleManifest" };
            var asset = GetAllAssetNames().FirstOrDefault(a => a.Equals(name, StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(a).Equals(name, StringComparison.OrdinalIgnoreCase));
            return asset == null ? null : Resources.Load(Path.ChangeExtension(asset, null), type);
        }

        /// <summary>The bundle is released and compares equal to null; loaded assets stay usable.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            lock (loaded) loaded.Remove(this);
            destroyed = true;
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }

        /// <summary>Done at once on the calling thread; completed is raised on the main thread's next frame.</summary>
        internal void Finish()
        {
            SetDone();
            Host.Post(RaiseCompleted);
        }
    }

    public class AssetBundleManifest : Object
    {
        readonly List<string> bundles = new List<string>();
        readonly Dictionary<string, (Hash128 hash, string[] dependencies)> entries = new Dictionary<string, (Hash128, string[])>();

        internal AssetBundleManifest(IEnumerable<string> lines)
        {
            foreach (var words in lines.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                bundles.Add(words[0]);
                entries[words[0]] = (Hash128.Parse(words.Length > 1 ? words[1] : ""), words.Skip(2).ToArray());
            }
        }

        public string[] GetAllAssetBundles() => bundles.ToArray();

        public Hash128 GetAssetBundleHash(string assetBundleName) => entries.TryGetValue(assetBundleName, out var e) ? e.hash : default;

        /// <summary>Direct and indirect dependencies, nearest first.</summary>
        public string[] GetAllDependencies(string assetBundleName)
        {
            var all = new List<string>();
            for (int i = -1; i < all.Count; i++)
                if (entries.TryGetValue(i < 0 ? assetBundleName : all[i], out var e))
                    all.AddRange(e.dependencies.Where(d => d != assetBundleName && !all.Contains(d)));
            return all.ToArray();
        }
    }

    /// <summary>128 bits, parsed from and printed as 32 hex digits.</summary>
    public struct Hash128
    {
        readonly ulong high, low;
        Hash128(ulong high, ulong low) { this.high = high; this.low = low; }

        /// <summary>Text that is not 32 hex digits gives the zero hash.</summary>
        public static Hash128 Parse(string hashString)
        {
            var s = hashString?.Trim() ?? "";
            return s.Length == 32 && ulong.TryParse(s.Substring(0, 16), NumberStyles.HexNumber, null, out var h) && ulong.TryParse(s.Substring(16), NumberStyles.HexNumber, null, out var l)
                ? new Hash128(h, l) : default;
        }

        public override string ToString() => high.ToString("x16") + low.ToString("x16");
        public bool Equals(Hash128 other) => high == other.high && low == other.low;
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
    }

    public struct CachedAssetBundle
    {
        public CachedAssetBundle(string name, Hash128 hash) { }
    }
}
