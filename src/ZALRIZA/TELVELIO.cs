/*
 * Sends JSON POST requests to a configurable base URL and turns the replies into typed
 * ResponseData objects, which are handed to a callback on Unity's completion event. Headers added
 * through AddHeader are kept in a static dictionary and sent with every request, before the
 * request's own headers. TelvelioRequest builds and sends the request. _telvelioRequestComplete,
 * shared with the image upload, maps errors and bodies to a response, logs the outcome and calls
 * the callback. The web request is disposed right after the callback returns.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ZALRIZA
{
    public class TELVELIO
    {
        public const string testServer = "http://203.0.113.10:9999/rest/";
        public const string publicServer = "http://backend.example/";

        public enum ClientType
        {
            unity = 1,
            android = 2,
            ios = 3
        }

        /// <summary>
        /// Prefix for every request path; it defaults to the public server and can be reassigned.
        /// </summary>
        public static string BaseURL = publicServer;
        /// <summary>
        /// Headers sent on every request, image uploads included.
        /// </summary>
        static Dictionary<string, string> header = new Dictionary<string, string>();

        /// <summary>
        /// 检查更新
        /// </summary>
        /// <param name="versionRequest"></param>
        /// <param name="releaseAction"></param>
        /// <returns></returns>
        public static UnityWebRequestAsyncOperation CheckUpdate(VersionRequest versionRequest, Action<ResponseData<VersionData>> releaseAction)
        {
            // Same send path as TelvelioRequest, with the reply typed as VersionData.
            return TelvelioRequest(versionRequest, releaseAction);
        }

        public static void AddHeader(string name, string value)
        {
            header.AddValue(name, value);
        }

        public static UnityWebRequestAsyncOperation TelvelioRequest<T>(BaseRequestData requestData, Action<ResponseData<T>> CallBack) where T : class
        {
            var genericType = typeof(T);
            //不为说源码类型错误，需要添加 [Serializable]
            if (genericType.IsPrimitive || genericType == typeof(string) || genericType.IsDefined(typeof(SerializableAttribute), false))
            {
                // Reached only when T is a primitive, a string or marked [Serializable]; any other
                // type logs an error and returns null without sending.
                var url = BaseURL + requestData.subUrl;
                // Writes the request's dictionary as JSON, whatever the culture, so {a=1, b="x"}
                // becomes {"a":1,"b":"x"}.
                var Json = Newtonsoft.Json.JsonConvert.SerializeObject(requestData.ToDictionary());


                // The empty form body from Post is replaced by the raw JSON upload handler set
                // next.
                var webRequest = UnityWebRequest.Post(url, "");
                webRequest.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(Json));
                webRequest.uploadHandler.contentType = "application/json";
                // Timeout is in seconds; zero or a negative value falls back to 5.
                if (requestData.timeout > 0)
                {
                    webRequest.timeout = requestData.timeout;
                }
                else
                {
                    webRequest.timeout = 5;
                }
                foreach (var kv in header)
                {
                    webRequest.SetRequestHeader(kv.Key, kv.Value);
                }

                // Per-request headers are set after the shared ones.
                foreach (var item in requestData.Headers)
                {
                    webRequest.SetRequestHeader(item.Key, item.Value);
                }

                // Only the part of the URL before any query string is logged.
                var key = webRequest.url.Split('?')[0];
                Debug.Log("Send:" + key);
                var asyncOperation = webRequest.SendWebRequest();
                asyncOperation.completed += (AsyncOperation o) =>
                {
                    // Disposal follows the callback, so the request is still readable while the
                    // callback runs.
                    _telvelioRequestComplete(CallBack, webRequest, requestData);
                    webRequest.Dispose();
                };

                // Returned so the caller can yield on it or attach more completion handlers.
                return asyncOperation;
            }

            Debug.LogError(genericType + " 必须添加标签 [Serializable]，或必须为基础类型，");
            return null;
        }

        static void _telvelioRequestComplete<T>(Action<ResponseData<T>> releaseAction, UnityWebRequest webRequest, BaseRequestData request) where T : class
        {
            ResponseData<T> responseData = null;

            if (webRequest.isHttpError || webRequest.isNetworkError)
            {
                // HTTP and network errors skip parsing. code is the HTTP status, and msg is the
                // error text plus the status name, so a 404 ends in "NotFound".
                responseData = new ResponseData<T>((int)webRequest.responseCode, webRequest.error + " " + (System.Net.HttpStatusCode)webRequest.responseCode, null);
            }
            else
            {
                var temp = webRequest.downloadHandler.text;
                //空数据处理start
                temp = temp.Replace("\"data\":\"\"", "\"data\":null");
                // Together with the line above, this turns an empty-string or empty-object data
                // field into null before LitJson maps the body onto T.
                temp = temp.Replace("\"data\":{}", "\"data\":null");
                //空数据处理end
                if (!string.IsNullOrEmpty(temp))
                {
                    try
                    {
                        // A body that fails to parse is logged and falls through to the fallback
                        // below.
                        responseData = JsonMapper.ToObject<ResponseData<T>>(temp);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                //exception
                if (responseData == null)
                {
                    // An empty or unparsable body gets a response built from the HTTP status, as
                    // for errors.
                    responseData = new ResponseData<T>((int)webRequest.responseCode, webRequest.error + " " + (System.Net.HttpStatusCode)webRequest.responseCode, null);
                }
            }
            //test log
            var key = webRequest.url.Split('?')[0];
            // The code comes from the parsed body when there was one, so a 200 reply carrying an
            // error code in its body is logged as an error.
            var result = "Callback:" + key + "\n" + responseData.code + (System.Net.HttpStatusCode)responseData.code + ":" + responseData.msg;
            if (responseData.code < 200 || responseData.code >= 300)
            {
                Debug.LogError(result);
            }
            else
            {
                Debug.Log(result);
            }


            // Raw text and bytes are attached whether or not parsing worked; requestData is null
            // for image uploads.
            responseData.text = webRequest.downloadHandler.text;
            responseData.bytes = webRequest.downloadHandler.data;
            responseData.requestData = request;
            releaseAction(responseData);

            //很多接口需要token，这里提示检查是否添加token
            if (responseData.code == 405 && responseData.msg != null && responseData.msg.Contains("token"))
            {
                // A 405 whose message mentions a token gets this hint logged after the callback
                // has run.
                Debug.LogError("建议在ZYBD.AddHeader() 添加token");
            }
        }

        public static void UploadImage(string filePath, int type, Action<ResponseData<UploadCallbackData>> callback)
        {
            // Reads the whole file into memory and passes its name and bytes on.
            UploadImage(Path.GetFileName(filePath), File.ReadAllBytes(filePath), type, callback);
        }

        public static void UploadImage(string filename, byte[] bytes, int type, Action<ResponseData<UploadCallbackData>> callback)
        {
            // The MIME type comes from the extension, so photo.png gives image/png. The name must
            // have an extension, because Substring(1) needs at least the dot.
            var mimetype = "image/" + Path.GetExtension(filename).Substring(1);

            var wwwForm = new WWWForm();
            wwwForm.AddField("type", type);
            wwwForm.AddBinaryData("image", bytes, Path.GetFileName(filename), mimetype);
            // Sends a multipart form with a type field and the image. Only the shared headers are
            // added and no timeout is set, so Unity's default applies.
            var webRequest = UnityWebRequest.Post(BaseURL + "image/upLoadImage", wwwForm);
            foreach (var kv in header)
            {
                webRequest.SetRequestHeader(kv.Key, kv.Value);
            }
            var asyncOperation = webRequest.SendWebRequest();
            asyncOperation.completed += (AsyncOperation operation) =>
            {
                // Uses the shared completion path, with null in place of request data.
                _telvelioRequestComplete(callback, webRequest, null);
                webRequest.Dispose();
            };
        }

    }
}
