// Stand-in for Unity's UnityEngine.Networking (not Unity's code): web requests over HttpClient for
// http(s) (honouring http_proxy) and over files for file:// URLs, with errors as Unity reports them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unity's UnityWebRequest also has a public Abort(); here only Dispose of an unfinished
        /// request fires this token, and the request then ends as a network error reading Request
        /// aborted.
        /// </summary>
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        volatile bool done;
        volatile float progress;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool isDone => done;
        public float downloadProgress => progress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError => !isNetworkError && responseCode >= 400;

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public static UnityWebRequest Post(string uri, string postData) => new UnityWebRequest(uri, "POST")
        {
            uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData)) { contentType = "application/x-www-form-urlencoded" },
            downloadHandler = new DownloadHandlerBuffer(),
        };

        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, "POST")
        {
            uploadHandler = new UploadHandlerRaw(formData.Data()) { contentType = formData.contentType },
            downloadHandler = new DownloadHandlerBuffer(),
        };

        /// <summary>As a form value: space becomes '+', other reserved bytes %xx in lower case.</summary>
        public static string EscapeURL(string s) => Regex.Replace(WebUtility.UrlEncode(s), "%[0-9A-F]{2}", m => m.Value.ToLowerInvariant());

        /// <summary>
        /// Unity throws InvalidOperationException when a request is sent a second time or changed
        /// after sending; this stub has no such check, so a second call starts the transfer again
        /// on the same request object.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) await ReadFile();
                    else await Fetch();
                }
                catch (Exception e)
                {
                    isNetworkError = true;
                    responseCode = 0;
                    error = abort.IsCancellationRequested ? "Request aborted"
                        : e is OperationCanceledException ? "Request timeout"
                        : (e as HttpRequestException)?.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host"
                        : (e as HttpRequestException)?.HttpRequestError == HttpRequestError.ConnectionError ? "Cannot connect to destination host"
                        : "Unknown Error";
                }
                try { downloadHandler?.Complete(); }
                catch (Exception e) { Debug.LogException(e); }
                progress = 1;
                done = true;
                operation.SetDone();
                Host.Post(operation.RaiseCompleted);
            });
            return operation;
        }

        async Task ReadFile()
        {
            string path = new Uri(url).LocalPath;
            if (!File.Exists(path))
            {
                responseCode = 404;
                error = "HTTP/1.1 404 Not Found";
                return;
            }
            responseCode = 200;
            using (var file = File.OpenRead(path)) await Receive(file, file.Length, abort.Token);
        }

        async Task Fetch()
        {
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(abort.Token))
            using (var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            using (var request = new HttpRequestMessage(new HttpMethod(method), url))
            {
                if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                if (uploadHandler != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data);
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
                }
                foreach (var h in headers)
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                    {
                        request.Content.Headers.Remove(h.Key);
                        request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    responseCode = (long)response.StatusCode;
                    if (responseCode >= 400) error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                    using (var body = await response.Content.ReadAsStreamAsync(cancel.Token))
                        await Receive(body, response.Content.Headers.ContentLength ?? 0, cancel.Token);
                }
            }
        }

        async Task Receive(Stream body, long length, CancellationToken token)
        {
            var buffer = new byte[64 * 1024];
            long received = 0;
            for (int n; (n = await body.ReadAsync(buffer, token)) > 0;)
            {
                downloadHandler?.Receive(buffer, n);
                received += n;
                progress = length > 0 ? Math.Min(0.99f, (float)received / length) : 0.5f;
            }
            // As in Unity, a script that spins on downloadProgress sees it before isDone.
            if (received > 0) await Task.Delay(1);
        }

        /// <summary>Aborts the request if it is still running; disposes the download handler if asked to.</summary>
        public void Dispose()
        {
            if (!done) abort.Cancel();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }
    }

    /// <summary>
    /// Unity's class also exposes webRequest; this one has none, so a completed handler must keep
    /// its own reference to the request.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler : IDisposable
    {
        readonly MemoryStream buffer = new MemoryStream();
        internal DownloadHandler() { }

        public byte[] data => GetData();
        public string text => GetData() is byte[] d ? Encoding.UTF8.GetString(d) : null;
        internal virtual byte[] GetData() => buffer.ToArray();
        internal virtual void Receive(byte[] bytes, int count) => buffer.Write(bytes, 0, count);
        internal virtual void Complete() { }
        public virtual void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Writes the body straight to a file, created when the request ends if nothing came.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;
        public DownloadHandlerFile(string path) { this.path = path; }

        internal override byte[] GetData() => throw new NotSupportedException("Raw data access is not supported");
        internal override void Receive(byte[] bytes, int count) => (file ??= File.Create(path)).Write(bytes, 0, count);
        internal override void Complete() => (file ??= File.Create(path)).Dispose();
        public override void Dispose() => file?.Dispose();
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D texture;

        /// <summary>The body decoded once; null if it is no PNG or JPG.</summary>
        public static Texture2D GetContent(UnityWebRequest www)
        {
            var handler = (DownloadHandlerTexture)www.downloadHandler;
            if (handler.texture == null)
            {
                var t = new Texture2D(2, 2);
                if (t.LoadImage(handler.GetData())) handler.texture = t;
            }
            return handler.texture;
        }
    }

    public class DownloadHandlerAssetBundle : DownloadHandler
    {
        AssetBundle bundle;
        bool opened;
        internal DownloadHandlerAssetBundle() { }

        /// <summary>Loads the bundle once; null after an error.</summary>
        public static AssetBundle GetContent(UnityWebRequest www)
        {
            var handler = (DownloadHandlerAssetBundle)www.downloadHandler;
            if (!handler.opened && !www.isNetworkError && !www.isHttpError)
            {
                handler.opened = true;
                handler.bundle = AssetBundle.Open(handler.GetData(), www.url);
            }
            return handler.bundle;
        }
    }

    public class UploadHandler
    {
        internal byte[] data;
        internal UploadHandler() { }
        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }

    /// <summary>Nothing is cached by version: every request fetches the bundle.</summary>
    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAssetBundle() };
        /// <summary>
        /// Both the cached bundle and crc are ignored: Unity also fails the request when a nonzero
        /// crc does not match the downloaded bundle, which never happens here.
        /// </summary>
        public static UnityWebRequest GetAssetBundle(string uri, CachedAssetBundle cachedAssetBundle, uint crc) => GetAssetBundle(uri);
    }
}

