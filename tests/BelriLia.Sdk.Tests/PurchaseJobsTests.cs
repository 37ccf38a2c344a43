using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static BelriLia.Sdk.Tests.Harness;

namespace BelriLia.Sdk.Tests
{
    /// <summary>Purchases and entitlements.</summary>
    public class PurchaseJobsTests
    {
        [Fact]
        public async Task Orders()
        {
            using (var client = Client(c => c.Market = "standard"))
            {
                AuthClient auth = await Anonymous(client);
                string appId = client.Config.AppId;
                // The quote for pro_monthly is 990 cents.
                Assert.Equal(990, (int)(await client.QuoteOrderAsync(appId, "pro_monthly")).JsonBody["amountCents"]);
                Assert.Equal("PLAN_NOT_FOUND", (string)(await client.CreateOrderAsync(appId, "no_such_plan", "mock", "pc")).JsonBody["error"]);

                JObject order = (await client.CreateOrderWithUserAsync(auth, "pro_monthly", "mock", "pc")).JsonBody;
                // The poll token returned with the order is needed to read its status. A wrong
                // token gets 403.
                string id = (string)order["orderId"], poll = (string)order["pollToken"];
                Assert.Equal(auth.UserId, (string)order["userId"]);
                Assert.Equal("PENDING", (string)(await client.GetOrderStatusAsync(id, poll)).JsonBody["status"]);
                Assert.Equal(403, (await client.GetOrderStatusAsync(id, "wrong")).StatusCode);
                // A refund before payment gives 409. Once the order is paid, the refund goes
                // through and the status reads REFUNDED.
                Assert.Equal(409, (await client.MockRefundedAsync(id)).StatusCode);
                Assert.Equal("PAID", (string)(await client.MockPaidAsync(id)).JsonBody["status"]);
                Assert.Equal("REFUNDED", (string)(await client.MockRefundedAsync(id)).JsonBody["status"]);
                Assert.Equal("REFUNDED", (string)(await client.GetOrderStatusAsync(id, poll)).JsonBody["status"]);

                // An order made without a user takes the custom amount of 123 cents instead of the
                // plan's price, and its userId is JSON null.
                JObject guest = (await client.CreateOrderAsync(appId, "pro_lifetime", "mock", "pc", customAmountCents: 123)).JsonBody;
                Assert.Equal(123, (int)guest["amountCents"]);
                Assert.Equal(JTokenType.Null, guest["userId"].Type);
                Assert.Equal("CANCELLED", (string)(await client.MockCancelledAsync((string)guest["orderId"])).JsonBody["status"]);
                // The recharge call reads the token from Config, so it is copied from the
                // logged-in account. The order is then tied to that user and grants to the wallet.
                client.Config.AccessToken = client.Account.AccessToken;
                JObject recharge = (await client.CreateRechargeOrderAsync(appId, "recharge", 500, "mock")).JsonBody;
                Assert.Equal("wallet", (string)recharge["grantKind"]);
                Assert.Equal(auth.UserId, (string)recharge["userId"]);

                // Flushing and waiting for an empty queue makes sure the purchase_order_created
                // event has reached the server before it is searched.
                client.FlushEvents();
                WaitUntil(() => client.PendingEventCount() == 0);
                JObject created = Server.Events.Single(e => (string)e["eventName"] == "purchase_order_created" && (string)e["properties"]["orderId"] == (string)guest["orderId"]);
                Assert.Equal(123, (int)created["properties"]["amountCents"]);
                // The event for the guest order records the 123-cent amount and marks it as a
                // custom amount.
                Assert.True((bool)created["properties"]["customAmount"]);
            }
        }

        [Fact]
        public async Task BuyPage()
        {
            using (var client = Client(c => c.AppDisplayName = "\tMy\u0001App "))
            {
                // A buy session needs a logged-in user, so it is 401 before login.
                Assert.Equal(401, (await client.CreateBuySessionAsync()).StatusCode);
                AuthClient auth = await Anonymous(client);
                string session = (string)(await client.CreateBuySessionAsync()).JsonBody["sessionToken"];
                ErrorText.Language = "ko";
                // The tab, the control character and the trailing space are stripped from the
                // display name, leaving MyApp. The coupon " save10 " is trimmed and upper-cased to
                // SAVE10. The page language is en even though ErrorText.Language is "ko".
                Assert.Equal(Server.Url + "/buy?appId=" + client.Config.AppId + "&uid=" + auth.UserId + "&sessionToken=" + session
                    + "&lang=en&appName=MyApp&clientOs=" + ElsaZaClient.ClientOsName + "&couponCode=SAVE10", client.BuildPurchaseUrl(null, " save10 ", session));
                // Display names are cut to 64 characters, so 70 'a's become 64.
                Assert.Equal(64, ElsaZaClient.NormalizeAppDisplayName(new string('a', 70)).Length);

                JArray channels = (JArray)(await client.GetAppPayInfoAsync(client.Config.AppId, "microsoft")).JsonBody["payChannels"];
                // Pay info for market "microsoft" lists mock and microsoft_iap, in that order.
                Assert.Equal(new[] { "mock", "microsoft_iap" }, channels.Values<string>());
            }
        }

