using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static BelriLia.Sdk.Tests.Harness;

#pragma warning disable 618 // the obsolete wrappers are part of the jobs

namespace BelriLia.Sdk.Tests
{
    /// <summary>Records what the client tells its session listeners.</summary>
    internal sealed class Recorder : SessionListener
    {
        /// <summary>
        /// Each callback appends one string; OnLogin appends the bool's text, so an anonymous login
        /// is recorded as "login:True" and a formal one as "login:False". The user id is not
        /// recorded.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public override void OnLogin(string userId, bool isAnonymous) { Calls.Add("login:" + isAnonymous); }
        public override void OnLogout() { Calls.Add("logout"); }
        public override void OnSessionExpired() { Calls.Add("expired"); }
    }

    /// <summary>The account, through AuthClient.</summary>
    public class AccountJobsTests
    {
        /// <summary>
        /// A client session is minted over HTTP once, written to disk, and reused by a later client
        /// built from the same config.
        /// </summary>
        [Fact]
        public async Task ClientTokenMintedOnceAndKept()
        {
            ElsaZaConfig config = Config();
            // Count(mint) tallies how many requests the server received on this method-and-path
            // line.
            string mint = "POST /api/v1/apps/" + config.AppId + "/client-session";
            using (var client = new ElsaZaClient(config))
            {
                // Building the client alone sends no mint request.
                Assert.Equal(0, Count(mint));
                await Anonymous(client);
                await client.Account.CreateLoginSessionAsync();
                Assert.Equal(1, Count(mint));
                // The minted client session is stored under the default path for this app id,
                // which is what the restarted client reads back.
                Assert.NotNull(ClientSessionStore.Load(ClientSessionStore.DefaultPath(config.AppId)));
            }
            // A second client with the same config acts as a restart: its login-session call
            // succeeds while the mint count stays at 1.
            using (var restarted = new ElsaZaClient(config))
            {
                Assert.Equal(200, (await restarted.Account.CreateLoginSessionAsync()).StatusCode);
                Assert.Equal(1, Count(mint));
            }
        }

        [Fact]
        public async Task AnonymousAndDeviceLogin()
        {
            // The device name is padded with spaces here, and it reads back trimmed to "Work PC".
            using (var client = Client(c => c.DeviceName = "  Work PC  "))
            {
                AuthClient auth = await Anonymous(client);
                Assert.True(auth.IsAnonymous);
                Assert.Equal(1, auth.UserType);
                Assert.Equal("Work PC", auth.DeviceName);
                string anonymousId = auth.UserId;

                // Device registration moves the client to a user id different from the anonymous
                // one, and a repeat registration keeps that id.
                Assert.Equal(200, (await auth.DeviceRegisterAsync()).StatusCode);
                string deviceUser = auth.UserId;
                Assert.NotEqual(anonymousId, deviceUser);
                await auth.DeviceRegisterAsync();
                Assert.Equal(deviceUser, auth.UserId);
                // LastDeviceId tracks the client's own DeviceId.
                Assert.Equal(client.DeviceId, auth.LastDeviceId);
            }
        }

        [Fact]
        public async Task CaptchaAndCodes()
        {
            using (var client = Client())
            {
                AuthClient auth = client.Account;
                string email = NewEmail();
                // The captcha body carries an id and an SVG image as a base64 data URL.
                JObject captcha = (await auth.GetCaptchaAsync()).JsonBody;
                string id = (string)captcha["captchaId"];
                Assert.StartsWith("data:image/svg+xml;base64,", (string)captcha["image"]);
                // A wrong answer fails with CAPTCHA_INVALID. The correct answer comes from
                // Server.CaptchaAnswer(id).
                Assert.Equal("CAPTCHA_INVALID", (string)(await auth.SendCodeAsync(email, "register", id, "wrong")).JsonBody["error"]);
                Assert.Equal(200, (await auth.SendEmailCodeAsync(email, "register", id, Server.CaptchaAnswer(id))).StatusCode);
                // The server records the sent code, and it is exactly six digits.
                Assert.Matches("^[0-9]{6}$", Server.LastCode(email));

                // Each later send fetches and answers a new captcha. An SMS login code for a
                // number with no account gives USER_NOT_FOUND.
                string cap2 = (string)(await auth.GetCaptchaAsync()).JsonBody["captchaId"];
                Assert.Equal("USER_NOT_FOUND", (string)(await auth.SendSmsCodeAsync("+8613800000000", "login", cap2, Server.CaptchaAnswer(cap2))).JsonBody["error"]);
                string cap3 = (string)(await auth.GetCaptchaAsync()).JsonBody["captchaId"];
                Assert.Equal(200, (await auth.SendUnbindCodeAsync(email, cap3, Server.CaptchaAnswer(cap3))).StatusCode);
            }
        }

