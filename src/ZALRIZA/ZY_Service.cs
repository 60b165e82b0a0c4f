/*
 * Request and response data types for a web service client. Requests give a sub URL, headers, a
 * timeout and their parameters as a dictionary, optionally with canned example text per status
 * code. The version request builds the parameters for a version check, whose reply VersionData
 * compares against the running app's version. ResponseData holds one reply's status code, message,
 * typed body and raw text or bytes.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.PerformanceData;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using UnityEngine;
using UnityEngine.Networking;

namespace ZALRIZA
{
    public class UploadCallbackData {
        public string relativeUrl;    //包含路径但不包含文件名的相对地址
    }

    [Serializable]
    public class VersionData
    {
        public int id;
        public string appCode;
        public string version;
        public int clientType;
        public string downURL;
        public string serverURL;
        public string remark;
        public bool isForce;
        /// <summary>
        /// Parsed on each read; System.Version throws for an empty or malformed string.
        /// </summary>
        public System.Version Version { get => new System.Version(version); }
        public TELVELIO.ClientType ClientType { get => (TELVELIO.ClientType)clientType; }
        /// <summary>
        /// True only when the server version is set and higher than Application.version. Example:
        /// server 1.2.0 against app 1.1.9 gives true, and equal versions give false.
        /// </summary>
        public bool IsNew()
        {
            var clientVersion = new System.Version(Application.version);
            return !string.IsNullOrEmpty(version) && Version > clientVersion;
        }
    }

    public abstract class BaseRequestData
    {
        public int timeout = 5;//默认5s超时
        public abstract string subUrl { get; }
        public IDictionary<string,string> Headers = new Dictionary<string, string>();
        public abstract IDictionary<string, object> ToDictionary();
        /// <summary>
        /// Returns canned response text for a status code; the base type has none.
        /// </summary>
        public virtual string ExampleData (int code)
        {
            return null;
        }
    }
    public class VersionRequest : BaseRequestData
    {
        public string appCode;
        public TELVELIO.ClientType clientType;
        public string clientVersion;
        public override string subUrl => "device/checkVersion";

        /// <summary>
        /// Uses the running app's version as the client version.
        /// </summary>
        public VersionRequest(string appcode,TELVELIO.ClientType clientType=TELVELIO.ClientType.unity):this(appcode,Application.version, clientType)
        {

        }
        public VersionRequest(string appcode, string clientVersion,  TELVELIO.ClientType clientType = TELVELIO.ClientType.unity)
        {
            this.appCode = appcode;
            this.clientType = clientType;
            // A version is kept only if it parses as greater than 0.0, such as 1.0; an empty
            // string or "0.0" leaves clientVersion null, and a malformed string throws here.
            if (!string.IsNullOrEmpty(clientVersion) && new System.Version(clientVersion) > new System.Version())
            {
                this.clientVersion = clientVersion;
            }
        }
        public override IDictionary<string, object> ToDictionary()
        {
            // The client type is sent as its integer value, and version only when the constructor
            // kept one.
            var dic = new Dictionary<string, object>
            {
                { "appCode", appCode},
                { "clientType", (int)clientType},
            };
            if (!string.IsNullOrEmpty(clientVersion))
            {
                dic.Add("version",clientVersion);
            }
            return dic;
        }
    }

    public class TelvelioRequest : BaseRequestData
    {
        string _subUrl;
        public override string subUrl => _subUrl;

        IDictionary<string, object> dictionary = new Dictionary<string, object>();
        Dictionary<int, string> exampleData=new Dictionary<int, string>();
        /// <summary>
        /// Being private, this constructor leaves the sub URL constructor as the only way to create
        /// a request from outside.
        /// </summary>
        TelvelioRequest()
        {

        }
        public TelvelioRequest(string subUrl)
        {
            _subUrl = subUrl;
        }
        public void AddParam(string key,object value)
        {
            // Dictionary.Add throws if the key was already added.
            dictionary.Add(key, value);
        }
        public override IDictionary<string, object> ToDictionary()
        {
            // A copy is returned, so changes to it do not alter this request's parameters.
            return new Dictionary<string, object>(dictionary);
        }

        /// <summary>
        /// Stores canned text for a status code, read back by ExampleData.
        /// </summary>
        public void SetExampleData(int code,string data)
        {
            exampleData.AddValue(code, data);
        }
        public override string ExampleData(int code)
        {
            return exampleData.TryGet(code);
        }
    }

    public class ResponseData<T> where T : class
    {
        public int code; //状态
        public string msg; //描述
        /// <summary>
        /// The code is read as an HTTP status, so 404 becomes NotFound.
        /// </summary>
        public HttpStatusCode HttpCode => (HttpStatusCode)code;
        public T data { get; private set; } //接收的消息体
        public string text { get; set; }
        public byte[] bytes { get; set; }
        public DateTime createdTime { get; private set; }
        public BaseRequestData requestData;

        public ResponseData()
        {
            // createdTime records when this object was made, in local time.
            createdTime = DateTime.Now;
        }
        public ResponseData(int code, string msg,T data = null) : this()
        {
            this.code = code;
            this.msg = msg;
            this.data = data;
        }
        /// <summary>
        /// True for 200 to 299; codes below 200 or from 300 up are false.
        /// </summary>
        public bool IsGoodHttpCode { get => code >= 200 && code < 300; }
    }
}
