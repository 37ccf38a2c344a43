/*
 * Records analytics events in a local JSON file and uploads them in the background. EventReporter
 * checks each event name, strips unsafe properties, stamps the record and appends it to
 * EventCache, which keeps at most 200 records. Flush then starts a single worker thread that
 * uploads batches, newest first, through the injected uploader and deletes each batch the server
 * accepts. A failed upload arms a one-shot retry timer whose delay doubles each time; a 503
 * response disables the reporter and empties the queue. PurchaseTracker adds shared flow and route
 * fields to its events and passes them to a sink delegate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>
    /// One queued event as it is stored in the cache file. The JsonProperty strings fix the on-disk
    /// names, so changing them changes the file format.
    /// </summary>
    internal sealed class EventRecord
    {
        [JsonProperty("eventId")]
        public string EventId { get; set; }

        [JsonProperty("eventName")]
        public string EventName { get; set; }

        [JsonProperty("properties")]
        public JObject Properties { get; set; }

        /// <summary>
        /// Kept as text rather than a DateTime: UTC with whole-second precision in
        /// "yyyy-MM-ddTHH:mm:ssZ" form, as written by EventReporter.
        /// </summary>
        [JsonProperty("createdAt")]
        public string CreatedAt { get; set; }

        [JsonProperty("sdkVersion")]
        public string SdkVersion { get; set; }
    }

    /// <summary>
    /// Whole-file store. Every operation loads the full list from disk, changes it and writes it
    /// back while holding _gate, so the file, not memory, holds the state. The file lists records
    /// oldest first.
    /// </summary>
    internal sealed class EventCache
    {
        /// <summary>
        /// Hard cap on stored records. Add drops the oldest records once the list grows past it.
        /// </summary>
        public const int MaxEvents = 200;
        public const int DefaultBatchSize = 10;
        /// <summary>
        /// Default age in days that EventReporter uses to delete queue files.
        /// </summary>
        public const int StaleEventDays = 5;

        /// <summary>
        /// Static, so Save is serialized across every EventCache instance, including two instances
        /// that use the same path. _gate only serializes calls on a single instance.
        /// </summary>
        private static readonly object PathGate = new object();

        private readonly string _path;
        private readonly object _gate = new object();

        public EventCache(string path)
        {
            _path = path;
        }

        public string Path
        {
            get { return _path; }
        }

        /// <summary>
        /// Reads and parses the whole file on each call; a missing or unreadable file counts as 0.
        /// </summary>
        public int Count()
        {
            lock (_gate)
            {
                return Load().Count;
            }
        }

        /// <summary>
        /// A null record is ignored without error. New records go to the end, so file order stays
        /// oldest to newest.
        /// </summary>
        public void Add(EventRecord record)
        {
            if (record == null)
            {
                return;
            }

            lock (_gate)
            {
                var records = Load();
                records.Add(record);
                if (records.Count > MaxEvents)
                {
                    // Example: 201 records gives Skip(1), which drops the single oldest record and
                    // keeps the newest 200.
                    records = records.Skip(records.Count - MaxEvents).ToList();
                }
                Save(records);
            }
        }

        /// <summary>
        /// Limit is clamped to 1..MaxEvents, so 0 becomes 1 and 500 becomes 200. Reversing the list
        /// returns the newest records first.
        /// </summary>
        public List<EventRecord> Latest(int limit)
        {
            int take = Math.Max(1, Math.Min(limit, MaxEvents));
            lock (_gate)
            {
                var records = Load();
                records.Reverse();
                return records.Take(take).ToList();
            }
        }

        public int Delete(IEnumerable<string> eventIds)
        {
            // Null or blank ids are dropped, and repeated ids collapse into one entry. Matching is
            // case-sensitive ordinal.
            var targets = new HashSet<string>(
                (eventIds ?? Enumerable.Empty<string>()).Where(item => !string.IsNullOrWhiteSpace(item)),
                StringComparer.Ordinal);
            if (targets.Count == 0)
            {
                return 0;
            }

            lock (_gate)
            {
                var records = Load();
                // Every stored record whose id is in the set is removed, so duplicates of one id
                // all go.
                var remaining = records.Where(item => !targets.Contains(item.EventId)).ToList();
                int deleted = records.Count - remaining.Count;
                // The file is rewritten only if something was actually removed.
                if (deleted > 0)
                {
                    Save(remaining);
                }
                return deleted;
            }
        }

        /// <summary>
        /// Returns the count from before clearing. Save with an empty list deletes the file instead
        /// of writing an empty array.
        /// </summary>
        public int Clear()
        {
            lock (_gate)
            {
                var records = Load();
                if (records.Count > 0)
                {
                    Save(new List<EventRecord>());
                }
                return records.Count;
            }
        }

        /// <summary>
        /// Load returns an empty list for blank, "null" or unparsable content too, so such a file
        /// is also deleted here.
        /// </summary>
        public bool RemoveIfEmpty()
        {
            lock (_gate)
            {
                if (!File.Exists(_path))
                {
                    return false;
                }

                if (Load().Count > 0)
                {
                    return false;
                }

                File.Delete(_path);
                return true;
            }
        }

        /// <summary>
        /// Age comes from the file's last write time, not from the records. A non-positive
        /// maxAgeDays turns this off. nowUtc lets tests fix the clock.
        /// </summary>
        public bool DeleteIfOlderThan(int maxAgeDays, DateTime? nowUtc = null)
        {
            if (maxAgeDays <= 0)
            {
                return false;
            }

            lock (_gate)
            {
                if (!File.Exists(_path))
                {
                    return false;
                }

                var lastWrite = File.GetLastWriteTimeUtc(_path);
                var now = nowUtc ?? DateTime.UtcNow;
                // Example with maxAgeDays 5: a file written exactly 5 days ago is kept, and one
                // written 5 days and 1 second ago is deleted with all its records.
                if (now - lastWrite <= TimeSpan.FromDays(maxAgeDays))
                {
                    return false;
                }

                File.Delete(_path);
                return true;
            }
        }

        /// <summary>
        /// A missing file, blank text, JSON null or any exception all yield an empty list. A
        /// corrupt file is therefore treated as empty, and the next Save overwrites it.
        /// </summary>
        private List<EventRecord> Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new List<EventRecord>();
                }

                var json = File.ReadAllText(_path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new List<EventRecord>();
                }

                return JsonConvert.DeserializeObject<List<EventRecord>>(json) ?? new List<EventRecord>();
            }
            catch (Exception)
            {
                return new List<EventRecord>();
            }
        }

        private void Save(List<EventRecord> records)
        {
            // An empty list deletes the file, so the file exists only while records are pending.
            lock (PathGate)
            {
                if (records == null || records.Count == 0)
                {
                    if (File.Exists(_path))
                    {
                        File.Delete(_path);
                    }

                    return;
                }

                string directory = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Unique name: the path, a 32-hex-digit GUID and ".tmp". Writers never share a
                // temp file, and the real file is swapped only after the full write.
                string tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(records));
                // File.Replace needs an existing destination, so the first write uses File.Move
                // instead.
                if (File.Exists(_path))
                {
                    File.Replace(tmp, _path, null);
                    return;
                }

                File.Move(tmp, _path);
            }
        }
    }

    /// <summary>
    /// Best-effort product analytics: fire-and-forget, never throws into business code,
    /// persists unsent events locally and uploads them in batches.
    /// </summary>
    internal sealed class EventReporter
    {
        /// <summary>
        /// Built-in event names; each one matches EventNamePattern.
        /// </summary>
        public const string EventAppLaunch = "app_launch";
        public const string EventAppCrash = "app_crash";
        public const string EventAdImpression = "ad_impression";
        public const string EventAdClick = "ad_click";

        /// <summary>
        /// Resolved once, when the type is first used, and stamped on every record.
        /// </summary>
        public static readonly string SdkVersion = ResolveSdkVersion();

        /// <summary>
        /// Retry backoff bounds in milliseconds. They are static and writable, so changing them
        /// affects every reporter, and ScheduleRetry and CancelRetry read them on each call.
        /// </summary>
        internal static int RetryInitialMs = 30000;
        internal static int RetryMaxMs = 300000;

        /// <summary>
        /// Uses the assembly's informational version without its '+' build suffix, e.g.
        /// "1.4.2+abc123" gives "1.4.2". A missing attribute, a blank value or any exception gives
        /// "0.0.0".
        /// </summary>
        private static string ResolveSdkVersion()
        {
            try
            {
                var attr = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
                    typeof(EventReporter).Assembly, typeof(AssemblyInformationalVersionAttribute));
                string info = attr == null ? null : attr.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(info))
                {
                    int plus = info.IndexOf('+');
                    return plus >= 0 ? info.Substring(0, plus) : info;
                }
            }
            catch (Exception)
            {
            }
            return "0.0.0";
        }

        /// <summary>
        /// An ASCII letter followed by 1 to 63 letters, digits, '_', '.' or '-', so names are 2 to
        /// 64 characters long. "a" fails and "app_launch" passes.
        /// </summary>
        private static readonly Regex EventNamePattern = new Regex("^[a-zA-Z][a-zA-Z0-9_.-]{1,63}$", RegexOptions.Compiled);
        /// <summary>
        /// Matched as lowercase substrings against both event names and property keys, so
        /// "user_token_count" is rejected too.
        /// </summary>
        private static readonly string[] SensitiveKeywords = { "password", "passwd", "secret", "token", "credential", "private_key" };

        private readonly EventCache _cache;
        private readonly Func<IList<EventRecord>, ApiResponse> _uploader;
        private readonly int _batchSize;
        private readonly int _staleDays;
        /// <summary>
        /// Guards _worker and _staleCleaned.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Guards _retryTimer and _retryDelayMs.
        /// </summary>
        private readonly object _retryGate = new object();
        private bool _staleCleaned;
        private int _retryDelayMs = RetryInitialMs;
        private Thread _worker;
        /// <summary>
        /// Set to true by the worker after a 503 response. No code in this class clears it, so it
        /// stays true for this instance. It is volatile so reads outside any lock see the update.
        /// </summary>
        private volatile bool _featureDisabled;
        private Timer _retryTimer;

        /// <summary>
        /// batchSize is raised to at least 1. A staleDays value of 0 turns off age-based file
        /// deletion.
        /// </summary>
        public EventReporter(EventCache cache, Func<IList<EventRecord>, ApiResponse> uploader,
            int batchSize = EventCache.DefaultBatchSize, int staleDays = EventCache.StaleEventDays)
        {
            _cache = cache ?? throw new ArgumentNullException("cache");
            _uploader = uploader ?? throw new ArgumentNullException("uploader");
            _batchSize = Math.Max(1, batchSize);
            _staleDays = Math.Max(0, staleDays);
        }

        public EventCache Cache
        {
            get { return _cache; }
        }

        public bool FeatureDisabled
        {
            get { return _featureDisabled; }
        }

        internal bool HasPendingRetry
        {
            get
            {
                lock (_retryGate)
                {
                    return _retryTimer != null;
                }
            }
        }

        public static string NewEventId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Name is trimmed before matching, so " app_launch " passes. Null becomes empty and fails.
        /// </summary>
        public static bool IsValidEventName(string eventName)
        {
            string normalized = (eventName ?? string.Empty).Trim();
            if (!EventNamePattern.IsMatch(normalized))
            {
                return false;
            }

            string lowered = normalized.ToLowerInvariant();
            return !SensitiveKeywords.Any(keyword => lowered.Contains(keyword));
        }

        /// <summary>
        /// Returns true once the event is stored, not once it is uploaded. The file write happens
        /// on the caller's thread, and Flush only starts a thread.
        /// </summary>
        public bool TriggerEvent(string eventName, JObject properties)
        {
            if (!IsValidEventName(eventName))
            {
                return false;
            }

            if (_featureDisabled)
            {
                return false;
            }

            _cache.Add(new EventRecord
            {
                EventId = NewEventId(),
                EventName = eventName.Trim(),
                Properties = Sanitize(properties),
                CreatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                SdkVersion = SdkVersion
            });
            Flush();
            return true;
        }

        /// <summary>
        /// Simple key-value event: packs keyValues pairs into a property object.
        /// </summary>
        public bool TriggerEventKV(string eventName, params string[] keyValues)
        {
            if (keyValues == null || keyValues.Length == 0)
            {
                return TriggerEvent(eventName, null);
            }

            var properties = new JObject();
            // Reads arguments in pairs. An odd trailing key is ignored, blank keys and null values
            // are skipped, and a repeated key keeps its last value. Example: ("a","1","b") gives
            // {"a":"1"}.
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                string key = keyValues[i];
                string value = keyValues[i + 1];
                if (!string.IsNullOrWhiteSpace(key) && value != null)
                {
                    properties[key] = value;
                }
            }

            return TriggerEvent(eventName, properties.Count > 0 ? properties : null);
        }

        /// <summary>
        /// Cancels any pending retry first; a worker that fails again will schedule a new one. Only
        /// one worker runs at a time. Events added while it runs are still sent, because it loops
        /// until the cache is empty.
        /// </summary>
        public void Flush()
        {
            lock (_gate)
            {
                if (_featureDisabled)
                {
                    return;
                }

                CancelRetry();
                if (_cache.Count() == 0)
                {
                    return;
                }

                if (_worker != null && _worker.IsAlive)
                {
                    return;
                }

                _worker = new Thread(Run) { IsBackground = true, Name = "belrilia-events" };
                _worker.Start();
            }
        }

        /// <summary>
        /// Used by the crash handler: the process is about to die, so trigger synchronously (bounded wait)
        /// instead of fire-and-forget.
        /// </summary>
        public bool ReportCrashBlocking(JObject properties, int waitMs = 1000)
        {
            // Skips name validation because it uses the constant EventAppCrash.
            if (_featureDisabled)
            {
                return false;
            }

            var record = new EventRecord
            {
                EventId = NewEventId(),
                EventName = EventAppCrash,
                Properties = Sanitize(properties),
                CreatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                SdkVersion = SdkVersion
            };
            _cache.Add(record);

            // Runs Run on a separate background thread that is not recorded in _worker. The caller
            // blocks until that thread ends or waitMs passes, with negative values treated as 0.
            // It returns true either way, whatever the upload result.
            var done = new ManualResetEventSlim(false);
            var worker = new Thread(() =>
                                        {
                                            try
                                            {
                                                Run();
                                            }
                                            catch (Exception)
                                            {
                                            }
                                            finally
                                            {
                                                done.Set();
                                            }
                                        })
            {
                IsBackground = true,
                Name = "belrilia-crash-event"
            };
            worker.Start();
            done.Wait(Math.Max(0, waitMs));
            return true;
        }

        /// <summary>
        /// Sends the newest batch and deletes it on success, then repeats until the cache is empty.
        /// Example: 25 events with batch size 10 go out as 10, 10, then 5. An exception or null
        /// response schedules a retry. A non-success status leaves the loop to the code after it.
        /// </summary>
        private void Run()
        {
            bool attempted = false;
            try
            {
                ApiResponse response;
                while (true)
                {
                    var batch = _cache.Latest(_batchSize);
                    if (batch.Count == 0)
                    {
                        return;
                    }

                    try
                    {
                        response = _uploader(batch);
                    }
                    catch (Exception)
                    {
                        ScheduleRetry();
                        return;
                    }

                    if (response == null)
                    {
                        ScheduleRetry();
                        return;
                    }

                    // Set only once a response actually arrived; only then does the one-time
                    // cleanup of stale files run.
                    attempted = true;
                    if (!response.IsSuccessStatusCode)
                    {
                        break;
                    }

                    _cache.Delete(batch.Select(item => item.EventId));
                }

                // This code runs only after a break, so the response here is always non-success.
                // 503 turns the feature off and drops all pending events. Any other status
                // schedules a retry.
                if (response.StatusCode == 503)
                {
                    _featureDisabled = true;
                    _cache.Clear();
                    return;
                }

                ScheduleRetry();
            }
            finally
            {
                lock (_gate)
                {
                    // The crash thread also runs Run but is not _worker, so it must not clear
                    // another thread's worker slot.
                    if (_worker == Thread.CurrentThread)
                    {
                        _worker = null;
                    }
                }

                if (attempted)
                {
                    CleanupStaleQueues();
                }
            }
        }

        /// <summary>
        /// Runs at most once per instance. The flag is set before the work, so a cleanup that
        /// throws is not tried again, and its exceptions are swallowed.
        /// </summary>
        private void CleanupStaleQueues()
        {
            lock (_gate)
            {
                if (_staleCleaned)
                {
                    return;
                }

                _staleCleaned = true;
            }

            try
            {
                _cache.RemoveIfEmpty();
                if (_staleDays > 0)
                {
                    _cache.DeleteIfOlderThan(_staleDays);
                }

                CleanupForeignQueueFiles();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks in the cache file's folder for other "events-*.json" files, skipping the cache's
        /// own file by a case-insensitive full-path match. It deletes ones older than _staleDays,
        /// or else ones with no records. Delete failures are ignored.
        /// </summary>
        private void CleanupForeignQueueFiles()
        {
            string directory = Path.GetDirectoryName(_cache.Path);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return;
            }

            string basePath = Path.GetFullPath(_cache.Path);
            foreach (string file in Directory.GetFiles(directory, "events-*.json"))
            {
                if (string.Equals(Path.GetFullPath(file), basePath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (_staleDays > 0 && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromDays(_staleDays))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }

                    continue;
                }

                if (IsEmptyQueueFile(file))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Blank text, "null" or an empty array counts as empty. Unreadable or invalid JSON returns
        /// false, so that file is kept.
        /// </summary>
        private static bool IsEmptyQueueFile(string path)
        {
            try
            {
                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return true;
                }

                var records = JsonConvert.DeserializeObject<List<EventRecord>>(json);
                return records == null || records.Count == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// At most one timer is pending, and none is set while disabled or when nothing is queued.
        /// Delays grow 30000, 60000, 120000, 240000, then stay at 300000. The Max with
        /// RetryInitialMs keeps a zero delay from staying at zero.
        /// </summary>
        private void ScheduleRetry()
        {
            if (_featureDisabled)
            {
                return;
            }

            lock (_retryGate)
            {
                if (_retryTimer != null)
                {
                    return;
                }

                if (_cache.Count() == 0)
                {
                    return;
                }

                int delay = Math.Max(0, _retryDelayMs);
                // One-shot timer: the period is Infinite, so it fires once and OnRetryTick decides
                // what comes next.
                _retryTimer = new Timer(OnRetryTick, null, delay, Timeout.Infinite);
                _retryDelayMs = Math.Min(RetryMaxMs, Math.Max(RetryInitialMs, _retryDelayMs * 2));
            }
        }

        private void OnRetryTick(object state)
        {
            // Clears the field before Flush, so Flush's CancelRetry does not dispose the timer
            // that is firing right now.
            lock (_retryGate)
            {
                _retryTimer = null;
            }

            Flush();
        }

        private void CancelRetry()
        {
            Timer timer;
            lock (_retryGate)
            {
                timer = _retryTimer;
                _retryTimer = null;
                // Backoff resets only once the queue is empty, so a Flush call between failures
                // does not shorten the next delay.
                if (_cache.Count() == 0)
                {
                    _retryDelayMs = RetryInitialMs;
                }
            }

            if (timer != null)
            {
                try
                {
                    timer.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Only the first 30 properties are considered, counted before filtering. Sensitive keys,
        /// nulls, objects, arrays and other token types are dropped, and only string, integer,
        /// float and boolean values are kept. Returns null if nothing remains.
        /// </summary>
        private static JObject Sanitize(JObject properties)
        {
            if (properties == null || properties.Count == 0)
            {
                return null;
            }

            var result = new JObject();
            foreach (var property in properties.Properties().Take(30))
            {
                string key = property.Name;
                string lowered = key.ToLowerInvariant();
                if (SensitiveKeywords.Any(keyword => lowered.Contains(keyword)))
                {
                    continue;
                }

                JToken value = property.Value;
                if (value == null || value.Type == JTokenType.Null)
                {
                    continue;
                }

                if (value.Type != JTokenType.String && value.Type != JTokenType.Integer && value.Type != JTokenType.Float &&
                    value.Type != JTokenType.Boolean)
                {
                    continue;
                }

                result[key] = value;
            }

            return result.Count > 0 ? result : null;
        }
    }

    /// <summary>
    /// Per-purchase-flow attribution correlator.
    /// A "start" is the instant the user taps a purchase button; all events for that flow carry the
    /// same flowId/source/market/productKey/surface. Every start after the first increments attempt.
    /// Create one per tap via WithProductKey(...).StartAttempt().
    /// </summary>
    public sealed class PurchaseTracker
    {
        /// <summary>
        /// Receives the event name and the built properties; Track returns its result unchanged.
        /// </summary>
        private readonly Func<string, JObject, bool> _sink;
        private readonly string _market;
        private readonly string _clientOs;
        private readonly string _appVersion;

        /// <summary>
        /// The builder fields below are changed in place by the With* methods, which return this
        /// for chaining, and no lock is used.
        /// </summary>
        private string _productKey;
        private string _routeMarket;
        private string _routeReason;
        private string _routeSource;
        private string _routeDecisionReason;
        private string _routeCountryCode;
        private string _routeFallbackFrom;
        /// <summary>
        /// Emitted only after WithRoute sets _hasRoute, even though it defaults to true.
        /// </summary>
        private bool _webFallbackAllowed = true;
        private bool _hasRoute;
        private string _surface;

        /// <summary>
        /// attempt is 1 before any StartAttempt call. The start time is set at construction, so
        /// ElapsedMs works even before StartAttempt.
        /// </summary>
        private int _attempt = 1;
        private bool _attemptStarted;
        private long _attemptStartedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Fixed for the tracker's lifetime and sent with every event it tracks.
        /// </summary>
        public string FlowId { get; } = Guid.NewGuid().ToString();
        public string Source { get; }
        public int Attempt
        {
            get { return _attempt; }
        }

        internal PurchaseTracker(Func<string, JObject, bool> sink, string source, string market, string clientOs, string appVersion, string productKey)
        {
            _sink = sink ?? throw new ArgumentNullException("sink");
            Source = source ?? string.Empty;
            _market = market ?? string.Empty;
            _clientOs = clientOs ?? string.Empty;
            _appVersion = appVersion ?? string.Empty;
            _productKey = productKey ?? string.Empty;
        }

        public PurchaseTracker WithProductKey(string value)
        {
            _productKey = value ?? string.Empty;
            return this;
        }

        public PurchaseTracker WithRouteMarket(string value)
        {
            _routeMarket = value ?? string.Empty;
            return this;
        }

        /// <summary>
        /// A null route changes nothing. Otherwise every route field is replaced, including a
        /// market set by WithRouteMarket, and null fields become empty and are left out of events.
        /// </summary>
        public PurchaseTracker WithRoute(PurchaseRoute route)
        {
            if (route == null)
            {
                return this;
            }

            _routeMarket = route.Market ?? string.Empty;
            _routeReason = route.Reason ?? string.Empty;
            _routeSource = route.SourceMarket ?? string.Empty;
            _routeDecisionReason = route.DecisionReason ?? string.Empty;
            _routeCountryCode = route.CountryCode ?? string.Empty;
            _routeFallbackFrom = route.FallbackFrom ?? string.Empty;
            _webFallbackAllowed = route.WebFallbackAllowed;
            _hasRoute = true;
            return this;
        }

        public PurchaseTracker WithSurface(string value)
        {
            _surface = value ?? string.Empty;
            return this;
        }

        /// <summary>
        /// Marks the start of a purchase attempt: the first call keeps attempt=1 (single user action); every later call
        /// means retry-after-failure and increments attempt. Also resets the local latency timer.
        /// </summary>
        public int StartAttempt()
        {
            // Example: the first call returns 1, the second 2 and the third 3. Each call restarts
            // the ElapsedMs clock.
            if (_attemptStarted)
            {
                _attempt++;
            }
            else
            {
                _attemptStarted = true;
            }
            _attemptStartedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return _attempt;
        }

        public long ElapsedMs()
        {
            // Clamped at 0 so a clock that moves backward never gives a negative latency.
            return Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _attemptStartedAtMs);
        }

        public bool Track(string eventName, JObject properties = null)
        {
            // eventName is not checked here; any checking is left to the sink.
            return _sink(eventName, BuildProperties(properties));
        }

        public bool TrackKV(string eventName, params string[] keyValues)
        {
            // Fewer than two arguments cannot form a pair, so no extra properties are sent. Pairs
            // follow the same rules as TriggerEventKV.
            if (keyValues == null || keyValues.Length < 2)
            {
                return Track(eventName, null);
            }

            var props = new JObject();
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                string key = keyValues[i];
                string value = keyValues[i + 1];
                if (!string.IsNullOrWhiteSpace(key) && value != null)
                {
                    props[key] = value;
                }
            }

            return Track(eventName, props.HasValues ? props : null);
        }

        private JObject BuildProperties(JObject extra)
        {
            // flowId and attempt are always present. The fields below are added only when
            // non-empty, and routeCountryCode is sent under the key "countryCode".
            var props = new JObject { ["flowId"] = FlowId, ["attempt"] = _attempt };
            if (!string.IsNullOrEmpty(_market)) props["market"] = _market;
            if (!string.IsNullOrEmpty(Source)) props["source"] = Source;
            if (!string.IsNullOrEmpty(_productKey)) props["productKey"] = _productKey;
            if (!string.IsNullOrEmpty(_routeMarket)) props["routeMarket"] = _routeMarket;
            if (!string.IsNullOrEmpty(_routeReason)) props["routeReason"] = _routeReason;
            if (!string.IsNullOrEmpty(_routeSource)) props["routeSource"] = _routeSource;
            if (!string.IsNullOrEmpty(_routeDecisionReason)) props["routeDecisionReason"] = _routeDecisionReason;
            if (!string.IsNullOrEmpty(_routeCountryCode)) props["countryCode"] = _routeCountryCode;
            if (!string.IsNullOrEmpty(_routeFallbackFrom)) props["routeFallbackFrom"] = _routeFallbackFrom;
            if (_hasRoute) props["webFallbackAllowed"] = _webFallbackAllowed;
            if (!string.IsNullOrEmpty(_surface)) props["surface"] = _surface;
            if (!string.IsNullOrEmpty(_clientOs)) props["clientOs"] = _clientOs;
            if (!string.IsNullOrEmpty(_appVersion)) props["appVersion"] = _appVersion;
            // Extra properties are applied last, so a caller key with the same name wins. For
            // example, extra {"attempt":5} replaces the tracked attempt.
            if (extra != null)
            {
                foreach (var property in extra.Properties())
                {
                    props[property.Name] = property.Value;
                }
            }

            return props;
        }
    }
}
