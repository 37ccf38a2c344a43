// STAND-IN for the BelriLia backend, which can't be had here. It is not the real
// service: a plain HTTP server on 127.0.0.1 that answers every path the SDK calls
// from what it holds in memory, so that the SDK, its example and its tests can run.
// It refuses every licence, answers every store receipt unpaid, offers no trial,
// and keeps orders unpaid until the SDK's own mock webhook calls change them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelriLia.StandIn
{
    /// <summary>Start settings of the stand-in server.</summary>
    public sealed class StandInSettings
    {
        public string AppId = "demo-app";
        public string AppName = "Demo App";
        public bool AuthEnabled = true;
        public string[] LoginMethods = { "anonymous", "device", "phone", "email" };
        public string PrivacyPolicyUrl;
        public string UserAgreementUrl;
        public string MarqueeText = "Welcome to the BelriLia stand-in server";
        public string MarqueeUrl = "https://example.com/promo";
        public string[] SupportedMarkets = { "standard", "microsoft" };
        public Dictionary<string, int> Prices = new Dictionary<string, int> { { "pro_monthly", 990 }, { "pro_lifetime", 4990 } };
        public string RechargeLookupKey = "recharge";
        public string DevEmail = "dev@example.com";
        public string DevPassword = "dev-password";
        public int AccessTokenTtlSec = 3600;
        public int RefreshTokenTtlSec = 30 * 24 * 3600;
        public int ChunkSize = 1024 * 1024;
        public long MaxUploadBytes = 64L * 1024 * 1024;
    }

    internal sealed class StandInError : Exception
    {
        public readonly int Status;
        public readonly string Code;

        public StandInError(int status, string code, string message = null) : base(message ?? code)
        {
            Status = status;
            Code = code;
        }
    }

    /// <summary>One request as the handlers see it.</summary>
    internal sealed class Req
    {
        public string Method;
        public string Path;
        public NameValueCollection Query;
        public JObject Body = new JObject();
        public HttpListenerRequest Raw;
        public Match Route;

        public string this[string name] { get { return Route.Groups[name].Value; } }
        public string Bearer
        {
            get
            {
                string auth = Raw.Headers["Authorization"] ?? string.Empty;
                return auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null;
            }
        }
        public string Str(string name) { return Body.Value<string>(name); }
    }

    /// <summary>A reply: JSON, or raw bytes with a content type.</summary>
    internal sealed class Reply
    {
        public int Status = 200;
        public JToken Json;
        public byte[] Bytes;
        public string ContentType;

        public static implicit operator Reply(JObject json) { return new Reply { Json = json }; }
    }

    public sealed partial class StandInServer : IDisposable
    {
        private readonly object _gate = new object();
        private readonly StandInSettings _settings;
        private readonly List<Tuple<string, Regex, Func<Req, Reply>>> _routes = new List<Tuple<string, Regex, Func<Req, Reply>>>();
        private HttpListener _listener;
        private int _seq;

        public StandInServer(StandInSettings settings = null)
        {
            _settings = settings ?? new StandInSettings();
            MapAuth();
            MapApps();
            MapCommerce();
            MapSupport();
            MapDeveloper();
        }

        public string Url { get; private set; }

        /// <summary>Every request the server took, as "METHOD /path" (no query).</summary>
        public List<string> Requests { get; } = new List<string>();

        /// <summary>Binds to 127.0.0.1 on the port (0: a free one) and starts serving.</summary>
        public StandInServer Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener != null && _listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Serve(ctx));
                }
            });
            return this;
        }

        public void Dispose()
        {
            HttpListener listener = _listener;
            _listener = null;
            try { listener?.Close(); } catch (Exception) { }
        }

        private void Map(string method, string pattern, Func<Req, Reply> handler)
        {
            _routes.Add(Tuple.Create(method, new Regex("^" + pattern + "$"), handler));
        }

        private void Serve(HttpListenerContext ctx)
        {
            Reply reply;
            var req = new Req { Method = ctx.Request.HttpMethod, Path = ctx.Request.Url.AbsolutePath, Query = ctx.Request.QueryString, Raw = ctx.Request };
            try
            {
                lock (_gate) { Requests.Add(req.Method + " " + req.Path); }
                string type = ctx.Request.ContentType ?? string.Empty;
                if (type.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    req.Body = text.Trim().Length == 0 ? new JObject() : JObject.Parse(text);
                }
                reply = Dispatch(req);
            }
            catch (StandInError e)
            {
                reply = new Reply { Status = e.Status, Json = new JObject { ["error"] = e.Code, ["message"] = e.Message } };
            }
            catch (Exception e)
            {
                reply = new Reply { Status = 500, Json = new JObject { ["error"] = "INTERNAL_ERROR", ["message"] = e.Message } };
            }
            try
            {
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.Headers["X-Request-Id"] = "standin_" + NewId();
                byte[] bytes = reply.Bytes ?? Encoding.UTF8.GetBytes((reply.Json ?? new JObject()).ToString(Formatting.None));
                ctx.Response.ContentType = reply.ContentType ?? "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        private Reply Dispatch(Req req)
        {
            bool pathKnown = false;
            foreach (var route in _routes)
            {
                Match match = route.Item2.Match(req.Path);
                if (!match.Success) continue;
                pathKnown = true;
                if (route.Item1 != req.Method) continue;
                req.Route = match;
                lock (_gate)
                {
                    return route.Item3(req);
                }
            }
            throw new StandInError(pathKnown ? 405 : 404, pathKnown ? "METHOD_NOT_ALLOWED" : "NOT_FOUND", req.Method + " " + req.Path);
        }

        // ---- helpers ----

        private string NewId()
        {
            return (++_seq).ToString("D4") + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static string RandomDigits(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return new string(bytes.Select(b => (char)('0' + b % 10)).ToArray());
        }

        private static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        private static JObject Ok(JObject extra = null)
        {
            var body = new JObject { ["ok"] = true };
            if (extra != null) body.Merge(extra);
            return body;
        }

        private static string Need(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new StandInError(400, "INVALID_PARAMETERS", name + " is required");
            return value.Trim();
        }

        private static int Page(Req req, string name, int fallback)
        {
            int value;
            return int.TryParse(req.Query[name], out value) && value > 0 ? value : fallback;
        }

        private static JObject Paged(IEnumerable<JObject> rows, Req req)
        {
            List<JObject> all = rows.ToList();
            int page = Page(req, "page", 1), size = Page(req, "pageSize", 20);
            return new JObject
            {
                ["items"] = new JArray(all.Skip((page - 1) * size).Take(size)),
                ["total"] = all.Count,
                ["page"] = page,
                ["pageSize"] = size
            };
        }

        private static Reply Csv(IEnumerable<string> lines)
        {
            return new Reply { Bytes = Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n"), ContentType = "text/csv; charset=utf-8" };
        }

        /// <summary>The parts of a multipart/form-data body, read by Microsoft.AspNet.WebApi.Client.</summary>
        private static List<Tuple<string, string, string, byte[]>> ReadParts(Req req)
        {
            var content = new StreamContent(req.Raw.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(req.Raw.ContentType ?? "multipart/form-data");
            MultipartMemoryStreamProvider provider;
            try { provider = content.ReadAsMultipartAsync().GetAwaiter().GetResult(); }
            catch (Exception e) { throw new StandInError(400, "INVALID_MULTIPART", e.Message); }
            var parts = new List<Tuple<string, string, string, byte[]>>();
            foreach (HttpContent part in provider.Contents)
            {
                ContentDispositionHeaderValue disposition = part.Headers.ContentDisposition;
                parts.Add(Tuple.Create(
                    (disposition?.Name ?? string.Empty).Trim('"'),
                    disposition?.FileName?.Trim('"'),
                    part.Headers.ContentType?.MediaType,
                    part.ReadAsByteArrayAsync().GetAwaiter().GetResult()));
            }
            return parts;
        }

        private static string Field(List<Tuple<string, string, string, byte[]>> parts, string name)
        {
            var part = parts.FirstOrDefault(p => p.Item1 == name && p.Item2 == null);
            return part == null ? null : Encoding.UTF8.GetString(part.Item4);
        }

        /// <summary>What a user would receive as a text or an e-mail: printed on the console.</summary>
        private void Deliver(string to, string text)
        {
            Console.WriteLine("[stand-in] message to " + to + ": " + text);
        }
    }
}
