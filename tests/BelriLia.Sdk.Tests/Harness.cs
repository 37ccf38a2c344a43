using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelriLia.StandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelriLia.Sdk.Tests
{
    /// <summary>The stand-in server hosted in the test process, and clients pointed at it, one app id per test.</summary>
    internal static class Harness
    {
        /// <summary>
        /// The server starts once when the class is first used, and its request log is shared by
        /// every test in the process.
        /// </summary>
        public static readonly StandInServer Server = new StandInServer().Start();

        public static ElsaZaConfig Config(string baseUrl = null)
        {
            // Auto launch events, crash reports and file logging are off, so the server only sees
            // what a test triggers. The app id is "test-" plus 12 hex characters of a new Guid.
            return new ElsaZaConfig
            {
                BaseUrl = baseUrl ?? Server.Url,
                AppId = "test-" + Guid.NewGuid().ToString("N").Substring(0, 12),
                AppSecret = "secret",
                AppName = "Tests",
                AppDisplayName = "Test App",
                AppVersion = "1.2.3",
                AutoLaunchEvent = false,
                AutoCrashReport = false,
                EnableFileLog = false
            };
        }

        public static ElsaZaClient Client(Action<ElsaZaConfig> tweak = null)
        {
            ElsaZaConfig config = Config();
            // The tweak runs before the client is built, so the client sees the changed config
            // from the start.
            tweak?.Invoke(config);
            return new ElsaZaClient(config);
        }

        public static async Task<AuthClient> Anonymous(ElsaZaClient client)
        {
            // This fails the test unless anonymous login answers 200, then hands back the client's
            // own AuthClient.
            ApiResponse response = await client.Account.AnonymousAsync();
            Assert.Equal(200, response.StatusCode);
            return client.Account;
        }

        /// <summary>Sends a code to the account through captcha and send-code, and reads it off the server.</summary>
        public static async Task<string> Code(AuthClient auth, string account, string purpose)
        {
            JObject captcha = (await auth.GetCaptchaAsync()).JsonBody;
            string id = (string)captcha["captchaId"];
            // The captcha answer comes from the server, so the send-code call always carries a
            // correct answer.
            Assert.Equal(200, (await auth.SendCodeAsync(account, purpose, id, Server.CaptchaAnswer(id))).StatusCode);
            return Server.LastCode(account);
        }

        public static async Task<AuthClient> Registered(ElsaZaClient client, string email, string password = "pw-123456")
        {
            string code = await Code(client.Account, email, "register");
            Assert.Equal(200, (await client.Account.RegisterAsync(email, code, password)).StatusCode);
            return client.Account;
        }

        public static string NewEmail()
        {
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";
        }

        public static int Count(string request)
        {
            // Requests must match exactly, method plus path, so a request with a different query
            // or path is not counted.
            return Server.Requests.Count(r => r == request);
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            // This polls every 50 ms and fails the test once the timeout (10 s by default) has
            // passed with the condition still false.
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        public static string TempDir()
        {
            // Each call returns a new, empty directory, so queue files and uploads from other
            // tests cannot collide.
            string dir = Path.Combine(Path.GetTempPath(), "belrilia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string DeadUrl()
        {
            // Binding to port 0 picks a free loopback port, which is freed again at once. Unless
            // something else takes it, connections to the URL fail.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// These bytes are used as the image content in the message tests.
        /// </summary>
        public static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
    }
}
