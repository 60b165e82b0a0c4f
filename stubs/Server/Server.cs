// Stand-in for the app's two web servers (not their code): the asset host file.petapp.example and
// the backend backend.example, in one small HTTP/1.1 server that answers for any host name. The app
// reaches it as its proxy: http_proxy=http://127.0.0.1:PORT.
// - GET and HEAD serve www/<host>/<path> with Content-Length, an ETag of 32 hex digits and byte
//   ranges (Range: bytes=N- or N-M).
// - POSTs to backend.example answer {"code":200,"msg":...,"data":...}, the data read from
//   data/<endpoint>.json; pet/updateStudentPetPointInfo stores the nickname (until the server
//   stops), image/upLoadImage saves the image under www/file.petapp.example/upload/<type>/; an
//   unknown endpoint is answered with 404 and code 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PetServer
{
    public static class Server
    {
        const string AssetHost = "file.petapp.example", Backend = "backend.example";
        /// <summary>The folders beside the server (copied next to its assembly by the build).</summary>
        public static readonly string Www = Path.Combine(AppContext.BaseDirectory, "www");
        static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
        static readonly Dictionary<string, JsonNode> state = new Dictionary<string, JsonNode>();
        static TcpListener listener;

        public static void Main(string[] args)
        {
            int port = Start(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Console.WriteLine($"Serving {AssetHost} and {Backend} from {AppContext.BaseDirectory}");
            Console.WriteLine($"Start the app with http_proxy=http://127.0.0.1:{port}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1:port (0 picks a free port) with fresh data; returns the port.</summary>
        public static int Start(int port)
        {
            Stop();
            lock (state) state.Clear();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = Task.Run(() => Accept(listener));
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public static void Stop()
        {
            listener?.Stop();
            listener = null;
        }

        static async Task Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient client;
                try { client = await l.AcceptTcpClientAsync(); } catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    using (var s = client.GetStream())
                    {
                        var input = new BufferedStream(s);
                        try { while (await Serve(input, s)) { } } catch (Exception) { }
                    }
                });
            }
        }

        /// <summary>Answers one request; false when the connection is done.</summary>
        static async Task<bool> Serve(Stream input, Stream output)
        {
            string line = ReadLine(input);
            if (string.IsNullOrEmpty(line)) return false;
            string[] request = line.Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string h; !string.IsNullOrEmpty(h = ReadLine(input));)
            {
                int colon = h.IndexOf(':');
                if (colon > 0) headers[h.Substring(0, colon).Trim()] = h.Substring(colon + 1).Trim();
            }
            // A request body is read only by Content-Length; a body sent with chunked transfer
            // coding, which HTTP/1.1 servers must accept, is not decoded here.
            var body = new byte[headers.TryGetValue("Content-Length", out var n) ? int.Parse(n) : 0];
            input.ReadExactly(body);
            // A proxy receives the absolute form (GET http://host/path); a server the origin form.
            var uri = request[1].StartsWith("http") ? new Uri(request[1]) : new Uri("http://" + (headers.GetValueOrDefault("Host") ?? "localhost") + request[1]);
            string method = request[0], path = Uri.UnescapeDataString(uri.AbsolutePath);
            var reply = method == "POST" && uri.Host == Backend ? Api(path.Trim('/'), headers, body)
                : method == "GET" || method == "HEAD" ? File(uri.Host, path, headers.GetValueOrDefault("Range"))
                : new Reply(405, "text/plain", Encoding.UTF8.GetBytes("Method Not Allowed"));
            var head = new StringBuilder($"HTTP/1.1 {reply.Code} {Reason(reply.Code)}\r\nContent-Type: {reply.Type}\r\nContent-Length: {reply.Length}\r\n");
            foreach (var h in reply.Headers) head.Append(h.Key + ": " + h.Value + "\r\n");
            bool close = string.Equals(headers.GetValueOrDefault("Connection"), "close", StringComparison.OrdinalIgnoreCase);
            head.Append(close ? "Connection: close\r\n\r\n" : "\r\n");
            await output.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));
            if (method != "HEAD") await output.WriteAsync(reply.Body, reply.Offset, reply.Length);
            await output.FlushAsync();
            return !close;
        }

        static string ReadLine(Stream s)
        {
            var line = new StringBuilder();
            for (int b; (b = s.ReadByte()) != -1 && b != '\n';)
                if (b != '\r') line.Append((char)b);
            return line.ToString();
        }

        static string Reason(int code) => code switch
        {
            200 => "OK", 206 => "Partial Content", 400 => "Bad Request", 404 => "Not Found",
            405 => "Method Not Allowed", 416 => "Range Not Satisfiable", _ => "Internal Server Error",
        };

        class Reply
        {
            public int Code, Offset, Length;
            public string Type;
            public byte[] Body;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
            public Reply(int code, string type, byte[] body) { Code = code; Type = type; Body = body; Length = body.Length; }
        }

        static Reply File(string host, string path, string range)
        {
            string root = Path.GetFullPath(Path.Combine(Www, host)), file = Path.GetFullPath(root + path);
            if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !System.IO.File.Exists(file))
                return new Reply(404, "text/plain", Encoding.UTF8.GetBytes("Not Found"));
            byte[] bytes = System.IO.File.ReadAllBytes(file);
            var reply = new Reply(200, file.EndsWith(".png") ? "image/png" : "application/octet-stream", bytes);
            reply.Headers["ETag"] = "\"" + Convert.ToHexStringLower(MD5.HashData(bytes)) + "\"";
            reply.Headers["Accept-Ranges"] = "bytes";
            // Only one range of the form N- or N-M is served; a multi-range header is not answered
            // with a multipart reply, as a full HTTP/1.1 server may do.
            if (range != null && range.StartsWith("bytes="))
            {
                string[] ends = range.Substring(6).Split('-');
                long from = long.Parse(ends[0]), to = ends[1].Length > 0 ? Math.Min(long.Parse(ends[1]), bytes.Length - 1) : bytes.Length - 1;
                if (from >= bytes.Length)
                {
                    reply = new Reply(416, "text/plain", new byte[0]);
                    reply.Headers["Content-Range"] = "bytes */" + bytes.Length;
                    return reply;
                }
                reply.Code = 206;
                reply.Offset = (int)from;
                reply.Length = (int)(to - from + 1);
                reply.Headers["Content-Range"] = $"bytes {from}-{to}/{bytes.Length}";
            }
            return reply;
        }

        static readonly string[] endpoints = { "pet/getStudentPetInfo", "pet/getPetList", "rank/getStudentHealthRecord", "prop/getPropDataList", "device/checkVersion" };

        static Reply Api(string endpoint, Dictionary<string, string> headers, byte[] body)
        {
            JsonNode data;
            lock (state)
            {
                if (endpoint == "pet/updateStudentPetPointInfo")
                {
                    var nickName = (string)JsonNode.Parse(body)["nickName"];
                    Load("pet/getStudentPetInfo")["petInfo"]["nickName"] = nickName;
                    data = "";
                }
                else if (endpoint == "image/upLoadImage")
                {
                    var form = Multipart(body, headers.GetValueOrDefault("Content-Type") ?? "");
                    if (!form.TryGetValue("image", out var image))
                        return Envelope(400, "no image", null);
                    string folder = "upload/" + Encoding.UTF8.GetString(form.GetValueOrDefault("type").Data ?? new byte[0]) + "/";
                    Directory.CreateDirectory(Path.Combine(Www, AssetHost, folder));
                    System.IO.File.WriteAllBytes(Path.Combine(Www, AssetHost, folder, Path.GetFileName(image.FileName)), image.Data);
                    data = new JsonObject { ["relativeUrl"] = folder };
                }
                else if (endpoints.Contains(endpoint))
                    data = Load(endpoint).DeepClone();
                else
                    return Envelope(404, "no such endpoint: " + endpoint, null);
            }
            return Envelope(200, "success", data);
        }

        static JsonNode Load(string endpoint)
        {
            if (!state.TryGetValue(endpoint, out var node))
                state[endpoint] = node = JsonNode.Parse(System.IO.File.ReadAllText(Path.Combine(Data, endpoint + ".json")));
            return node;
        }

        static Reply Envelope(int code, string msg, JsonNode data) =>
            new Reply(code, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(new JsonObject { ["code"] = code, ["msg"] = msg, ["data"] = data }.ToJsonString()));

        /// <summary>The parts of a multipart/form-data body by name.</summary>
        static Dictionary<string, (string FileName, byte[] Data)> Multipart(byte[] body, string contentType)
        {
            var parts = new Dictionary<string, (string, byte[])>();
            int at = contentType.IndexOf("boundary=");
            if (at < 0) return parts;
            // Latin-1 keeps one char per byte, so binary content survives the round trip.
            string text = Encoding.Latin1.GetString(body), boundary = "--" + contentType.Substring(at + 9).Trim('"');
            foreach (var part in text.Split(boundary).Skip(1))
            {
                int split = part.IndexOf("\r\n\r\n");
                if (split < 0) continue;
                string head = part.Substring(0, split);
                string Field(string key) { int i = head.IndexOf(key + "=\""); return i < 0 ? null : head.Substring(i + key.Length + 2).Split('"')[0]; }
                string content = part.Substring(split + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                if (Field("name") != null) parts[Field("name")] = (Field("filename"), Encoding.Latin1.GetBytes(content));
            }
            return parts;
        }
    }
}
