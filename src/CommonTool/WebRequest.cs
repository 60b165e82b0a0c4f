/*
 * Downloads files over HTTP in two ways. The static Request and Download run a UnityWebRequest and
 * report through a callback on completion, Download writing to a .tmp file that is renamed into
 * place on success. An instance instead runs a resumable download on a thread-pool task: Start
 * kicks it off, a HEAD request gives the length and ETag, the body is appended to path.tmp from
 * where it left off, path.hash records the ETag to detect a changed file, and progress and finish
 * report to subscribers; Dispose cancels it.
 */
using UnityEngine;
using System.IO;
using System;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Threading;

namespace CommonTool
{
    public class WebRequest : IDisposable
    {
        public readonly string url;
        public readonly string path;
        /// <summary>
        /// Headers are copied into both the HEAD and GET requests when the task runs, so add them
        /// before Start.
        /// </summary>
        public Dictionary<string, string> Header = new Dictionary<string, string>();

        /// <summary>
        /// Raised with bytes written so far, counting any resumed part, and the content length from
        /// HEAD.
        /// </summary>
        public event Action<long, long> progress;
        /// <summary>
        /// Receives the final file path on success, or null on failure or cancel; both events are
        /// raised from the background task, not the Unity main thread.
        /// </summary>
        public event Action<string> finish;

        public WebRequest(string url, string path)
        {
            this.url = url;
            this.path = path;
        }

