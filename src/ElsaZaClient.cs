/*
 * Client for a billing, account, telemetry and developer back end, reached over HTTP at a
 * configured base URL. The constructor resolves the device identity and migrates app-scoped files.
 * It then builds an event reporter whose upload callback posts batches through the signed-in
 * account, queues a launch event once per app per process, and registers the reporter with
 * process-wide crash hooks. Direct requests are built in SendRequestAsync and SendMultipartAsync,
 * which add request ids, optional bearer and device headers, per-call timeouts, JSON parsing and
 * redacted exchange logging. App config, ads, legal URLs, the purchase route cache and the account
 * session are held on the instance and feed later calls such as bootstrap, purchase URLs and
 * uploads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    public sealed class ElsaZaClient : IDisposable
    {
        /// <summary>
        /// Header carrying the device id. SendRequestAsync adds it only when a bearer token is
        /// attached and the caller has not supplied the header already.
        /// </summary>
        public const string DeviceIdHeaderName = "X-Device-Id";

        public const string EventAdImpression = "ad_impression";

        public const string EventAdClick = "ad_click";

        /// <summary>
        /// Computed once per process from the runtime platform. An unrecognized OS yields an empty
        /// string, which then goes out as an empty clientOs value in orders, launch events and
        /// purchase URLs.
        /// </summary>
        public static string ClientOsName { get; } = ResolveClientOs();

        private readonly ElsaZaConfig _config;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// True only when the constructor created the HttpClient itself. Dispose releases the
        /// client only in that case, so an injected client stays usable by its owner.
        /// </summary>
        private readonly bool _ownsHttpClient;

        /// <summary>
        /// Guards the purchase route cache. The route, its expiry, the fallback dedup set and the
        /// refreshing flag are read and written only under this lock.
        /// </summary>
        private readonly object _purchaseRouteGate = new object();
        /// <summary>
        /// MinValue makes the cache count as expired until the first successful refresh stores a
        /// real expiry.
        /// </summary>
        private DateTime _purchaseRouteExpiresAtUtc = DateTime.MinValue;
        /// <summary>
        /// Keys of the form fallbackFrom|market that were already reported, so each fallback pair
        /// is reported at most once per client instance.
        /// </summary>
        private readonly HashSet<string> _purchaseRouteReported = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set while a background refresh is in flight, so PrefetchPurchaseRoute starts at most one
        /// refresh at a time.
        /// </summary>
        private bool _purchaseRouteRefreshing;
        private PurchaseRoute _purchaseRoute;
        /// <summary>
        /// Tracker for the current purchase flow. Each BeginPurchaseFlow call replaces it, and the
        /// tracking helpers reuse it; it is read and written without a lock.
        /// </summary>
        private PurchaseTracker _activePurchaseTracker;

        /// <summary>
        /// Process-wide flag. The unhandled exception handlers are attached once, by the first
        /// client with AutoCrashReport, and stay bound to that instance.
        /// </summary>
        private static bool _crashHooksInstalled;

        /// <summary>
        /// App ids, or "default", that already queued the automatic launch event in this process.
        /// The set is shared by all client instances and guarded by LaunchGate.
        /// </summary>
        private static readonly HashSet<string> LaunchReportedAppIds = new HashSet<string>(StringComparer.Ordinal);
        private static readonly object LaunchGate = new object();

        /// <summary>
        /// Reporters of every live client with crash reporting on. A crash is delivered through
        /// each of them, and Dispose removes this client's entry.
        /// </summary>
        private static readonly List<EventReporter> CrashReporters = new List<EventReporter>();
        private static readonly object CrashGate = new object();

        /// <summary>
        /// Wait budget in milliseconds handed to each reporter's blocking crash send.
        /// </summary>
        private const int CrashReportWaitMs = 1000;

        private readonly EventReporter _eventReporter;

        /// <summary>
        /// Lazily created by the LogChannel property. SetupFileLogging assigns it eagerly and
        /// resets it to null on failure, so the getter builds it later.
        /// </summary>
        private LogChannel _log;

        private string _deviceName;

        /// <summary>
        /// Set together with _appConfig by ApplyAppConfig. Both stay null until app config is
        /// fetched or applied, which makes the auth queries below return false or null.
        /// </summary>
        private AuthMethodConfig _authMethods;
        private JObject _appConfig;

        private string _legalPrivacyPolicyUrl;
        private string _legalUserAgreementUrl;
        private string _legalDefaultPrivacyPolicyUrl;
        private string _legalDefaultUserAgreementUrl;
        /// <summary>
        /// Becomes true on the first ApplyAppConfig call, even when the payload has no legal
        /// section.
        /// </summary>
        private bool _legalConfigLoaded;

        /// <summary>
        /// Last ads payload fetched or applied in this instance. LoadCachedAds falls back to the
        /// disk cache while this is null.
        /// </summary>
        private JObject _ads;
        private string _adsLanguage;
        /// <summary>
        /// Current account session. Change it only through SetAccount, so the SessionChanged
        /// subscription moves along with it.
        /// </summary>
        private AuthClient _account;

        /// <summary>
        /// 5 MiB, that is 5,242,880 bytes. Files up to and including this size go in one multipart
        /// request and larger ones through the chunked protocol. It is also the chunk size when the
        /// server does not give one.
        /// </summary>
        private const long DirectUploadThreshold = 5L * 1024 * 1024;

        /// <summary>
        /// Lower-case fragments that RedactPath looks for inside query parameter names, after
        /// removing underscores from those names.
        /// </summary>
        private static readonly string[] SensitiveQueryParts = new string[]
        {
            "token", "secret", "password", "passwd", "credential"
        };

        /// <summary>
        /// Checks Windows, then macOS, then Linux; the first match wins.
        /// </summary>
        private static string ResolveClientOs()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "windows";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "macos";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "linux";
            }
            return string.Empty;
        }

        public string DeviceId { get; private set; }

        /// <summary>
        /// The setter stores the name composed by DeviceInfo.ComposeDeviceName, not the raw value,
        /// so reading it back can differ from what was assigned.
        /// </summary>
        public string DeviceName
        {
            get { return _deviceName; }
            set { _deviceName = DeviceInfo.ComposeDeviceName(value); }
        }

        public ElsaZaConfig Config => _config;

        /// <summary>
        /// Requires a config with a non-blank BaseUrl. The order of steps matters. DeviceId must be
        /// resolved before the launch event, because MergeLaunchProperties fingerprints it. File
        /// migration runs before the event reporter is given its queue path under the app data
        /// folder.
        /// </summary>
        public ElsaZaClient(ElsaZaConfig config, HttpClient httpClient = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrWhiteSpace(_config.BaseUrl))
            {
                throw new ArgumentException("BaseUrl is required.", nameof(config));
            }

            // Static value shared by all clients. The last client constructed, or the last
            // ExecuteAsync call, decides which base URL the error texts use.
            ApiErrorText.ServerBaseUrl = _config.BaseUrl;

            if (httpClient == null)
            {
                _httpClient = new HttpClient();
                _ownsHttpClient = true;
                // Owned clients get a floor of 5 seconds: TimeoutSeconds 0 or 3 both become 5
                // seconds, while 20 stays 20.
                _httpClient.Timeout = TimeSpan.FromSeconds(Math.Max(5, _config.TimeoutSeconds));
            }
            else
            {
                _httpClient = httpClient;
                _ownsHttpClient = false;
            }

            DeviceId = DeviceIdentity.Resolve();
            DeviceName = _config.DeviceName;

            // Migration only applies to app-scoped data, so it is skipped entirely when AppId is
            // blank.
            if (!string.IsNullOrWhiteSpace(_config.AppId))
            {
                AppDataPaths.MigrateAppScopedFiles(_config.AppId);
                // The legacy session file is migrated only when the caller has not pointed the
                // auth store at another path.
                if (string.IsNullOrWhiteSpace(_config.AuthStorePath))
                {
                    AppDataPaths.MigrateLegacyFile(_config.AppId, "auth-session.json");
                }
            }

            // The reporter keeps events in a file queue and calls UploadEvents to send a batch.
            // EventStaleDays is passed through as its staleDays setting.
            _eventReporter = new EventReporter(
                new EventCache(ResolveEventQueuePath()),
                UploadEvents,
                staleDays: _config.EventStaleDays);

            // Runs during construction, so the launch event is queued as soon as the first client
            // for an app exists. Later clients for the same app id in this process skip it.
            ReportLaunchEventOncePerProcess();
            InstallCrashHooksIfEnabled();

            // Logging is configured last. A failure there is swallowed inside SetupFileLogging and
            // does not stop construction.
            SetupFileLogging();
        }

        public string LogDirectory => LogChannel.GetLogDirectory();

        public string CrashLogDirectory => LogChannel.GetCrashDirectory();

        /// <summary>
        /// Creates the channel on first use with the same app arguments as SetupFileLogging, so
        /// callers get a channel even when eager setup failed.
        /// </summary>
        public LogChannel LogChannel => _log ?? (_log = Log.ForApp(
            _config.AppId,
            _config.AppName,
            _config.LogDirectory,
            null, null, null, null,
            _config.EnableFileLog));

        /// <summary>
        /// Configures the shared Log system, falling back to 5 MiB per file and 5 backups when the
        /// config holds zero or less, then binds this client's channel. The startup line is written
        /// only when file logging is enabled. Any exception leaves _log null so the property can
        /// retry lazily.
        /// </summary>
        private void SetupFileLogging()
        {
            try
            {
                Log.Config(
                    _config.AppId,
                    _config.AppName ?? string.Empty,
                    _config.LogDirectory,
                    _config.LogMaxBytes > 0 ? _config.LogMaxBytes : 5 * 1024 * 1024,
                    _config.LogBackupCount > 0 ? _config.LogBackupCount : 5,
                    "SP-",
                    true,
                    _config.EnableFileLog,
                    _config.EnableFileLog,
                    true);

                _log = Log.ForApp(
                    _config.AppId,
                    _config.AppName,
                    _config.LogDirectory,
                    null, null, null, null,
                    _config.EnableFileLog);

                if (!_config.EnableFileLog)
                {
                    return;
                }

                _log.I("client", $"BelriLia C# SDK 启动 appId={_config.AppId ?? "-"} baseUrl={_config.BaseUrl}");
            }
            catch (Exception)
            {
                _log = null;
            }
        }

        /// <summary>
        /// Writes one line per HTTP exchange, such as "GET /x?token=*** -&gt; 200 (42 ms)". Any
        /// HTTP status, 4xx included, logs at debug level, because callers pass an error only when
        /// an exception was thrown; those log as warnings. Logging failures are swallowed so they
        /// never affect the request.
        /// </summary>
        private void LogExchange(string method, string path, int status, Stopwatch watch, string error)
        {
            try
            {
                var log = LogChannel;
                int elapsedMs = watch == null ? 0 : (int)watch.ElapsedMilliseconds;
                string message = method + " " + RedactPath(path) + " -> " + status + " (" + elapsedMs + " ms)";
                if (string.IsNullOrEmpty(error))
                {
                    log.D("http", message);
                }
                else
                {
                    log.W("http", message + " " + error);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Masks the values of query parameters whose name contains a sensitive fragment. Names are
        /// lower-cased and stripped of underscores first. So "access_token=abc&amp;page=2" becomes
        /// "access_token=***&amp;page=2", and "Pass_Word=x" also matches through "password". The
        /// original string comes back unchanged when nothing matched, or when there is no query or
        /// an empty one.
        /// </summary>
        internal static string RedactPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf('?') < 0)
            {
                return path;
            }

            int queryStart = path.IndexOf('?');
            string basePath = path.Substring(0, queryStart);
            string query = path.Substring(queryStart + 1);
            if (query.Length == 0)
            {
                return path;
            }

            string[] parts = query.Split('&');
            bool changed = false;
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                int equalsIndex = part.IndexOf('=');
                // An equalsIndex of 0 means an empty name, and the last position means an empty
                // value. Pairs without '=' give -1. All three cases are kept unmasked.
                if (equalsIndex <= 0 || equalsIndex == part.Length - 1)
                {
                    continue;
                }

                string name = part.Substring(0, equalsIndex).ToLowerInvariant().Replace("_", string.Empty);
                bool sensitive = false;
                foreach (string sensitivePart in SensitiveQueryParts)
                {
                    if (name.IndexOf(sensitivePart, StringComparison.Ordinal) >= 0)
                    {
                        sensitive = true;
                        break;
                    }
                }
                if (sensitive)
                {
                    // The original spelling of the name is kept; only the value is replaced.
                    parts[i] = part.Substring(0, equalsIndex) + "=***";
                    changed = true;
                }
            }

            if (!changed)
            {
                return path;
            }
            return basePath + "?" + string.Join("&", parts);
        }

        public bool TriggerEvent(string eventName, JObject properties = null)
        {
            return _eventReporter.TriggerEvent(eventName, properties);
        }

        public bool TriggerEventKV(string eventName, params string[] keyValues)
        {
            return _eventReporter.TriggerEventKV(eventName, keyValues);
        }

        /// <summary>
        /// Sends the same device and version properties as the automatic launch event, with caller
        /// properties overriding. Unlike the automatic path, it is not limited to once per process.
        /// </summary>
        public bool TriggerEventLaunch(JObject properties = null)
        {
            return _eventReporter.TriggerEvent(EventReporter.EventAppLaunch, MergeLaunchProperties(properties));
        }

        /// <summary>
        /// 手动上报一次崩溃事件 app_crash，含 os_version / sdk_version /
        /// app_version / device_fingerprint。
        /// </summary>
        public bool TriggerEventCrash(string error = null, string stack = null)
        {
            var properties = new JObject
            {
                ["os_version"] = Environment.OSVersion.VersionString,
                ["sdk_version"] = EventReporter.SdkVersion
            };
            if (!string.IsNullOrWhiteSpace(_config.AppVersion))
            {
                properties["app_version"] = _config.AppVersion;
            }
            string fingerprint = DeviceIdentity.Fingerprint(DeviceId);
            if (!string.IsNullOrWhiteSpace(fingerprint))
            {
                properties["device_fingerprint"] = fingerprint;
            }
            if (!string.IsNullOrWhiteSpace(error))
            {
                // The error is cut to 400 characters and the stack to 4000, without trimming
                // whitespace. Blank values are left out entirely.
                properties["error"] = Trim(error, 400);
            }
            if (!string.IsNullOrWhiteSpace(stack))
            {
                properties["stack"] = Trim(stack, 4000);
            }
            return _eventReporter.TriggerEvent(EventReporter.EventAppCrash, properties);
        }

        public void FlushEvents()
        {
            _eventReporter.Flush();
        }

        public int PendingEventCount()
        {
            return _eventReporter.Cache.Count();
        }

        /// <summary>
        /// An explicit EventQueuePath wins. Otherwise the queue lives in the app data folder, under
        /// a name built from the sanitized app id. If building that path throws, a fixed file name
        /// in the temp folder is used instead, shared by every client that reaches this branch.
        /// </summary>
        private string ResolveEventQueuePath()
        {
            if (!string.IsNullOrWhiteSpace(_config.EventQueuePath))
            {
                return _config.EventQueuePath;
            }
            try
            {
                string safe = AppDataPaths.SanitizeAppId(_config.AppId);
                return AppDataPaths.FilePath(_config.AppId, "events-" + safe + ".json");
            }
            catch (Exception)
            {
                return Path.Combine(Path.GetTempPath(), "ElsaZa-Core-events.json");
            }
        }

        /// <summary>
        /// Builds the launch property set. Fixed keys come first, then hardware values only when
        /// known: blank strings and counts of zero or less are skipped. The caller's properties are
        /// applied last and overwrite defaults of the same name, so passing cold_start=false
        /// replaces the true default.
        /// </summary>
        private JObject MergeLaunchProperties(JObject properties)
        {
            var merged = new JObject
            {
                ["cold_start"] = true,
                ["clientOs"] = ClientOsName,
                ["os_version"] = Environment.OSVersion.VersionString,
                ["sdk_version"] = EventReporter.SdkVersion
            };
            if (!string.IsNullOrWhiteSpace(_config.AppVersion))
            {
                merged["app_version"] = _config.AppVersion;
            }
            string fingerprint = DeviceIdentity.Fingerprint(DeviceId);
            if (!string.IsNullOrWhiteSpace(fingerprint))
            {
                merged["device_fingerprint"] = fingerprint;
            }
            string cpuModel = DeviceInfo.CpuModel();
            if (!string.IsNullOrWhiteSpace(cpuModel))
            {
                merged["cpu_model"] = cpuModel;
            }
            int cpuCores = DeviceInfo.CpuCores();
            if (cpuCores > 0)
            {
                merged["cpu_cores"] = cpuCores;
            }
            int cpuThreads = DeviceInfo.CpuThreads();
            if (cpuThreads > 0)
            {
                merged["cpu_threads"] = cpuThreads;
            }
            int memoryMb = DeviceInfo.MemoryMb();
            if (memoryMb > 0)
            {
                merged["memory_mb"] = memoryMb;
            }
            string deviceModel = DeviceInfo.DeviceModel();
            if (!string.IsNullOrWhiteSpace(deviceModel))
            {
                merged["device_model"] = deviceModel;
            }
            if (properties != null)
            {
                foreach (var prop in properties.Properties())
                {
                    merged[prop.Name] = prop.Value;
                }
            }
            return merged;
        }

        /// <summary>
        /// The app id is claimed in the static set before the event is queued. If TriggerEvent
        /// throws, the exception is swallowed and no later client retries the launch for that app.
        /// </summary>
        private void ReportLaunchEventOncePerProcess()
        {
            if (!_config.AutoLaunchEvent)
            {
                return;
            }
            // A blank AppId is tracked under the key "default", so all such clients share one
            // launch event.
            string key = string.IsNullOrWhiteSpace(_config.AppId) ? "default" : _config.AppId;
            lock (LaunchGate)
            {
                if (!LaunchReportedAppIds.Add(key))
                {
                    return;
                }
            }
            try
            {
                _eventReporter.TriggerEvent(EventReporter.EventAppLaunch, MergeLaunchProperties(null));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every client with AutoCrashReport adds its reporter to the shared list, but only the
        /// first one attaches the AppDomain and WinForms handlers. Those handlers capture this
        /// instance. So the app version and device fingerprint in crash events come from the first
        /// client's config, while delivery goes to all registered reporters.
        /// </summary>
        private void InstallCrashHooksIfEnabled()
        {
            if (!_config.AutoCrashReport)
            {
                return;
            }
            // The flag is tested and set inside the lock and the handlers are attached after it,
            // so concurrent constructors attach them only once.
            lock (CrashGate)
            {
                if (!CrashReporters.Contains(_eventReporter))
                {
                    CrashReporters.Add(_eventReporter);
                }
                if (_crashHooksInstalled)
                {
                    return;
                }
                _crashHooksInstalled = true;
            }

            AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs args)
            {
                ReportUnhandled(args.ExceptionObject as Exception);
            };

            try
            {
                // Any exception from subscribing to the WinForms event is swallowed, so the
                // AppDomain handler above still applies on its own.
                Application.ThreadException += delegate (object sender, ThreadExceptionEventArgs args)
                {
                    ReportUnhandled(args.Exception);
                    try
                    {
                        // A ThreadException subscriber replaces the default WinForms error dialog,
                        // so the standard ThreadExceptionDialog is shown here when a message loop
                        // is running. Choosing Abort exits the application; any other choice lets
                        // it continue.
                        if (Application.MessageLoop && new ThreadExceptionDialog(args.Exception).ShowDialog() == DialogResult.Abort)
                        {
                            Application.Exit();
                        }
                    }
                    catch (Exception)
                    {
                    }
                };
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds one crash property set and hands it to every registered reporter in turn, each
        /// call blocking with the 1000 ms budget. The list is copied under the lock and used
        /// outside it. Every failure is swallowed, because this runs inside exception handlers.
        /// </summary>
        private void ReportUnhandled(Exception exception)
        {
            try
            {
                var properties = new JObject
                {
                    ["os_version"] = Environment.OSVersion.VersionString,
                    ["sdk_version"] = EventReporter.SdkVersion
                };
                if (!string.IsNullOrWhiteSpace(_config.AppVersion))
                {
                    properties["app_version"] = _config.AppVersion;
                }
                string fingerprint = DeviceIdentity.Fingerprint(DeviceId);
                if (!string.IsNullOrWhiteSpace(fingerprint))
                {
                    properties["device_fingerprint"] = fingerprint;
                }
                if (exception != null)
                {
                    // The error text is the exception type plus its message, for example
                    // "System.IO.IOException: disk full", cut to 400 characters. The stack uses
                    // ToString(), which includes inner exceptions, cut to 4000.
                    string errorText = exception.GetType().FullName + (string.IsNullOrEmpty(exception.Message) ? "" : ": " + exception.Message);
                    properties["error"] = Trim(errorText, 400);
                    properties["stack"] = Trim(exception.ToString(), 4000);
                }

                EventReporter[] reporters;
                lock (CrashGate)
                {
                    reporters = CrashReporters.ToArray();
                }
                foreach (EventReporter reporter in reporters)
                {
                    try
                    {
                        reporter.ReportCrashBlocking(properties, CrashReportWaitMs);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Cuts to at most maxLength characters and passes null or empty through unchanged. Unlike
        /// CutExceptionField, it does not strip whitespace.
        /// </summary>
        private static string Trim(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Upload callback of the event reporter. It sends the batch through the account's
        /// authorized request and blocks until the result is there. Without an account it returns
        /// null and sends nothing. Blank createdAt values and empty property objects are left out
        /// of each event.
        /// </summary>
        private ApiResponse UploadEvents(IList<EventRecord> records)
        {
            AuthClient account = ResolveAccountForEvents();
            if (account == null)
            {
                return null;
            }

            var events = new JArray();
            foreach (var record in records)
            {
                var item = new JObject
                {
                    ["eventId"] = record.EventId,
                    ["eventName"] = record.EventName
                };
                if (!string.IsNullOrWhiteSpace(record.CreatedAt))
                {
                    item["createdAt"] = record.CreatedAt;
                }
                if (record.Properties != null && record.Properties.Count > 0)
                {
                    item["properties"] = record.Properties;
                }
                events.Add(item);
            }

            var body = new JObject
            {
                ["appId"] = account.AppId,
                ["sdkVersion"] = EventReporter.SdkVersion,
                ["events"] = events
            };
            if (!string.IsNullOrWhiteSpace(_config.AppVersion))
            {
                body["appVersion"] = _config.AppVersion.Trim();
            }

            return account.SendAuthorizedAsync(HttpMethod.Post, "/api/v1/events/batch", body)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Prefers the current account, which the Account getter creates from AppId and AppSecret
        /// when both are set. With either one missing, the result is null.
        /// </summary>
        private AuthClient ResolveAccountForEvents()
        {
            if (Account != null)
            {
                return Account;
            }
            if (string.IsNullOrWhiteSpace(_config.AppId) || string.IsNullOrWhiteSpace(_config.AppSecret))
            {
                return null;
            }
            return Auth(_config.AppId, _config.AppSecret);
        }

        public JObject AppConfig => _appConfig;

        public AuthMethodConfig AuthMethods => _authMethods;

        public bool IsAuthEnabled()
        {
            return _authMethods != null && !_authMethods.IsEmpty;
        }

        public bool IsAuthMethodEnabled(AuthMethod method)
        {
            return _authMethods != null && _authMethods.IsEnabled(method);
        }

        public bool ShouldAutoLogin()
        {
            return _authMethods != null && _authMethods.ShouldAutoLogin();
        }

        public AuthMethod? AutoLoginMethod()
        {
            return _authMethods == null ? null : _authMethods.AutoLoginMethod();
        }

        /// <summary>
        /// Returns a response without prompting the user. A live session gives a synthetic 200 with
        /// resumed=true. A restorable session gives the refresh response when that succeeds; a
        /// failed refresh falls through. Next, a device or anonymous login runs when app config
        /// names one as auto-login. Otherwise a synthetic 400 LOGIN_REQUIRED comes back.
        /// </summary>
        public async Task<ApiResponse> EnsureSessionAsync()
        {
            AuthClient account = Account;
            if (account == null)
            {
                return LoginRequiredResponse();
            }
            if (IsLoggedIn)
            {
                return SessionResumedResponse(account);
            }
            if (CanRestoreSession)
            {
                var refresh = await account.RefreshAsync().ConfigureAwait(false);
                if (refresh != null && refresh.IsSuccessStatusCode)
                {
                    return refresh;
                }
            }
            AuthMethod? autoLogin = AutoLoginMethod();
            if (autoLogin == AuthMethod.Device)
            {
                return await account.DeviceRegisterAsync().ConfigureAwait(false);
            }
            if (autoLogin == AuthMethod.Anonymous)
            {
                return await account.AnonymousAsync().ConfigureAwait(false);
            }
            return LoginRequiredResponse();
        }

        /// <summary>
        /// Startup sequence whose result state tells the UI what to show. A live session or a
        /// successful refresh ends it early, without fetching config. Otherwise config is fetched,
        /// and a failure gives ConfigError. Ads follow, best effort. The auth settings from that
        /// config then choose between AuthDisabled, an auto-login attempt (AutoLoggedIn or Error)
        /// and LoginRequired. Exceptions from each network step are swallowed and treated as a
        /// failed response.
        /// </summary>
        public async Task<BootstrapResult> BootstrapSessionAsync()
        {
            if (IsLoggedIn)
            {
                await NotifySessionResumeQuietlyAsync().ConfigureAwait(false);
                return new BootstrapResult(BootstrapState.LoggedIn, null);
            }
            AuthClient account = Account;
            if (account != null && CanRestoreSession)
            {
                ApiResponse refreshResponse = null;
                try
                {
                    refreshResponse = await account.RefreshAsync().ConfigureAwait(false);
                }
                catch
                {
                }
                // IsLoggedIn is checked as well, because a 2xx refresh alone is not taken as proof
                // that a session now exists.
                if (refreshResponse != null && refreshResponse.IsSuccessStatusCode && IsLoggedIn)
                {
                    await NotifySessionResumeQuietlyAsync().ConfigureAwait(false);
                    return new BootstrapResult(BootstrapState.Refreshed, refreshResponse);
                }
            }
            ApiResponse configResponse;
            try
            {
                configResponse = await FetchAppConfigAsync().ConfigureAwait(false);
            }
            catch
            {
                configResponse = null;
            }
            if (configResponse == null || !configResponse.IsSuccessStatusCode)
            {
                return new BootstrapResult(BootstrapState.ConfigError, configResponse);
            }
            // Ads must not block startup, so any failure here is ignored; the config step before
            // it has already succeeded.
            try
            {
                await FetchAdsAsync().ConfigureAwait(false);
            }
            catch
            {
            }
            // IsAuthEnabled reads the auth methods that FetchAppConfigAsync just applied, so this
            // check depends on the fetch above.
            if (!IsAuthEnabled())
            {
                return new BootstrapResult(BootstrapState.AuthDisabled, configResponse);
            }
            if (ShouldAutoLogin())
            {
                ApiResponse loginResponse = null;
                try
                {
                    loginResponse = await EnsureSessionAsync().ConfigureAwait(false);
                }
                catch
                {
                }
                if (loginResponse != null && loginResponse.IsSuccessStatusCode && IsLoggedIn)
                {
                    return new BootstrapResult(BootstrapState.AutoLoggedIn, loginResponse);
                }
                return new BootstrapResult(BootstrapState.Error, loginResponse);
            }
            return new BootstrapResult(BootstrapState.LoginRequired, configResponse);
        }

        private async Task NotifySessionResumeQuietlyAsync()
        {
            try
            {
                var account = Account;
                if (account != null)
                {
                    await account.NotifySessionResumeOnceAsync().ConfigureAwait(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a 200 response locally with the current user id and resumed=true, so callers can
        /// treat an existing session like a fresh login result.
        /// </summary>
        private ApiResponse SessionResumedResponse(AuthClient account)
        {
            var body = new JObject
            {
                ["userId"] = account == null ? null : (JToken)account.UserId,
                ["resumed"] = true
            };
            return new ApiResponse(200, body.ToString(Newtonsoft.Json.Formatting.None), body, null);
        }

        /// <summary>
        /// Local 400 with error LOGIN_REQUIRED; no request is made.
        /// </summary>
        private static ApiResponse LoginRequiredResponse()
        {
            var body = new JObject
            {
                ["error"] = "LOGIN_REQUIRED",
                ["message"] = "this app requires the user to choose a login method"
            };
            return new ApiResponse(400, body.ToString(Newtonsoft.Json.Formatting.None), body, null);
        }

        /// <summary>
        /// Fetches config scoped by AppId, or by DeviceId when AppId is blank; it throws only when
        /// both are blank. Only a 2xx response with a JSON object body is applied. Other responses
        /// are returned unapplied, so earlier config stays in effect.
        /// </summary>
        public async Task<ApiResponse> FetchAppConfigAsync()
        {
            string scopeId = string.IsNullOrWhiteSpace(_config.AppId) ? DeviceId : _config.AppId;
            if (string.IsNullOrWhiteSpace(scopeId))
            {
                throw new InvalidOperationException("AppId is required to fetch app-config.");
            }
            string path = "/api/v1/apps/" + Uri.EscapeDataString(scopeId) + "/app-config";
            ApiResponse response = await SendRequestAsync(HttpMethod.Get, path, null, null, false, null, CancellationToken.None).ConfigureAwait(false);
            if (response != null && response.IsSuccessStatusCode && response.JsonBody != null)
            {
                ApplyAppConfig(response.JsonBody);
            }
            return response;
        }

        /// <summary>
        /// Replaces the whole config state at once. Auth methods are reparsed and all four legal
        /// URLs are reset from the payload's legal section, so a payload without that section
        /// clears earlier URLs. A null payload is accepted and clears them too. CachedAppName
        /// changes only when the payload has a non-blank appName.
        /// </summary>
        public void ApplyAppConfig(JObject payload)
        {
            _appConfig = payload;
            _authMethods = AuthMethodConfig.Parse(payload);
            JObject legal = payload == null ? null : payload["legal"] as JObject;
            _legalPrivacyPolicyUrl = NormalizeOptionalString((string)legal?["privacyPolicyUrl"]);
            _legalUserAgreementUrl = NormalizeOptionalString((string)legal?["userAgreementUrl"]);
            _legalDefaultPrivacyPolicyUrl = NormalizeOptionalString((string)legal?["defaultPrivacyPolicyUrl"]);
            _legalDefaultUserAgreementUrl = NormalizeOptionalString((string)legal?["defaultUserAgreementUrl"]);
            _legalConfigLoaded = true;
            string appName = payload == null ? null : (string)payload["appName"];
            if (!string.IsNullOrWhiteSpace(appName))
            {
                CachedAppName = appName;
            }
        }

        public bool IsLegalConfigLoaded => _legalConfigLoaded;

        /// <summary>
        /// Blank becomes null and anything else is trimmed: "  " gives null and " x " gives "x".
        /// </summary>
        private static string NormalizeOptionalString(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        public string ResolvePrivacyPolicyUrl()
        {
            return ResolveLegalUrl(true);
        }

        public string ResolveUserAgreementUrl()
        {
            return ResolveLegalUrl(false);
        }

        /// <summary>
        /// Precedence is a URL set explicitly in the config, then the app-specific URL from app
        /// config, then its default URL, then a page built from BaseUrl and the scope id. For
        /// example, with app id "a b" and BaseUrl ending in '/', the slash is trimmed and the
        /// result is BaseUrl + "/a%20b/privacy-policy.html". The current language is then added.
        /// </summary>
        private string ResolveLegalUrl(bool privacy)
        {
            string url;
            if (privacy && _config.HasExplicitPrivacyPolicyUrl)
            {
                url = _config.PrivacyPolicyUrl;
            }
            else if (!privacy && _config.HasExplicitUserAgreementUrl)
            {
                url = _config.UserAgreementUrl;
            }
            else
            {
                string fetched = privacy ? _legalPrivacyPolicyUrl : _legalUserAgreementUrl;
                string fixedDefault = privacy ? _legalDefaultPrivacyPolicyUrl : _legalDefaultUserAgreementUrl;
                if (!string.IsNullOrWhiteSpace(fetched))
                {
                    url = fetched;
                }
                else if (!string.IsNullOrWhiteSpace(fixedDefault))
                {
                    url = fixedDefault;
                }
                else
                {
                    string baseUrl = (_config.BaseUrl ?? string.Empty).TrimEnd('/');
                    string scopeId = string.IsNullOrWhiteSpace(_config.AppId) ? DeviceId : _config.AppId;
                    url = baseUrl + "/" + (Uri.EscapeDataString(scopeId) + (privacy ? "/privacy-policy.html" : "/user-agreement.html"));
                }
            }
            return WithLanguage(url, ErrorText.Language);
        }

        /// <summary>
        /// Sets exactly one lang parameter while keeping the rest of the query and the fragment.
        /// "/p?a=1&amp;lang=en#top" becomes "/p?a=1&amp;lang=&lt;code&gt;#top", and "/p" becomes
        /// "/p?lang=&lt;code&gt;". Existing lang entries are dropped case-insensitively, empty
        /// pairs from "&amp;&amp;" vanish, and the language is normalized before escaping. A blank
        /// URL is returned unchanged.
        /// </summary>
        private static string WithLanguage(string url, string language)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return url;
            }
            int fragmentStart = url.IndexOf('#');
            string fragment = fragmentStart >= 0 ? url.Substring(fragmentStart) : string.Empty;
            string withoutFragment = fragmentStart >= 0 ? url.Substring(0, fragmentStart) : url;
            int queryStart = withoutFragment.IndexOf('?');
            string path = queryStart >= 0 ? withoutFragment.Substring(0, queryStart) : withoutFragment;
            List<string> queryParams = (queryStart >= 0 ? withoutFragment.Substring(queryStart + 1) : string.Empty)
                .Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(pair => !pair.StartsWith("lang=", StringComparison.OrdinalIgnoreCase))
                .ToList();
            queryParams.Add("lang=" + Uri.EscapeDataString(ErrorText.NormalizeLanguage(language)));
            return path + "?" + string.Join("&", queryParams) + fragment;
        }

        /// <summary>
        /// Builds a synthetic config payload from the given login method ids, skipping blank ones.
        /// enabled is true when at least one remains, and the cached app name is included; then the
        /// payload is applied. Because ApplyAppConfig resets everything, this also clears the legal
        /// URLs and replaces AppConfig with the synthetic payload.
        /// </summary>
        public void ApplyAuthMethods(string[] methodIds)
        {
            var loginMethods = new JArray();
            if (methodIds != null)
            {
                foreach (var id in methodIds)
                {
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        loginMethods.Add(id);
                    }
                }
            }
            var payload = new JObject
            {
                ["appName"] = CachedAppName,
                ["enabled"] = loginMethods.Count > 0,
                ["loginMethods"] = loginMethods
            };
            ApplyAppConfig(payload);
        }

        public string CachedAppName { get; set; }

        /// <summary>
        /// Falls back to the current ErrorText language whenever no non-blank value is set;
        /// assigning null or blank restores that fallback.
        /// </summary>
        public string AdsLanguage
        {
            get { return string.IsNullOrWhiteSpace(_adsLanguage) ? ErrorText.Language : _adsLanguage; }
            set { _adsLanguage = value; }
        }

        public JObject Ads => _ads;

        /// <summary>
        /// AppId, or DeviceId when AppId is blank. It is used both in the ads request path and as
        /// the disk cache key.
        /// </summary>
        private string ResolveAdsAppId()
        {
            if (!string.IsNullOrWhiteSpace(_config.AppId))
            {
                return _config.AppId;
            }
            return DeviceId;
        }

        /// <summary>
        /// Requests ads in AdsLanguage. Only a 2xx response with a JSON object body is applied, and
        /// applying also writes the disk cache.
        /// </summary>
        public async Task<ApiResponse> FetchAdsAsync()
        {
            string appId = ResolveAdsAppId();
            if (string.IsNullOrWhiteSpace(appId))
            {
                throw new InvalidOperationException("AppId is required to fetch ads.");
            }
            string path = "/api/v1/apps/" + Uri.EscapeDataString(appId) + "/ads?lang=" + Uri.EscapeDataString(AdsLanguage);
            ApiResponse response = await SendRequestAsync(HttpMethod.Get, path, null, null, false, null, CancellationToken.None).ConfigureAwait(false);
            if (response != null && response.IsSuccessStatusCode && response.JsonBody != null)
            {
                ApplyAds(response.JsonBody);
            }
            return response;
        }

        /// <summary>
        /// Asks the server to resolve a country from local hints. Each blank argument is filled
        /// from the machine: the local time zone id, the current region's two-letter code, the UI
        /// culture name and the configured market. Blank results are left out of the query.
        /// Supported markets are normalized and comma-joined, so ["Standard", " microsoft ",
        /// "standard"] goes out as supported=standard%2Cmicrosoft. Unlike app config, a blank AppId
        /// throws here.
        /// </summary>
        public async Task<ApiResponse> GetCountryAsync(
            string timezone = null,
            string region = null,
            string locale = null,
            string market = null,
            IEnumerable<string> supportedMarkets = null)
        {
            string appId = (_config.AppId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(appId))
            {
                throw new InvalidOperationException("AppId is required to resolve country.");
            }
            var queryParts = new List<string>();
            string tz = string.IsNullOrWhiteSpace(timezone) ? TimeZoneInfo.Local.Id : timezone;
            string regionName = string.IsNullOrWhiteSpace(region) ? System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName : region;
            string loc = string.IsNullOrWhiteSpace(locale) ? System.Globalization.CultureInfo.CurrentUICulture.Name : locale;
            string mk = string.IsNullOrWhiteSpace(market) ? _config.Market : market;
            List<string> supported = NormalizeMarkets(supportedMarkets);
            if (!string.IsNullOrWhiteSpace(tz))
            {
                queryParts.Add("timezone=" + Uri.EscapeDataString(tz.Trim()));
            }
            if (!string.IsNullOrWhiteSpace(regionName))
            {
                queryParts.Add("region=" + Uri.EscapeDataString(regionName.Trim()));
            }
            if (!string.IsNullOrWhiteSpace(loc))
            {
                queryParts.Add("locale=" + Uri.EscapeDataString(loc.Trim()));
            }
            if (!string.IsNullOrWhiteSpace(mk))
            {
                queryParts.Add("market=" + Uri.EscapeDataString(mk.Trim()));
            }
            if (supported.Count > 0)
            {
                queryParts.Add("supported=" + Uri.EscapeDataString(string.Join(",", supported)));
            }
            string path = "/api/v1/apps/" + Uri.EscapeDataString(appId) + "/country";
            if (queryParts.Count > 0)
            {
                path = path + "?" + string.Join("&", queryParts);
            }
            return await SendRequestAsync(HttpMethod.Get, path, null, null, false, null, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Same request, but a non-2xx status or any exception yields null instead of a response or
        /// a throw. Callers treat null as unknown.
        /// </summary>
        public async Task<CountryInfo> GetCountryInfoAsync(
            string timezone = null,
            string region = null,
            string locale = null,
            string market = null,
            IEnumerable<string> supportedMarkets = null)
        {
            try
            {
                ApiResponse response = await GetCountryAsync(timezone, region, locale, market, supportedMarkets).ConfigureAwait(false);
                if (response == null || !response.IsSuccessStatusCode)
                {
                    return null;
                }
                return CountryInfo.FromJson(response.JsonBody);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trims and lower-cases each entry, drops empty entries and duplicates, and keeps
        /// first-seen order. A null input gives an empty list.
        /// </summary>
        private static List<string> NormalizeMarkets(IEnumerable<string> markets)
        {
            var normalized = new List<string>();
            if (markets == null)
            {
                return normalized;
            }
            foreach (string market in markets)
            {
                string value = (market ?? string.Empty).Trim().ToLowerInvariant();
                if (value.Length == 0 || normalized.Contains(value))
                {
                    continue;
                }
                normalized.Add(value);
            }
            return normalized;
        }

        /// <summary>
        /// Markets this client can pay through. The configured list wins when it has any entry;
        /// otherwise it is "standard", plus "microsoft" when running as a Store package. The list
        /// is sent as supported markets during route resolution.
        /// </summary>
        public List<string> PurchaseCapabilities()
        {
            List<string> configured = NormalizeMarkets(_config.PurchaseSupportedMarkets);
            if (configured.Count > 0)
            {
                return configured;
            }
            var capabilities = new List<string> { "standard" };
            if (MicrosoftStore.IsStorePackage())
            {
                capabilities.Add("microsoft");
            }
            return capabilities;
        }

        /// <summary>
        /// Starts a new tracker that emits through TriggerEvent and makes it the active one, so
        /// later store results and order events attach to this flow.
        /// </summary>
        public PurchaseTracker BeginPurchaseFlow(string source, string productKey = null)
        {
            var tracker = new PurchaseTracker(TriggerEvent, source, _config.Market, ClientOsName, _config.AppVersion, productKey);
            _activePurchaseTracker = tracker;
            return tracker;
        }

        /// <summary>
        /// Reuses the active tracker even if source and productKey differ; the arguments only
        /// matter when no flow exists yet.
        /// </summary>
        public PurchaseTracker PurchaseTrackerOrNew(string source, string productKey = null)
        {
            return _activePurchaseTracker ?? BeginPurchaseFlow(source, productKey);
        }

        public PurchaseTracker CurrentPurchaseTracker()
        {
            return _activePurchaseTracker;
        }

        /// <summary>
        /// Emits purchase_store_result on the active tracker, or on a new one with source "api".
        /// Optional fields are included only when non-blank.
        /// </summary>
        public bool TrackPurchaseStoreResult(
            string phase,
            string payChannel,
            string storeStatus,
            string storeErrorCode = null,
            string orderId = null,
            string productId = null)
        {
            var properties = new JObject
            {
                ["phase"] = phase,
                ["payChannel"] = payChannel,
                ["storeStatus"] = storeStatus
            };
            if (!string.IsNullOrWhiteSpace(storeErrorCode))
                properties["storeErrorCode"] = storeErrorCode;
            if (!string.IsNullOrWhiteSpace(orderId))
                properties["orderId"] = orderId;
            if (!string.IsNullOrWhiteSpace(productId))
                properties["productId"] = productId;
            return PurchaseTrackerOrNew("api").Track("purchase_store_result", properties);
        }

        /// <summary>
        /// Never waits for the network. With routing off, it returns the local route. A fresh
        /// cached route is returned at once. Otherwise a background refresh starts, and the stale
        /// route is returned, or the local route when nothing was cached. Callers that need the
        /// fetched route can await RefreshPurchaseRouteAsync instead.
        /// </summary>
        public PurchaseRoute ResolvePurchaseRoute()
        {
            if (!_config.PurchaseRouting)
            {
                return LocalPurchaseRoute();
            }
            PurchaseRoute cached;
            lock (_purchaseRouteGate)
            {
                cached = _purchaseRoute;
                // The cached reference is captured inside the lock, so the stale value returned
                // below is the one seen here even if a refresh replaces it meanwhile.
                if (cached != null && DateTime.UtcNow < _purchaseRouteExpiresAtUtc)
                {
                    return cached.Cached();
                }
            }
            PrefetchPurchaseRoute();
            return cached != null ? cached.Cached() : LocalPurchaseRoute();
        }

        /// <summary>
        /// Starts a background refresh unless routing is off, the cache is still fresh, or a
        /// refresh is already running. The flag is cleared in finally, so a failed refresh does not
        /// block later ones.
        /// </summary>
        public void PrefetchPurchaseRoute()
        {
            if (!_config.PurchaseRouting)
            {
                return;
            }
            lock (_purchaseRouteGate)
            {
                if (_purchaseRoute != null && DateTime.UtcNow < _purchaseRouteExpiresAtUtc)
                {
                    return;
                }
                if (_purchaseRouteRefreshing)
                {
                    return;
                }
                _purchaseRouteRefreshing = true;
            }
            // The task is not awaited; its result only lands in the cache.
            Task.Run(async delegate
            {
                try
                {
                    await RefreshPurchaseRouteAsync().ConfigureAwait(false);
                }
                finally
                {
                    lock (_purchaseRouteGate)
                    {
                        _purchaseRouteRefreshing = false;
                    }
                }
            });
        }

        /// <summary>
        /// Resolves the route from the country lookup, sending this client's purchase capabilities.
        /// A failed lookup returns null and leaves the old cache and expiry in place. A new route
        /// is cached with its TTL clamped to 60 to 3600 seconds, using 300 when the server gives
        /// zero or less. So TtlSec 0 gives 300, 30 gives 60 and 7200 gives 3600.
        /// </summary>
        public async Task<PurchaseRoute> RefreshPurchaseRouteAsync()
        {
            if (!_config.PurchaseRouting)
            {
                return LocalPurchaseRoute();
            }
            CountryInfo info = await GetCountryInfoAsync(null, null, null, null, PurchaseCapabilities()).ConfigureAwait(false);
            if (info == null)
            {
                return null;
            }
            PurchaseRoute route = PurchaseRoute.FromCountryInfo(info, _config.Market);
            lock (_purchaseRouteGate)
            {
                _purchaseRoute = route;
                _purchaseRouteExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, Math.Min(route.TtlSec <= 0 ? 300 : route.TtlSec, 3600)));
            }
            // A route with FallbackFrom set is reported, once per market pair, through
            // ReportPurchaseRouteFallback.
            if (!string.IsNullOrWhiteSpace(route.FallbackFrom))
            {
                ReportPurchaseRouteFallback(route);
            }
            return route;
        }

        /// <summary>
        /// Route used when routing is off or nothing is cached: always the standard market, with
        /// the configured market, or "standard", recorded as the source.
        /// </summary>
        private PurchaseRoute LocalPurchaseRoute()
        {
            return new PurchaseRoute
            {
                Market = "standard",
                SourceMarket = string.IsNullOrWhiteSpace(_config.Market) ? "standard" : _config.Market,
                Reason = "local_market"
            };
        }

        /// <summary>
        /// Deduplicates by "fallbackFrom|market" under the route lock, then sends a warn-level
        /// exception report without awaiting it. The key is added before sending, so a failed
        /// report is not retried.
        /// </summary>
        private void ReportPurchaseRouteFallback(PurchaseRoute route)
        {
            string key = (route.FallbackFrom ?? string.Empty) + "|" + (route.Market ?? string.Empty);
            lock (_purchaseRouteGate)
            {
                if (!_purchaseRouteReported.Add(key))
                {
                    return;
                }
            }
            var context = new JObject
            {
                ["fallbackFrom"] = route.FallbackFrom,
                ["market"] = route.Market,
                ["sourceMarket"] = route.SourceMarket,
                ["reason"] = route.Reason
            };
            _ = ReportExceptionAsync(
                "purchase_routing",
                "PURCHASE_ROUTE_TARGET_UNAVAILABLE",
                "warn",
                "本端不支持 " + route.FallbackFrom + "，已降级到 " + (route.Market ?? "无可用市场"),
                context);
        }

        /// <summary>
        /// Posts an exception record for the configured app and returns whether it was accepted.
        /// Without AppId, it returns false at once. Severity is limited to warn, info or error, so
        /// "fatal" or null becomes "error". Fields are trimmed and cut to fixed lengths, and no
        /// access token is attached. Any exception gives false, so fire-and-forget callers never
        /// see a fault.
        /// </summary>
        public async Task<bool> ReportExceptionAsync(string module, string code, string severity = "error", string message = null, JObject context = null)
        {
            string id = (_config.AppId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }
            string sev = (severity == "warn" || severity == "info") ? severity : "error";
            var body = new JObject
            {
                ["module"] = CutExceptionField(module, 64),
                ["code"] = CutExceptionField(code, 80),
                ["severity"] = sev
            };
            string userId = CurrentUserId;
            if (!string.IsNullOrWhiteSpace(userId))
            {
                body["userId"] = CutExceptionField(userId, 191);
            }
            string appVersion = _config.AppVersion;
            if (!string.IsNullOrWhiteSpace(appVersion))
            {
                body["appVersion"] = CutExceptionField(appVersion, 64);
            }
            if (!string.IsNullOrWhiteSpace(message))
            {
                body["message"] = CutExceptionField(message, 2000);
            }
            if (context != null)
            {
                body["context"] = context;
            }
            try
            {
                var response = await SendRequestAsync(
                    HttpMethod.Post,
                    "/api/v1/apps/" + Uri.EscapeDataString(id) + "/exceptions",
                    body,
                    null,
                    false).ConfigureAwait(false);
                return response != null && response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps null to empty, trims whitespace and cuts to max characters: "  abc  " with max 2
        /// gives "ab".
        /// </summary>
        private static string CutExceptionField(string value, int max)
        {
            string trimmed = (value ?? string.Empty).Trim();
            return trimmed.Length > max ? trimmed.Substring(0, max) : trimmed;
        }

        /// <summary>
        /// Applies ads from a payload (advertising-enabled + ads list). Results are
        /// cached on disk so the first frame can render before the network request.
        /// </summary>
        public void ApplyAds(JObject payload)
        {
            _ads = payload;
            string appId = ResolveAdsAppId();
            if (!string.IsNullOrWhiteSpace(appId))
            {
                AdsCache.Save(appId, payload);
            }
        }

        /// <summary>
        /// Ads currently in effect: the last applied/fetched value, else the last
        /// value cached on disk for this app. The cache exists so a window can build
        /// its final layout, sized to its content, on the first frame - without it the
        /// ad band has to appear after the network round trip and resize the window.
        /// </summary>
        public JObject LoadCachedAds()
        {
            if (_ads != null)
            {
                return _ads;
            }
            string appId = ResolveAdsAppId();
            return string.IsNullOrWhiteSpace(appId) ? null : AdsCache.Load(appId);
        }

        /// <summary>
        /// Reads through LoadCachedAds, so it works before any fetch when the disk cache has data.
        /// </summary>
        public TextMarqueeAd GetTextMarqueeAd()
        {
            return TextMarqueeAd.From(LoadCachedAds());
        }

        /// <summary>
        /// Per-app flag file in the app data folder; only its existence carries meaning.
        /// </summary>
        private string DeviceOwnedFlagPath()
        {
            string safe = AppDataPaths.SanitizeAppId(_config.AppId);
            return AppDataPaths.FilePath(_config.AppId, "device-owned-" + safe + ".flag");
        }

        /// <summary>
        /// Only an IOException maps to false; other exceptions from building the path or checking
        /// the file propagate.
        /// </summary>
        public bool IsDeviceOwnedByFormal()
        {
            try
            {
                return File.Exists(DeviceOwnedFlagPath());
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// true creates the folder and writes the flag file; false deletes the file if present. IO
        /// errors are swallowed, so the flag can stay unchanged without the caller being told.
        /// </summary>
        public void SetDeviceOwnedByFormal(bool owned)
        {
            try
            {
                string path = DeviceOwnedFlagPath();
                if (owned)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, "1");
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Stops this client's reporter from receiving crash reports, and releases the HttpClient
        /// only when this instance created it. The process-wide handlers stay attached.
        /// </summary>
        public void Dispose()
        {
            lock (CrashGate)
            {
                CrashReporters.Remove(_eventReporter);
            }
            if (_ownsHttpClient)
            {
                _httpClient.Dispose();
            }
        }

        /// <summary>
        /// Synchronous wrapper that blocks the calling thread until ExecuteAsync finishes.
        /// </summary>
        public ApiResult Execute(Func<Task<ApiResponse>> action)
        {
            return ExecuteAsync(action).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Turns a raw call into an ApiResult. A null action or null response becomes Unknown, 2xx
        /// becomes Ok, and other statuses go through MapHttpError. Exceptions are mapped by type in
        /// catch order. TaskCanceledException, whatever caused it, becomes Timeout and NetworkError
        /// covers HttpRequestException; both carry the true flag. Anything else becomes Unknown.
        /// </summary>
        public async Task<ApiResult> ExecuteAsync(Func<Task<ApiResponse>> action)
        {
            if (action == null)
            {
                return ApiResult.Fail(new ApiError(ApiErrorCode.Unknown, "Action is null."));
            }
            ApiErrorText.ServerBaseUrl = _config.BaseUrl;
            try
            {
                ApiResponse response = await action().ConfigureAwait(false);
                if (response == null)
                {
                    return ApiResult.Fail(new ApiError(ApiErrorCode.Unknown, "Response is null."));
                }
                if (response.IsSuccessStatusCode)
                {
                    return ApiResult.Ok(response);
                }
                return ApiResult.Fail(MapHttpError(response), response);
            }
            catch (TaskCanceledException ex)
            {
                return ApiResult.Fail(new ApiError(ApiErrorCode.Timeout, ex.Message, 0, null, true));
            }
            catch (HttpRequestException ex)
            {
                return ApiResult.Fail(new ApiError(ApiErrorCode.NetworkError, ex.Message, 0, null, true));
            }
            catch (Exception ex)
            {
                return ApiResult.Fail(new ApiError(ApiErrorCode.Unknown, ex.Message));
            }
        }

        /// <summary>
        /// Attaches the configured access token when one is set.
        /// </summary>
        public Task<ApiResponse> GetServerFeaturesAsync()
        {
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/v1/server/features",
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// The user token is sent as bearer. attachAccessToken false keeps the configured developer
        /// token off this call even when the user token is blank.
        /// </summary>
        public Task<ApiResponse> VerifyLicenseAsync(string appId, string userAccessToken)
        {
            var body = new
            {
                appId = appId
            };
            return SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/license/verify",
                body,
                userAccessToken,
                false,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// Returns a local 401 INVALID_USER_TOKEN when the client has no user id. Otherwise it
        /// sends the once-per-session resume notice, ignoring errors, and verifies. On a 401 it
        /// refreshes and retries exactly once, reading auth.AccessToken again so the retry uses the
        /// refreshed token. A failed refresh returns the first 401.
        /// </summary>
        public async Task<ApiResponse> VerifyLicenseWithUserAsync(AuthClient auth)
        {
            if (auth == null)
            {
                throw new ArgumentNullException(nameof(auth));
            }
            if (string.IsNullOrWhiteSpace(auth.UserId))
            {
                return new ApiResponse(401, "{\"error\":\"INVALID_USER_TOKEN\"}", JObject.Parse("{\"error\":\"INVALID_USER_TOKEN\"}"), null);
            }
            try
            {
                await auth.NotifySessionResumeOnceAsync().ConfigureAwait(false);
            }
            catch
            {
            }
            ApiResponse response = await VerifyLicenseAsync(auth.AppId, auth.AccessToken).ConfigureAwait(false);
            if (response.StatusCode == 401)
            {
                var refresh = await auth.RefreshAsync().ConfigureAwait(false);
                if (refresh.IsSuccessStatusCode)
                {
                    response = await VerifyLicenseAsync(auth.AppId, auth.AccessToken).ConfigureAwait(false);
                }
            }
            return response;
        }

        public static RecurringInfo ParseRecurringInfo(ApiResponse response)
        {
            return RecurringInfo.Parse(response == null ? null : response.JsonBody);
        }

        /// <summary>
        /// Returns the recurring_manage_url field as text, or null when the body, the field or its
        /// value is missing, JSON null or empty.
        /// </summary>
        public static string GetRecurringManageUrl(ApiResponse response)
        {
            JObject body = response == null ? null : response.JsonBody;
            JToken token = body == null ? null : body["recurring_manage_url"];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            string url = token.ToString();
            return string.IsNullOrEmpty(url) ? null : url;
        }

        /// <summary>
        /// Creates an order with the given user token as bearer. The coupon is trimmed and
        /// upper-cased, so " ab12 " becomes "AB12", and it is sent as null when empty. The client
        /// OS and configured market are added. After the call, a successful order is recorded on
        /// the purchase tracker.
        /// </summary>
        public async Task<ApiResponse> CreateOrderAsync(
            string appId,
            string lookupKey,
            string payChannel,
            string clientEnv,
            string returnScheme = null,
            string mockScenario = null,
            int? mockDelaySec = null,
            string userAccessToken = null,
            string resourceKey = null,
            int? customAmountCents = null,
            string couponCode = null)
        {
            string normalizedCoupon = (couponCode ?? string.Empty).Trim().ToUpperInvariant();
            var body = new
            {
                appId = appId,
                lookupKey = lookupKey,
                resourceKey = resourceKey,
                customAmountCents = customAmountCents,
                couponCode = string.IsNullOrEmpty(normalizedCoupon) ? null : normalizedCoupon,
                payChannel = payChannel,
                clientEnv = clientEnv,
                clientOs = ClientOsName,
                market = Config.Market,
                returnScheme = returnScheme,
                mockScenario = mockScenario,
                mockDelaySec = mockDelaySec
            };
            ApiResponse response = await SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/orders",
                body,
                userAccessToken,
                false,
                null,
                CancellationToken.None).ConfigureAwait(false);
            TrackOrderCreated(response, lookupKey, payChannel, customAmountCents);
            return response;
        }

        /// <summary>
        /// Same 401 handling as VerifyLicenseWithUserAsync: a local 401 without a user id, then one
        /// refresh and one retry on a 401. Order tracking happens inside CreateOrderAsync, so only
        /// a successful attempt is recorded.
        /// </summary>
        public async Task<ApiResponse> CreateOrderWithUserAsync(
            AuthClient auth,
            string lookupKey,
            string payChannel,
            string clientEnv,
            string returnScheme = null,
            string mockScenario = null,
            int? mockDelaySec = null,
            string resourceKey = null,
            int? customAmountCents = null,
            string couponCode = null)
        {
            if (auth == null)
            {
                throw new ArgumentNullException(nameof(auth));
            }
            if (string.IsNullOrWhiteSpace(auth.UserId))
            {
                return new ApiResponse(401, "{\"error\":\"INVALID_USER_TOKEN\"}", JObject.Parse("{\"error\":\"INVALID_USER_TOKEN\"}"), null);
            }
            ApiResponse response = await CreateOrderAsync(
                auth.AppId,
                lookupKey,
                payChannel,
                clientEnv,
                returnScheme,
                mockScenario,
                mockDelaySec,
                auth.AccessToken,
                resourceKey,
                customAmountCents,
                couponCode).ConfigureAwait(false);
            if (response.StatusCode == 401)
            {
                var refresh = await auth.RefreshAsync().ConfigureAwait(false);
                if (refresh.IsSuccessStatusCode)
                {
                    response = await CreateOrderAsync(
                        auth.AppId,
                        lookupKey,
                        payChannel,
                        clientEnv,
                        returnScheme,
                        mockScenario,
                        mockDelaySec,
                        auth.AccessToken,
                        resourceKey,
                        customAmountCents,
                        couponCode).ConfigureAwait(false);
                }
            }
            return response;
        }

        /// <summary>
        /// Needs an account with an access token. The code is trimmed and upper-cased, and the
        /// configured AppId wins over the account's. A 401 triggers one refresh and one retry with
        /// the same body.
        /// </summary>
        public async Task<ApiResponse> RedeemCouponAsync(string code)
        {
            AuthClient account = RequireAccount();
            if (account == null)
            {
                return new ApiResponse(401, "{\"error\":\"INVALID_USER_TOKEN\"}", JObject.Parse("{\"error\":\"INVALID_USER_TOKEN\"}"), null);
            }
            string appId = _config.AppId ?? account.AppId;
            string normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
            var body = new
            {
                appId = appId,
                code = normalized,
                clientOs = ClientOsName
            };
            ApiResponse response = await SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/coupons/redeem",
                body,
                account.AccessToken,
                false,
                null,
                CancellationToken.None).ConfigureAwait(false);
            if (response.StatusCode == 401)
            {
                var refresh = await account.RefreshAsync().ConfigureAwait(false);
                if (refresh.IsSuccessStatusCode)
                {
                    response = await SendRequestAsync(
                        HttpMethod.Post,
                        "/api/v1/coupons/redeem",
                        body,
                        account.AccessToken,
                        false,
                        null,
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
            return response;
        }

        /// <summary>
        /// Same account requirement and retry pattern as coupon redemption. Contact and content are
        /// trimmed, and null becomes empty.
        /// </summary>
        public async Task<ApiResponse> ContactDeveloperAsync(string contact, string content)
        {
            AuthClient account = RequireAccount();
            if (account == null)
            {
                return new ApiResponse(401, "{\"error\":\"INVALID_USER_TOKEN\"}", JObject.Parse("{\"error\":\"INVALID_USER_TOKEN\"}"), null);
            }
            string appId = _config.AppId ?? account.AppId;
            var body = new
            {
                appId = appId,
                contact = (contact ?? string.Empty).Trim(),
                content = (content ?? string.Empty).Trim()
            };
            ApiResponse response = await SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/support/contact",
                body,
                account.AccessToken,
                false,
                null,
                CancellationToken.None).ConfigureAwait(false);
            if (response.StatusCode == 401)
            {
                var refresh = await account.RefreshAsync().ConfigureAwait(false);
                if (refresh.IsSuccessStatusCode)
                {
                    response = await SendRequestAsync(
                        HttpMethod.Post,
                        "/api/v1/support/contact",
                        body,
                        account.AccessToken,
                        false,
                        null,
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
            return response;
        }

        /// <summary>
        /// Delegates to the current account, adding the configured market.
        /// </summary>
        public Task<ApiResponse> GetTrialStatusAsync()
        {
            return Account.GetTrialStatusAsync(Config.Market);
        }

        public Task<ApiResponse> ClaimTrialAsync(string lookupKey = null)
        {
            return Account.ClaimTrialAsync(lookupKey, ClientOsName, Config.Market);
        }

        public Task<ApiResponse> ConsumeCreditsAsync(string refId, int amount = 1, string resourceKey = null)
        {
            return Account.ConsumeCreditsAsync(refId, amount, resourceKey);
        }

        /// <summary>
        /// Each verify call posts the store's receipt fields to that order's verify path. It passes
        /// the response through TrackStoreVerify and returns it unchanged. orderId must be
        /// non-null, because Uri.EscapeDataString throws on null before any request is made.
        /// </summary>
        public async Task<ApiResponse> VerifyHuaweiAsync(
            string orderId,
            string purchaseToken,
            string purchaseData = null,
            string signature = null,
            string productId = null,
            string userAccessToken = null)
        {
            var body = new
            {
                purchaseToken = purchaseToken,
                purchaseData = purchaseData,
                signature = signature,
                productId = productId
            };
            ApiResponse response = await SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/orders/" + Uri.EscapeDataString(orderId) + "/huawei-verify",
                body,
                userAccessToken,
                false,
                null,
                CancellationToken.None).ConfigureAwait(false);
            return TrackStoreVerify(response, "huawei_iap", orderId);
        }

        public async Task<ApiResponse> VerifyAppleAsync(
            string orderId,
            string transactionId,
            string productId = null,
            string userAccessToken = null)
        {
            var body = new
            {
                transactionId = transactionId,
                productId = productId
            };
            ApiResponse response = await SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/orders/" + Uri.EscapeDataString(orderId) + "/apple-verify",
                body,
                userAccessToken,
                false,
                null,
                CancellationToken.None).ConfigureAwait(false);
            return TrackStoreVerify(response, "apple_iap", orderId);
        }

        public async Task<ApiResponse> VerifyGoogleAsync(
            string orderId,
            string purchaseToken,
            string productId = null,
            string userAccessToken = null)
        {
            var body = new
            {
                purchaseToken = purchaseToken,
                productId = productId
            };
            ApiResponse response = await SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/orders/" + Uri.EscapeDataString(orderId) + "/google-verify",
                body,
                userAccessToken,
                false,
                null,
                CancellationToken.None).ConfigureAwait(false);
            return TrackStoreVerify(response, "google_iap", orderId);
        }

        public async Task<ApiResponse> VerifyXiaomiAsync(
            string orderId,
            string uid,
            string xiaomiOrderId = null,
            string userAccessToken = null)
        {
            var body = new
            {
                uid = uid,
                orderId = xiaomiOrderId
            };
            ApiResponse response = await SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/orders/" + Uri.EscapeDataString(orderId) + "/xiaomi-verify",
                body,
                userAccessToken,
                false,
                null,
                CancellationToken.None).ConfigureAwait(false);
            return TrackStoreVerify(response, "xiaomi_iap", orderId);
        }

        public async Task<ApiResponse> VerifyVivoAsync(
            string orderId,
            string tradeOrderNo = null,
            string userAccessToken = null)
        {
            var body = new
            {
                tradeOrderNo = tradeOrderNo
            };
            ApiResponse response = await SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/orders/" + Uri.EscapeDataString(orderId) + "/vivo-verify",
                body,
                userAccessToken,
                false,
                null,
                CancellationToken.None).ConfigureAwait(false);
            return TrackStoreVerify(response, "vivo_iap", orderId);
        }

        /// <summary>
        /// A null app id or market becomes an empty string in the path or query rather than
        /// throwing.
        /// </summary>
        public Task<ApiResponse> GetAppPayInfoAsync(string appId, string market)
        {
            string path = "/api/v1/apps/" + Uri.EscapeDataString(appId ?? string.Empty) + "/payinfo?market=" + Uri.EscapeDataString(market ?? string.Empty);
            return SendRequestAsync(
                HttpMethod.Get,
                path,
                null,
                null,
                false,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// Sends through the account's authorized request, with the pay channel and market fixed
        /// for the Store; clientEnv carries the client OS name. Unlike CreateOrderAsync, no
        /// order-created event is tracked here.
        /// </summary>
        public Task<ApiResponse> CreateMicrosoftOrderAsync(AuthClient auth, string lookupKey, string resourceKey = null)
        {
            if (auth == null)
            {
                throw new ArgumentNullException(nameof(auth));
            }
            var body = new
            {
                appId = auth.AppId,
                lookupKey = lookupKey,
                resourceKey = resourceKey,
                payChannel = "microsoft_iap",
                clientEnv = ClientOsName,
                market = "microsoft"
            };
            return auth.SendAuthorizedAsync(HttpMethod.Post, "/api/v1/orders", body);
        }

        /// <summary>
        /// Requests a ticket for the order through the account; a null order id becomes an empty
        /// path segment.
        /// </summary>
        public Task<ApiResponse> GetMicrosoftKeyTicketAsync(AuthClient auth, string orderId)
        {
            if (auth == null)
            {
                throw new ArgumentNullException(nameof(auth));
            }
            string path = "/api/v1/orders/" + Uri.EscapeDataString(orderId ?? string.Empty) + "/microsoft-key-ticket";
            return auth.SendAuthorizedAsync(HttpMethod.Post, path, null);
        }

        /// <summary>
        /// Verifies through the account's authorized request, then records the outcome like the
        /// other verify calls.
        /// </summary>
        public async Task<ApiResponse> VerifyMicrosoftPurchaseAsync(
            AuthClient auth,
            string orderId,
            string storeIdKey,
            string productId = null,
            string deviceId = null)
        {
            if (auth == null)
            {
                throw new ArgumentNullException(nameof(auth));
            }
            var body = new
            {
                storeIdKey = storeIdKey,
                productId = productId,
                deviceId = deviceId
            };
            string path = "/api/v1/orders/" + Uri.EscapeDataString(orderId ?? string.Empty) + "/microsoft-verify";
            ApiResponse response = await auth.SendAuthorizedAsync(HttpMethod.Post, path, body).ConfigureAwait(false);
            return TrackStoreVerify(response, "microsoft_iap", orderId);
        }

        /// <summary>
        /// Records purchase_order_created only for a 2xx JSON response with a non-blank orderId.
        /// amountCents falls back to 0 when missing. customAmount is added as true whenever the
        /// caller gave a custom amount. The lookup key becomes productKey and also seeds a new
        /// tracker when none is active.
        /// </summary>
        private void TrackOrderCreated(ApiResponse response, string lookupKey, string payChannel, int? customAmountCents)
        {
            if (response == null || !response.IsSuccessStatusCode || response.JsonBody == null)
            {
                return;
            }
            string orderId = (string)response.JsonBody["orderId"];
            if (string.IsNullOrWhiteSpace(orderId))
            {
                return;
            }
            var properties = new JObject
            {
                ["orderId"] = orderId,
                ["amountCents"] = (long?)response.JsonBody["amountCents"] ?? 0L
            };
            if (!string.IsNullOrWhiteSpace(payChannel))
            {
                properties["payChannel"] = payChannel;
            }
            string grantKind = (string)response.JsonBody["grantKind"];
            if (!string.IsNullOrWhiteSpace(grantKind))
            {
                properties["grantKind"] = grantKind;
            }
            if (!string.IsNullOrWhiteSpace(lookupKey))
            {
                properties["productKey"] = lookupKey;
            }
            if (customAmountCents.HasValue)
            {
                properties["customAmount"] = true;
            }
            PurchaseTrackerOrNew("api", lookupKey).Track("purchase_order_created", properties);
        }

        /// <summary>
        /// Records a purchase_store_result with phase verify. storeStatus is the server's
        /// storeState when present, else "purchased" for 2xx and "unknown" otherwise; a 402 without
        /// storeState thus gives "unknown". The server's error code fills both errorCode and
        /// storeErrorCode. A status of 500 or more, or 0, also sends an exception report coded with
        /// that error or STORE_VERIFY_FAILED.
        /// </summary>
        private ApiResponse TrackStoreVerify(ApiResponse response, string payChannel, string orderId)
        {
            string storeState = response == null || response.JsonBody == null ? string.Empty : (string)response.JsonBody["storeState"];
            string errorCode = response == null || response.JsonBody == null ? string.Empty : (string)response.JsonBody["error"];
            bool succeeded = response != null && response.IsSuccessStatusCode;
            string status = !string.IsNullOrEmpty(storeState) ? storeState : (succeeded ? "purchased" : "unknown");
            var properties = new JObject
            {
                ["phase"] = "verify",
                ["storeStatus"] = status
            };
            if (!string.IsNullOrWhiteSpace(payChannel))
                properties["payChannel"] = payChannel;
            if (!string.IsNullOrEmpty(errorCode))
            {
                properties["errorCode"] = errorCode;
                properties["storeErrorCode"] = errorCode;
            }
            if (!string.IsNullOrWhiteSpace(orderId))
                properties["orderId"] = orderId;
            string productId = response == null || response.JsonBody == null ? string.Empty : (string)response.JsonBody["productId"];
            if (!string.IsNullOrWhiteSpace(productId))
                properties["productId"] = productId;
            PurchaseTrackerOrNew("api").Track("purchase_store_result", properties);
            if (response != null && (response.StatusCode >= 500 || response.StatusCode == 0))
            {
                var verifyContext = new JObject();
                if (!string.IsNullOrWhiteSpace(payChannel))
                    verifyContext["payChannel"] = payChannel;
                if (!string.IsNullOrWhiteSpace(orderId))
                    verifyContext["orderId"] = orderId;
                if (!string.IsNullOrEmpty(errorCode))
                    verifyContext["errorCode"] = errorCode;
                _ = ReportExceptionAsync("purchase", string.IsNullOrEmpty(errorCode) ? "STORE_VERIFY_FAILED" : errorCode, "error", "商店验单失败", verifyContext);
            }
            return response;
        }

        /// <summary>
        /// Always builds a new AuthClient. It becomes the tracked account when none exists yet, or
        /// when its app id equals the configured AppId. Otherwise it is returned without changing
        /// Account, so session events and event uploads keep using the old one.
        /// </summary>
        public AuthClient Auth(string appId, string appSecret, string storePath = null, string deviceName = null)
        {
            var auth = new AuthClient(this, appId, appSecret, storePath, deviceName);
            if (_account == null || (!string.IsNullOrWhiteSpace(_config.AppId)
                && string.Equals(appId, _config.AppId, StringComparison.Ordinal)))
            {
                SetAccount(auth);
            }
            return auth;
        }

        /// <summary>
        /// Creates the account lazily on first read from the configured AppId, AppSecret, store
        /// path and device name. With either credential blank, it stays null until Auth is called.
        /// </summary>
        public AuthClient Account
        {
            get
            {
                if (_account == null && !string.IsNullOrWhiteSpace(_config.AppId) && !string.IsNullOrWhiteSpace(_config.AppSecret))
                {
                    SetAccount(new AuthClient(this, _config.AppId, _config.AppSecret, _config.AuthStorePath, DeviceName));
                }
                return _account;
            }
        }

        /// <summary>
        /// Moves the SessionChanged subscription from the old account to the new one, so only the
        /// current account drives the listeners.
        /// </summary>
        private void SetAccount(AuthClient auth)
        {
            if (_account != null)
            {
                _account.SessionChanged -= OnAccountSessionChanged;
            }
            _account = auth;
            if (_account != null)
            {
                _account.SessionChanged += OnAccountSessionChanged;
            }
        }

        private readonly List<SessionListener> _sessionListeners = new List<SessionListener>();

        /// <summary>
        /// On login the event queue is flushed first, so events queued before login go out through
        /// the now-authorized account. Listeners are then called from a snapshot taken under the
        /// lock, so they may add or remove listeners during the callback. A listener exception is
        /// not caught here and stops the remaining listeners.
        /// </summary>
        private void OnAccountSessionChanged(object sender, AuthSessionEventArgs e)
        {
            if (e.Kind == SessionChangeKind.Login)
            {
                try
                {
                    _eventReporter.Flush();
                }
                catch (Exception)
                {
                }
            }
            SessionListener[] snapshot;
            lock (_sessionListeners)
            {
                snapshot = _sessionListeners.ToArray();
            }
            foreach (SessionListener listener in snapshot)
            {
                switch (e.Kind)
                {
                    case SessionChangeKind.Login:
                        listener.OnLogin(e.UserId, e.IsAnonymous);
                        break;
                    case SessionChangeKind.Logout:
                        listener.OnLogout();
                        break;
                    case SessionChangeKind.Expired:
                        listener.OnSessionExpired();
                        break;
                }
            }
        }

        /// <summary>
        /// Ignores null and duplicates, and returns the listener so callers can keep it for
        /// RemoveSessionListener.
        /// </summary>
        public SessionListener AddSessionListener(SessionListener listener)
        {
            if (listener == null)
            {
                return null;
            }
            lock (_sessionListeners)
            {
                if (!_sessionListeners.Contains(listener))
                {
                    _sessionListeners.Add(listener);
                }
            }
            return listener;
        }

        public void RemoveSessionListener(SessionListener listener)
        {
            if (listener == null)
            {
                return;
            }
            lock (_sessionListeners)
            {
                _sessionListeners.Remove(listener);
            }
        }

        public bool IsLoggedIn => Account?.IsLoggedIn == true;

        /// <summary>
        /// True when there is no account, since null compares unequal to false.
        /// </summary>
        public bool NeedsLogin => Account?.NeedsLogin != false;

        public bool CanRestoreSession => Account?.CanRestore == true;

        public bool IsAnonymous => Account?.IsAnonymous == true;

        /// <summary>
        /// 0 when there is no account.
        /// </summary>
        public int UserType => Account?.UserType ?? 0;

        public bool IsFormalAccount => Account?.IsFormalAccount == true;

        public string CurrentUserId => Account?.UserId;

        /// <summary>
        /// Without an account, it returns a 400 INVALID_PARAMETERS failure without making a
        /// request.
        /// </summary>
        public Task<ApiResult> LogoutAsync()
        {
            AuthClient auth = Account;
            return auth == null
                ? Task.FromResult(ApiResult.Fail(new ApiError(ApiErrorCode.BadRequest, "AppId / AppSecret are required for the account session.", 400, null, false, "INVALID_PARAMETERS")))
                : ExecuteAsync(() => auth.LogoutAsync());
        }

        /// <summary>
        /// The poll token acts as the bearer; the configured access token is not attached here.
        /// </summary>
        public Task<ApiResponse> GetOrderStatusAsync(string orderId, string pollToken)
        {
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/v1/orders/" + Uri.EscapeDataString(orderId ?? string.Empty) + "/status",
                null,
                pollToken,
                false,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// Posts the order id to the mock paid webhook with no token attached; the two methods
        /// below do the same for cancelled and refunded.
        /// </summary>
        public Task<ApiResponse> MockPaidAsync(string orderId)
        {
            var body = new { orderId = orderId };
            return SendRequestAsync(HttpMethod.Post, "/api/v1/webhooks/mock-paid", body, null, false, null, CancellationToken.None);
        }

        public Task<ApiResponse> MockCancelledAsync(string orderId)
        {
            var body = new { orderId = orderId };
            return SendRequestAsync(HttpMethod.Post, "/api/v1/webhooks/mock-cancelled", body, null, false, null, CancellationToken.None);
        }

        public Task<ApiResponse> MockRefundedAsync(string orderId)
        {
            var body = new { orderId = orderId };
            return SendRequestAsync(HttpMethod.Post, "/api/v1/webhooks/mock-refunded", body, null, false, null, CancellationToken.None);
        }

        /// <summary>
        /// On success, SendRequestAsync stores the returned accessToken or access_token into the
        /// config. The developer calls below then attach it through attachAccessToken. The password
        /// travels only in the JSON body, and the logged path has no query.
        /// </summary>
        public Task<ApiResponse> LoginDeveloperAsync(string email, string password)
        {
            var body = new { email = email, password = password };
            return SendRequestAsync(
                HttpMethod.Post,
                "/api/dev/auth/login",
                body,
                null,
                false,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// The developer endpoints from here on pass attachAccessToken true, so they rely on the
        /// token stored by LoginDeveloperAsync or set in the config.
        /// </summary>
        public Task<ApiResponse> CreateAppAsync(string appName, string description)
        {
            var body = new { appName = appName, description = description };
            return SendRequestAsync(
                HttpMethod.Post,
                "/api/dev/apps",
                body,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> ListAppsAsync()
        {
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/apps",
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> UpdateAppStatusAsync(string appId, string status)
        {
            var body = new { status = status };
            return SendRequestAsync(
                HttpMethod.Put,
                "/api/dev/apps/" + Uri.EscapeDataString(appId ?? string.Empty) + "/status",
                body,
                null,
                true,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// Opens a message session with the user's token and builds the web message page URL from
        /// the returned sessionToken. It returns null when the user id or the session token is
        /// missing. A 401 is not retried with a refresh.
        /// </summary>
        public async Task<string> BuildMessageUrlAsync(AuthClient auth)
        {
            if (auth == null)
            {
                throw new ArgumentNullException(nameof(auth));
            }
            string userId = auth.UserId;
            if (string.IsNullOrWhiteSpace(userId))
            {
                return null;
            }
            ApiResponse response = await SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/messages/session?appId=" + Uri.EscapeDataString(auth.AppId),
                null,
                auth.AccessToken,
                false,
                null,
                CancellationToken.None).ConfigureAwait(false);
            string sessionToken = response.JsonBody?.Value<string>("sessionToken");
            if (string.IsNullOrWhiteSpace(sessionToken))
            {
                return null;
            }
            // Trailing slashes are trimmed from BaseUrl, so the page path joins with a single '/'.
            return _config.BaseUrl.TrimEnd('/')
                + "/buy/message/?appId=" + Uri.EscapeDataString(auth.AppId)
                + "&uid=" + Uri.EscapeDataString(userId)
                + "&sessionToken=" + Uri.EscapeDataString(sessionToken);
        }

        /// <summary>
        /// These message helpers need an account with an access token. Without one they return a
        /// null result instead of an error.
        /// </summary>
        public Task<ApiResponse> CreateMessageSessionAsync()
        {
            AuthClient auth = RequireAccount();
            return auth == null
                ? Task.FromResult<ApiResponse>(null)
                : auth.SendWithUserAuthAsync(
                    HttpMethod.Post,
                    "/api/v1/messages/session?appId=" + Uri.EscapeDataString(auth.AppId ?? string.Empty),
                    null);
        }

        public Task<ApiResponse> GetMessageThreadAsync(string sessionToken)
        {
            AuthClient auth = RequireAccount();
            return auth == null
                ? Task.FromResult<ApiResponse>(null)
                : auth.SendWithUserAuthAsync(
                    HttpMethod.Get,
                    MessageQueryPath("/api/v1/messages/thread", auth, sessionToken),
                    null);
        }

        public Task<ApiResponse> MarkMessageReadAsync(string sessionToken, string messageId)
        {
            AuthClient auth = RequireAccount();
            if (auth == null || string.IsNullOrWhiteSpace(messageId))
            {
                return Task.FromResult<ApiResponse>(null);
            }
            return auth.SendWithUserAuthAsync(
                HttpMethod.Post,
                MessageQueryPath("/api/v1/messages/" + Uri.EscapeDataString(messageId) + "/read", auth, sessionToken),
                null);
        }

        /// <summary>
        /// Fetches the image through DownloadBytesAsync; the query carries appId, uid and
        /// sessionToken, and any failure gives null.
        /// </summary>
        public Task<byte[]> GetMessageImageBytesAsync(string sessionToken, string imageId)
        {
            AuthClient auth = RequireAccount();
            if (auth == null || string.IsNullOrWhiteSpace(imageId))
            {
                return Task.FromResult<byte[]>(null);
            }
            return DownloadBytesAsync(MessageQueryPath(
                "/api/v1/messages/images/" + Uri.EscapeDataString(imageId),
                auth,
                sessionToken));
        }

        /// <summary>
        /// Normalizes content and images through MessageRules, then posts a multipart form. The
        /// request carries no Authorization header; identity goes in the appId, uid and
        /// sessionToken form fields.
        /// </summary>
        public async Task<ApiResponse> SendMessageAsync(
            string sessionToken,
            string content,
            IEnumerable<MessageImageUpload> images = null,
            CancellationToken cancellationToken = default)
        {
            AuthClient auth = RequireAccount();
            if (auth == null)
            {
                return null;
            }
            string normalized = MessageRules.PrepareContent(content);
            IList<MessageImageUpload> uploads = MessageRules.BuildUploads(images);
            HttpContent body = BuildMessageForm(auth.AppId, auth.UserId, sessionToken, normalized, uploads);
            return await SendMultipartAsync("/api/v1/messages", body, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Appends appId, uid and sessionToken as escaped query values, with null becoming empty,
        /// for example path + "?appId=a&amp;uid=u&amp;sessionToken=t".
        /// </summary>
        private static string MessageQueryPath(string path, AuthClient auth, string sessionToken)
        {
            return path
                + "?appId=" + Uri.EscapeDataString(auth.AppId ?? string.Empty)
                + "&uid=" + Uri.EscapeDataString(auth.UserId ?? string.Empty)
                + "&sessionToken=" + Uri.EscapeDataString(sessionToken ?? string.Empty);
        }

        private HttpContent BuildMessageForm(
            string appId,
            string userId,
            string sessionToken,
            string content,
            IList<MessageImageUpload> images)
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(appId ?? string.Empty), "appId");
            form.Add(new StringContent(userId ?? string.Empty), "uid");
            form.Add(new StringContent(content ?? string.Empty), "content");
            // A fresh GUID per form, so a call that builds the form again gets a new requestId.
            form.Add(new StringContent(Guid.NewGuid().ToString()), "requestId");
            form.Add(new StringContent(sessionToken ?? string.Empty), "sessionToken");
            if (images != null)
            {
                foreach (MessageImageUpload image in images)
                {
                    // Missing data, MIME type or file name fall back to an empty array,
                    // application/octet-stream and "image".
                    var part = new ByteArrayContent(image.Data ?? new byte[0]);
                    part.Headers.ContentType = new MediaTypeHeaderValue(
                        string.IsNullOrWhiteSpace(image.MimeType) ? "application/octet-stream" : image.MimeType);
                    form.Add(part, "images", string.IsNullOrWhiteSpace(image.FileName) ? "image" : image.FileName);
                }
            }
            return form;
        }

        public Task<ApiResponse> DisableAppAsync(string appId)
        {
            return UpdateAppStatusAsync(appId, "DISABLED");
        }

        public Task<ApiResponse> EnableAppAsync(string appId)
        {
            return UpdateAppStatusAsync(appId, "ACTIVE");
        }

        /// <summary>
        /// Asks for a price quote using the configured access token; nothing is tracked.
        /// </summary>
        public Task<ApiResponse> QuoteOrderAsync(string appId, string lookupKey, string resourceKey = null, int? customAmountCents = null)
        {
            var body = new
            {
                appId = appId,
                lookupKey = lookupKey,
                resourceKey = resourceKey,
                customAmountCents = customAmountCents
            };
            return SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/orders/quote",
                body,
                null,
                true,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// Creates a custom-amount order with the configured token instead of a user token. Unlike
        /// CreateOrderAsync, it records no tracking event.
        /// </summary>
        public Task<ApiResponse> CreateRechargeOrderAsync(string appId, string lookupKey, int amountCents, string payChannel, string clientEnv = "pc_browser")
        {
            var body = new
            {
                appId = appId,
                lookupKey = lookupKey,
                customAmountCents = amountCents,
                payChannel = payChannel,
                clientEnv = clientEnv,
                clientOs = ClientOsName,
                market = Config.Market
            };
            return SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/orders",
                body,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> GetWalletAsync()
        {
            return SendRequestAsync(HttpMethod.Get, "/api/v1/wallet/mine", null, null, true, null, CancellationToken.None);
        }

        /// <summary>
        /// This overload uses the configured token. A call with only an amount resolves to the
        /// one-parameter overload below, which goes through the account, because C# prefers the
        /// candidate that needs no default arguments.
        /// </summary>
        public Task<ApiResponse> RequestWalletRefundAsync(int amountCents, string reason = null)
        {
            var body = new
            {
                amountCents = amountCents,
                reason = reason
            };
            return SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/wallet/refund-requests",
                body,
                null,
                true,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// Replaces the app's payment settings for this provider and marks it enabled. The merchant
        /// key travels in the JSON body, which is not logged.
        /// </summary>
        public Task<ApiResponse> UpdatePaymentWxAsync(string appId, string mchId, string mchKey, string notifyUrl)
        {
            var body = new
            {
                appType = "wxpay",
                enabled = true,
                mchId = mchId,
                mchKey = mchKey,
                notifyUrl = notifyUrl
            };
            return SendRequestAsync(
                HttpMethod.Put,
                "/api/dev/apps/" + Uri.EscapeDataString(appId ?? string.Empty) + "/payment",
                body,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> UpdatePaymentAlipayAsync(string appId, string alipayAppId, string privateKey, string notifyUrl)
        {
            var body = new
            {
                appType = "alipay",
                enabled = true,
                alipayAppId = alipayAppId,
                privateKey = privateKey,
                notifyUrl = notifyUrl
            };
            return SendRequestAsync(
                HttpMethod.Put,
                "/api/dev/apps/" + Uri.EscapeDataString(appId ?? string.Empty) + "/payment",
                body,
                null,
                true,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// BuildQuery drops blank filters, so ListOrdersAsync() sends ?page=1&amp;pageSize=20.
        /// </summary>
        public Task<ApiResponse> ListOrdersAsync(string appId = null, string status = null, int page = 1, int pageSize = 20)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["appId"] = appId,
                ["status"] = status,
                ["page"] = page.ToString(),
                ["pageSize"] = pageSize.ToString()
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/orders" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> GetOrderDetailAsync(string orderId)
        {
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/orders/" + Uri.EscapeDataString(orderId ?? string.Empty),
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> RefundOrderAsync(string orderId, string reason)
        {
            var body = new { reason = reason };
            return SendRequestAsync(
                HttpMethod.Post,
                "/api/dev/orders/" + Uri.EscapeDataString(orderId ?? string.Empty) + "/refund",
                body,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> ListRefundsAsync(string appId = null, string status = null, int page = 1, int pageSize = 20)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["appId"] = appId,
                ["status"] = status,
                ["page"] = page.ToString(),
                ["pageSize"] = pageSize.ToString()
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/refunds" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> ListLicensesAsync(string appId = null, string userId = null, string status = null, int page = 1, int pageSize = 20)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["appId"] = appId,
                ["userId"] = userId,
                ["status"] = status,
                ["page"] = page.ToString(),
                ["pageSize"] = pageSize.ToString()
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/licenses" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// Sends an empty JSON object, so the POST carries a body.
        /// </summary>
        public Task<ApiResponse> RevokeLicenseAsync(string licenseId)
        {
            var body = new { };
            return SendRequestAsync(
                HttpMethod.Post,
                "/api/dev/licenses/" + Uri.EscapeDataString(licenseId ?? string.Empty) + "/revoke",
                body,
                null,
                true,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// Date bounds are passed as given; omitted ones are left out of the query.
        /// </summary>
        public Task<ApiResponse> StatsOverviewAsync(string appId, string from = null, string to = null)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["from"] = from,
                ["to"] = to
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/stats/" + Uri.EscapeDataString(appId ?? string.Empty) + "/overview" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> StatsRevenueAsync(string appId, string from = null, string to = null)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["from"] = from,
                ["to"] = to
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/stats/" + Uri.EscapeDataString(appId ?? string.Empty) + "/revenue" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> StatsUsersAsync(string appId, string from = null, string to = null)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["from"] = from,
                ["to"] = to
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/stats/" + Uri.EscapeDataString(appId ?? string.Empty) + "/users" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> StatsPlansAsync(string appId, string from = null, string to = null)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["from"] = from,
                ["to"] = to
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/stats/" + Uri.EscapeDataString(appId ?? string.Empty) + "/plans" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> StatsChannelsAsync(string appId, string from = null, string to = null)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["from"] = from,
                ["to"] = to
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/stats/" + Uri.EscapeDataString(appId ?? string.Empty) + "/channels" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> StatsSummaryAsync(string from = null, string to = null)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["from"] = from,
                ["to"] = to
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/stats/summary" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> StatsExportAsync(string appId = null, string from = null, string to = null)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["appId"] = appId,
                ["from"] = from,
                ["to"] = to
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/stats/export" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> FinanceSummaryAsync(string appId = null, string from = null, string to = null)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["appId"] = appId,
                ["from"] = from,
                ["to"] = to
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/finance/summary" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> FinanceTransactionsAsync(string appId = null, string from = null, string to = null)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["appId"] = appId,
                ["from"] = from,
                ["to"] = to
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/finance/transactions" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        public Task<ApiResponse> FinanceExportAsync(string appId = null, string from = null, string to = null)
        {
            string query = BuildQuery(new Dictionary<string, string>
            {
                ["appId"] = appId,
                ["from"] = from,
                ["to"] = to
            });
            return SendRequestAsync(
                HttpMethod.Get,
                "/api/dev/finance/export" + query,
                null,
                null,
                true,
                null,
                CancellationToken.None);
        }

        /// <summary>
        /// Account-scoped queries need an access token. Without one, they return a local 401
        /// UNAUTHORIZED result without making a request.
        /// </summary>
        public Task<ApiResult> GetMyOrdersAsync(int page = 1, int pageSize = 50)
        {
            AuthClient auth = RequireAccount();
            return auth == null
                ? Task.FromResult(NoAccountResult())
                : ExecuteAsync(() => auth.MyOrdersAsync(page, pageSize));
        }

        public Task<ApiResult> GetMyWalletAsync(int page = 1, int pageSize = 50, string type = null)
        {
            AuthClient auth = RequireAccount();
            return auth == null
                ? Task.FromResult(NoAccountResult())
                : ExecuteAsync(() => auth.MyWalletAsync(page, pageSize, type));
        }

        public Task<ApiResult> RequestWalletRefundAsync(int amountCents)
        {
            AuthClient auth = RequireAccount();
            return auth == null
                ? Task.FromResult(NoAccountResult())
                : ExecuteAsync(() => auth.RequestWalletRefundAsync(amountCents));
        }

        /// <summary>
        /// Uses Account without the access-token check that RequireAccount makes; a missing account
        /// gives a local 401.
        /// </summary>
        public async Task<ApiResponse> CreateBuySessionAsync()
        {
            AuthClient auth = Account;
            if (auth == null)
            {
                return new ApiResponse(401, "{\"error\":\"INVALID_USER_TOKEN\"}", JObject.Parse("{\"error\":\"INVALID_USER_TOKEN\"}"), null);
            }
            return await auth.CreateBuySessionAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the purchase page URL from BuyPageUrl, or from BaseUrl + "/buy". appId and uid
        /// fall back from the arguments to the config and the current account, and are skipped when
        /// blank. lang and clientOs are always present, and clientOs may be empty. With app "a", no
        /// user, no display name and no coupon, the query is
        /// ?appId=a&amp;lang=&lt;code&gt;&amp;clientOs=windows.
        /// </summary>
        public string BuildPurchaseUrl(string userId = null, string couponCode = null, string sessionToken = null)
        {
            string baseUrl = string.IsNullOrWhiteSpace(_config.BuyPageUrl)
                ? _config.BaseUrl + "/buy"
                : _config.BuyPageUrl;
            string appId = _config.AppId ?? Account?.AppId ?? string.Empty;
            string uid = userId ?? CurrentUserId ?? string.Empty;
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(appId))
            {
                parts.Add("appId=" + Uri.EscapeDataString(appId));
            }
            if (!string.IsNullOrWhiteSpace(uid))
            {
                parts.Add("uid=" + Uri.EscapeDataString(uid));
            }
            if (!string.IsNullOrWhiteSpace(sessionToken))
            {
                parts.Add("sessionToken=" + Uri.EscapeDataString(sessionToken));
            }
            parts.Add("lang=" + Uri.EscapeDataString(ErrorText.WebLanguageCode));
            string appName = NormalizeAppDisplayName(_config.AppDisplayName);
            if (appName.Length > 0)
            {
                parts.Add("appName=" + Uri.EscapeDataString(appName));
            }
            parts.Add("clientOs=" + Uri.EscapeDataString(ClientOsName));
            string normalizedCoupon = (couponCode ?? string.Empty).Trim().ToUpperInvariant();
            if (!string.IsNullOrEmpty(normalizedCoupon))
            {
                parts.Add("couponCode=" + Uri.EscapeDataString(normalizedCoupon));
            }
            return baseUrl + "?" + string.Join("&", parts.ToArray());
        }

        /// <summary>
        /// Drops control characters, trims and caps the result at 64 characters: "My\tApp\n" gives
        /// "MyApp". Null or empty input gives an empty string.
        /// </summary>
        public static string NormalizeAppDisplayName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                if (!char.IsControl(c))
                {
                    sb.Append(c);
                }
            }
            string compacted = sb.ToString().Trim();
            return compacted.Length <= 64 ? compacted : compacted.Substring(0, 64);
        }

        /// <summary>
        /// Uses the current account and returns null when it has no access token.
        /// </summary>
        public Task<string> BuildMessageUrlAsync()
        {
            AuthClient auth = RequireAccount();
            return auth == null
                ? Task.FromResult<string>(null)
                : BuildMessageUrlAsync(auth);
        }

        /// <summary>
        /// Uploads the given text as a UTF-8 text/plain file. It requires an account with an access
        /// token and a user id. The form is built inside the delegate, so each invocation gets
        /// fresh content, which SendMultipartAsync disposes with its request. Only 2xx counts as
        /// success, and exceptions become a NetworkError with the true flag.
        /// </summary>
        public async Task<ApiResult> UploadLogsAsync(
            string content,
            string uploadType = "manual",
            string fileName = null)
        {
            AuthClient auth = RequireAccount();
            if (auth == null)
            {
                return NoAccountResult();
            }
            string userId = auth.UserId;
            if (string.IsNullOrWhiteSpace(userId))
            {
                return ApiResult.Fail(new ApiError(
                    ApiErrorCode.BadRequest,
                    "User session is required before uploading logs.",
                    400, null, false, "INVALID_PARAMETERS"));
            }
            string type = string.IsNullOrWhiteSpace(uploadType) ? "manual" : uploadType.Trim();
            string appId = !string.IsNullOrWhiteSpace(auth.AppId)
                ? auth.AppId
                : (_config.AppId ?? string.Empty);
            string name = string.IsNullOrWhiteSpace(fileName)
                ? "belrilia-sdk-log.txt"
                : fileName;
            byte[] data = Encoding.UTF8.GetBytes(content ?? string.Empty);
            try
            {
                ApiResponse response = await auth.SendWithClientTokenAsync(headers => SendMultipartAsync(
                    "/api/v1/logs/upload",
                    BuildUploadForm(appId, userId, type, name, data, "text/plain"),
                    default(CancellationToken),
                    headers)).ConfigureAwait(false);
                if (response != null && response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    return ApiResult.Ok(response);
                }
                return ApiResult.Fail(new ApiError(
                    ApiErrorCode.BadRequest,
                    response?.JsonBody?.Value<string>("message") ?? "Upload failed.",
                    response?.StatusCode ?? 0,
                    response?.RequestId,
                    false,
                    "UPLOAD_FAILED"), response);
            }
            catch (Exception ex)
            {
                return ApiResult.Fail(new ApiError(ApiErrorCode.NetworkError, ex.Message, 0, null, true));
            }
        }

        /// <summary>
        /// Multipart fields for a whole-file upload: app id, user id, upload type, a Unix timestamp
        /// in seconds, and the file part. A blank content type falls back to
        /// application/octet-stream and a blank file name to "belrilia-log".
        /// </summary>
        private HttpContent BuildUploadForm(
            string appId,
            string userId,
            string uploadType,
            string fileName,
            byte[] data,
            string contentType)
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent(appId ?? string.Empty), "appId" },
                { new StringContent(userId ?? string.Empty), "userId" },
                { new StringContent(uploadType ?? "manual"), "uploadType" },
                { new StringContent(SignUtils.UnixTimeSeconds().ToString()), "timestamp" }
            };
            var file = new ByteArrayContent(data ?? new byte[0]);
            file.Headers.ContentType = new MediaTypeHeaderValue(
                string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
            form.Add(file, "file", string.IsNullOrWhiteSpace(fileName) ? "belrilia-log" : fileName);
            return form;
        }

        /// <summary>
        /// One chunk part named after its index, such as chunk_2, with the index also sent as its
        /// own field.
        /// </summary>
        private HttpContent BuildChunkForm(int chunkIndex, byte[] data)
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent(chunkIndex.ToString()), "chunkIndex" }
            };
            var file = new ByteArrayContent(data ?? new byte[0]);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "file", "chunk_" + chunkIndex);
            return form;
        }

        /// <summary>优先用客户端 token 上传；无账号时退回无鉴权。</summary>
        private async Task<ApiResponse> SendUploadAsync(
            Func<IDictionary<string, string>, Task<ApiResponse>> send)
        {
            AuthClient auth = ResolveAccountForEvents();
            if (auth == null)
            {
                return await send(null).ConfigureAwait(false);
            }
            return await auth.SendWithClientTokenAsync(send).ConfigureAwait(false);
        }

        /// <summary>
        /// Null unless there is an account with a non-blank access token; no refresh is attempted.
        /// </summary>
        private AuthClient RequireAccount()
        {
            AuthClient auth = Account;
            if (auth == null || string.IsNullOrWhiteSpace(auth.AccessToken))
            {
                return null;
            }
            return auth;
        }

        /// <summary>
        /// Uploads the SDK log archive. The user must be logged in.
        /// </summary>
        public async Task<ApiResult> UploadLogsAsync(
            string uploadType = "manual",
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            // A call with no arguments resolves to this overload, since the other one needs
            // content. A zipping failure becomes a NetworkError with the false flag, and an empty
            // archive path means there was nothing to upload.
            string archive;
            try
            {
                archive = LogChannel.ZipLogs();
            }
            catch (Exception ex)
            {
                LogChannel.E("upload", "打包日志失败", ex);
                return ApiResult.Fail(new ApiError(ApiErrorCode.NetworkError, ex.Message, 0, null, false));
            }
            if (string.IsNullOrEmpty(archive))
            {
                return ApiResult.Fail(new ApiError(
                    ApiErrorCode.BadRequest,
                    ErrorText.T("upload.no_logs"),
                    0, null, false, "NO_LOGS_TO_UPLOAD"));
            }

            try
            {
                ApiResult r = await UploadLogFileAsync(archive, uploadType, progress, cancellationToken)
                    .ConfigureAwait(false);
                // Crash logs are deleted only after a successful upload, so a failed attempt keeps
                // them for the next one.
                if (r != null && r.Success)
                {
                    LogChannel.DeleteCrashLogs();
                }
                return r;
            }
            finally
            {
                // The temporary archive is deleted whatever the outcome, including exceptions and
                // cancellation.
                try
                {
                    if (File.Exists(archive))
                    {
                        File.Delete(archive);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Picks the direct path for files up to 5 MiB and the chunked protocol above that:
        /// 5,242,880 bytes go direct and 5,242,881 go chunked. Progress is reported only on the
        /// chunked path. Missing or empty files and an already cancelled token fail before any
        /// request. Cancellation during the upload maps to UPLOAD_CANCELLED, and other exceptions
        /// to NetworkError.
        /// </summary>
        public async Task<ApiResult> UploadLogFileAsync(
            string filePath,
            string uploadType = "manual",
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            string type = string.IsNullOrWhiteSpace(uploadType) ? "manual" : uploadType.Trim();
            FileInfo file;
            try
            {
                file = new FileInfo(filePath ?? string.Empty);
            }
            catch (Exception)
            {
                return MissingFileResult();
            }
            if (!file.Exists || file.Length <= 0)
            {
                return MissingFileResult();
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return CancelledResult();
            }
            try
            {
                ApiResponse response;
                if (file.Length <= DirectUploadThreshold)
                {
                    response = await UploadDirectAsync(file, type, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    response = await UploadChunkedAsync(file, type, progress, cancellationToken).ConfigureAwait(false);
                }
                // Only 2xx counts as success; the error code and message come from the JSON body
                // when present.
                if (response != null && response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    LogChannel.I("upload", "日志上传成功 filename=" + file.Name + " size=" + file.Length + " type=" + type);
                    return ApiResult.Ok(response);
                }
                LogChannel.W("upload", "日志上传失败 filename=" + file.Name
                    + " status=" + (response == null ? 0 : response.StatusCode)
                    + " error=" + (response == null ? "-" : response.JsonBody?.Value<string>("error") ?? response.JsonBody?.Value<string>("message")));
                return ApiResult.Fail(new ApiError(
                    ApiErrorCode.BadRequest,
                    response?.JsonBody?.Value<string>("message") ?? "Upload failed.",
                    response?.StatusCode ?? 0,
                    response?.RequestId,
                    false,
                    response?.JsonBody?.Value<string>("error") ?? "UPLOAD_FAILED"), response);
            }
            catch (OperationCanceledException)
            {
                LogChannel.I("upload", "日志上传已取消 filename=" + file.Name);
                return CancelledResult();
            }
            catch (Exception ex)
            {
                LogChannel.E("upload", "日志上传异常", ex);
                return ApiResult.Fail(new ApiError(ApiErrorCode.NetworkError, ex.Message, 0, null, true));
            }
        }

        /// <summary>
        /// Reports a problem to the app's developer. An attachment at <paramref name="filePath"/> is optional:
        /// when given, it is uploaded after the report has been created.
        /// </summary>
        public async Task<ApiResult> ReportProblemAsync(
            string module,
            string code,
            string description,
            JObject context = null,
            string filePath = null,
            string contactEmail = null,
            string originalFilename = null,
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Progress goes to 5 before the report is created and 20 once it exists. A chunked
            // attachment then moves it from 20 to 100, and 100 is reported at the end. Because the
            // report is created first, a failed attachment step returns a failure even though the
            // report already exists on the server.
            try
            {
                string appId = ResolveUploadAppId();
                if (string.IsNullOrWhiteSpace(appId))
                {
                    return ApiResult.Fail(new ApiError(ApiErrorCode.BadRequest, "App id is not configured.", 0, null, false, "INVALID_PARAMETERS"));
                }
                // The attachment name is the given original name, trimmed; else the file name from
                // the path; else none.
                string name = string.IsNullOrWhiteSpace(originalFilename)
                    ? (string.IsNullOrWhiteSpace(filePath) ? null : Path.GetFileName(filePath))
                    : originalFilename.Trim();
                // Blank module and code become "unknown" and "UNKNOWN"; the user id falls back to
                // DeviceId when nobody is signed in.
                string safeModule = string.IsNullOrWhiteSpace(module) ? "unknown" : CutExceptionField(module, 64);
                string safeCode = string.IsNullOrWhiteSpace(code) ? "UNKNOWN" : CutExceptionField(code, 80);
                var body = new JObject
                {
                    ["module"] = safeModule,
                    ["code"] = safeCode,
                    ["description"] = CutExceptionField(description, 4000),
                    ["userId"] = CutExceptionField(ResolveUploadUserId(), 191),
                    ["sdkVersion"] = CutExceptionField(EventReporter.SdkVersion, 64)
                };
                if (!string.IsNullOrWhiteSpace(_config.AppVersion))
                {
                    body["appVersion"] = CutExceptionField(_config.AppVersion, 64);
                }
                if (!string.IsNullOrWhiteSpace(contactEmail))
                {
                    body["contactEmail"] = CutExceptionField(contactEmail.Trim(), 200);
                }
                if (!string.IsNullOrWhiteSpace(name))
                {
                    body["originalFilename"] = CutExceptionField(name, 255);
                }
                if (context != null)
                {
                    body["context"] = context;
                }

                progress?.Report(5);
                // Sent through SendUploadAsync, so the client-token headers are used when an
                // account exists and no auth headers otherwise.
                ApiResponse created = await SendUploadAsync(headers => SendRequestAsync(
                    HttpMethod.Post,
                    "/api/v1/apps/" + Uri.EscapeDataString(appId) + "/problem-reports",
                    body,
                    null,
                    false,
                    headers,
                    cancellationToken)).ConfigureAwait(false);
                if (created == null || !created.IsSuccessStatusCode)
                {
                    return ApiResult.Fail(new ApiError(
                        ApiErrorCode.BadRequest,
                        created?.JsonBody?.Value<string>("message") ?? "Report failed.",
                        created?.StatusCode ?? 0,
                        created?.RequestId,
                        false,
                        created?.JsonBody?.Value<string>("error") ?? "PROBLEM_REPORT_FAILED"), created);
                }
                string reportId = created.JsonBody?.Value<string>("reportId");
                if (string.IsNullOrWhiteSpace(reportId))
                {
                    return ApiResult.Fail(new ApiError(ApiErrorCode.Unknown, "Missing reportId.", 0, null, false, "INVALID_RESPONSE"), created);
                }
                progress?.Report(20);

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    FileInfo file;
                    try
                    {
                        file = new FileInfo(filePath);
                    }
                    catch (Exception)
                    {
                        return MissingFileResult();
                    }
                    if (!file.Exists || file.Length <= 0)
                    {
                        return MissingFileResult();
                    }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return CancelledResult();
                    }
                    string filesBase = "/api/v1/apps/" + Uri.EscapeDataString(appId)
                        + "/problem-reports/" + Uri.EscapeDataString(reportId) + "/file";
                    // Maps the chunk upload's 0 to 100 onto the remaining 20 to 100: a chunk
                    // percent of 50 reports 20 + 40 = 60.
                    var fileProgress = progress == null
                        ? null
                        : new Progress<int>(percent => progress.Report(20 + (int)(percent * 0.8)));
                    if (file.Length <= DirectUploadThreshold)
                    {
                        // The direct path reports no intermediate progress; the final 100 follows
                        // once it succeeds.
                        ApiResponse response = await UploadDirectAsync(file, "problem_report", cancellationToken, filesBase).ConfigureAwait(false);
                        if (response == null || !response.IsSuccessStatusCode)
                        {
                            return ApiResult.Fail(new ApiError(
                                ApiErrorCode.BadRequest,
                                response?.JsonBody?.Value<string>("message") ?? "Upload failed.",
                                response?.StatusCode ?? 0,
                                response?.RequestId,
                                false,
                                response?.JsonBody?.Value<string>("error") ?? "UPLOAD_FAILED"), response);
                        }
                    }
                    else
                    {
                        ApiResponse chunked = await UploadChunkedAsync(file, "problem_report", fileProgress, cancellationToken, filesBase).ConfigureAwait(false);
                        if (chunked == null || !chunked.IsSuccessStatusCode)
                        {
                            return ApiResult.Fail(new ApiError(
                                ApiErrorCode.BadRequest,
                                chunked?.JsonBody?.Value<string>("message") ?? "Upload failed.",
                                chunked?.StatusCode ?? 0,
                                chunked?.RequestId,
                                false,
                                chunked?.JsonBody?.Value<string>("error") ?? "UPLOAD_FAILED"), chunked);
                        }
                    }
                }

                progress?.Report(100);
                return ApiResult.Ok(created);
            }
            catch (OperationCanceledException)
            {
                return CancelledResult();
            }
            catch (Exception ex)
            {
                return ApiResult.Fail(new ApiError(ApiErrorCode.NetworkError, ex.Message, 0, null, true));
            }
        }

        /// <summary>Active email bind on the signed-in user. Network failures yield false.</summary>
        public async Task<bool> HasBoundEmailAsync()
        {
            AuthClient auth = Account;
            if (auth == null || string.IsNullOrWhiteSpace(auth.AccessToken))
            {
                return false;
            }
            try
            {
                // True as soon as any identity has provider "email", compared case-insensitively.
                // A missing token, a null identity list or any exception gives false.
                UserMeInfo me = await auth.GetMeInfoAsync().ConfigureAwait(false);
                if (me?.Identities == null)
                {
                    return false;
                }
                foreach (UserIdentityInfo row in me.Identities)
                {
                    if (row != null && string.Equals(row.Provider, "email", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private static ApiResult CancelledResult()
        {
            return ApiResult.Fail(new ApiError(ApiErrorCode.BadRequest, ErrorText.T("err.upload_cancelled"), 0, null, false, "UPLOAD_CANCELLED"));
        }

        private static ApiResult MissingFileResult()
        {
            return ApiResult.Fail(new ApiError(ApiErrorCode.BadRequest, ErrorText.T("upload.missing_file"), 0, null, false, "MISSING_FILE"));
        }

        /// <summary>
        /// Signed-in user id, else DeviceId, else empty.
        /// </summary>
        private string ResolveUploadUserId()
        {
            AuthClient auth = Account;
            string userId = auth == null ? null : auth.UserId;
            if (string.IsNullOrWhiteSpace(userId))
            {
                userId = DeviceId;
            }
            return userId ?? string.Empty;
        }

        /// <summary>
        /// The account's app id, else the configured AppId, else empty.
        /// </summary>
        private string ResolveUploadAppId()
        {
            AuthClient auth = Account;
            string appId = auth == null ? null : auth.AppId;
            return string.IsNullOrWhiteSpace(appId) ? (_config.AppId ?? string.Empty) : appId;
        }

        /// <summary>
        /// Headers for a single call made outside SendUploadAsync; the abort request uses them.
        /// Null without an account.
        /// </summary>
        private async Task<IDictionary<string, string>> UploadAuthHeadersAsync()
        {
            AuthClient auth = ResolveAccountForEvents();
            if (auth == null)
            {
                return null;
            }
            return await auth.AuthHeadersAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the whole file into memory and posts it as one multipart form to basePath; both
        /// callers only take this path for files up to the 5 MiB threshold. It throws
        /// OperationCanceledException when already cancelled, so the caller's cancel branch handles
        /// it.
        /// </summary>
        private async Task<ApiResponse> UploadDirectAsync(
            FileInfo file,
            string uploadType,
            CancellationToken cancellationToken,
            string basePath = "/api/v1/logs/upload")
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            string appId = ResolveUploadAppId();
            string userId = ResolveUploadUserId();
            byte[] data = File.ReadAllBytes(file.FullName);
            return await SendUploadAsync(headers => SendMultipartAsync(
                basePath,
                BuildUploadForm(appId, userId, uploadType, file.Name, data, "application/octet-stream"),
                cancellationToken,
                headers)).ConfigureAwait(false);
        }

        /// <summary>
        /// Resumable upload. init returns an upload id, status lists the chunks the server already
        /// has, each missing chunk is posted, then complete finalizes. A 12 MiB file with the
        /// default 5 MiB chunk gives 3 chunks, the last one 2 MiB. A non-2xx chunk response is
        /// returned as is and stops the loop. Cancellation between chunks aborts the server session
        /// with a DELETE before throwing.
        /// </summary>
        private async Task<ApiResponse> UploadChunkedAsync(
            FileInfo file,
            string uploadType,
            IProgress<int> progress,
            CancellationToken cancellationToken,
            string basePath = "/api/v1/logs/upload")
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            string appId = ResolveUploadAppId();
            string userId = ResolveUploadUserId();

            ApiResponse init = await SendUploadAsync(headers => SendRequestAsync(
                HttpMethod.Post,
                basePath + "/init",
                new
                {
                    appId = appId,
                    userId = userId,
                    uploadType = uploadType,
                    originalFilename = file.Name,
                    fileSize = file.Length
                },
                null,
                false,
                headers,
                cancellationToken)).ConfigureAwait(false);
            if (init == null || init.StatusCode < 200 || init.StatusCode >= 300)
            {
                return init;
            }
            string uploadId = init.JsonBody?.Value<string>("uploadId");
            if (string.IsNullOrWhiteSpace(uploadId))
            {
                return init;
            }
            // chunkSize and totalChunks come from the init response when given. Otherwise the
            // threshold and ceil(length / chunkSize) are used, and a chunkSize of zero or less
            // falls back to the threshold.
            long chunkSize = init.JsonBody?.Value<long?>("chunkSize") ?? DirectUploadThreshold;
            if (chunkSize <= 0)
            {
                chunkSize = DirectUploadThreshold;
            }
            int totalChunks = init.JsonBody?.Value<int?>("totalChunks")
                ?? (int)Math.Ceiling(file.Length / (double)chunkSize);

            // A failed status lookup gives an empty set, so every chunk is sent.
            HashSet<int> uploaded = await FetchUploadedChunksAsync(uploadId, basePath).ConfigureAwait(false);
            using (var stream = File.OpenRead(file.FullName))
            {
                for (int index = 0; index < totalChunks; index++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        await AbortUploadSessionAsync(uploadId, basePath).ConfigureAwait(false);
                        throw new OperationCanceledException(cancellationToken);
                    }
                    // Chunks already on the server count toward progress without being sent again.
                    if (uploaded.Contains(index))
                    {
                        NotifyProgress(progress, index + 1, totalChunks);
                        continue;
                    }
                    // Each chunk starts at index × chunkSize, so its position does not depend on
                    // skipped chunks. The loop below fills the buffer until it is full or the file
                    // ends.
                    stream.Seek(index * chunkSize, SeekOrigin.Begin);
                    var buffer = new byte[chunkSize];
                    int length = 0;
                    while (length < buffer.Length)
                    {
                        int read = stream.Read(buffer, length, buffer.Length - length);
                        if (read <= 0)
                        {
                            break;
                        }
                        length += read;
                    }
                    // The final chunk is usually shorter, so only the bytes actually read are
                    // copied and sent.
                    var data = new byte[length];
                    Array.Copy(buffer, data, length);
                    ApiResponse chunk = await SendUploadAsync(headers => SendMultipartAsync(
                        basePath + "/" + uploadId + "/chunk",
                        BuildChunkForm(index, data),
                        cancellationToken,
                        headers)).ConfigureAwait(false);
                    if (chunk == null || chunk.StatusCode < 200 || chunk.StatusCode >= 300)
                    {
                        return chunk;
                    }
                    NotifyProgress(progress, index + 1, totalChunks);
                }
            }

            // Checked again after the loop, so a cancel during the last chunk still aborts the
            // session instead of completing it.
            if (cancellationToken.IsCancellationRequested)
            {
                await AbortUploadSessionAsync(uploadId, basePath).ConfigureAwait(false);
                throw new OperationCanceledException(cancellationToken);
            }
            return await SendUploadAsync(headers => SendRequestAsync(
                HttpMethod.Post,
                basePath + "/" + uploadId + "/complete",
                null,
                null,
                false,
                headers,
                cancellationToken)).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the upload session without the caller's token, so the abort itself cannot be
        /// cancelled; all failures are ignored.
        /// </summary>
        private async Task AbortUploadSessionAsync(string uploadId, string basePath = "/api/v1/logs/upload")
        {
            try
            {
                IDictionary<string, string> headers = await UploadAuthHeadersAsync().ConfigureAwait(false);
                await SendRequestAsync(
                    HttpMethod.Delete,
                    basePath + "/" + uploadId,
                    null,
                    null,
                    false,
                    headers,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Parses uploadedChunks as integers and skips entries that do not parse. Any error returns
        /// whatever was collected so far, usually nothing.
        /// </summary>
        private async Task<HashSet<int>> FetchUploadedChunksAsync(string uploadId, string basePath = "/api/v1/logs/upload")
        {
            var uploaded = new HashSet<int>();
            try
            {
                ApiResponse status = await SendUploadAsync(headers => SendRequestAsync(
                    HttpMethod.Get,
                    basePath + "/" + uploadId + "/status",
                    null,
                    null,
                    false,
                    headers,
                    CancellationToken.None)).ConfigureAwait(false);
                JArray chunks = status?.JsonBody?["uploadedChunks"] as JArray;
                if (chunks == null)
                {
                    return uploaded;
                }
                foreach (var value in chunks)
                {
                    if (int.TryParse(value.ToString(), out int index))
                    {
                        uploaded.Add(index);
                    }
                }
            }
            catch (Exception)
            {
            }
            return uploaded;
        }

        /// <summary>
        /// Integer percent done*100/total, capped at 100: 1 of 3 gives 33 and 2 of 3 gives 66. The
        /// long multiplication avoids int overflow, and exceptions from the progress handler are
        /// swallowed.
        /// </summary>
        private static void NotifyProgress(IProgress<int> progress, int done, int total)
        {
            if (progress == null || total <= 0)
            {
                return;
            }
            try
            {
                progress.Report((int)Math.Min(100, done * 100L / total));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 401 UNAUTHORIZED result returned locally when there is no account with an access token.
        /// </summary>
        private static ApiResult NoAccountResult()
        {
            return ApiResult.Fail(new ApiError(
                ApiErrorCode.Unauthorized,
                "A signed-in account session is required.",
                401, null, false, "UNAUTHORIZED"));
        }

        /// <summary>
        /// Posts multipart content to BaseUrl + path, with a User-Agent, a fresh X-Request-Id and
        /// any extra headers whose value is non-blank. No bearer is added here, so authentication
        /// comes only through the headers argument. The timeout is max(30, 3 × TimeoutSeconds)
        /// seconds, linked with the caller's token; on an owned client HttpClient.Timeout also
        /// applies, and the shorter one ends the request. Only bodies starting with '{' are parsed.
        /// </summary>
        internal async Task<ApiResponse> SendMultipartAsync(
            string path,
            HttpContent content,
            CancellationToken cancellationToken = default,
            IDictionary<string, string> headers = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                Uri uri = new Uri(_config.BaseUrl + path);
                using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
                {
                    request.Headers.TryAddWithoutValidation("User-Agent", _config.UserAgent);
                    request.Headers.TryAddWithoutValidation("X-Request-Id", "sdk_" + Guid.NewGuid().ToString("N"));
                    if (headers != null)
                    {
                        foreach (var kv in headers)
                        {
                            if (!string.IsNullOrWhiteSpace(kv.Value))
                            {
                                request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                            }
                        }
                    }
                    // From here the content belongs to the request and is disposed along with it.
                    request.Content = content;
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(30, _config.TimeoutSeconds * 3))))
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, cancellationToken))
                    using (HttpResponseMessage response = await _httpClient.SendAsync(request, linked.Token).ConfigureAwait(false))
                    {
                        string responseText = response.Content == null
                            ? string.Empty
                            : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        JObject jsonBody = null;
                        if (!string.IsNullOrWhiteSpace(responseText) && responseText.TrimStart().StartsWith("{"))
                        {
                            try
                            {
                                jsonBody = JToken.Parse(responseText) as JObject;
                            }
                            catch
                            {
                                jsonBody = null;
                            }
                        }
                        LogExchange("POST", path, (int)response.StatusCode, watch, null);
                        return new ApiResponse((int)response.StatusCode, responseText, jsonBody, GetRequestId(response, jsonBody));
                    }
                }
            }
            catch (Exception ex)
            {
                LogExchange("POST", path, 0, watch, ex.Message);
                LogChannel.E("http", "POST " + path + " 异常", ex);
                throw;
            }
        }

        /// <summary>
        /// Accepts an absolute http or https URL, a path starting with '/', or a relative path:
        /// "/a" and "a" both become BaseUrl + "/a". No headers or extra timeout are added. Any
        /// failure, including a non-2xx status, gives null.
        /// </summary>
        public async Task<byte[]> DownloadBytesAsync(string urlOrPath)
        {
            if (string.IsNullOrWhiteSpace(urlOrPath))
            {
                return null;
            }
            try
            {
                string target = urlOrPath.Trim();
                if (target.StartsWith("/"))
                {
                    target = _config.BaseUrl + target;
                }
                else if (!target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                         && !target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    target = _config.BaseUrl + "/" + target;
                }
                using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(target)))
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Central JSON request. The bearer is the explicit token; else the configured access token
        /// when attachAccessToken is true; else none. With a bearer, X-Device-Id is added unless
        /// already supplied. Json.NET serializes the body, so null anonymous-object properties go
        /// out as null. The timeout is max(5, TimeoutSeconds) seconds, linked with the caller's
        /// token. A top-level JSON array leaves JsonBody null, since only objects are kept.
        /// Exceptions are logged and rethrown.
        /// </summary>
        internal async Task<ApiResponse> SendRequestAsync(
            HttpMethod method,
            string path,
            object body = null,
            string bearerToken = null,
            bool attachAccessToken = true,
            IDictionary<string, string> headers = null,
            CancellationToken cancellationToken = default)
        {
            // Built before the try, so a malformed BaseUrl or path throws without an exchange log
            // entry.
            Uri uri = new Uri(_config.BaseUrl + path);
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                using (var request = new HttpRequestMessage(method, uri))
                {
                    request.Headers.TryAddWithoutValidation("User-Agent", _config.UserAgent);
                    request.Headers.TryAddWithoutValidation("X-Request-Id", "sdk_" + Guid.NewGuid().ToString("N"));
                    if (headers != null)
                    {
                        foreach (var kv in headers)
                        {
                            if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                            {
                                request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                            }
                        }
                    }
                    string effectiveBearer = bearerToken;
                    if (string.IsNullOrWhiteSpace(effectiveBearer) && attachAccessToken)
                    {
                        effectiveBearer = _config.AccessToken;
                    }
                    if (!string.IsNullOrWhiteSpace(effectiveBearer))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", effectiveBearer);
                        if (!string.IsNullOrWhiteSpace(DeviceId) && !request.Headers.Contains(DeviceIdHeaderName))
                        {
                            request.Headers.TryAddWithoutValidation(DeviceIdHeaderName, DeviceId.Trim());
                        }
                    }
                    if (body != null)
                    {
                        string json = JsonConvert.SerializeObject(body);
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(5, _config.TimeoutSeconds))))
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, cancellationToken))
                    using (HttpResponseMessage response = await _httpClient.SendAsync(request, linked.Token).ConfigureAwait(false))
                    {
                        string content = response.Content == null
                            ? string.Empty
                            : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        JObject jsonBody = null;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            string trimmed = content.TrimStart();
                            if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
                            {
                                try
                                {
                                    jsonBody = JToken.Parse(content) as JObject;
                                }
                                catch
                                {
                                    jsonBody = null;
                                }
                            }
                        }
                        string requestId = GetRequestId(response, jsonBody);
                        // Runs for every response, but only the developer login path can change
                        // the stored token.
                        MaybeStoreAccessToken(path, jsonBody);
                        LogExchange(method.Method, path, (int)response.StatusCode, watch, null);
                        return new ApiResponse((int)response.StatusCode, content, jsonBody, requestId);
                    }
                }
            }
            catch (Exception ex)
            {
                LogExchange(method.Method, path, 0, watch, ex.Message);
                LogChannel.E("http", method.Method + " " + path + " 异常", ex);
                throw;
            }
        }

        /// <summary>
        /// Stores a token only for the exact developer login path, and only when the body has a
        /// non-blank accessToken or access_token; a failed login leaves the old token in place.
        /// </summary>
        private void MaybeStoreAccessToken(string path, JObject jsonBody)
        {
            string token = path == "/api/dev/auth/login" ? GetAccessTokenFromBody(jsonBody) : null;
            if (!string.IsNullOrWhiteSpace(token))
            {
                _config.AccessToken = token;
            }
        }

        private string GetAccessTokenFromBody(JObject jsonBody)
        {
            if (jsonBody == null)
            {
                return null;
            }
            return jsonBody.Value<string>("accessToken") ?? jsonBody.Value<string>("access_token");
        }

        /// <summary>
        /// Returns the first non-blank x-request-id response header, else meta.requestId from the
        /// JSON body, else null.
        /// </summary>
        private static string GetRequestId(HttpResponseMessage response, JObject jsonBody)
        {
            if (response.Headers.Contains("x-request-id"))
            {
                foreach (string value in response.Headers.GetValues("x-request-id"))
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            if (jsonBody == null)
            {
                return null;
            }
            JToken meta = jsonBody["meta"];
            if (meta == null)
            {
                return null;
            }
            JToken requestId = meta["requestId"];
            return requestId == null ? null : requestId.ToString();
        }

        /// <summary>
        /// Turns a non-2xx response into an ApiError. An error code of INVALID_SIGN, in any letter
        /// case, wins over the status. Otherwise the status picks the code, and only 429 and 5xx
        /// get the true flag; 418, for example, becomes Unknown with the false flag. The message
        /// prefers the body's message field, then the raw body, then a fixed text.
        /// </summary>
        private ApiError MapHttpError(ApiResponse response)
        {
            string errorCode = response.JsonBody?.Value<string>("error") ?? string.Empty;
            string message = response.JsonBody?.Value<string>("message") ?? response.RawBody ?? "Request failed.";
            string requestId = response.RequestId;
            int statusCode = response.StatusCode;
            string code = string.IsNullOrWhiteSpace(errorCode) ? null : errorCode;
            if (!string.IsNullOrWhiteSpace(errorCode) && errorCode.Equals("INVALID_SIGN", StringComparison.OrdinalIgnoreCase))
            {
                return new ApiError(ApiErrorCode.InvalidSign, message, statusCode, requestId, false, code);
            }
            switch (statusCode)
            {
                case 400:
                    return new ApiError(ApiErrorCode.BadRequest, message, statusCode, requestId, false, code);
                case 401:
                    return new ApiError(ApiErrorCode.Unauthorized, message, statusCode, requestId, false, code);
                case 403:
                    return new ApiError(ApiErrorCode.Forbidden, message, statusCode, requestId, false, code);
                case 404:
                    return new ApiError(ApiErrorCode.NotFound, message, statusCode, requestId, false, code);
                case 409:
                    return new ApiError(ApiErrorCode.Conflict, message, statusCode, requestId, false, code);
                case 429:
                    return new ApiError(ApiErrorCode.RateLimited, message, statusCode, requestId, true, code);
                default:
                    if (statusCode >= 500)
                    {
                        return new ApiError(ApiErrorCode.ServerError, message, statusCode, requestId, true, code);
                    }
                    return new ApiError(ApiErrorCode.Unknown, message, statusCode, requestId, false, code);
            }
        }

        /// <summary>
        /// Escapes keys and values and skips blank values, in the dictionary's enumeration order.
        /// {appId: null, page: "1"} gives "?page=1", and all-blank input gives an empty string
        /// rather than a lone '?'.
        /// </summary>
        private static string BuildQuery(IDictionary<string, string> query)
        {
            if (query == null || query.Count == 0)
            {
                return string.Empty;
            }
            var parts = new List<string>();
            foreach (var kv in query)
            {
                if (string.IsNullOrWhiteSpace(kv.Value))
                {
                    continue;
                }
                parts.Add(Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value));
            }
            return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts.ToArray());
        }
    }
}