        [Fact]
        public async Task RegisterLoginReset()
        {
            using (var client = Client())
            {
                string email = NewEmail();
                AuthClient auth = client.Account;
                // Registering without a code gives INVALID_PARAMETERS, and a malformed code gives
                // INVALID_CODE, before a valid registration succeeds.
                Assert.Equal("INVALID_PARAMETERS", (string)(await auth.RegisterWithEmailAsync(email, "pw")).JsonBody["error"]);
                Assert.Equal("INVALID_CODE", (string)(await auth.RegisterAsync(email, "000000x", "pw")).JsonBody["error"]);
                await Registered(client, email, "first-pw");
                Assert.True(auth.IsFormalAccount);
                Assert.True(auth.HasPassword);
                string userId = auth.UserId;

                // After logout, a wrong password gives INVALID_CREDENTIALS, and the right one
                // returns the same user id as before.
                await auth.LogoutAsync();
                Assert.Equal("INVALID_CREDENTIALS", (string)(await auth.LoginAsync("password", email, "nope")).JsonBody["error"]);
                Assert.Equal(200, (await auth.LoginWithEmailAsync(email, "first-pw")).StatusCode);
                Assert.Equal(userId, auth.UserId);

                // Resetting with a login-purpose code replaces the password, so the old one then
                // fails with 400. A code login still works and sets Provider to "email".
                Assert.Equal(200, (await auth.ResetPasswordByEmailAsync(email, await Code(auth, email, "login"), "second-pw")).StatusCode);
                Assert.Equal(400, (await auth.LoginAsync("password", email, "first-pw")).StatusCode);
                Assert.Equal(200, (await auth.LoginAsync("code", email, code: await Code(auth, email, "login"))).StatusCode);
                Assert.Equal("email", auth.Provider);
            }
        }

        [Fact]
        public async Task BindUnbindUpgradeMerge()
        {
            string target = NewEmail();
            using (var owner = Client())
            using (var client = Client())
            {
                // The owner client registers the merge target first, so the later merge has an
                // existing account to join.
                string targetId = (await Registered(owner, target)).UserId;
                AuthClient auth = await Anonymous(client);
                // AddSessionListener returns the listener it was given, so the cast recovers the
                // Recorder.
                var recorder = client.AddSessionListener(new Recorder()) as Recorder;

                string email = NewEmail();
                // Upgrading with a register-purpose code turns the anonymous user into a formal
                // account on the same client.
                Assert.Equal(200, (await auth.UpgradeAsync(email, await Code(auth, email, "register"))).StatusCode);
                Assert.True(auth.IsFormalAccount);
                Assert.False(client.IsAnonymous);

                // The phone suffix is Ticks % 100000000, so up to eight digits follow "+86139" and
                // each run likely gets a new number. For example, ticks ending in 12345678 give
                // "+8613912345678".
                string phone = "+86139" + System.DateTime.UtcNow.Ticks % 100000000;
                Assert.Equal(200, (await auth.BindAsync(phone, await Code(auth, phone, "register"))).StatusCode);
                // After binding, GetMeAsync lists a phone identity whose account is the bound
                // number.
                Assert.Equal(phone, (string)(await auth.GetMeAsync()).JsonBody["identities"].First(i => (string)i["provider"] == "phone")["account"]);
                Assert.Equal(200, (await auth.UnbindAsync("phone", await Code(auth, phone, "unbind"))).StatusCode);
                // After unbinding the phone, only one identity remains.
                Assert.Single((await auth.GetMeInfoAsync()).Identities);

                // The merge code is sent to the target email. Merging with it moves this client to
                // the target's user id.
                Assert.Equal(200, (await auth.SendMergeCodeAsync(target)).StatusCode);
                Assert.Equal(200, (await auth.MergeWithCodeAsync(target, Server.LastCode(target))).StatusCode);
                Assert.Equal(targetId, auth.UserId);
                // Across upgrade, bind, unbind and merge, exactly three login callbacks arrive,
                // and none is anonymous.
                Assert.Equal(new[] { "login:False", "login:False", "login:False" }, recorder.Calls);
            }
        }

