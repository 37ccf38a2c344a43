/*
 * Drives user authentication for one app on top of an ElsaZaClient. It keeps two credentials: a
 * persisted user session (access and refresh tokens plus profile fields) and a separately
 * persisted client token sent as a header. Requests take one of three send paths.
 * Client-token-only is used by login and registration calls. User-JWT sends refresh once on a 401.
 * The combined path carries both. Successful login-type responses flow through ApplyLoginResponse,
 * which updates and saves the session and raises SessionChanged. A rejected refresh, logout or
 * account deletion clears the session instead. Client-token loading and re-minting are serialized
 * by one semaphore, and startup resume events are queued on disk per user and flushed in batches
 * of up to 50.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>
    /// User authentication via the BelriLia <c>/api/v1/auth/*</c> endpoints.
    /// Handles login session creation, anonymous login, code-based account flows,
    /// user JWT access tokens, refresh tokens, and app-bound session lifecycle on
    /// the same machine as <see cref="ElsaZaClient"/>.
    /// </summary>
    public sealed class AuthClient
    {
        /// <summary>
        /// Transport for every request in this class; device id, device name and config are also
        /// read from it.
        /// </summary>
        private readonly ElsaZaClient _client;
        /// <summary>
        /// The session is loaded from this file in the constructor, and every later change saves to
        /// or clears the same file.
        /// </summary>
        private readonly string _storePath;
        /// <summary>
        /// The one session object shared by all methods; the reference never changes, its fields
        /// are mutated in place and then saved.
        /// </summary>
        private readonly AuthSession _session;

        // Client identity header. Sent as a header only, never as a JSON body
        // field or a query parameter.
        internal const string ClientTokenHeaderName = "X-Client-Token";

        // In-memory client token: loaded from disk once, then served from memory;
        // only an unauthorized error re-fetches/drops it. Null until the first
        // auth-related request.
        private string _clientToken;
        /// <summary>
        /// 0 until the first NotifySessionResumeOnceAsync call flips it to 1 atomically, so that
        /// method's body runs once per instance.
        /// </summary>
        private int _sessionResumeReported;
        /// <summary>
        /// Response of the first resume flush, handed back to later callers; stays null while that
        /// first flush is still awaiting.
        /// </summary>
        private ApiResponse _sessionResumeResponse;
        /// <summary>
        /// Captured right after the session is loaded and before any login call, so only sessions
        /// that already existed on disk count as resumed.
        /// </summary>
        private readonly bool _hadStoredSessionAtStartup;
        /// <summary>
        /// Disk-backed list of pending resume events, flushed by FlushSessionResumeQueueAsync.
        /// </summary>
        private readonly SessionResumeQueue _resumeQueue;

        /// <summary>
        /// Raised synchronously on the caller's thread by NotifySessionChanged, with kind Login,
        /// Logout or Expired.
        /// </summary>
        internal event EventHandler<AuthSessionEventArgs> SessionChanged;

        /// <summary>App ID this client is bound to.</summary>
        public string AppId { get; }

        /// <summary>App secret used for signed auth requests.</summary>
        public string AppSecret { get; }

        /// <summary>Stable device identifier used by device-based registration.</summary>
        public string DeviceId { get; }

        /// <summary>Optional display name for the current device.</summary>
        public string DeviceName { get; }

        /// <summary>
        /// Null client, appId or appSecret throws before any file work. The steps then run in
        /// order: migrate files, resolve the store path, settle device identity, load the session,
        /// record whether it was restorable, and place the resume queue next to the session file.
        /// </summary>
        internal AuthClient(ElsaZaClient client, string appId, string appSecret, string storePath, string deviceName = null)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            AppId = appId ?? throw new ArgumentNullException(nameof(appId));
            AppSecret = appSecret ?? throw new ArgumentNullException(nameof(appSecret));
            // Runs before the session file is loaded below, so the load reads from the app-scoped
            // location after migration.
            AppDataPaths.MigrateAppScopedFiles(AppId);
            if (string.IsNullOrWhiteSpace(storePath))
            {
                // The legacy file is migrated only when no explicit store path was given, because
                // only then is the default session file used.
                AppDataPaths.MigrateLegacyFile(AppId, "auth-session.json");
            }

            _storePath = string.IsNullOrWhiteSpace(storePath) ? DefaultStorePath() : storePath;
            DeviceId = client.DeviceId;
            // An explicit device name goes through DeviceInfo.ComposeDeviceName; a blank one falls
            // back to the client's name unchanged.
            DeviceName = string.IsNullOrWhiteSpace(deviceName) ? client.DeviceName : DeviceInfo.ComposeDeviceName(deviceName);
            // Pushes the resolved name into the client only when the client has none, so an
            // existing client device name is never overwritten.
            if (string.IsNullOrWhiteSpace(client.DeviceName) && !string.IsNullOrWhiteSpace(DeviceName))
            {
                client.DeviceName = DeviceName;
            }
            _session = AuthSession.Load(_storePath);
            // True when the loaded session is either usable now or restorable through its refresh
            // token; later logins do not change it.
            _hadStoredSessionAtStartup = IsSessionUsable() || CanRestoreSession();
            // GetDirectoryName yields null or empty for a bare file name, in which case the resume
            // queue falls back to the app directory.
            string resumeDir = System.IO.Path.GetDirectoryName(_storePath);
            if (string.IsNullOrWhiteSpace(resumeDir))
            {
                resumeDir = AppDataPaths.AppDirectory(AppId);
            }
            // The queue file name embeds the app id, so an app id "demo" gives
            // "session-resume-demo.json" beside the session file.
            _resumeQueue = new SessionResumeQueue(System.IO.Path.Combine(
                resumeDir,
                "session-resume-" + AppId + ".json"));
        }

        private string DefaultStorePath()
        {
            return AppDataPaths.FilePath(AppId, "auth-session.json");
        }

        /// <summary>Current user ID, if known.</summary>
        public string UserId { get { return _session.UserId; } }

        /// <summary>Current user access token, if logged in.</summary>
        public string AccessToken { get { return _session.AccessToken; } }

        /// <summary>Current refresh token, if known.</summary>
        public string RefreshToken { get { return _session.RefreshToken; } }

        /// <summary>Auth provider in effect for this session.</summary>
        public string Provider { get { return _session.Provider; } }

        /// <summary>Server-reported user type: 1=anonymous, 2=formal/account-bound.</summary>
        public int UserType { get { return _session.UserType; } }

        /// <summary>True when the signed-in user is a formal account, not anonymous.</summary>
        public bool IsFormalAccount { get { return _session.UserType == 2; } }

        /// <summary>Whether the backend reports a password set for the current user.</summary>
        public bool HasPassword { get { return _session.HasPassword; } }

        /// <summary>Access-token expiry timestamp in Unix milliseconds.</summary>
        public long AccessTokenExpiresAt { get { return _session.AccessExpiresAt; } }

        /// <summary>Refresh-token expiry timestamp in Unix milliseconds.</summary>
        public long RefreshTokenExpiresAt { get { return _session.RefreshExpiresAt; } }

        /// <summary>True when the locally stored access token is still valid.</summary>
        public bool IsLoggedIn { get { return IsSessionUsable(); } }

        /// <summary>
        /// True when the locally stored auth session can be recovered with
        /// <see cref="RefreshAsync"/>. A long-lived refresh token keeps login
        /// state valid even after a short access token expires.
        /// </summary>
        public bool CanRestore { get { return CanRestoreSession(); } }

        /// <summary>True when there is no locally usable auth session and account login is needed.</summary>
        public bool NeedsLogin { get { return !CanRestoreSession(); } }

        /// <summary>True when the signed-in account is an anonymous account.</summary>
        public bool IsAnonymous { get { return _session.IsAnonymous; } }

        /// <summary>
        /// A zero or negative expiry means no expiry is known and never counts as expired.
        /// Otherwise the comparison is inclusive: expiresAt 1000 and now 1000 is expired.
        /// </summary>
        private static bool Expired(long expiresAt)
        {
            if (expiresAt <= 0)
            {
                return false;
            }

            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= expiresAt;
        }

        /// <summary>
        /// With an access token present, the session is usable while the access token is unexpired.
        /// Past that point it stays usable as long as the refresh token is unexpired, so IsLoggedIn
        /// can be true after the short token lapses.
        /// </summary>
        private bool IsSessionUsable()
        {
            if (string.IsNullOrWhiteSpace(_session.AccessToken)) return false;
            if (!Expired(_session.AccessExpiresAt)) return true;
            return !Expired(_session.RefreshExpiresAt);
        }

        /// <summary>
        /// Needs an access token but not a refresh token string; only the refresh expiry is
        /// checked, so an unknown expiry (0) counts as restorable.
        /// </summary>
        private bool CanRestoreSession()
        {
            if (string.IsNullOrWhiteSpace(_session.AccessToken)) return false;
            return !Expired(_session.RefreshExpiresAt);
        }

        /// <summary>
        /// The result holds appId plus the entries of extra, but only when extra is an
        /// IDictionary&lt;string, object&gt;; any other object is ignored. Entries from extra
        /// overwrite existing keys, appId included.
        /// </summary>
        private object SignedBody(object extra = null)
        {
            var body = new Dictionary<string, object>
            {
                { "appId", AppId },
            };

            if (extra is IDictionary<string, object> extraMap)
            {
                foreach (var kvp in extraMap)
                {
                    body[kvp.Key] = kvp.Value;
                }
            }

            return body;
        }

        /// <summary>
        /// One permit, shared by first-use loading and by re-minting, so at most one client-session
        /// mint request runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _clientTokenGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Return the in-memory client token, loading it from disk on first use.
        /// Creates one via <c>POST /api/v1/apps/{app_id}/client-session</c> if
        /// missing. Returns an empty string if the mint request itself fails
        /// (e.g. offline) — callers still send the request without the header
        /// and let the server decide.
        /// </summary>
        internal async Task<string> EnsureClientTokenAsync()
        {
            // Lock-free fast path once a token is in memory; the check is repeated after the gate
            // is acquired.
            if (!string.IsNullOrWhiteSpace(_clientToken))
            {
                return _clientToken;
            }

            await _clientTokenGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Another caller may have loaded or minted the token while this one waited on the
                // gate.
                if (!string.IsNullOrWhiteSpace(_clientToken))
                {
                    return _clientToken;
                }

                return await EnsureClientTokenCoreAsync().ConfigureAwait(false);
            }
            finally
            {
                _clientTokenGate.Release();
            }
        }

        /// <summary>
        /// Must be called while holding _clientTokenGate. Reads the token from disk first and mints
        /// via the client-session endpoint only when the disk copy is blank. A failed mint leaves
        /// _clientToken as loaded and yields an empty string.
        /// </summary>
        private async Task<string> EnsureClientTokenCoreAsync()
        {
            // Overwrites the in-memory value; after DropClientToken the disk copy is gone, so this
            // returns blank and forces a mint.
            _clientToken = ClientSessionStore.Load(ClientSessionStore.DefaultPath(AppId));
            if (!string.IsNullOrWhiteSpace(_clientToken))
            {
                return _clientToken;
            }

            var resp = await _client.SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/apps/" + Uri.EscapeDataString(AppId ?? string.Empty) + "/client-session",
                new Dictionary<string, object>
                {
                    { "deviceId", DeviceId ?? string.Empty },
                    { "clientOs", ElsaZaClient.ClientOsName },
                    { "sdkVersion", EventReporter.SdkVersion },
                }).ConfigureAwait(false);
            // A null response, a non-success status or a body that is not JSON all skip storing
            // and fall through to the empty return.
            if (resp != null && resp.IsSuccessStatusCode && resp.JsonBody != null)
            {
                // A missing clientToken property casts to null and is treated like a blank token.
                var token = (string)resp.JsonBody["clientToken"];
                if (!string.IsNullOrWhiteSpace(token))
                {
                    _clientToken = token;
                    // Saved to disk only after a non-blank token arrives, so later instances load
                    // it instead of minting again.
                    ClientSessionStore.Save(token, ClientSessionStore.DefaultPath(AppId));
                }
            }

            // Returns an empty string rather than null, so callers test the result with a single
            // blank check.
            return _clientToken ?? string.Empty;
        }

        /// <summary>
        /// The header the client token is sent as, or null if no client token
        /// is available (mint request failed) — in that case the request goes
        /// out without the header and the server decides.
        /// </summary>
        internal async Task<IDictionary<string, string>> AuthHeadersAsync()
        {
            // Goes through the gated loader, so the first call may hit disk or the network.
            var token = await EnsureClientTokenAsync().ConfigureAwait(false);
            // No token means the request goes out without the header rather than failing locally.
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }
            return new Dictionary<string, string>
            {
                { ClientTokenHeaderName, token },
            };
        }

        /// <summary>Drop the cached and on-disk client token after it proved unusable.</summary>
        internal void DropClientToken()
        {
            // Both copies are cleared, so the next EnsureClientTokenCoreAsync cannot reload the
            // rejected token from disk.
            _clientToken = null;
            ClientSessionStore.Clear(ClientSessionStore.DefaultPath(AppId));
        }

        /// <summary>True for the unauthorized client-session errors.</summary>
        internal static bool IsClientSessionError(ApiResponse response)
        {
            // Only a 401 whose JSON error is one of five client-session codes counts. Any other
            // 401, such as an expired user JWT, returns false and is left to the user-token
            // refresh paths.
            if (response == null || response.StatusCode != 401 || response.JsonBody == null)
            {
                return false;
            }
            var error = response.JsonBody.Value<string>("error");
            if (string.IsNullOrWhiteSpace(error))
            {
                return false;
            }
            // Exact, case-sensitive match: "invalid_client_session" would not count.
            return string.Equals(error, "MISSING_CLIENT_TOKEN", StringComparison.Ordinal)
                || string.Equals(error, "INVALID_CLIENT_SESSION", StringComparison.Ordinal)
                || string.Equals(error, "CLIENT_SESSION_EXPIRED", StringComparison.Ordinal)
                || string.Equals(error, "CLIENT_SESSION_REVOKED", StringComparison.Ordinal)
                || string.Equals(error, "APP_MISMATCH", StringComparison.Ordinal);
        }

        /// <summary>
        /// Replace a client token the server rejected. Serialized so a
        /// concurrent burst re-mints once; if another caller already won the
        /// race, the token they produced is reused rather than re-minted.
        /// </summary>
        internal async Task<bool> TryRefreshClientTokenAsync(string staleToken)
        {
            // Always takes the gate with no fast path, so concurrent rejections queue up behind a
            // single re-mint.
            await _clientTokenGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // If the in-memory token now differs from the one that failed, another caller
                // already replaced it; that token is reused with no request. A null staleToken
                // means the failing request carried no header, and that case always re-mints.
                if (!string.IsNullOrWhiteSpace(staleToken)
                    && !string.IsNullOrWhiteSpace(_clientToken)
                    && !string.Equals(_clientToken, staleToken, StringComparison.Ordinal))
                {
                    return true;
                }
                // Dropping before the core call empties disk and memory, so the core skips the
                // reload and mints a fresh token.
                DropClientToken();
                // True only when the mint produced a non-blank token; false tells callers not to
                // retry.
                return !string.IsNullOrWhiteSpace(await EnsureClientTokenCoreAsync().ConfigureAwait(false));
            }
            finally
            {
                _clientTokenGate.Release();
            }
        }

        /// <summary>
        /// Send an authenticated request, attach the client token header,
        /// and transparently recover from an unauthorized client token: drop it,
        /// mint a fresh one, and retry once.
        /// </summary>
        internal Task<ApiResponse> SendWithClientTokenAsync(HttpMethod method, string path, object body, CancellationToken cancellationToken = default)
        {
            // Sends no bearer token and sets attachAccessToken false, so this path carries only
            // the client-token header supplied by the wrapper.
            return SendWithClientTokenAsync(headers => _client.SendRequestAsync(
                method, path, body, null, false, headers, cancellationToken));
        }

        /// <summary>
        /// Sends at most twice. The first attempt's token is remembered so
        /// TryRefreshClientTokenAsync can tell whether another caller already replaced it. If the
        /// re-mint fails, the first response is returned; the retry's response is returned even if
        /// it fails again.
        /// </summary>
        internal async Task<ApiResponse> SendWithClientTokenAsync(Func<IDictionary<string, string>, Task<ApiResponse>> sendAsync)
        {
            if (sendAsync == null)
            {
                throw new ArgumentNullException(nameof(sendAsync));
            }
            // May be null when no client token could be obtained; sendAsync must accept null
            // headers.
            var headers = await AuthHeadersAsync().ConfigureAwait(false);
            string usedToken = null;
            if (headers != null && headers.ContainsKey(ClientTokenHeaderName))
            {
                usedToken = headers[ClientTokenHeaderName];
            }
            var response = await sendAsync(headers).ConfigureAwait(false);
            // Any response other than a client-session 401 returns immediately, including other
            // errors.
            if (!IsClientSessionError(response))
            {
                return response;
            }
            if (!await TryRefreshClientTokenAsync(usedToken).ConfigureAwait(false))
            {
                return response;
            }
            // Headers are re-read after the refresh so the retry carries the newly minted token.
            var retryHeaders = await AuthHeadersAsync().ConfigureAwait(false);
            return await sendAsync(retryHeaders).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the device header and the user access token, but no client token. With no access
        /// token it sends once without a bearer token and never refreshes. Otherwise any 401
        /// triggers one RefreshAsync. The retry happens only if that refresh succeeded; if not, the
        /// first 401 response is returned.
        /// </summary>
        internal async Task<ApiResponse> SendWithUserAuthAsync(
            HttpMethod method,
            string path,
            object body)
        {
            var headers = DeviceHeader();
            var accessToken = _session.AccessToken;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                // No bearer token, so there is no 401 retry on this branch.
                return await _client.SendRequestAsync(
                    method,
                    path,
                    body,
                    null,
                    false,
                    headers).ConfigureAwait(false);
            }

            var response = await _client.SendRequestAsync(
                method,
                path,
                body,
                accessToken,
                false,
                headers).ConfigureAwait(false);

            // A refresh rejected with 401 or 403 clears the session inside RefreshAsync, so a
            // failed retry path also logs the user out locally.
            if (response.StatusCode == 401)
            {
                var refreshed = await RefreshAsync().ConfigureAwait(false);
                if (refreshed.IsSuccessStatusCode)
                {
                    // _session.AccessToken is read again here because a successful RefreshAsync
                    // replaced it through ApplyLoginResponse.
                    response = await _client.SendRequestAsync(
                        method,
                        path,
                        body,
                        _session.AccessToken,
                        false,
                        headers).ConfigureAwait(false);
                }
            }

            return response;
        }

        /// <summary>Revalidate current device/auth/app state without blocking cached business behavior.</summary>
        public async Task<ApiResponse> SessionResumeAsync()
        {
            // Sends appId plus device id, device name and client metadata from FillDevice,
            // authenticated with the user token.
            var body = new Dictionary<string, object>
            {
                { "appId", AppId },
            };
            FillDevice(body);
            return await SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/session-resume",
                body).ConfigureAwait(false);
        }

        /// <summary>Report startup resume for a stored session at most once per AuthClient instance.</summary>
        public async Task<ApiResponse> NotifySessionResumeOnceAsync()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and continues;
            // every later caller takes the early return.
            if (Interlocked.Exchange(ref _sessionResumeReported, 1) == 1)
            {
                // A later caller gets the first result, or a synthetic skipped response if the
                // first flush has not finished yet.
                return _sessionResumeResponse ?? SessionResumeSkipped();
            }
            // A new event is queued only when a session existed at startup and a user id is known
            // now.
            if (_hadStoredSessionAtStartup && !string.IsNullOrWhiteSpace(UserId))
            {
                _resumeQueue.Append(BuildSessionResumeEvent());
            }
            // The flush runs even when nothing new was queued, so events left from earlier runs
            // for the same user are still sent.
            var response = await FlushSessionResumeQueueAsync().ConfigureAwait(false);
            _sessionResumeResponse = response;
            return response;
        }

        /// <summary>
        /// Device fields and client metadata come from FillDevice. The id is "resume-" followed by
        /// 32 hex digits (Guid "N" format), and occurredAt is Unix milliseconds at queuing time.
        /// </summary>
        private Dictionary<string, object> BuildSessionResumeEvent()
        {
            var ev = new Dictionary<string, object>();
            FillDevice(ev);
            ev["eventId"] = "resume-" + Guid.NewGuid().ToString("N");
            ev["occurredAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ev["userId"] = UserId ?? "";
            return ev;
        }

        /// <summary>
        /// The body carries appId and the event list as given; the caller limits its size.
        /// </summary>
        private Task<ApiResponse> SessionResumeBatchAsync(List<Dictionary<string, object>> events)
        {
            var body = new Dictionary<string, object>
            {
                { "appId", AppId },
                { "events", events },
            };
            return SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/session-resume/batch",
                body);
        }

        /// <summary>
        /// Keeps only queued events whose userId equals the current user and saves that filtered
        /// list, discarding other users' events before any request. It sends the first 50. On
        /// success or any 4xx the sent events are removed; a 5xx keeps them for the next flush.
        /// Example: 120 matching events means 50 are sent and 70 remain.
        /// </summary>
        private async Task<ApiResponse> FlushSessionResumeQueueAsync()
        {
            var userId = UserId;
            // Without a signed-in user nothing is filtered or sent, and the queue file is left as
            // it is.
            if (string.IsNullOrWhiteSpace(userId))
            {
                return SessionResumeSkipped();
            }
            var items = _resumeQueue.Load().Where(
                item =>
                {
                    object resumeUserId;
                    // Convert.ToString(null) gives an empty string, so an event without userId
                    // never matches a non-blank current user.
                    return Convert.ToString(item.TryGetValue("userId", out resumeUserId) ? resumeUserId : null) == userId;
                }).ToList();
            // This save makes the user filter permanent even if the batch request below fails.
            _resumeQueue.Save(items);
            if (items.Count == 0)
            {
                return SessionResumeSkipped();
            }
            var batch = items.Take(50).ToList();
            var response = await SessionResumeBatchAsync(batch).ConfigureAwait(false);
            // A 4xx is treated as final, so events the server rejected are dropped rather than
            // resent on every start.
            if (response.IsSuccessStatusCode || (response.StatusCode >= 400 && response.StatusCode < 500))
            {
                // Removal is by eventId rather than by position, so the remaining list keeps every
                // event outside the sent batch.
                var sent = new HashSet<string>(batch.Select(
                    item =>
                    {
                        object eventId;
                        return Convert.ToString(item.TryGetValue("eventId", out eventId) ? eventId : null);
                    }));
                var remaining = items.Where(
                    item =>
                    {
                        object eventId;
                        var id = Convert.ToString(item.TryGetValue("eventId", out eventId) ? eventId : null);
                        return !sent.Contains(id);
                    }).ToList();
                _resumeQueue.Save(remaining);
            }
            return response;
        }

        /// <summary>
        /// Synthetic 200 carrying ok and skipped flags; no request was made, and callers see
        /// success.
        /// </summary>
        private static ApiResponse SessionResumeSkipped()
        {
            return new ApiResponse(200, "{\"ok\":true,\"skipped\":true}", JObject.Parse("{\"ok\":true,\"skipped\":true}"));
        }

        // Like SendWithUserAuthAsync but also attaches the rotating client
        // token, with one recovery attempt on a rejected client token.
        internal async Task<ApiResponse> SendWithUserAndClientTokenAsync(
            HttpMethod method,
            string path,
            object body)
        {
            // Device and client-token headers are merged into one fresh dictionary for the first
            // attempt.
            var headers = await CombinedAuthHeadersAsync().ConfigureAwait(false);
            string usedToken = null;
            if (headers != null && headers.ContainsKey(ClientTokenHeaderName))
            {
                usedToken = headers[ClientTokenHeaderName];
            }
            var response = await SendUserAndClientAttemptAsync(method, path, body, headers).ConfigureAwait(false);
            // A client-session rejection is handled first: re-mint once, rebuild the headers and
            // return the retry's response.
            if (IsClientSessionError(response) && await TryRefreshClientTokenAsync(usedToken).ConfigureAwait(false))
            {
                headers = await CombinedAuthHeadersAsync().ConfigureAwait(false);
                return await SendUserAndClientAttemptAsync(method, path, body, headers).ConfigureAwait(false);
            }
            // Reached when the first response was not a client-session 401 or the re-mint failed.
            // Any 401 then tries one user-token refresh, and a second attempt is sent only if that
            // refresh succeeded.
            if (response.StatusCode == 401 && (await RefreshAsync().ConfigureAwait(false)).IsSuccessStatusCode)
            {
                headers = await CombinedAuthHeadersAsync().ConfigureAwait(false);
                return await SendUserAndClientAttemptAsync(method, path, body, headers).ConfigureAwait(false);
            }
            // The first response is returned when neither recovery applied or both recoveries
            // failed.
            return response;
        }

        private async Task<ApiResponse> SendUserAndClientAttemptAsync(
            HttpMethod method,
            string path,
            object body,
            IDictionary<string, string> headers)
        {
            // Reads the access token at call time, so a retry after RefreshAsync sends the
            // replaced token.
            var accessToken = _session == null ? null : _session.AccessToken;
            return await _client.SendRequestAsync(
                method,
                path,
                body,
                accessToken,
                false,
                headers).ConfigureAwait(false);
        }

        /// <summary>
        /// Device headers go in first and client-token headers second, so a shared key would take
        /// the token value. The result is never null but can be empty.
        /// </summary>
        private async Task<IDictionary<string, string>> CombinedAuthHeadersAsync()
        {
            var headers = new Dictionary<string, string>();
            var deviceHeaders = DeviceHeader();
            if (deviceHeaders != null)
            {
                foreach (var kvp in deviceHeaders) headers[kvp.Key] = kvp.Value;
            }
            var tokenHeaders = await AuthHeadersAsync().ConfigureAwait(false);
            if (tokenHeaders != null)
            {
                foreach (var kvp in tokenHeaders) headers[kvp.Key] = kvp.Value;
            }
            return headers;
        }

        /// <summary>Fetch trial eligibility for the signed-in user (requires JWT; client token optional).</summary>
        public async Task<ApiResponse> GetTrialStatusAsync(string market = null)
        {
            // appId is always in the query, escaped; a null AppId becomes an empty value.
            var path = "/api/v1/trial/status?appId=" + Uri.EscapeDataString(AppId ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(market))
            {
                path += "&market=" + Uri.EscapeDataString(market);
            }
            return await SendWithUserAndClientTokenAsync(HttpMethod.Get, path, null).ConfigureAwait(false);
        }

        /// <summary>Claim the server-configured one-time trial for this app/device.</summary>
        public async Task<ApiResponse> ClaimTrialAsync(string lookupKey = null, string clientOs = null, string market = null)
        {
            // Only non-blank optional fields are added, so blank values are left for the server to
            // default.
            var body = new Dictionary<string, object>
            {
                { "appId", AppId },
            };
            if (!string.IsNullOrWhiteSpace(lookupKey))
            {
                body["lookupKey"] = lookupKey;
            }
            if (!string.IsNullOrWhiteSpace(clientOs))
            {
                body["clientOs"] = clientOs;
            }
            if (!string.IsNullOrWhiteSpace(market))
            {
                body["market"] = market;
            }
            return await SendWithUserAndClientTokenAsync(HttpMethod.Post, "/api/v1/trial/claim", body).ConfigureAwait(false);
        }

        /// <summary>Consume platform credits for a product action. Sends JWT and client token.</summary>
        public async Task<ApiResponse> ConsumeCreditsAsync(string refId, int amount = 1, string resourceKey = null)
        {
            // refId is sent as given, null included; amount defaults to 1 and is not checked
            // locally.
            var body = new Dictionary<string, object>
            {
                { "appId", AppId },
                { "refId", refId },
                { "amount", amount },
            };
            if (!string.IsNullOrWhiteSpace(resourceKey))
            {
                body["resourceKey"] = resourceKey;
            }
            return await SendWithUserAndClientTokenAsync(HttpMethod.Post, "/api/v1/credits/consume", body).ConfigureAwait(false);
        }

        public async Task<ApiResponse> CreateBuySessionAsync()
        {
            // Sends an empty JSON object body with both the user token and the client token.
            return await SendWithUserAndClientTokenAsync(
                HttpMethod.Post,
                "/api/v1/auth/buy-session",
                new Dictionary<string, object>()).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null rather than an empty map when there is no device id; SendRequestAsync
        /// receives that null as its headers argument.
        /// </summary>
        private Dictionary<string, string> DeviceHeader()
        {
            if (!string.IsNullOrWhiteSpace(DeviceId))
            {
                return new Dictionary<string, string>
                {
                    { ElsaZaClient.DeviceIdHeaderName, DeviceId },
                };
            }
            return null;
        }

        /// <summary>
        /// Builds a local 400 response in the same error/message shape as server errors, without
        /// making a request.
        /// </summary>
        private static ApiResponse ParameterError(string error, string message)
        {
            var body = new JObject
            {
                { "error", error },
                { "message", message },
            };
            return new ApiResponse(400, body.ToString(Formatting.None), body);
        }

        // An explicit per-call deviceId or deviceName overrides the client
        // values; blank values fall back to them.
        private void FillDevice(IDictionary<string, object> body, string deviceId = null, string deviceName = null)
        {
            // An explicit device id is trimmed, and an explicit name goes through
            // ComposeDeviceName. Resolved values that are blank are left out of the body, not sent
            // as null.
            var resolvedDeviceId = string.IsNullOrWhiteSpace(deviceId) ? DeviceId : deviceId.Trim();
            var resolvedDeviceName = string.IsNullOrWhiteSpace(deviceName) ? DeviceName : DeviceInfo.ComposeDeviceName(deviceName);
            if (!string.IsNullOrWhiteSpace(resolvedDeviceId))
            {
                body["deviceId"] = resolvedDeviceId;
            }
            if (!string.IsNullOrWhiteSpace(resolvedDeviceName))
            {
                body["deviceName"] = resolvedDeviceName;
            }
            // Client metadata is always appended after the device fields.
            FillClientMeta(body);
        }

        // App version, market, client OS, OS version and locale so the server
        // stores them.
        private void FillClientMeta(IDictionary<string, object> body)
        {
            // Config may be null; each field below is then skipped or falls back.
            var config = _client.Config;
            var version = ResolveAppVersion(config);
            if (!string.IsNullOrWhiteSpace(version))
            {
                body["appVersion"] = version;
            }
            // Market is trimmed and added only when non-blank.
            var market = config?.Market;
            if (!string.IsNullOrWhiteSpace(market))
            {
                body["market"] = market.Trim();
            }
            var clientOs = ElsaZaClient.ClientOsName;
            if (!string.IsNullOrWhiteSpace(clientOs))
            {
                body["clientOs"] = clientOs;
            }
            var osVersion = Environment.OSVersion.VersionString;
            if (!string.IsNullOrWhiteSpace(osVersion))
            {
                // Long OS version strings are cut to their first 64 characters; shorter ones are
                // sent whole.
                body["osVersion"] = osVersion.Length > 64 ? osVersion.Substring(0, 64) : osVersion;
            }
            // Locale is always set, even when every other metadata field is missing.
            body["locale"] = ErrorText.ApiLanguageCode;
        }

        /// <summary>
        /// A non-blank AppVersion in config wins, trimmed. Otherwise the entry assembly's file
        /// product version is used, then its assembly version. A missing entry assembly, blank
        /// results or any exception yield null.
        /// </summary>
        private static string ResolveAppVersion(ElsaZaConfig config)
        {
            var explicitVersion = config?.AppVersion;
            if (!string.IsNullOrWhiteSpace(explicitVersion))
            {
                return explicitVersion.Trim();
            }
            try
            {
                var asm = System.Reflection.Assembly.GetEntryAssembly();
                if (asm == null)
                {
                    return null;
                }
                string v = null;
                // An empty Location skips the file version lookup and falls through to the
                // assembly version.
                if (!string.IsNullOrWhiteSpace(asm.Location))
                {
                    v = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location).ProductVersion;
                }
                if (string.IsNullOrWhiteSpace(v))
                {
                    v = asm.GetName().Version?.ToString();
                }
                return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            }
            catch
            {
                return null;
            }
        }

        // notifySession is set by the user-facing login methods (anonymous,
        // device, register, login, merge, external login). Refresh keeps the
        // default so it never fires.
        private void ApplyLoginResponse(ApiResponse response, bool notifySession = false)
        {
            // Failed responses, responses without JSON, and bodies missing userId or
            // userAccessToken leave the session untouched and raise no event.
            if (response == null || !response.IsSuccessStatusCode)
            {
                return;
            }

            var json = response.JsonBody;
            if (json == null)
            {
                return;
            }

            var userId = json.Value<string>("userId");
            var accessToken = json.Value<string>("userAccessToken");
            var refreshToken = json.Value<string>("userRefreshToken");

            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(accessToken))
            {
                return;
            }

            // A missing userType keeps the previous value, so a response without it preserves the
            // anonymous/formal state.
            var userType = json.Value<int?>("userType") ?? _session.UserType;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            _session.UserId = userId;
            _session.AccessToken = accessToken;
            // A response without a refresh token keeps the old one, so a rotation-free refresh
            // does not lose it.
            _session.RefreshToken = string.IsNullOrWhiteSpace(refreshToken) ? _session.RefreshToken : refreshToken;
            // Provider, phone and email are overwritten even when absent, which sets them to null.
            _session.Provider = json.Value<string>("provider");
            _session.Phone = json.Value<string>("phone");
            _session.Email = json.Value<string>("email");
            _session.UserType = userType;
            // Anonymous status is derived only from userType: 1 is anonymous, and any other value
            // is not.
            _session.IsAnonymous = userType == 1;
            _session.HasPassword = json.Value<bool?>("hasPassword") ?? _session.HasPassword;
            // Expiry offsets in seconds become absolute milliseconds from the same "now"; a
            // missing or non-positive value keeps the previous expiry.
            _session.AccessExpiresAt = ToExpiresAt(json.Value<long?>("accessTokenExpiresIn"), now, _session.AccessExpiresAt);
            _session.RefreshExpiresAt = ToExpiresAt(json.Value<long?>("refreshTokenExpiresIn"), now, _session.RefreshExpiresAt);
            // Device id is read from the login response; an absent one keeps the last known value.
            LastDeviceId = json.Value<string>("deviceId") ?? LastDeviceId;
            // Saved before the event fires, so listeners that read the session or file see the new
            // state.
            _session.Save(_storePath);

            if (notifySession)
            {
                NotifySessionChanged(SessionChangeKind.Login, _session.UserId, _session.IsAnonymous);
            }
        }

        private void NotifySessionChanged(SessionChangeKind kind, string userId, bool isAnonymous)
        {
            // Copied to a local so a concurrent unsubscribe cannot null it between the check and
            // the call; exceptions from handlers reach the caller.
            var handler = SessionChanged;
            if (handler == null)
            {
                return;
            }
            handler(this, new AuthSessionEventArgs(kind, userId, isAnonymous));
        }

        /// <summary>
        /// Converts seconds to an absolute Unix-millisecond time, for example now 1,000,000 and
        /// expiresIn 3600 gives 4,600,000. A missing or non-positive value returns the fallback.
        /// </summary>
        private static long ToExpiresAt(long? expiresInSeconds, long now, long fallback)
        {
            if (expiresInSeconds == null || expiresInSeconds <= 0)
            {
                return fallback;
            }

            return now + (expiresInSeconds.Value * 1000);
        }

        /// <summary>Last device_id recorded from a login response, if any.</summary>
        public string LastDeviceId { get; private set; }

        /// <summary>Fetch a new captcha image.</summary>
        public Task<ApiResponse> GetCaptchaAsync()
        {
            // Plain request without client token or user token.
            return _client.SendRequestAsync(
                HttpMethod.Get,
                "/api/v1/auth/captcha");
        }

        /// <summary>Create a login session tied to the current client.</summary>
        public async Task<ApiResponse> CreateLoginSessionAsync()
        {
            // The body is only appId; the response is returned raw and does not touch the session.
            return await SendWithClientTokenAsync(
                HttpMethod.Post,
                "/api/v1/auth/session",
                SignedBody()).ConfigureAwait(false);
        }

        /// <summary>
        /// Create an anonymous account.
        /// </summary>
        public async Task<ApiResponse> AnonymousAsync(string deviceId = null, string deviceName = null)
        {
            // Same device resolution as FillDevice, but a blank result returns a local 400 error
            // without any request.
            var resolvedDeviceId = string.IsNullOrWhiteSpace(deviceId) ? DeviceId : deviceId.Trim();
            var resolvedDeviceName = string.IsNullOrWhiteSpace(deviceName) ? DeviceName : DeviceInfo.ComposeDeviceName(deviceName);
            if (string.IsNullOrWhiteSpace(resolvedDeviceId))
            {
                return ParameterError("INVALID_PARAMETERS", "deviceId is required for POST /api/v1/auth/anonymous.");
            }
            var body = new Dictionary<string, object>
            {
                { "deviceId", resolvedDeviceId },
            };
            if (!string.IsNullOrWhiteSpace(resolvedDeviceName))
            {
                body["deviceName"] = resolvedDeviceName;
            }
            FillClientMeta(body);
            var response = await SendWithClientTokenAsync(
                HttpMethod.Post,
                "/api/v1/auth/anonymous",
                SignedBody(body)).ConfigureAwait(false);
            // On success the anonymous session replaces any previous one and listeners get a Login
            // event.
            ApplyLoginResponse(response, notifySession: true);
            return response;
        }

        /// <summary>
        /// Register or resume a device-scoped account.
        /// </summary>
        public async Task<ApiResponse> DeviceRegisterAsync(
            string deviceUid = null,
            string deviceName = null)
        {
            // The device id is sent under "uid"; a blank argument falls back to DeviceId, with no
            // local check for a missing value.
            var body = new Dictionary<string, object>
            {
                { "uid", string.IsNullOrWhiteSpace(deviceUid) ? DeviceId : deviceUid.Trim() },
            };
            var resolvedDeviceName = string.IsNullOrWhiteSpace(deviceName) ? DeviceName : DeviceInfo.ComposeDeviceName(deviceName);
            if (!string.IsNullOrWhiteSpace(resolvedDeviceName))
            {
                body["deviceName"] = resolvedDeviceName;
            }
            FillClientMeta(body);
            var response = await SendWithClientTokenAsync(
                HttpMethod.Post,
                "/api/v1/auth/device",
                SignedBody(body)).ConfigureAwait(false);
            // A successful response becomes the current session, the same as with the other login
            // calls.
            ApplyLoginResponse(response, notifySession: true);
            return response;
        }

        /// <summary>
        /// Send a verification code to a phone or email address for registration or login.
        /// <para><c>purpose</c> is <c>"register"</c>, <c>"login"</c>, or <c>"unbind"</c>.</para>
        /// </summary>
        public async Task<ApiResponse> SendCodeAsync(string account, string purpose, string captchaId, string captcha)
        {
            // All four fields are sent as given, nulls included; the session is not changed.
            return await SendWithClientTokenAsync(
                HttpMethod.Post,
                "/api/v1/auth/send-code",
                SignedBody(new Dictionary<string, object>
                {
                    { "account", account },
                    { "purpose", purpose },
                    { "captchaId", captchaId },
                    { "captcha", captcha },
                })).ConfigureAwait(false);
        }

        /// <summary>
        /// Send a verification code with purpose <c>"unbind"</c> before
        /// unbinding. <c>account</c> must match the current login identity.
        /// </summary>
        public Task<ApiResponse> SendUnbindCodeAsync(string account, string captchaId, string captcha)
        {
            return SendCodeAsync(account, "unbind", captchaId, captcha);
        }

        /// <summary>
        /// [Deprecated] Phone SMS code = <see cref="SendCodeAsync"/> with the phone account.
        /// Purpose is one of <c>"register"</c>, <c>"login"</c>, <c>"unbind"</c>.
        /// </summary>
        [Obsolete("Use SendCodeAsync(account, purpose, captchaId, captcha) (POST /api/v1/auth/send-code).")]
        public Task<ApiResponse> SendSmsCodeAsync(string phone, string purpose, string captchaId, string captcha)
        {
            return SendCodeAsync(phone, purpose, captchaId, captcha);
        }

        /// <summary>
        /// [Deprecated] Email verification code = <see cref="SendCodeAsync"/> with the email account.
        /// Purpose is one of <c>"register"</c>, <c>"login"</c>, <c>"unbind"</c>.
        /// </summary>
        [Obsolete("Use SendCodeAsync(account, purpose, captchaId, captcha) (POST /api/v1/auth/send-code).")]
        public Task<ApiResponse> SendEmailCodeAsync(string email, string purpose, string captchaId, string captcha)
        {
            return SendCodeAsync(email, purpose, captchaId, captcha);
        }

        /// <summary>
        /// Unified registration: phone or email + code, optional password (both
        /// account types). Client token required.
        /// </summary>
        public async Task<ApiResponse> RegisterAsync(string account, string code, string password, string deviceId = null, string deviceName = null)
        {
            // Password is always included, even when null, unlike LoginAsync, which omits blank
            // values.
            var body = new Dictionary<string, object>
            {
                { "account", account },
                { "code", code },
                { "password", password },
            };
            FillDevice(body, deviceId, deviceName);

            var response = await SendWithClientTokenAsync(
                HttpMethod.Post,
                "/api/v1/auth/register",
                SignedBody(body)).ConfigureAwait(false);
            ApplyLoginResponse(response, notifySession: true);
            return response;
        }

        /// <summary>
        /// Unified login. <c>mode</c> is <c>"code"</c> (phone+code or email+code) or
        /// <c>"password"</c> (phone or email + password). Captcha is required only
        /// after repeated password failures (<c>CAPTCHA_REQUIRED</c>/<c>CAPTCHA_INVALID</c>).
        /// </summary>
        public async Task<ApiResponse> LoginAsync(string mode, string account, string password = null, string code = null, string captchaId = null, string captcha = null, string deviceId = null, string deviceName = null)
        {
            // mode and account are always sent; password, code and captcha fields only when
            // non-blank.
            var body = new Dictionary<string, object>
            {
                { "mode", mode },
                { "account", account },
            };
            if (!string.IsNullOrWhiteSpace(password))
            {
                body["password"] = password;
            }
            if (!string.IsNullOrWhiteSpace(code))
            {
                body["code"] = code;
            }
            if (!string.IsNullOrWhiteSpace(captchaId))
            {
                body["captchaId"] = captchaId;
            }
            if (!string.IsNullOrWhiteSpace(captcha))
            {
                body["captcha"] = captcha;
            }
            FillDevice(body, deviceId, deviceName);

            var response = await SendWithClientTokenAsync(
                HttpMethod.Post,
                "/api/v1/auth/login",
                SignedBody(body)).ConfigureAwait(false);
            ApplyLoginResponse(response, notifySession: true);
            return response;
        }

        /// <summary>Account self-service: reset password using phone/email verification code.</summary>
        public async Task<ApiResponse> ResetPasswordAsync(string account, string code, string newPassword)
        {
            // Client-token request only; the session is not changed by a reset.
            return await SendWithClientTokenAsync(
                HttpMethod.Post,
                "/api/v1/auth/reset-password",
                SignedBody(new Dictionary<string, object>
                {
                    { "account", account },
                    { "code", code },
                    { "newPassword", newPassword },
                })).ConfigureAwait(false);
        }

        /// <summary>
        /// [Deprecated] Unified registration accepting email and code.
        /// Equivalent to <see cref="RegisterAsync"/>; <c>code</c> is required.
        /// </summary>
        [Obsolete("Use RegisterAsync(account, code, password). Email registration is now code-based (no activation flow).")]
        public Task<ApiResponse> RegisterWithEmailAsync(string email, string password, string code = null)
        {
            // A blank code returns a local 400 error, so no request is made.
            if (string.IsNullOrWhiteSpace(code))
            {
                return Task.FromResult(ParameterError(
                    "INVALID_PARAMETERS",
                    "Verification code is required. Use RegisterAsync(account, code, password) with code from SendCodeAsync(account, \"register\", ...)."));
            }
            return RegisterAsync(email, code, password);
        }

        /// <summary>[Deprecated] Unified registration: phone + SMS code + optional password.</summary>
        [Obsolete("Use RegisterAsync(account, code, password).")]
        public Task<ApiResponse> RegisterWithPhoneAsync(string phone, string smsCode, string password = null)
        {
            return RegisterAsync(phone, smsCode, password);
        }

        /// <summary>[Deprecated] Unified login: phone + SMS code.</summary>
        [Obsolete("Use LoginAsync(\"code\", account, null, code, ...).")]
        public Task<ApiResponse> LoginWithPhoneAsync(string phone, string smsCode)
        {
            return LoginAsync("code", phone, null, smsCode);
        }

        /// <summary>[Deprecated] Unified login: email + password.</summary>
        [Obsolete("Use LoginAsync(\"password\", account, password, null, captchaId, captcha). Captcha is only required by the server after repeated password failures (CAPTCHA_REQUIRED).")]
        public Task<ApiResponse> LoginWithEmailAsync(string email, string password, string captchaId = null, string captcha = null)
        {
            return LoginAsync("password", email, password, null, captchaId, captcha);
        }

        /// <summary>[Deprecated] Email reset-password flow.</summary>
        [Obsolete("Use ResetPasswordAsync(account, code, newPassword).")]
        public Task<ApiResponse> ResetPasswordByEmailAsync(string email, string emailCode, string newPassword)
        {
            return ResetPasswordAsync(email, emailCode, newPassword);
        }

        /// <summary>[Deprecated] Phone reset-password flow.</summary>
        [Obsolete("Use ResetPasswordAsync(account, code, newPassword).")]
        public Task<ApiResponse> ResetPasswordByPhoneAsync(string phone, string smsCode, string newPassword)
        {
            return ResetPasswordAsync(phone, smsCode, newPassword);
        }

        /// <summary>
        /// Bind a phone or email to the currently signed-in account (JWT required).
        /// On success the session is refreshed and listeners are notified.
        /// </summary>
        public async Task<ApiResponse> BindAsync(string account, string code, string password = null)
        {
            // Password is added only when non-blank; client metadata is sent, but device fields
            // are not.
            var body = new Dictionary<string, object>
            {
                { "account", account },
                { "code", code },
            };
            if (!string.IsNullOrWhiteSpace(password))
            {
                body["password"] = password;
            }
            FillClientMeta(body);
            var response = await SendWithUserAuthAsync(HttpMethod.Post, "/api/v1/auth/bind", body).ConfigureAwait(false);
            // Pick up the updated session, then tell listeners the signed-in
            // identity changed.
            if (response != null && response.IsSuccessStatusCode)
            {
                // The refresh result is not checked. If the server rejects the refresh, the
                // session is cleared and an Expired event fires before this Login event, which
                // then carries a null user id.
                await RefreshAsync().ConfigureAwait(false);
                NotifySessionChanged(SessionChangeKind.Login, _session.UserId, _session.IsAnonymous);
            }
            return response;
        }

        /// <summary>
        /// Unbind a phone or email from the current account (JWT required).
        /// <c>type</c> is <c>phone</c> or <c>email</c>; code verification required.
        /// </summary>
        public Task<ApiResponse> UnbindAsync(string type, string code)
        {
            // Only the server is updated; the cached session keeps its phone and email fields.
            return SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/unbind",
                new Dictionary<string, object>
                {
                    { "type", type },
                    { "code", code },
                });
        }

        /// <summary>Send the one-time verification code for permanently deleting the current account.</summary>
        public Task<ApiResponse> SendDeleteAccountCodeAsync(string type)
        {
            return SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/delete-account-code",
                new Dictionary<string, object>
                {
                    { "type", type },
                });
        }

        /// <summary>Permanently delete the current logged-in account.</summary>
        public async Task<ApiResponse> DeleteAccountAsync(string type, string code)
        {
            // Computed before the request because a successful deletion clears the session, which
            // would hide whether one existed.
            var hadSession = !string.IsNullOrWhiteSpace(_session.AccessToken)
                || !string.IsNullOrWhiteSpace(_session.UserId);
            var response = await SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/delete-account",
                new Dictionary<string, object>
                {
                    { "type", type },
                    { "code", code },
                }).ConfigureAwait(false);
            if (response != null && response.IsSuccessStatusCode)
            {
                // Cleared only on success; a failed deletion keeps the local session.
                _session.Clear(_storePath);
                if (hadSession)
                {
                    NotifySessionChanged(SessionChangeKind.Logout, null, false);
                }
            }
            return response;
        }

        /// <summary>
        /// Upgrade the signed-in anonymous account to a formal phone/email account.
        /// </summary>
        public async Task<ApiResponse> UpgradeAsync(string account, string code, string password = null, string deviceId = null, string deviceName = null)
        {
            var body = new Dictionary<string, object>
            {
                { "account", account },
                { "code", code },
            };
            if (!string.IsNullOrWhiteSpace(password))
            {
                body["password"] = password;
            }
            FillDevice(body, deviceId, deviceName);

            // Sent with the user token and device fields but without the client token.
            var response = await SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/upgrade",
                body).ConfigureAwait(false);
            // Only provider, user type and the anonymous flag are updated; the tokens are kept,
            // and a missing provider keeps the old one.
            if (response.IsSuccessStatusCode && response.JsonBody != null)
            {
                _session.Provider = response.JsonBody.Value<string>("provider") ?? _session.Provider;
                _session.UserType = 2;
                _session.IsAnonymous = false;
                _session.Save(_storePath);
                NotifySessionChanged(SessionChangeKind.Login, _session.UserId, false);
            }
            return response;
        }

        /// <summary>[Deprecated] Phone upgrade without password.</summary>
        [Obsolete("Use UpgradeAsync(account, code, password).")]
        public Task<ApiResponse> UpgradeWithPhoneAsync(string phone, string smsCode)
        {
            return UpgradeAsync(phone, smsCode);
        }

        /// <summary>[Deprecated] Email upgrade with emailCode + optional password.</summary>
        [Obsolete("Use UpgradeAsync(account, code, password).")]
        public Task<ApiResponse> UpgradeWithEmailAsync(string email, string emailCode, string password = null)
        {
            return UpgradeAsync(email, emailCode, password);
        }

        /// <summary>Send merge code to target identity (single account field).</summary>
        public Task<ApiResponse> SendMergeCodeAsync(string account)
        {
            return SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/merge-code",
                new Dictionary<string, object> { { "account", account } });
        }

        /// <summary>Merge signed-in account into another account using merge code.</summary>
        public async Task<ApiResponse> MergeWithCodeAsync(string account, string mergeCode)
        {
            // On success ApplyLoginResponse replaces the session with whatever account and tokens
            // the response carries, and raises a Login event.
            var response = await SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/merge",
                new Dictionary<string, object>
                {
                    { "account", account },
                    { "mergeCode", mergeCode },
                }).ConfigureAwait(false);
            ApplyLoginResponse(response, notifySession: true);
            return response;
        }

        /// <summary>[Deprecated] Send merge code with legacy type/identity tuple.</summary>
        [Obsolete("Use SendMergeCodeAsync(account).")]
        public Task<ApiResponse> SendMergeCodeAsync(string type, string identity)
        {
            // The legacy type argument is ignored; only identity is sent, as account.
            return SendMergeCodeAsync(identity);
        }

        /// <summary>[Deprecated] Merge using legacy type/identity tuple.</summary>
        [Obsolete("Use MergeWithCodeAsync(account, mergeCode).")]
        public Task<ApiResponse> MergeWithCodeAsync(string type, string identity, string mergeCode)
        {
            return MergeWithCodeAsync(identity, mergeCode);
        }

        /// <summary>Send the one-time verification code for the current signed-in account (type must match login identity).</summary>
        public Task<ApiResponse> SendSetPasswordCodeAsync(string type)
        {
            return SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/set-password-code",
                new Dictionary<string, object>
                {
                    { "type", type },
                });
        }

        /// <summary>Set or change the signed-in account's password; <c>code</c> is the code from <see cref="SendSetPasswordCodeAsync"/>. On success the cached session is kept in sync (<c>hasPassword</c>).</summary>
        public async Task<ApiResponse> SetPasswordAsync(string password, string type, string code)
        {
            var body = new Dictionary<string, object>
            {
                { "password", password },
                { "type", type },
                { "code", code },
            };
            var response = await SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/set-password",
                body).ConfigureAwait(false);
            // Only hasPassword changes locally; other session fields are left as they were.
            if (response != null && response.IsSuccessStatusCode)
            {
                _session.HasPassword = true;
                _session.Save(_storePath);
            }
            return response;
        }

        /// <summary>Refresh the current user access token using the saved refresh token.</summary>
        public async Task<ApiResponse> RefreshAsync()
        {
            // Without a stored refresh token, a bodyless refresh request is sent and its response
            // is returned without touching the session.
            var refreshToken = _session.RefreshToken;
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return await _client.SendRequestAsync(
                    HttpMethod.Post,
                    "/api/v1/auth/refresh").ConfigureAwait(false);
            }

            var response = await _client.SendRequestAsync(
                HttpMethod.Post,
                "/api/v1/auth/refresh",
                body: new Dictionary<string, object> { { "refreshToken", refreshToken } }).ConfigureAwait(false);
            // Refresh rejected on the server (401/403): drop the stored
            // session and tell listeners it expired.
            if (response != null && (response.StatusCode == 401 || response.StatusCode == 403))
            {
                _session.Clear(_storePath);
                NotifySessionChanged(SessionChangeKind.Expired, null, false);
            }
            else
            {
                // Any other status reaches ApplyLoginResponse, which ignores failures, so a 5xx or
                // offline error keeps the current session. No Login event is raised here.
                ApplyLoginResponse(response);
            }
            return response;
        }

        /// <summary>Logout the current user and clear local auth cache.</summary>
        public async Task<ApiResponse> LogoutAsync()
        {
            // Read before the session is cleared, so a Logout event fires only when there was
            // something to clear.
            var hadSession = !string.IsNullOrWhiteSpace(_session.AccessToken)
                || !string.IsNullOrWhiteSpace(_session.UserId);
            ApiResponse response;
            var accessToken = _session.AccessToken;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                // Without an access token the logout request goes out with no bearer token and no
                // device header.
                response = await _client.SendRequestAsync(HttpMethod.Post, "/api/v1/auth/logout").ConfigureAwait(false);
            }
            else
            {
                response = await _client.SendRequestAsync(
                    HttpMethod.Post,
                    "/api/v1/auth/logout",
                    body: null,
                    bearerToken: accessToken,
                    attachAccessToken: false,
                    headers: DeviceHeader()).ConfigureAwait(false);
            }

            // The local session is cleared whatever the server answered, so logout succeeds
            // locally even when the request fails.
            _session.Clear(_storePath);
            if (hadSession)
            {
                NotifySessionChanged(SessionChangeKind.Logout, null, false);
            }

            return response;
        }

        /// <summary>Fetch the current user profile.</summary>
        public Task<ApiResponse> GetMeAsync()
        {
            return SendWithUserAuthAsync(
                HttpMethod.Get,
                "/api/v1/auth/me",
                null);
        }

        /// <summary>
        /// Fetch the current user's profile (user JWT required).
        /// Always <c>GET /api/v1/auth/me</c>.
        /// </summary>
        public async Task<UserMeInfo> GetMeInfoAsync()
        {
            // Null for a failed request; a successful body goes to UserMeInfo.FromJson.
            var response = await SendWithUserAuthAsync(HttpMethod.Get, "/api/v1/auth/me", null).ConfigureAwait(false);
            if (response == null || !response.IsSuccessStatusCode)
            {
                return null;
            }
            return UserMeInfo.FromJson(response.JsonBody);
        }

        /// <summary>
        /// [Deprecated] Profile view endpoint was consolidated to <c>GET /api/v1/auth/me</c>.
        /// Use <see cref="GetMeAsync"/> or <see cref="GetMeInfoAsync"/>.
        /// </summary>
        [Obsolete("Use GetMeAsync() or GetMeInfoAsync().")]
        public Task<ApiResponse> MeAsync()
        {
            return GetMeAsync();
        }

        /// <summary>
        /// Rename the signed-in user and return the updated profile.
        /// </summary>
        public Task<ApiResponse> UpdateProfileAsync(string nickname)
        {
            // PATCH is built from its name; a null nickname is sent as an empty string.
            return SendWithUserAuthAsync(
                new HttpMethod("PATCH"),
                "/api/v1/auth/profile",
                new Dictionary<string, object>
                {
                    { "nickname", nickname ?? string.Empty },
                });
        }

        /// <summary>
        /// Persist the SDK's automatically resolved language for this user.
        /// Also sent automatically during app/user authentication.
        /// </summary>
        public Task<ApiResponse> UpdateLocaleAsync(string locale = null)
        {
            // A blank locale falls back to the SDK's API language code, and any other value is
            // trimmed.
            var normalized = string.IsNullOrWhiteSpace(locale) ? ErrorText.ApiLanguageCode : locale.Trim();
            return SendWithUserAuthAsync(
                HttpMethod.Put,
                "/api/v1/auth/locale",
                new Dictionary<string, object> { { "locale", normalized } });
        }

        /// <summary>
        /// Upload an avatar as an image data URL.
        /// </summary>
        public Task<ApiResponse> UploadAvatarAsync(string avatarDataUrl)
        {
            // A null data URL is sent as an empty string.
            return SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/auth/avatar",
                new Dictionary<string, object>
                {
                    { "avatar", avatarDataUrl ?? string.Empty },
                });
        }

        /// <summary>Clear the avatar.</summary>
        public Task<ApiResponse> DeleteAvatarAsync()
        {
            return SendWithUserAuthAsync(HttpMethod.Delete, "/api/v1/auth/avatar", null);
        }

        /// <summary>List the signed-in user's server orders.</summary>
        public Task<ApiResponse> MyOrdersAsync(int page = 1, int pageSize = 50)
        {
            // Page and page size are raised to at least 1, so page 0 becomes 1; there is no upper
            // bound.
            var path = "/api/v1/orders/mine?page=" + Math.Max(1, page)
                + "&pageSize=" + Math.Max(1, pageSize);
            return SendWithUserAuthAsync(HttpMethod.Get, path, null);
        }

        /// <summary>List wallet ledger entries, optionally filtered by type.</summary>
        public Task<ApiResponse> MyWalletAsync(int page = 1, int pageSize = 50, string type = null)
        {
            // Same clamping as MyOrdersAsync; type is trimmed and escaped only when non-blank.
            var path = "/api/v1/wallet/mine?page=" + Math.Max(1, page)
                + "&pageSize=" + Math.Max(1, pageSize);
            if (!string.IsNullOrWhiteSpace(type))
            {
                path += "&type=" + Uri.EscapeDataString(type.Trim());
            }
            return SendWithUserAuthAsync(HttpMethod.Get, path, null);
        }

        /// <summary>Create one end-user wallet refund request.</summary>
        public Task<ApiResponse> RequestWalletRefundAsync(int amountCents)
        {
            // The amount is sent as given, with no local range check.
            return SendWithUserAuthAsync(
                HttpMethod.Post,
                "/api/v1/wallet/refund-requests",
                new Dictionary<string, object> { { "amountCents", amountCents } });
        }

        /// <summary>Send a raw user-authenticated request, refreshing once on 401.</summary>
        public Task<ApiResponse> SendAuthorizedAsync(HttpMethod method, string path, object body = null)
        {
            return SendWithUserAuthAsync(method, path, body);
        }

        /// <summary>List notices addressed to the signed-in user.</summary>
        public Task<ApiResponse> GetUserNoticesAsync(int page = 1, int pageSize = 50)
        {
            var path = "/api/v1/notices?page=" + Math.Max(1, page)
                + "&pageSize=" + Math.Max(1, pageSize);
            return SendWithUserAuthAsync(HttpMethod.Get, path, null);
        }

        /// <summary>Mark the signed-in user's notices as read. Omit <paramref name="noticeIds"/> to mark every unread notice.</summary>
        public Task<ApiResponse> MarkUserNoticesReadAsync(IEnumerable<string> noticeIds = null)
        {
            // Blank ids are filtered out. If none remain, or the argument is null, an empty object
            // is sent; for example ["", " "] sends an empty body.
            var ids = noticeIds == null ? null : noticeIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            object body = ids != null && ids.Count > 0
                ? new Dictionary<string, object> { { "noticeIds", ids } }
                : new Dictionary<string, object>();
            return SendWithUserAuthAsync(HttpMethod.Post, "/api/v1/notices/read", body);
        }

        /// <summary>Return the signed-in user's notice summary.</summary>
        public Task<ApiResponse> GetNoticeSummaryAsync()
        {
            return SendWithUserAuthAsync(HttpMethod.Get, "/api/v1/notices/summary", null);
        }

        /// <summary>Rename a device linked to the current account.</summary>
        public Task<ApiResponse> RenameDeviceAsync(string deviceId, string deviceName)
        {
            return SendWithUserAuthAsync(
                new HttpMethod("PATCH"),
                "/api/v1/auth/devices/" + Uri.EscapeDataString(deviceId ?? string.Empty),
                new Dictionary<string, object>
                {
                    { "deviceName", deviceName },
                });
        }

        /// <summary>Remove another linked device from the current account.</summary>
        public Task<ApiResponse> RemoveDeviceAsync(string deviceId, string currentDeviceId = null)
        {
            // currentDeviceId goes into the query only when the client has no DeviceId of its own;
            // otherwise SendWithUserAuthAsync already sends DeviceId in the device header.
            var path = "/api/v1/auth/devices/" + Uri.EscapeDataString(deviceId ?? string.Empty);
            if (string.IsNullOrWhiteSpace(DeviceId) && !string.IsNullOrWhiteSpace(currentDeviceId))
            {
                path += "?currentDeviceId=" + Uri.EscapeDataString(currentDeviceId.Trim());
            }
            return SendWithUserAuthAsync(HttpMethod.Delete, path, null);
        }

        /// <summary>
        /// Wraps caller-supplied JSON as a 200 response, so it has to meet the same userId and
        /// userAccessToken requirements as a server login; null is ignored.
        /// </summary>
        public void ApplyExternalLogin(JObject loginJson)
        {
            if (loginJson == null)
            {
                return;
            }
            ApplyLoginResponse(new ApiResponse(200, JsonConvert.SerializeObject(loginJson), loginJson), notifySession: true);
        }

        /// <summary>
        /// The base is BuyPageUrl when set, else BaseUrl plus "/buy", and "/login?" is appended in
        /// both cases. For example, a base B gives B/buy/login?appId=...&amp;sessionToken=.... In
        /// upgrade mode the current access token is put in the query.
        /// </summary>
        public string BuildLoginPageUrl(
            ElsaZaConfig config,
            string sessionToken,
            string providers,
            bool upgradeMode,
            string returnType,
            string scheme = null)
        {
            // With no config at all the base starts empty, giving the relative "/buy/login?...".
            var baseUrl = config != null && !string.IsNullOrWhiteSpace(config.BuyPageUrl)
                ? config.BuyPageUrl
                : (config?.BaseUrl ?? string.Empty) + "/buy";
            var parts = new List<string>
            {
                "appId=" + Uri.EscapeDataString(AppId),
                "sessionToken=" + Uri.EscapeDataString(sessionToken ?? string.Empty),
            };
            if (!string.IsNullOrWhiteSpace(providers))
            {
                parts.Add("providers=" + Uri.EscapeDataString(providers));
            }
            if (upgradeMode)
            {
                parts.Add("mode=upgrade");
                if (!string.IsNullOrWhiteSpace(_session.AccessToken))
                {
                    parts.Add("userToken=" + Uri.EscapeDataString(_session.AccessToken));
                }
            }
            if (!string.IsNullOrWhiteSpace(returnType))
            {
                parts.Add("returnType=" + Uri.EscapeDataString(returnType));
            }
            if (!string.IsNullOrWhiteSpace(scheme))
            {
                parts.Add("scheme=" + Uri.EscapeDataString(scheme));
            }
            // Language is always added; appName is added only when the normalized display name is
            // non-empty.
            parts.Add("lang=" + Uri.EscapeDataString(ErrorText.WebLanguageCode));
            var appName = ElsaZaClient.NormalizeAppDisplayName(config?.AppDisplayName);
            if (appName.Length > 0)
            {
                parts.Add("appName=" + Uri.EscapeDataString(appName));
            }
            return baseUrl + "/login?" + string.Join("&", parts.ToArray());
        }

    }
}