        [Fact]
        public async Task StoreReceiptsAnsweredUnpaid()
        {
            using (var client = Client())
            {
                AuthClient auth = await Anonymous(client);
                JObject order = (await client.CreateOrderWithUserAsync(auth, "pro_monthly", "mock", "pc")).JsonBody;
                string id = (string)order["orderId"];
                ApiResponse[] answers =
                {
                    await client.VerifyHuaweiAsync(id, "token", productId: "p1"),
                    await client.VerifyAppleAsync(id, "tx"),
                    await client.VerifyGoogleAsync(id, "token"),
                    await client.VerifyXiaomiAsync(id, "uid"),
                    await client.VerifyVivoAsync(id, "trade")
                };
                // For the same pending order, all five store checks answer STORE_NOT_PAID, and the
                // Huawei answer echoes the product id.
                Assert.All(answers, a => Assert.Equal("STORE_NOT_PAID", (string)a.JsonBody["error"]));
                Assert.Equal("p1", (string)answers[0].JsonBody["productId"]);
                // The failed checks leave the order PENDING.
                Assert.Equal("PENDING", (string)(await client.GetOrderStatusAsync(id, (string)order["pollToken"])).JsonBody["status"]);
                Assert.Equal(404, (await client.VerifyAppleAsync("ord_missing", "tx")).StatusCode);
            }
        }

        [Fact]
        public async Task MicrosoftStoreOffWindows()
        {
            using (var client = Client())
            {
                AuthClient auth = await Anonymous(client);
                JObject order = (await client.CreateMicrosoftOrderAsync(auth, "pro_lifetime")).JsonBody;
                Assert.Equal("microsoft_iap", (string)order["payChannel"]);
                JObject ticket = (await client.GetMicrosoftKeyTicketAsync(auth, (string)order["orderId"])).JsonBody;
                Assert.Equal(auth.UserId, (string)ticket["publisherUserId"]);
                // Verifying a Microsoft purchase with a made-up key answers 402.
                Assert.Equal(402, (await client.VerifyMicrosoftPurchaseAsync(auth, (string)order["orderId"], "key", "9NBLGGH")).StatusCode);

                Assert.False(MicrosoftStore.IsStoreAvailable());
                Assert.Equal(false, MicrosoftStore.DescribeEnvironment()["windows"]);
                // A blank ticket is refused with STORE_TICKET_MISSING before the OS check. A real
                // ticket then fails with STORE_UNSUPPORTED_OS.
                Assert.Equal("STORE_TICKET_MISSING", Assert.Throws<StoreOperationException>(() => MicrosoftStore.GetCollectionsKey(" ", "u")).Code);
                Assert.Equal("STORE_UNSUPPORTED_OS", Assert.Throws<StoreUnavailableException>(() => MicrosoftStore.GetCollectionsKey((string)ticket["serviceTicket"], auth.UserId)).Code);
                Assert.Throws<ArgumentNullException>(() => MicrosoftStore.Wait(null));
                Assert.Equal("UNKNOWN", MicrosoftStore.PurchaseStatus(null));
                // Anonymous objects with Status or ExtendedError members are enough for these
                // helpers. A Status of 2 maps to NOT_PURCHASED, a null result maps to UNKNOWN, and
                // the message comes from ExtendedError.
                Assert.Equal("NOT_PURCHASED", MicrosoftStore.PurchaseStatus(new { Status = 2 }));
                Assert.Equal("declined", MicrosoftStore.ExtendedErrorMessage(new { ExtendedError = new Exception("declined") }));
            }
        }