        [Fact]
        public async Task Password()
        {
            using (var client = Client())
            {
                string email = NewEmail();
                string code = await Code(client.Account, email, "register");
                AuthClient auth = client.Account;
                // Registering with a null password leaves the account without one.
                await auth.RegisterAsync(email, code, null);
                Assert.False(auth.HasPassword);
                Assert.Equal(200, (await auth.SendSetPasswordCodeAsync("email")).StatusCode);
                // A wrong code fails with 400 and leaves HasPassword false. Only the code from
                // SendSetPasswordCodeAsync, read back through LastCode, sets it.
                Assert.Equal(400, (await auth.SetPasswordAsync("new-pw", "email", "bad")).StatusCode);
                Assert.False(auth.HasPassword);
                Assert.Equal(200, (await auth.SetPasswordAsync("new-pw", "email", Server.LastCode(email))).StatusCode);
                Assert.True(auth.HasPassword);
                Assert.Equal(200, (await auth.LoginAsync("password", email, "new-pw")).StatusCode);
            }
        }

        [Fact]
        public async Task DeleteAccount()
        {
            using (var client = Client())
            {
                string email = NewEmail();
                AuthClient auth = await Registered(client, email);
                var recorder = client.AddSessionListener(new Recorder()) as Recorder;
                // Asking for a deletion code on an identity that is not bound gives
                // IDENTITY_NOT_BOUND.
                Assert.Equal("IDENTITY_NOT_BOUND", (string)(await auth.SendDeleteAccountCodeAsync("phone")).JsonBody["error"]);
                Assert.Equal(200, (await auth.SendDeleteAccountCodeAsync("email")).StatusCode);
                // Deletion clears the local session, sets UserId to null, and fires a single
                // logout callback with no expiry callback. A later password login then fails with
                // 400.
                Assert.Equal(200, (await auth.DeleteAccountAsync("email", Server.LastCode(email))).StatusCode);
                Assert.False(auth.IsLoggedIn);
                Assert.Null(auth.UserId);
                Assert.Equal(new[] { "logout" }, recorder.Calls);
                Assert.Equal(400, (await auth.LoginAsync("password", email, "pw-123456")).StatusCode);
            }
        }

        [Fact]
        public async Task SessionLifecycle()
        {
            using (var client = Client())
            {
                var recorder = new Recorder();
                // AddSessionListener returns its argument. Adding the same listener a second time
                // still yields one callback per event, as the two entries at the end show.
                Assert.Same(recorder, client.AddSessionListener(recorder));
                client.AddSessionListener(recorder);
                Assert.True(client.NeedsLogin);
                AuthClient auth = await Anonymous(client);
                Assert.True(client.IsLoggedIn && client.CanRestoreSession && auth.CanRestore && !auth.NeedsLogin);
                string oldToken = auth.AccessToken;
                // A refresh replaces the access token.
                Assert.Equal(200, (await auth.RefreshAsync()).StatusCode);
                Assert.NotEqual(oldToken, auth.AccessToken);

                // Logout succeeds, leaves the client needing login, and records "logout" after the
                // anonymous "login:True".
                ApiResult logout = await client.LogoutAsync();
                Assert.True(logout.Success);
                Assert.False(client.IsLoggedIn);
                Assert.True(client.NeedsLogin);
                Assert.Equal(new[] { "login:True", "logout" }, recorder.Calls);

                // Once the listener is removed, a new anonymous login adds nothing, so the count
                // stays at 2.
                client.RemoveSessionListener(recorder);
                await Anonymous(client);
                Assert.Equal(2, recorder.Calls.Count);
            }
        }

