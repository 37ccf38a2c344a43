// STAND-IN for the BelriLia backend: accounts, tokens, codes and captchas (/api/v1/auth/*).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BelriLia.StandIn
{
    public sealed partial class StandInServer
    {
        private sealed class User
        {
            public string Id, AppId;
            public int Type = 1;
            public string Provider = "anonymous";
            public string Phone, Email, Password, Nickname, Avatar, Locale, DeviceUid;
            public readonly Dictionary<string, string> Devices = new Dictionary<string, string>();
            public long WalletCents;
            public readonly List<JObject> Notices = new List<JObject>();
            public readonly List<JObject> Ledger = new List<JObject>();
        }

        private readonly Dictionary<string, User> _users = new Dictionary<string, User>();
        private readonly Dictionary<string, Tuple<string, long>> _accessTokens = new Dictionary<string, Tuple<string, long>>();
        private readonly Dictionary<string, Tuple<string, long>> _refreshTokens = new Dictionary<string, Tuple<string, long>>();
        private readonly HashSet<string> _clientTokens = new HashSet<string>();
        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _captchas = new Dictionary<string, string>();
        private readonly List<JObject> _resumeEvents = new List<JObject>();

        /// <summary>The last verification code sent to a phone or e-mail address.</summary>
        public string LastCode(string account)
        {
            lock (_gate) { string code; return _codes.TryGetValue(account ?? string.Empty, out code) ? code : null; }
        }

        public string CaptchaAnswer(string captchaId)
        {
            lock (_gate) { string answer; return _captchas.TryGetValue(captchaId ?? string.Empty, out answer) ? answer : null; }
        }

        /// <summary>Session-resume events received, in order.</summary>
        public List<JObject> ResumeEvents { get { lock (_gate) { return _resumeEvents.ToList(); } } }

        /// <summary>Lets every access token expire now (and every refresh token too, when asked).</summary>
        public void ExpireTokens(bool refreshTokensToo)
        {
            lock (_gate)
            {
                foreach (string key in _accessTokens.Keys.ToList()) _accessTokens[key] = Tuple.Create(_accessTokens[key].Item1, 0L);
                if (refreshTokensToo) _refreshTokens.Clear();
            }
        }

        /// <summary>Forgets every client token, as after a server-side revocation.</summary>
        public void RevokeClientTokens()
        {
            lock (_gate) { _clientTokens.Clear(); }
        }

        private void MapAuth()
        {
            const string A = "/api/v1/auth/";
            Map("POST", "/api/v1/apps/(?<app>[^/]+)/client-session", r =>
            {
                string token = "ct_" + NewId();
                _clientTokens.Add(token);
                return new JObject { ["clientToken"] = token, ["appId"] = r["app"] };
            });
            Map("GET", A + "captcha", r =>
            {
                string id = "cap_" + NewId(), answer = RandomDigits(4);
                _captchas[id] = answer;
                Console.WriteLine("[stand-in] captcha " + id + " shows: " + answer);
                string svg = "<svg xmlns='http://www.w3.org/2000/svg' width='120' height='40'><text x='10' y='28' font-size='24'>" + answer + "</text></svg>";
                return new JObject { ["captchaId"] = id, ["image"] = "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg)) };
            });
            Map("POST", A + "session", r =>
            {
                RequireClient(r, true);
                return new JObject { ["sessionToken"] = "ls_" + NewId(), ["expiresIn"] = 600 };
            });
            Map("POST", A + "anonymous", r =>
            {
                RequireClient(r, true);
                string deviceId = Need(r.Str("deviceId"), "deviceId");
                User user = NewUser();
                return Login(user, r, deviceId);
            });
            Map("POST", A + "device", r =>
            {
                RequireClient(r, true);
                string uid = Need(r.Str("uid"), "uid");
                User user = _users.Values.FirstOrDefault(u => u.DeviceUid == uid && u.AppId == r.Str("appId")) ?? NewUser();
                user.AppId = r.Str("appId");
                user.DeviceUid = uid;
                if (user.Type == 1) user.Provider = "device";
                return Login(user, r, uid);
            });
            Map("POST", A + "send-code", r =>
            {
                RequireClient(r, true);
                string account = Need(r.Str("account"), "account"), purpose = r.Str("purpose");
                string answer;
                if (!_captchas.TryGetValue(r.Str("captchaId") ?? string.Empty, out answer) || answer != r.Str("captcha"))
                {
                    throw new StandInError(400, "CAPTCHA_INVALID");
                }
                _captchas.Remove(r.Str("captchaId"));
                User owner = FindByAccount(account);
                if (purpose == "register" && owner != null) throw new StandInError(409, "ACCOUNT_EXISTS");
                if (purpose == "login" && owner == null) throw new StandInError(404, "USER_NOT_FOUND");
                return SendCode(account, purpose);
            });
            Map("POST", A + "register", r =>
            {
                RequireClient(r, true);
                string account = Need(r.Str("account"), "account");
                CheckCode(account, r.Str("code"));
                if (FindByAccount(account) != null) throw new StandInError(409, "ACCOUNT_EXISTS");
                User user = NewUser();
                SetIdentity(user, account);
                user.Password = string.IsNullOrEmpty(r.Str("password")) ? null : r.Str("password");
                return Login(user, r, r.Str("deviceId"));
            });
            Map("POST", A + "login", r =>
            {
                RequireClient(r, true);
                string account = Need(r.Str("account"), "account");
                User user = FindByAccount(account);
                if (r.Str("mode") == "code")
                {
                    CheckCode(account, r.Str("code"));
                    if (user == null) throw new StandInError(404, "USER_NOT_FOUND");
                }
                else if (user == null || user.Password == null || user.Password != r.Str("password"))
                {
                    throw new StandInError(400, "INVALID_CREDENTIALS");
                }
                user.Provider = account.Contains("@") ? "email" : "phone";
                return Login(user, r, r.Str("deviceId"));
            });
            Map("POST", A + "reset-password", r =>
            {
                RequireClient(r, true);
                string account = Need(r.Str("account"), "account");
                CheckCode(account, r.Str("code"));
                User user = FindByAccount(account);
                if (user == null) throw new StandInError(404, "USER_NOT_FOUND");
                user.Password = Need(r.Str("newPassword"), "newPassword");
                return Ok();
            });
            Map("POST", A + "refresh", r =>
            {
                Tuple<string, long> entry;
                string token = r.Str("refreshToken") ?? string.Empty;
                if (!_refreshTokens.TryGetValue(token, out entry) || entry.Item2 < NowMs() || !_users.ContainsKey(entry.Item1))
                {
                    throw new StandInError(401, "INVALID_REFRESH_TOKEN");
                }
                _refreshTokens.Remove(token);
                return Login(_users[entry.Item1], r, null);
            });
            Map("POST", A + "logout", r =>
            {
                Tuple<string, long> entry;
                if (r.Bearer != null && _accessTokens.TryGetValue(r.Bearer, out entry))
                {
                    RevokeTokensOf(entry.Item1);
                }
                return Ok();
            });
            Map("POST", A + "bind", r =>
            {
                User user = RequireUser(r);
                string account = Need(r.Str("account"), "account");
                CheckCode(account, r.Str("code"));
                if (FindByAccount(account) != null) throw new StandInError(409, "ACCOUNT_EXISTS");
                SetIdentity(user, account);
                if (!string.IsNullOrEmpty(r.Str("password"))) user.Password = r.Str("password");
                return Ok(new JObject { ["userId"] = user.Id, ["provider"] = user.Provider });
            });
            Map("POST", A + "unbind", r =>
            {
                User user = RequireUser(r);
                string type = r.Str("type");
                CheckCode(IdentityOf(user, type), r.Str("code"));
                if (type == "phone") user.Phone = null; else user.Email = null;
                return Ok(new JObject { ["type"] = type });
            });
            Map("POST", A + "(?<what>set-password|delete-account)-code", r =>
            {
                User user = RequireUser(r);
                return SendCode(IdentityOf(user, r.Str("type")), r["what"]);
            });
            Map("POST", A + "set-password", r =>
            {
                User user = RequireUser(r);
                CheckCode(IdentityOf(user, r.Str("type")), r.Str("code"));
                user.Password = Need(r.Str("password"), "password");
                return Ok(new JObject { ["hasPassword"] = true });
            });
            Map("POST", A + "delete-account", r =>
            {
                User user = RequireUser(r);
                CheckCode(IdentityOf(user, r.Str("type")), r.Str("code"));
                RevokeTokensOf(user.Id);
                _users.Remove(user.Id);
                return Ok(new JObject { ["deleted"] = user.Id });
            });
            Map("POST", A + "upgrade", r =>
            {
                User user = RequireUser(r);
                string account = Need(r.Str("account"), "account");
                if (user.Type == 2) throw new StandInError(409, "ALREADY_FORMAL");
                CheckCode(account, r.Str("code"));
                if (FindByAccount(account) != null) throw new StandInError(409, "ACCOUNT_EXISTS");
                SetIdentity(user, account);
                if (!string.IsNullOrEmpty(r.Str("password"))) user.Password = r.Str("password");
                return new JObject { ["userId"] = user.Id, ["provider"] = user.Provider, ["userType"] = user.Type };
            });
            Map("POST", A + "merge-code", r =>
            {
                RequireUser(r);
                string account = Need(r.Str("account"), "account");
                if (FindByAccount(account) == null) throw new StandInError(404, "USER_NOT_FOUND");
                return SendCode(account, "merge");
            });
            Map("POST", A + "merge", r =>
            {
                User user = RequireUser(r);
                string account = Need(r.Str("account"), "account");
                CheckCode(account, r.Str("mergeCode"));
                User target = FindByAccount(account);
                if (target == null || target == user) throw new StandInError(404, "USER_NOT_FOUND");
                foreach (var device in user.Devices) target.Devices[device.Key] = device.Value;
                target.WalletCents += user.WalletCents;
                RevokeTokensOf(user.Id);
                _users.Remove(user.Id);
                return Login(target, r, null);
            });
            Map("GET", A + "me", r => Me(RequireUser(r)));
            Map("PATCH", A + "profile", r =>
            {
                User user = RequireUser(r);
                user.Nickname = Need(r.Str("nickname"), "nickname");
                return Me(user);
            });
            Map("PUT", A + "locale", r =>
            {
                User user = RequireUser(r);
                user.Locale = Need(r.Str("locale"), "locale");
                return Ok(new JObject { ["locale"] = user.Locale });
            });
            Map("POST", A + "avatar", r =>
            {
                User user = RequireUser(r);
                string avatar = r.Str("avatar") ?? string.Empty;
                if (!avatar.StartsWith("data:image/", StringComparison.Ordinal)) throw new StandInError(400, "INVALID_AVATAR");
                user.Avatar = avatar;
                return Ok(new JObject { ["avatarUrl"] = Url + "/avatars/" + user.Id });
            });
            Map("DELETE", A + "avatar", r =>
            {
                RequireUser(r).Avatar = null;
                return Ok();
            });
            Map("PATCH", A + "devices/(?<id>[^/]+)", r =>
            {
                User user = RequireUser(r);
                if (!user.Devices.ContainsKey(r["id"])) throw new StandInError(404, "DEVICE_NOT_FOUND");
                user.Devices[r["id"]] = Need(r.Str("deviceName"), "deviceName");
                return Ok(new JObject { ["deviceId"] = r["id"], ["deviceName"] = user.Devices[r["id"]] });
            });
            Map("DELETE", A + "devices/(?<id>[^/]+)", r =>
            {
                User user = RequireUser(r);
                string current = r.Raw.Headers["X-Device-Id"] ?? r.Query["currentDeviceId"];
                if (r["id"] == current) throw new StandInError(400, "CANNOT_REMOVE_CURRENT_DEVICE");
                if (!user.Devices.Remove(r["id"])) throw new StandInError(404, "DEVICE_NOT_FOUND");
                return Ok(new JObject { ["removed"] = r["id"] });
            });
            Map("POST", A + "session-resume", r =>
            {
                User user = RequireUser(r);
                _resumeEvents.Add(new JObject { ["userId"] = user.Id, ["deviceId"] = r.Str("deviceId") });
                return Ok(new JObject { ["userId"] = user.Id });
            });
            Map("POST", A + "session-resume/batch", r =>
            {
                RequireUser(r);
                JArray events = r.Body["events"] as JArray ?? new JArray();
                foreach (JObject ev in events.OfType<JObject>()) _resumeEvents.Add(ev);
                return Ok(new JObject { ["accepted"] = events.Count });
            });
            Map("POST", A + "buy-session", r =>
            {
                RequireClient(r, true);
                User user = RequireUser(r);
                return new JObject { ["sessionToken"] = "bs_" + NewId(), ["userId"] = user.Id, ["expiresIn"] = 600 };
            });
        }

        private User NewUser()
        {
            var user = new User { Id = "u_" + NewId() };
            _users[user.Id] = user;
            return user;
        }

        private User FindByAccount(string account)
        {
            return _users.Values.FirstOrDefault(u => string.Equals(u.Phone, account, StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.Email, account, StringComparison.OrdinalIgnoreCase));
        }

        private static void SetIdentity(User user, string account)
        {
            if (account.Contains("@")) user.Email = account; else user.Phone = account;
            user.Type = 2;
            user.Provider = account.Contains("@") ? "email" : "phone";
        }

        private static string IdentityOf(User user, string type)
        {
            string value = type == "phone" ? user.Phone : type == "email" ? user.Email : null;
            if (value == null) throw new StandInError(400, "IDENTITY_NOT_BOUND", "no " + type + " bound to this account");
            return value;
        }

        private JObject SendCode(string account, string purpose)
        {
            string code = RandomDigits(6);
            _codes[account] = code;
            Deliver(account, "your BelriLia " + (purpose ?? "verification") + " code is " + code);
            return Ok(new JObject { ["expiresIn"] = 300 });
        }

        private void CheckCode(string account, string code)
        {
            string expected;
            if (string.IsNullOrEmpty(code) || !_codes.TryGetValue(account ?? string.Empty, out expected) || expected != code)
            {
                throw new StandInError(400, "INVALID_CODE");
            }
            _codes.Remove(account);
        }

        private JObject Login(User user, Req r, string deviceId)
        {
            if (!string.IsNullOrWhiteSpace(deviceId)) user.Devices[deviceId] = r.Str("deviceName") ?? deviceId;
            string access = "at_" + NewId(), refresh = "rt_" + NewId();
            _accessTokens[access] = Tuple.Create(user.Id, NowMs() + _settings.AccessTokenTtlSec * 1000L);
            _refreshTokens[refresh] = Tuple.Create(user.Id, NowMs() + _settings.RefreshTokenTtlSec * 1000L);
            return new JObject
            {
                ["userId"] = user.Id,
                ["userAccessToken"] = access,
                ["userRefreshToken"] = refresh,
                ["userType"] = user.Type,
                ["provider"] = user.Provider,
                ["phone"] = user.Phone,
                ["email"] = user.Email,
                ["hasPassword"] = user.Password != null,
                ["accessTokenExpiresIn"] = _settings.AccessTokenTtlSec,
                ["refreshTokenExpiresIn"] = _settings.RefreshTokenTtlSec,
                ["deviceId"] = deviceId
            };
        }

        private JObject Me(User user)
        {
            var identities = new JArray();
            if (user.Phone != null) identities.Add(new JObject { ["provider"] = "phone", ["account"] = user.Phone });
            if (user.Email != null) identities.Add(new JObject { ["provider"] = "email", ["account"] = user.Email });
            return new JObject
            {
                ["userId"] = user.Id,
                ["userType"] = user.Type,
                ["nickname"] = user.Nickname,
                ["avatar"] = user.Avatar,
                ["locale"] = user.Locale,
                ["hasPassword"] = user.Password != null,
                ["identities"] = identities,
                ["devices"] = new JArray(user.Devices.Select(d => new JObject { ["deviceId"] = d.Key, ["deviceName"] = d.Value }))
            };
        }

        private void RevokeTokensOf(string userId)
        {
            foreach (var key in _accessTokens.Where(t => t.Value.Item1 == userId).Select(t => t.Key).ToList()) _accessTokens.Remove(key);
            foreach (var key in _refreshTokens.Where(t => t.Value.Item1 == userId).Select(t => t.Key).ToList()) _refreshTokens.Remove(key);
        }

        /// <summary>The user of the request's bearer token; 401 when it is missing, unknown or expired.</summary>
        private User RequireUser(Req r)
        {
            User user = UserOrNull(r);
            if (user == null) throw new StandInError(401, r.Bearer == null ? "MISSING_USER_TOKEN" : "INVALID_USER_TOKEN");
            return user;
        }

        private User UserOrNull(Req r)
        {
            Tuple<string, long> entry;
            if (r.Bearer == null || !_accessTokens.TryGetValue(r.Bearer, out entry)) return null;
            if (entry.Item2 < NowMs()) throw new StandInError(401, "TOKEN_EXPIRED");
            User user;
            return _users.TryGetValue(entry.Item1, out user) ? user : null;
        }

        private void RequireClient(Req r, bool required)
        {
            string token = r.Raw.Headers["X-Client-Token"];
            if (string.IsNullOrEmpty(token))
            {
                if (required) throw new StandInError(401, "MISSING_CLIENT_TOKEN");
                return;
            }
            if (!_clientTokens.Contains(token)) throw new StandInError(401, "INVALID_CLIENT_SESSION");
        }
    }
}