        [Fact]
        public async Task LicenceRefused()
        {
            using (var client = Client())
            {
                // Before login the licence check answers 401.
                Assert.Equal(401, (await client.VerifyLicenseWithUserAsync(client.Account)).StatusCode);
                AuthClient auth = await Anonymous(client);
                ApiResponse licence = await client.VerifyLicenseWithUserAsync(auth);
                Assert.Equal("LICENSE_NOT_FOUND", (string)licence.JsonBody["error"]);
                // A refused licence has no recurring info and no manage URL.
                Assert.Null(ElsaZaClient.ParseRecurringInfo(licence));
                Assert.Null(ElsaZaClient.GetRecurringManageUrl(licence));
                // Passing the user's access token together with the app id to VerifyLicenseAsync
                // gets 403.
                Assert.Equal(403, (await client.VerifyLicenseAsync(client.Config.AppId, auth.AccessToken)).StatusCode);

                var body = JObject.Parse("{\"recurring_status\":\"active\",\"recurring_manage_url\":\"https://example.com/manage\"}");
                // The response is built by hand so that the recurring fields can be parsed without
                // a server.
                var recurring = new ApiResponse(200, body.ToString(), body);
                Assert.Equal("active", ElsaZaClient.ParseRecurringInfo(recurring).Status);
                Assert.Equal("https://example.com/manage", ElsaZaClient.GetRecurringManageUrl(recurring));
            }
        }

        [Fact]
        public async Task TrialAndCredits()
        {
            using (var client = Client(c => c.Market = "standard"))
            {
                await Anonymous(client);
                JObject trial = (await client.GetTrialStatusAsync()).JsonBody;
                // A new anonymous user has no trial available, so claiming one fails with
                // TRIAL_NOT_AVAILABLE.
                Assert.False((bool)trial["available"]);
                Assert.Equal("TRIAL_NOT_AVAILABLE", (string)(await client.ClaimTrialAsync("pro_monthly")).JsonBody["error"]);
                // Consuming 2 credits with an empty balance gives INSUFFICIENT_CREDITS, while an
                // amount of 0 is refused with 400.
                Assert.Equal("INSUFFICIENT_CREDITS", (string)(await client.ConsumeCreditsAsync("export-1", 2)).JsonBody["error"]);
                Assert.Equal(400, (await client.ConsumeCreditsAsync("export-1", 0)).StatusCode);
            }
        }

        [Fact]
        public async Task Coupons()
        {
            using (var client = Client())
            {
                Assert.Equal(401, (await client.RedeemCouponAsync("abc")).StatusCode);
                await Anonymous(client);
                // The padded code " abc " reaches the server and is looked up (COUPON_NOT_FOUND).
                // A blank code is refused with 400.
                Assert.Equal("COUPON_NOT_FOUND", (string)(await client.RedeemCouponAsync(" abc ")).JsonBody["error"]);
                Assert.Equal(400, (await client.RedeemCouponAsync("  ")).StatusCode);
            }
        }

        [Fact]
        public async Task WalletAndMyOrders()
        {
            using (var client = Client())
            {
                // GetMyWalletAsync wraps the answer in an ApiResult, so before login the result
                // carries Unauthorized rather than a raw 401.
                Assert.Equal(ApiErrorCode.Unauthorized, (await client.GetMyWalletAsync()).Error.Code);
                AuthClient auth = await Anonymous(client);
                // A paid recharge order of 1000 cents funds the wallet.
                string id = (string)(await client.CreateOrderWithUserAsync(auth, "recharge", "mock", "pc", customAmountCents: 1000)).JsonBody["orderId"];
                await client.MockPaidAsync(id);
                Assert.Equal(1000, (long)(await client.GetMyWalletAsync()).Response.JsonBody["balanceCents"]);

                // A refund of 2000 is more than the 1000 balance and fails with
                // INSUFFICIENT_BALANCE.
                ApiResult tooMuch = await client.RequestWalletRefundAsync(2000);
                Assert.Equal("INSUFFICIENT_BALANCE", ApiErrorText.ServerErrorOf(tooMuch));
                Assert.True((await client.RequestWalletRefundAsync(300)).Success);
                // The second refund goes through the token in Config.
                client.Config.AccessToken = auth.AccessToken;
                Assert.Equal(200, (await client.RequestWalletRefundAsync(200, "no longer needed")).StatusCode);

                JObject wallet = (await client.GetWalletAsync()).JsonBody;
                // 1000 − 300 − 200 = 500 remain. The items list the recharge and the two refund
                // requests, oldest first.
                Assert.Equal(500, (long)wallet["balanceCents"]);
                Assert.Equal(new[] { "recharge", "refund_request", "refund_request" }, wallet["items"].Select(i => (string)i["type"]));
                // Filtering by type "recharge" leaves the single recharge item.
                Assert.Single((JArray)(await auth.MyWalletAsync(type: "recharge")).JsonBody["items"]);
                Assert.Equal(id, (string)(await client.GetMyOrdersAsync()).Response.JsonBody["items"][0]["orderId"]);
                Assert.Equal(1, (int)(await auth.MyOrdersAsync(2, 1)).JsonBody["total"]);
            }
        }
    }
}