        [Fact]
        public async Task SessionResume()
        {
            using (var client = Client())
            {
                AuthClient auth = await Anonymous(client);
                // An explicit resume echoes the user id, and the server logs a resume event
                // carrying it.
                Assert.Equal(auth.UserId, (string)(await auth.SessionResumeAsync()).JsonBody["userId"]);
                Assert.Equal(auth.UserId, (string)Server.ResumeEvents.Last()["userId"]);
                // Right after that explicit resume, the once-only notifier answers with skipped
                // set to true.
                ApiResponse once = await auth.NotifySessionResumeOnceAsync();
                Assert.True((bool)once.JsonBody["skipped"]);
            }
        }

        [Fact]
        public async Task Profile()
        {
            using (var client = Client())
            {
                string email = NewEmail();
                AuthClient auth = await Registered(client, email);
                Assert.Equal("Nick", (string)(await auth.UpdateProfileAsync("Nick")).JsonBody["nickname"]);
                // ErrorText.Language is static. Setting it to "en" makes UpdateLocaleAsync, called
                // without an argument, send "en-US".
                ErrorText.Language = "en";
                Assert.Equal("en-US", (string)(await auth.UpdateLocaleAsync()).JsonBody["locale"]);
                // A value that is not a data URL is refused with 400, while a data URL is stored
                // and read back unchanged by MeAsync.
                Assert.Equal(400, (await auth.UploadAvatarAsync("not a data url")).StatusCode);
                Assert.Equal(200, (await auth.UploadAvatarAsync("data:image/png;base64,iVBORw0KGgo=")).StatusCode);
                JObject me = (await auth.MeAsync()).JsonBody;
                Assert.Equal("en-US", (string)me["locale"]);
                Assert.Equal("data:image/png;base64,iVBORw0KGgo=", (string)me["avatar"]);
                // After deletion, the avatar field reads as null.
                Assert.Equal(200, (await auth.DeleteAvatarAsync()).StatusCode);
                Assert.Null((string)(await auth.GetMeAsync()).JsonBody["avatar"]);
                Assert.Equal("email", (await auth.GetMeInfoAsync()).Identities.Single().Provider);
                // HasBoundEmailAsync is true for the email account and false once the same client
                // switches to an anonymous login.
                Assert.True(await client.HasBoundEmailAsync());
                await Anonymous(client);
                Assert.False(await client.HasBoundEmailAsync());
            }
        }

        [Fact]
        public async Task Devices()
        {
            using (var client = Client())
            {
                string email = NewEmail();
                AuthClient auth = await Registered(client, email);
                // The login with deviceId "other-pc" adds a second device. The next login uses the
                // client's own DeviceId.
                await auth.LoginAsync("password", email, "pw-123456", deviceId: "other-pc", deviceName: "Other");
                await auth.LoginAsync("password", email, "pw-123456");
                Assert.Equal(200, (await auth.RenameDeviceAsync(client.DeviceId, "Desk")).StatusCode);
                // The device of the current session cannot be removed, but the other one can,
                // which leaves only the renamed "Desk".
                Assert.Equal("CANNOT_REMOVE_CURRENT_DEVICE", (string)(await auth.RemoveDeviceAsync(client.DeviceId)).JsonBody["error"]);
                Assert.Equal(200, (await auth.RemoveDeviceAsync("other-pc")).StatusCode);
                JArray devices = (JArray)(await auth.GetMeAsync()).JsonBody["devices"];
                Assert.Equal("Desk", (string)devices.Single()["deviceName"]);
                // Renaming a removed device gives 404.
                Assert.Equal(404, (await auth.RenameDeviceAsync("other-pc", "x")).StatusCode);
            }
        }