namespace UnityEngine
{
    /// <summary>Form fields, sent url-encoded, or as multipart/form-data once binary data is added.</summary>
    public class WWWForm
    {
        readonly List<(string name, byte[] data, string fileName, string mimeType)> fields = new List<(string, byte[], string, string)>();
        readonly string boundary = Guid.NewGuid().ToString("N");
        bool binary;

        public void AddField(string fieldName, string value) => fields.Add((fieldName, Encoding.UTF8.GetBytes(value), null, null));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
        /// <summary>
        /// Unity fills in a null fileName from the field name and a null mimeType with
        /// octet-stream, or image/png for PNG data; this stub keeps the nulls, and a part with a
        /// null fileName is then written like a text field.
        /// </summary>
        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            binary = true;
            fields.Add((fieldName, contents, fileName, mimeType));
        }

        internal string contentType => binary ? "multipart/form-data; boundary=" + boundary : "application/x-www-form-urlencoded";

        internal byte[] Data()
        {
            var body = new MemoryStream();
            void Write(string s) => body.Write(Encoding.UTF8.GetBytes(s));
            foreach (var f in fields)
            {
                if (!binary)
                {
                    Write((body.Length > 0 ? "&" : "") + Networking.UnityWebRequest.EscapeURL(f.name) + "=" + Networking.UnityWebRequest.EscapeURL(Encoding.UTF8.GetString(f.data)));
                    continue;
                }
                // Text fields get no Content-Type line in a multipart body here, whereas Unity
                // writes text/plain with the UTF-8 charset for each of them.
                Write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{f.name}\"" + (f.fileName != null ? $"; filename=\"{f.fileName}\"\r\nContent-Type: {f.mimeType}" : "") + "\r\n\r\n");
                body.Write(f.data);
                Write("\r\n");
            }
            if (binary) Write($"--{boundary}--\r\n");
            return body.ToArray();
        }
    }
}
