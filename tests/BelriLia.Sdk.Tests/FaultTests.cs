using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BelriLia.StandIn;
using Xunit;
using static BelriLia.Sdk.Tests.Harness;

namespace BelriLia.Sdk.Tests
{
    /// <summary>The faults the jobs rest on: expiry, client tokens, restarts, offline queues, bootstrap, routing, uploads, rules, errors.</summary>
    public class FaultTests
    {
        /// <summary>
        /// With ExpireTokens(false) the next authorized call still returns 200 and the access token
        /// changes, so the client refreshed it and retried. With ExpireTokens(true) the refresh
        /// itself is refused and the client ends the session.
        /// </summary>
        [Fact]
        public async Task Expired401IsRefreshedOnceAndRefusedRefreshExpiresTheSession()
        {
            using (var client = Client())
            {
                // The listener is registered before the anonymous login so that it sees the whole
                // sequence of session events.
                var recorder = client.AddSessionListener(new Recorder()) as Recorder;
                AuthClient auth = await Anonymous(client);
                string before = auth.AccessToken;
                Server.ExpireTokens(false);
                Assert.Equal(200, (await auth.GetMeAsync()).StatusCode);
                Assert.NotEqual(before, auth.AccessToken);

                Server.ExpireTokens(true);
                Assert.Equal("TOKEN_EXPIRED", (string)(await auth.GetMeAsync()).JsonBody["error"]);
                Assert.False(client.IsLoggedIn);
                Assert.True(client.NeedsLogin);
                // The stored session file is deleted on expiry, so a later client for this app id
                // has nothing to restore.
                Assert.False(File.Exists(AppDataPaths.FilePath(client.Config.AppId, "auth-session.json")));
                // Exactly two callbacks arrive in order: the anonymous login (flag True) and the
                // expiry. The successful refresh earlier produced none.
                Assert.Equal(new[] { "login:True", "expired" }, recorder.Calls);
            }
        }

        [Fact]
        public async Task RejectedClientTokenIsMintedAgainOnceAndRetried()
        {
            using (var client = Client())
            {
                // This counts only client-session mints for this test's app id. One revocation
                // moves the count to 2 and a second moves it to 3, so each rejected client token
                // causes one new mint and one retry.
                string mint = "POST /api/v1/apps/" + client.Config.AppId + "/client-session";
                await Anonymous(client);
                Server.RevokeClientTokens();
                Assert.Equal(200, (await client.Account.CreateLoginSessionAsync()).StatusCode);
                Assert.Equal(2, Count(mint));
                Server.RevokeClientTokens();
                Assert.Equal(200, (await client.CreateBuySessionAsync()).StatusCode);
                Assert.Equal(3, Count(mint));
            }
        }

        [Fact]
        public async Task StoredSessionSurvivesRestartAndResumeIsSentOnceOrQueued()
        {
            ElsaZaConfig config = Config();
            string userId;
            // The first client logs in anonymously and stores its session under the app id.
            // Disposing it plays the part of quitting the app.
            using (var first = new ElsaZaClient(config))
            {
                userId = (await Anonymous(first)).UserId;
            }
            // This counts the resume events the server has recorded for this user.
            Func<int> resumes = () => Server.ResumeEvents.Count(e => (string)e["userId"] == userId);

            // The app id is the same but the URL is unreachable. Bootstrap still reports LoggedIn
            // from the stored session, and no resume event reaches the server.
            ElsaZaConfig offline = Config(DeadUrl());
            offline.AppId = config.AppId;
            using (var down = new ElsaZaClient(offline))
            {
                Assert.Equal(BootstrapState.LoggedIn, (await down.BootstrapSessionAsync()).State);
            }
            Assert.Equal(0, resumes());

            using (var restarted = new ElsaZaClient(config))
            {
                // IsLoggedIn is already true before any network call, so the stored session is
                // loaded when the client is built.
                Assert.True(restarted.IsLoggedIn);
                Assert.Equal(userId, restarted.CurrentUserId);
                Assert.Equal(BootstrapState.LoggedIn, (await restarted.BootstrapSessionAsync()).State);
                Assert.Equal(2, resumes());
                // An explicit resume after bootstrap adds no event, so this client does not send
                // the resume twice.
                await restarted.Account.NotifySessionResumeOnceAsync();
                Assert.Equal(2, resumes());
            }
        }