        [Fact]
        public async Task Notices()
        {
            using (var client = Client())
            {
                AuthClient auth = await Anonymous(client);
                // Each loop pays a mock order, which creates one notice, so two exist in total.
                for (int i = 0; i < 2; i++)
                {
                    string orderId = (string)(await client.CreateOrderWithUserAsync(auth, "pro_monthly", "mock", "pc")).JsonBody["orderId"];
                    await client.MockPaidAsync(orderId);
                }
                // The call asks for one item: total reports both notices while items holds one.
                JObject notices = (await auth.GetUserNoticesAsync(1, 1)).JsonBody;
                Assert.Equal(2, (int)notices["total"]);
                Assert.Single((JArray)notices["items"]);
                string first = (string)notices["items"][0]["noticeId"];
                // The blank id " " is not counted, so updated is 1 and one notice stays unread.
                Assert.Equal(1, (int)(await auth.MarkUserNoticesReadAsync(new[] { first, " " })).JsonBody["updated"]);
                Assert.Equal(1, (int)(await auth.GetNoticeSummaryAsync()).JsonBody["unread"]);
                // Called with no ids, it marks every notice read.
                await auth.MarkUserNoticesReadAsync();
                Assert.Equal(0, (int)(await auth.GetNoticeSummaryAsync()).JsonBody["unread"]);
            }
        }

        [Fact]
        public async Task WebLoginPage()
        {
            using (var web = Client())
            using (var client = Client(c => c.AppDisplayName = "My\u0007 App"))
            {
                // An anonymous login made by a second client supplies the body that
                // ApplyExternalLogin applies below.
                JObject login = (await web.Account.AnonymousAsync()).JsonBody;
                AuthClient auth = client.Account;
                string session = (string)(await auth.CreateLoginSessionAsync()).JsonBody["sessionToken"];
                ErrorText.Language = "zh-CN";
                // The comma in "email,phone" is encoded as %2C, and lang comes from the static
                // ErrorText.Language set just above.
                string url = auth.BuildLoginPageUrl(client.Config, session, "email,phone", false, "deeplink", "myapp");
                Assert.Equal(Server.Url + "/buy/login?appId=" + client.Config.AppId + "&sessionToken=" + session
                    + "&providers=email%2Cphone&returnType=deeplink&scheme=myapp&lang=zh-CN&appName=My%20App", url);

                var recorder = client.AddSessionListener(new Recorder()) as Recorder;
                // Applying the external login adopts the other client's user id and fires one
                // anonymous login callback.
                auth.ApplyExternalLogin(login);
                Assert.True(auth.IsLoggedIn);
                Assert.Equal(web.CurrentUserId, auth.UserId);
                Assert.Equal(new[] { "login:True" }, recorder.Calls);
                // When the upgrade argument is true, the URL carries mode=upgrade and a user
                // token.
                Assert.Contains("mode=upgrade&userToken=", auth.BuildLoginPageUrl(client.Config, session, null, true, null));
            }
        }

        [Fact]
        public async Task RawAuthorisedCall()
        {
            using (var client = Client())
            {
                // Without a session, the authorised call gets 401. With one, it returns the
                // current user and a RequestId.
                Assert.Equal(401, (await client.Account.SendAuthorizedAsync(HttpMethod.Get, "/api/v1/auth/me")).StatusCode);
                AuthClient auth = await Anonymous(client);
                ApiResponse me = await auth.SendAuthorizedAsync(HttpMethod.Get, "/api/v1/auth/me");
                Assert.Equal(auth.UserId, (string)me.JsonBody["userId"]);
                Assert.NotNull(me.RequestId);
            }
        }
    }
}
