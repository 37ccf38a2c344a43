/*
 * These tests cover client-level features: construction and what it writes to disk, the app config
 * and login methods, startup session handling, legal and ad content, country and purchase routing,
 * analytics and exception reporting, and the result wrapper. Several tests build a second client
 * from the same config to show state that survives a restart. Event tests call FlushEvents, wait
 * until PendingEventCount reaches zero, and filter Server.Events by app id, because the server's
 * records hold events from other tests too. QueueOnlyContext stands in for a UI thread whose
 * posted work never runs, to show that Execute still returns.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static BelriLia.Sdk.Tests.Harness;

namespace BelriLia.Sdk.Tests
{
    /// <summary>The client and the app (the language texts are in RulesTests).</summary>
    public class ClientJobsTests
    {
        [Fact]
        public async Task CreateClient()
        {
            string logs = TempDir();
            ElsaZaConfig config = Config();
            // With AutoLaunchEvent set, construction queues one launch event, stores it in
            // events-<appId>.json under the app directory, and writes to the file log.
            config.AutoLaunchEvent = true;
            config.EnableFileLog = true;
            config.LogDirectory = logs;
            using (var client = new ElsaZaClient(config))
            {
                Assert.False(string.IsNullOrWhiteSpace(client.DeviceId));
                Assert.Equal(1, client.PendingEventCount());
                Assert.True(File.Exists(Path.Combine(AppDataPaths.AppDirectory(config.AppId), "events-" + config.AppId + ".json")));
                // The file log lives in LogDirectory and is named "SP-<appId>.log".
                Assert.Contains("启动", File.ReadAllText(Path.Combine(logs, "SP-" + config.AppId + ".log")));
            }
            using (var again = new ElsaZaClient(config))
            {
                // A client rebuilt from the same config still reports one pending event.
                Assert.Equal(1, again.PendingEventCount());
            }
            // The shared HttpClient has already sent a request, so setting its Timeout would
            // throw. The test checks that the client leaves the Timeout unchanged.
            using (var shared = new HttpClient())
            {
                await shared.GetAsync(config.BaseUrl);
                TimeSpan timeout = shared.Timeout;
                using (new ElsaZaClient(Config(), shared))
                {
                    Assert.Equal(timeout, shared.Timeout);
                }
            }
        }

        [Fact]
        public async Task AppConfigAndLoginMethods()
        {
            using (var client = Client())
            {
                // Auth counts as disabled until the app config is fetched. The fetch fills the
                // cached name, enables email, and picks Device as the auto-login method.
                Assert.False(client.IsAuthEnabled());
                Assert.Equal(200, (await client.FetchAppConfigAsync()).StatusCode);
                Assert.Equal("Demo App", client.CachedAppName);
                Assert.Equal(client.Config.AppId, (string)client.AppConfig["appId"]);
                Assert.True(client.IsAuthEnabled());
                Assert.True(client.IsAuthMethodEnabled(AuthMethod.Email));
                Assert.True(client.ShouldAutoLogin());
                Assert.Equal(AuthMethod.Device, client.AutoLoginMethod());
                Assert.False(client.AuthMethods.IsEmpty);

                // ApplyAuthMethods replaces the method set with phone, ignoring the blank entry.
                // With Device gone, auto-login turns off, and the cached app name is kept.
                client.ApplyAuthMethods(new[] { "phone", " " });
                Assert.False(client.ShouldAutoLogin());
                Assert.True(client.IsAuthMethodEnabled(AuthMethod.Phone));
                Assert.Equal("Demo App", client.CachedAppName);
            }
        }

        [Fact]
        public async Task StartupSession()
        {
            using (var client = Client())
            {
                // EnsureSessionAsync does not log in by itself and reports LOGIN_REQUIRED.
                // BootstrapSessionAsync does log in automatically, after which EnsureSessionAsync
                // reports resumed.
                Assert.Equal("LOGIN_REQUIRED", (string)(await client.EnsureSessionAsync()).JsonBody["error"]);
                BootstrapResult start = await client.BootstrapSessionAsync();
                Assert.Equal(BootstrapState.AutoLoggedIn, start.State);
                Assert.True(client.IsLoggedIn);
                Assert.Equal(client.CurrentUserId, (string)start.Response.JsonBody["userId"]);
                ApiResponse ensured = await client.EnsureSessionAsync();
                Assert.True((bool)ensured.JsonBody["resumed"]);
            }
        }

        [Fact]
        public async Task LegalPages()
        {
            using (var client = Client())
            {
                ErrorText.Language = "en";
                await client.FetchAppConfigAsync();
                Assert.True(client.IsLegalConfigLoaded);
                // Legal URLs join Server.Url, the app id, the page file and lang taken from
                // ErrorText.Language.
                Assert.Equal(Server.Url + "/" + client.Config.AppId + "/privacy-policy.html?lang=en", client.ResolvePrivacyPolicyUrl());
                Assert.Equal(Server.Url + "/" + client.Config.AppId + "/user-agreement.html?lang=en", client.ResolveUserAgreementUrl());
            }
        }

        [Fact]
        public async Task AdsCachedAcrossRestarts()
        {
            ElsaZaConfig config = Config();
            using (var client = new ElsaZaClient(config))
            {
                // There are no cached ads before the first fetch.
                Assert.Null(client.LoadCachedAds());
                // AdsLanguage is sent as the ads language and echoed back as "lang".
                client.AdsLanguage = "ja";
                Assert.Equal(200, (await client.FetchAdsAsync()).StatusCode);
                Assert.Equal("ja", (string)client.Ads["lang"]);
                Assert.Equal("https://example.com/promo", client.GetTextMarqueeAd().Url);
            }
            // After a restart, Ads is null until a fetch, yet the marquee ad is still served from
            // the stored cache. AdsLanguage falls back to ErrorText.Language.
            using (var restarted = new ElsaZaClient(config))
            {
                Assert.Null(restarted.Ads);
                Assert.Equal("Welcome to the BelriLia stand-in server", restarted.GetTextMarqueeAd().Text);
                Assert.Equal(ErrorText.Language, restarted.AdsLanguage);
            }
        }

        [Fact]
        public async Task ServerFeatures()
        {
            using (var client = Client())
            {
                ApiResponse features = await client.GetServerFeaturesAsync();
                Assert.False((bool)features.JsonBody["features"]["trial"]);
                Assert.Contains("email", features.JsonBody["features"]["loginMethods"].Values<string>());
            }
        }

        [Fact]
        public async Task CountryAndPurchaseRouting()
        {
            // Supported markets are lowercased and deduplicated in first-seen order. "Standard"
            // becomes "standard", the configured market follows, and the second "standard" is
            // dropped.
            using (var client = Client(c => { c.PurchaseRouting = true; c.Market = "microsoft"; c.PurchaseSupportedMarkets = new[] { "Standard", "microsoft", "standard" }; }))
            {
                // The region "de" comes back as the upper-case country code "DE".
                CountryInfo country = await client.GetCountryInfoAsync(region: "de");
                Assert.Equal("DE", country.CountryCode);
                Assert.Equal(new[] { "standard", "microsoft" }, client.PurchaseCapabilities());

                // The configured market is supported, so the refreshed route keeps it with no
                // fallback.
                PurchaseRoute route = await client.RefreshPurchaseRouteAsync();
                Assert.Equal("microsoft", route.Market);
                Assert.Equal("market_supported", route.DecisionReason);
                Assert.Null(route.FallbackFrom);
                // ResolvePurchaseRoute answers synchronously from the route refreshed above and
                // marks its Reason as "cached".
                PurchaseRoute cached = client.ResolvePurchaseRoute();
                Assert.Equal("microsoft", cached.Market);
                Assert.Equal("cached", cached.Reason);
                client.PrefetchPurchaseRoute();
            }
        }

        [Fact]
        public async Task AnalyticsEvents()
        {
            using (var client = Client())
            {
                await Anonymous(client);
                // A name with spaces and the name "user_password_changed" are both refused, and
                // neither reaches the server.
                Assert.False(client.TriggerEvent("no spaces allowed"));
                Assert.False(client.TriggerEvent("user_password_changed"));
                // Only "screen" survives in the sent properties: "token" and the nested object are
                // dropped.
                Assert.True(client.TriggerEvent("opened", new JObject { ["screen"] = "main", ["token"] = "x", ["nested"] = new JObject() }));
                // The odd trailing "dangling" argument has no value, and the event is still
                // accepted.
                Assert.True(client.TriggerEventKV("clicked", "button", "buy", "dangling"));
                Assert.True(client.TriggerEventLaunch(new JObject { ["cold_start"] = false }));
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // th-TH uses the Thai Buddhist calendar, whose year is 543 ahead. The check on the
                // crash event's createdAt year shows the timestamp is not formatted in the current
                // culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
                try
                {
                    Assert.True(client.TriggerEventCrash("boom", "at Main()"));
                }
                finally
                {
                    // The culture is restored in finally so later code on this thread is not
                    // affected.
                    Thread.CurrentThread.CurrentCulture = culture;
                }
                // Sending is asynchronous, so the test flushes, waits for the queue to empty, and
                // only then reads the server's records.
                client.FlushEvents();
                WaitUntil(() => client.PendingEventCount() == 0);
                var mine = Server.Events.Where(e => (string)e["appId"] == client.Config.AppId).ToList();
                // The launch and crash helpers send "app_launch" and "app_crash". The names are
                // sorted because arrival order is not checked.
                Assert.Equal(new[] { "app_crash", "app_launch", "clicked", "opened" }, mine.Select(e => (string)e["eventName"]).OrderBy(n => n));
                JObject opened = mine.First(e => (string)e["eventName"] == "opened");
                Assert.Equal(new JObject { ["screen"] = "main" }.ToString(), opened["properties"].ToString());
                Assert.False((bool)mine.First(e => (string)e["eventName"] == "app_launch")["properties"]["cold_start"]);
                Assert.Equal("boom", (string)mine.First(e => (string)e["eventName"] == "app_crash")["properties"]["error"]);
                Assert.Equal(DateTime.UtcNow.Year, ((DateTime)mine.First(e => (string)e["eventName"] == "app_crash")["createdAt"]).Year);
            }
        }

        [Fact]
        public async Task PurchaseFlowTracking()
        {
            using (var client = Client(c => c.Market = "standard"))
            {
                await Anonymous(client);
                // The route given to WithRoute adds countryCode and webFallbackAllowed to the
                // flow's later events.
                PurchaseTracker tracker = client.BeginPurchaseFlow("settings", "pro_monthly")
                    .WithRoute(new PurchaseRoute { Market = "standard", CountryCode = "CN", WebFallbackAllowed = false });
                // StartAttempt counts up from 1, so the click event below carries attempt 2.
                Assert.Equal(1, tracker.StartAttempt());
                Assert.Equal(2, tracker.StartAttempt());
                // While a flow is open, both lookups return the same tracker instead of starting a
                // new one.
                Assert.Same(tracker, client.CurrentPurchaseTracker());
                Assert.Same(tracker, client.PurchaseTrackerOrNew("other"));
                Assert.True(tracker.TrackKV("purchase_click", "plan", "monthly"));
                // The store-result event joins the open flow, so both events share its FlowId.
                Assert.True(client.TrackPurchaseStoreResult("verify", "mock", "failed", "E1"));
                client.FlushEvents();
                WaitUntil(() => client.PendingEventCount() == 0);
                var mine = Server.Events.Where(e => (string)e["appId"] == client.Config.AppId).Select(e => (JObject)e["properties"]).ToList();
                Assert.Equal(2, mine.Count);
                Assert.All(mine, p => Assert.Equal(tracker.FlowId, (string)p["flowId"]));
                JObject click = mine.First(p => p["plan"] != null);
                Assert.Equal(2, (int)click["attempt"]);
                Assert.Equal("CN", (string)click["countryCode"]);
                Assert.False((bool)click["webFallbackAllowed"]);
                Assert.Equal("E1", (string)mine.First(p => p["plan"] == null)["storeErrorCode"]);
            }
        }

        [Fact]
        public async Task ExceptionReports()
        {
            using (var client = Client())
            {
                // The "fatal" severity is recorded as "error", and the 2100-character message is
                // cut to 2000. The appVersion "1.2.3" comes from the client's config rather than
                // from the call.
                Assert.True(await client.ReportExceptionAsync("sync", "SYNC_FAILED", "fatal", new string('m', 2100), new JObject { ["step"] = 2 }));
                JObject report = Server.Exceptions.Last(e => (string)e["appId"] == client.Config.AppId);
                Assert.Equal("error", (string)report["severity"]);
                Assert.Equal(2000, ((string)report["message"]).Length);
                Assert.Equal("1.2.3", (string)report["appVersion"]);
                Assert.Equal(2, (int)report["context"]["step"]);
            }
        }

        [Fact]
        public void ResultsAndErrorText()
        {
            using (var client = Client())
            {
                ErrorText.Language = "en";
                // Execute runs the async call to completion and wraps it in an ApiResult. A
                // success formats as an empty string.
                ApiResult ok = client.Execute(() => client.GetServerFeaturesAsync());
                Assert.True(ok.Success);
                Assert.Equal(string.Empty, ApiErrorText.Format(ok));
                // Verifying a licence with a null user gives Forbidden with server error
                // LICENSE_NOT_FOUND. It is formatted as the status, a full-width colon, and the
                // message in the current language.
                ApiResult refused = client.Execute(() => client.VerifyLicenseAsync(client.Config.AppId, null));
                Assert.Equal(ApiErrorCode.Forbidden, refused.Error.Code);
                Assert.Equal("LICENSE_NOT_FOUND", ApiErrorText.ServerErrorOf(refused));
                Assert.Equal("403：no licence for this user", ApiErrorText.Format(refused));
                // A null delegate yields an Unknown error instead of an exception.
                Assert.Equal(ApiErrorCode.Unknown, client.Execute(null).Error.Code);
            }
        }

        [Fact]
        public void ExecuteReturnsOnABlockedUiThread()
        {
            using (var client = Client())
            {
                ApiResult result = null;
                var ui = new Thread(() =>
                {
                    // This context never runs posted callbacks. If Execute resumed on the captured
                    // context it would hang, which the 10-second Join would catch.
                    SynchronizationContext.SetSynchronizationContext(new QueueOnlyContext());
                    result = client.Execute(() => client.FetchAppConfigAsync());
                }) { IsBackground = true };
                ui.Start();
                Assert.True(ui.Join(TimeSpan.FromSeconds(10)), "Execute did not return on a thread whose context never runs posted work");
                Assert.True(result.Success);
                Assert.Equal(client.Config.AppId, (string)client.AppConfig["appId"]);
            }
        }

        /// <summary>Like a UI thread blocked in Execute: posted work is queued and never run.</summary>
        private sealed class QueueOnlyContext : SynchronizationContext
        {
            /// <summary>
            /// Callbacks are only stored here, never invoked.
            /// </summary>
            private readonly ConcurrentQueue<SendOrPostCallback> _queued = new ConcurrentQueue<SendOrPostCallback>();

            public override void Post(SendOrPostCallback d, object state)
            {
                _queued.Enqueue(d);
            }
        }

        [Fact]
        public void DeviceOwnedFlag()
        {
            ElsaZaConfig config = Config();
            using (var client = new ElsaZaClient(config))
            {
                Assert.False(client.IsDeviceOwnedByFormal());
                // The flag is persisted, so a rebuilt client reads it back as true, and clearing
                // it takes effect at once.
                client.SetDeviceOwnedByFormal(true);
            }
            using (var restarted = new ElsaZaClient(config))
            {
                Assert.True(restarted.IsDeviceOwnedByFormal());
                restarted.SetDeviceOwnedByFormal(false);
                Assert.False(restarted.IsDeviceOwnedByFormal());
            }
        }

        [Fact]
        public void FileLogRollsOver()
        {
            string logs = TempDir();
            // Each of the 20 lines has at least 48 characters of message text, about 960 bytes in
            // all. With LogMaxBytes at 300, that forces several rollovers, and BackupCount 2 caps
            // the backups at ".1" and ".2", so ".3" never appears.
            using (var client = Client(c => { c.EnableFileLog = true; c.LogDirectory = logs; c.LogMaxBytes = 300; c.LogBackupCount = 2; }))
            {
                Assert.Equal(logs, client.LogDirectory);
                // The crash log directory is a "crash" subfolder of LogDirectory.
                Assert.Equal(Path.Combine(logs, "crash"), client.CrashLogDirectory);
                for (int i = 0; i < 20; i++)
                {
                    client.LogChannel.I("test", "line " + i + " " + new string('x', 40));
                }
                // The exception's message is written into the active log file.
                client.LogChannel.E("test", "failed", new InvalidOperationException("bad state"));
                string log = Path.Combine(logs, "SP-" + client.Config.AppId + ".log");
                Assert.Contains("bad state", File.ReadAllText(log));
                Assert.True(File.Exists(log + ".2"));
                Assert.False(File.Exists(log + ".3"));
            }
        }
    }
}