        [Fact]
        public async Task EventsWaitOnDiskAreSentInBatchesAndA503SwitchesThemOff()
        {
            ElsaZaConfig offline = Config(DeadUrl());
            // The queue file lives in a fresh temp directory so that it outlives the first client
            // and is picked up by the second.
            offline.EventQueuePath = Path.Combine(TempDir(), "events-queue.json");
            using (var down = new ElsaZaClient(offline))
            {
                for (int i = 0; i < 12; i++)
                {
                    // TriggerEvent returns true while the server is unreachable, because the event
                    // is only queued.
                    Assert.True(down.TriggerEvent("queued_" + i));
                }
                Assert.Equal(12, down.PendingEventCount());
            }

            ElsaZaConfig online = Config();
            online.AppId = offline.AppId;
            // Sharing the app id and queue path lets the online client load the 12 events left on
            // disk.
            online.EventQueuePath = offline.EventQueuePath;
            using (var client = new ElsaZaClient(online))
            {
                // The snapshot is taken before this client sends anything, because the batch
                // counter is server-wide.
                int batches = Count("POST /api/v1/events/batch");
                await Anonymous(client);
                WaitUntil(() => client.PendingEventCount() == 0);
                Assert.Equal(12, Server.Events.Count(e => (string)e["appId"] == online.AppId));
                // At least two batch posts carry the 12 queued events, so they are not all sent in
                // one request.
                Assert.True(Count("POST /api/v1/events/batch") - batches >= 2);

                Server.EventsUnavailable = true;
                try
                {
                    // The first event is accepted, then dropped when the server answers 503,
                    // leaving the queue empty. After that TriggerEvent returns false and nothing
                    // is queued, so sending is switched off.
                    Assert.True(client.TriggerEvent("dropped"));
                    WaitUntil(() => client.PendingEventCount() == 0);
                    Assert.False(client.TriggerEvent("after_503"));
                    Assert.Equal(0, client.PendingEventCount());
                }
                finally
                {
                    // This resets shared server state so that other tests' events are accepted
                    // again.
                    Server.EventsUnavailable = false;
                }
            }
        }

        [Fact]
        public async Task BootstrapStates()
        {
            using (var down = Client(c => c.BaseUrl = DeadUrl()))
            {
                // A fresh app id has no stored session, so an unreachable server yields
                // ConfigError rather than LoggedIn.
                Assert.Equal(BootstrapState.ConfigError, (await down.BootstrapSessionAsync()).State);
            }
            using (var noAuth = new StandInServer(new StandInSettings { AuthEnabled = false }).Start())
            using (var client = Client(c => c.BaseUrl = noAuth.Url))
            {
                Assert.Equal(BootstrapState.AuthDisabled, (await client.BootstrapSessionAsync()).State);
                Assert.NotNull(client.Ads);
            }
            using (var formal = new StandInServer(new StandInSettings { LoginMethods = new[] { "phone", "email" } }).Start())
            using (var client = Client(c => c.BaseUrl = formal.Url))
            {
                // When "anonymous" is not among the login methods, bootstrap stops at
                // LoginRequired. EnsureSessionAsync then answers LOGIN_REQUIRED instead of logging
                // in.
                Assert.Equal(BootstrapState.LoginRequired, (await client.BootstrapSessionAsync()).State);
                Assert.False(client.IsLoggedIn);
                Assert.Equal("LOGIN_REQUIRED", (string)(await client.EnsureSessionAsync()).JsonBody["error"]);
            }
            using (var anonymous = new StandInServer(new StandInSettings { LoginMethods = new[] { "anonymous", "email" } }).Start())
            using (var client = Client(c => c.BaseUrl = anonymous.Url))
            {
                // When "anonymous" is offered, bootstrap logs in by itself and the provider is
                // recorded as "anonymous".
                Assert.Equal(BootstrapState.AutoLoggedIn, (await client.BootstrapSessionAsync()).State);
                Assert.True(client.IsAnonymous);
                Assert.Equal("anonymous", client.Account.Provider);
            }
        }