        /// <summary>
        /// The callback runs on completion whatever the result; callers must check the request for
        /// errors themselves. The request is disposed once the callback returns.
        /// </summary>
        public static UnityWebRequestAsyncOperation Request(string url, string method, UploadHandler requestData, Action<UnityWebRequest> callBack, DownloadHandler downloadHandler = null, Dictionary<string, string> header = null, int timeout = 0)
        {
            var unityWebRequest = new UnityWebRequest(url, method);
            unityWebRequest.uploadHandler = requestData;
            unityWebRequest.downloadHandler = downloadHandler == null ? new DownloadHandlerBuffer() : downloadHandler;
            // The download handler is disposed along with the request, so callBack must read its
            // data before returning.
            unityWebRequest.disposeDownloadHandlerOnDispose = true;
            if (timeout > 0)
            {
                unityWebRequest.timeout = timeout;
            }
            if (header != null)
            {
                foreach (var item in header)
                {
                    unityWebRequest.SetRequestHeader(item.Key, item.Value);
                }
            }
            var req = unityWebRequest.SendWebRequest();
            req.completed += delegate (AsyncOperation o)
            {
                callBack(unityWebRequest);
                unityWebRequest.Dispose();
            };
            return req;
        }
        /// <summary>
        /// Any earlier path or path.tmp is deleted first, each delete followed by a 100 ms sleep on
        /// the calling thread. callback gets path on success, or for an error the code and its
        /// HttpStatusCode name, such as "404:NotFound"; a code with no enum name prints as a
        /// number, e.g. "0:0".
        /// </summary>
        public static UnityWebRequestAsyncOperation Download(string url, string path, Action<string> callback)
        {
            if (File.Exists(path + ".tmp"))
            {
                File.Delete(path + ".tmp");
                System.Threading.Thread.Sleep(100);
            }
            if (File.Exists(path))
            {
                File.Delete(path);
                System.Threading.Thread.Sleep(100);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Debug.Log("DownloadStart " + url + "\n" + path);
            DownloadHandler res = new DownloadHandlerFile(path + ".tmp");
            return Request(url, "GET", null, (request) =>
            {
                // A missing .tmp also counts as failure, so nothing is renamed.
                if (request.isNetworkError || request.isHttpError || !File.Exists(path + ".tmp"))
                {
                    callback(((int)request.responseCode) + ":" + ((System.Net.HttpStatusCode)request.responseCode).ToString());
                    return;
                }
                File.Move(path + ".tmp", path);
                callback(path);
            }, res);
        }

        CancellationTokenSource tokenSource;
        public WebRequest Start()
        {
            tokenSource = new CancellationTokenSource();
            Task.Run(_startTask, tokenSource.Token);
            return this;
        }

        long lastProgress;

        long contentLength;
        FileStream writeStream = null;

        async Task _startTask()
        {
            HttpWebRequest headReq = (HttpWebRequest)HttpWebRequest.Create(url);
            headReq.Method = "HEAD";
            foreach (var item in Header)
            {
                headReq.Headers.Add(item.Key, item.Value);
            }
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            foreach (var item in Header)
            {
                request.Headers.Add(item.Key, item.Value);
            }

            string hash = string.Empty;
            // If HEAD fails the error is logged and contentLength stays 0, which ends the run
            // below with finish(null).
            try
            {
                HttpWebResponse res = await headReq.GetResponseAsync() as HttpWebResponse;
                contentLength = res.ContentLength;

                hash = res.Headers[HttpResponseHeader.ETag];
                if (!string.IsNullOrEmpty(hash))
                {
                    // The ETag is cut down to the RegexString.Match result, and that is what
                    // path.hash stores and compares.
                    hash = RegexString.Match(hash, RegexString.RegexName.Hex32);
                }
                res.Close();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            if (contentLength == 0 || tokenSource.IsCancellationRequested)
            {
                finish?.Invoke(null);
                return;
            }
            // A file already at path with the expected size is reused without any GET.
            if (File.Exists(path))
            {
                if (new FileInfo(path).Length == contentLength)
                {
                    finish?.Invoke(path);
                    return;
                }
            }
            // A partial .tmp is dropped only when a stored hash exists and differs from the new
            // one; with no .hash file, the old .tmp is resumed as it is.
            if (File.Exists(path + ".tmp") && File.Exists(path + ".hash") && !string.Equals(File.ReadAllText(path + ".hash"), hash))
            {
                // 文件更新了需要重新下载
                Debug.Log("重新下载");
                File.Delete(path + ".tmp");
            }
            if (!string.IsNullOrEmpty(hash))
            {
                File.WriteAllText(path + ".hash", hash);
            }
            // OpenWrite keeps existing bytes, and the seek to the end makes Position the resume
            // offset: 4096 bytes already saved asks the server for bytes from 4096 on.
            writeStream = File.OpenWrite(path + ".tmp");
            Stream webStream = null;
            try
            {
                if (writeStream.CanSeek)
                {
                    writeStream.Seek(0, SeekOrigin.End);
                    // A .tmp already as long as the content is complete and is renamed without a
                    // GET.
                    if (contentLength == writeStream.Length)
                    {
                        writeStream.Close();
                        
                        File.Move(path + ".tmp", path);
                        finish?.Invoke(path);
                        return;
                    }
                    if (writeStream.Position > 0)
                    {
                        Debug.Log("断点续传位置" + writeStream.Position);
                    }
                    request.AddRange(writeStream.Position);
                }


                try
                {
                    var r = (HttpWebResponse)await request.GetResponseAsync();
                    // A server that ignores Range sends the whole body, which replaces the partial bytes.
                    if (r.StatusCode != HttpStatusCode.PartialContent)
                    {
                        writeStream.SetLength(0);
                    }
                    webStream = r.GetResponseStream();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    finish?.Invoke(null);
                    return;
                }

                // Each 10240-byte chunk is written and flushed before progress fires, so the .tmp
                // on disk matches the reported position.
                byte[] buffer = new byte[1024 * 10];
                // A zero-length read means the body is done; cancelling ends the loop, and a
                // cancelled ReadAsync or WriteAsync throws into the catches below.
                while (webStream.CanRead && !tokenSource.IsCancellationRequested)
                {
                    if (tokenSource.IsCancellationRequested)
                    {
                        return;
                    }
                    int length;

                    length = await webStream.ReadAsync(buffer, 0, buffer.Length, tokenSource.Token);

                    if (length <= 0)
                    {
                        break;
                    }
                    await writeStream.WriteAsync(buffer, 0, length, tokenSource.Token);
                    writeStream.Flush();

                    if (lastProgress != writeStream.Position)
                    {
                        progress?.Invoke(writeStream.Position, contentLength);
                        lastProgress = writeStream.Position;
                    }
                }
                try
                {
                    webStream.Close();
                }
                catch (Exception)
                {

                }
            }
            // A failed or cancelled read ends as cancelled: the streams are closed and finish
            // receives null, and the .tmp and .hash stay for a resume.
            catch (WebException)
            {
                webStream?.Close();
                tokenSource.Cancel();
            }
            catch (Exception)
            {
                webStream?.Close();
                tokenSource.Cancel();
            }
            try
            {
                writeStream.Close();
            }
            catch (Exception)
            {
            }

            // The .hash is removed only on full completion, so a cancelled or failed download can
            // resume against the same hash later.
            if (!tokenSource.IsCancellationRequested)
            {
                if (File.Exists(path + ".hash"))
                {
                    File.Delete(path + ".hash");
                }
                // Success replaces any older file at path with the .tmp.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(path + ".tmp", path);
                finish?.Invoke(path);
            }
            else
            {
                finish?.Invoke(null);
            }
        }
        /// <summary>
        /// Cancels the running task and closes the .tmp stream; before Start the stream is null and
        /// the resulting NullReferenceException is absorbed by the catch.
        /// </summary>
        public void Dispose()
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
                tokenSource.Cancel();
            try
            {
                writeStream.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Percent as an integer 0 to 100 in long arithmetic: 512 of 1024 bytes gives (1 + 51200) /
        /// 1024 = 50; with no known length it is 0.
        /// </summary>
        public int GetProgress()
        {
            return contentLength == 0 ? 0 : (int)((1 + lastProgress * 100) / contentLength);
        }
    }
}