        [Fact]
        public async Task PurchaseRoutingFallsBackOrStaysLocal()
        {
            // Routing is on and the local market "huawei" is not in the supported list, so the
            // route must fall back.
            using (var client = Client(c => { c.PurchaseRouting = true; c.Market = "huawei"; c.PurchaseSupportedMarkets = new[] { "standard" }; }))
            {
                // The first resolve answers locally at once. A background lookup later replaces it
                // with a cached route that falls back from huawei to standard.
                Assert.Equal("local_market", client.ResolvePurchaseRoute().Reason);
                WaitUntil(() => client.ResolvePurchaseRoute().Reason == "cached");
                PurchaseRoute route = client.ResolvePurchaseRoute();
                Assert.Equal("standard", route.Market);
                Assert.Equal("huawei", route.FallbackFrom);
                Assert.Equal("huawei", route.SourceMarket);
                // This counts this app's PURCHASE_ROUTE_TARGET_UNAVAILABLE exception reports on
                // the server.
                Func<int> reports = () => Server.Exceptions.Count(e => (string)e["appId"] == client.Config.AppId && (string)e["code"] == "PURCHASE_ROUTE_TARGET_UNAVAILABLE");
                WaitUntil(() => reports() == 1);
                await client.RefreshPurchaseRouteAsync();
                // The pause gives a late second report time to arrive, so the assertion of 1 shows
                // that the refresh did not report again.
                Thread.Sleep(200);
                Assert.Equal(1, reports());
            }
            using (var client = Client(c => c.Market = "huawei"))
            {
                // With routing off, the route is still resolved to market standard with huawei as
                // its source.
                PurchaseRoute local = client.ResolvePurchaseRoute();
                Assert.Equal("standard", local.Market);
                Assert.Equal("huawei", local.SourceMarket);
                Assert.Equal("local_market", (await client.RefreshPurchaseRouteAsync()).Reason);
                // With routing off there is no country lookup at all.
                Assert.Equal(0, Count("GET /api/v1/apps/" + client.Config.AppId + "/country"));
            }
        }

        [Fact]
        public async Task ChunkedUploadResumesFromHeldChunksAndCancels()
        {
            using (var client = Client())
            {
                await Anonymous(client);
                string dir = TempDir();
                // The file is 5,242,880 + 300,000 = 5,542,880 bytes. The fixed seed makes its
                // content the same on every run.
                var data = new byte[5 * 1024 * 1024 + 300000];
                new Random(7).NextBytes(data);
                string file = Path.Combine(dir, "big.log");
                File.WriteAllBytes(file, data);
                // This counts chunk posts across all uploads. Only differences taken around one
                // call are meaningful.
                Func<int> chunks = () => Server.Requests.Count(r => r.StartsWith("POST /api/v1/logs/upload/", StringComparison.Ordinal) && r.EndsWith("/chunk", StringComparison.Ordinal));

                Server.FailChunkOnce = 3;
                // The first attempt stops with CHUNK_NOT_STORED, and chunks the server accepted
                // before that stay held.
                ApiResult failed = await client.UploadLogFileAsync(file);
                Assert.Equal("CHUNK_NOT_STORED", failed.Error.ServerError);
                int sent = chunks();
                var steps = new List<int>();
                ApiResult done = await client.UploadLogFileAsync(file, "manual", new Steps(steps));
                Assert.True(done.Success);
                Assert.Equal(3, chunks() - sent);
                // The resumed upload sends 3 chunks but reports six progress steps. The held
                // chunks are counted, and each step is the integer percentage k*100/6, for example
                // 1*100/6 = 16 and 4*100/6 = 66.
                Assert.Equal(new[] { 16, 33, 50, 66, 83, 100 }, steps);
                // The server's reassembled bytes must match the file exactly, so the held and the
                // resent chunks fit together.
                Assert.Equal(data, Server.UploadData((string)done.Response.JsonBody["uploadId"]));

                string other = Path.Combine(dir, "other.log");
                File.WriteAllBytes(other, data.Take(data.Length - 1).ToArray());
                var cts = new CancellationTokenSource();
                // cts.Cancel is passed to the progress reporter, so cancellation happens while the
                // upload is running.
                ApiResult cancelled = await client.UploadLogFileAsync(other, "manual", new Steps(new List<int>(), cts.Cancel), cts.Token);
                Assert.Equal("UPLOAD_CANCELLED", cancelled.Error.ServerError);
                Assert.Equal(ErrorText.T("err.upload_cancelled"), cancelled.Error.Message);
                // Cancelling also sends a DELETE for the server-side upload.
                Assert.Contains(Server.Requests, r => r.StartsWith("DELETE /api/v1/logs/upload/", StringComparison.Ordinal));
            }
        }

        [Fact]
        public async Task MessageRulesStopBadMessagesBeforeTheServer()
        {
            using (var client = Client())
            {
                await Anonymous(client);
                string session = (string)(await client.CreateMessageSessionAsync()).JsonBody["sessionToken"];
                // The message post count is taken after the session is created, so any later
                // increase would come from SendMessageAsync.
                int before = Count("POST /api/v1/messages");
                ErrorText.Language = "en";
                // Text that is only whitespace is refused before sending, with an English message.
                Assert.Equal("Please enter a message.", (await Assert.ThrowsAsync<MessageUploadException>(() => client.SendMessageAsync(session, "  "))).Message);
                var four = Enumerable.Repeat(new MessageImageUpload("a.png", "image/png", Png), 4);
                // Four images are over the limit and are refused before anything is uploaded.
                Assert.Equal(ErrorText.T("message.image_limit"), (await Assert.ThrowsAsync<MessageUploadException>(() => client.SendMessageAsync(session, "hi", four))).Message);
                var text = new[] { new MessageImageUpload("a.txt", "text/plain", new byte[] { 0x68, 0x65, 0x6C, 0x6C, 0x6F }) };
                // An attachment declared as text/plain is refused as an image.
                Assert.Equal(ErrorText.T("message.image_rejected"), (await Assert.ThrowsAsync<MessageUploadException>(() => client.SendMessageAsync(session, "hi", text))).Message);
                Assert.Equal(before, Count("POST /api/v1/messages"));
            }
        }

        [Fact]
        public void MicrosoftStoreTakesItsNonWindowsBranch()
        {
            ErrorText.Language = "en";
            // A blank product id is refused with STORE_PRODUCT_ID_MISSING. The non-blank case
            // below gets STORE_UNSUPPORTED_OS instead, so this run expects a host that is not
            // Windows and an unpackaged process.
            Assert.Equal("STORE_PRODUCT_ID_MISSING", Assert.Throws<StoreOperationException>(() => MicrosoftStore.RequestPurchase(" ", IntPtr.Zero)).Code);
            StoreUnavailableException error = Assert.Throws<StoreUnavailableException>(() => MicrosoftStore.RequestPurchase("9NBLGGH4R315", new IntPtr(1)));
            Assert.Equal("STORE_UNSUPPORTED_OS", error.Code);
            Assert.Equal(ErrorText.T("err.microsoft_store_unavailable"), ErrorText.StoreUnavailableText(error.Code));
            Assert.False(MicrosoftStore.IsPackaged());
            Assert.Null(MicrosoftStore.PackageOrigin());
        }

        [Fact]
        public async Task ApiResultCodesAndTextForNetwork4xxAnd5xx()
        {
            ErrorText.Language = "en";
            using (var down = Client(c => c.BaseUrl = DeadUrl()))
            {
                // An unreachable host maps to NetworkError. It is retryable, and its text includes
                // the base URL.
                ApiResult network = await down.ExecuteAsync(() => down.FetchAppConfigAsync());
                Assert.Equal(ApiErrorCode.NetworkError, network.Error.Code);
                Assert.True(network.Error.IsRetryable);
                Assert.Equal(ErrorText.T("err.network_error_with_host", down.Config.BaseUrl), ApiErrorText.Format(network));
            }
            using (var client = Client())
            {
                // Calling before any login gives 401. The text is the status code, a full-width
                // colon, and the localized message.
                ApiResult denied = await client.ExecuteAsync(() => client.ListAppsAsync());
                Assert.Equal(ApiErrorCode.Unauthorized, denied.Error.Code);
                Assert.Equal("401：" + ErrorText.T("err.unauthorized"), ApiErrorText.Format(denied));

                await Anonymous(client);
                Server.EventsUnavailable = true;
                try
                {
                    // A 503 maps to ServerError, is retryable, and is shown with the generic
                    // network error text.
                    ApiResult unavailable = await client.ExecuteAsync(() => client.Account.SendAuthorizedAsync(HttpMethod.Post, "/api/v1/events/batch", new { events = new object[0] }));
                    Assert.Equal(ApiErrorCode.ServerError, unavailable.Error.Code);
                    Assert.True(unavailable.Error.IsRetryable);
                    Assert.Equal("503：" + ErrorText.T("err.network_error"), ApiErrorText.Format(unavailable));
                }
                finally
                {
                    Server.EventsUnavailable = false;
                }
            }
        }
    }
}
