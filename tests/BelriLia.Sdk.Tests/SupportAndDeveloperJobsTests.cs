/*
 * Integration tests that run the client against the shared test server from Harness, imported
 * statically. The Harness members Client, Anonymous, TempDir, Server and Png are used throughout.
 * They cover contacting the developer, message threads and images, log and problem-report uploads,
 * developer login and app management, orders, refunds and licences, statistics and finance.
 * Several tests sign in anonymously first, because user calls fail with 401 or return null before
 * that. Developer calls need LoginDeveloperAsync to store a token in Config.AccessToken. The
 * server keeps its records across tests, so assertions read the last matching entry or filter by
 * id. Steps collects progress values for ProblemReports.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static BelriLia.Sdk.Tests.Harness;

namespace BelriLia.Sdk.Tests
{
    /// <summary>Support and the developer console.</summary>
    public class SupportAndDeveloperJobsTests
    {
        [Fact]
        public async Task ContactDeveloper()
        {
            using (var client = Client())
            {
                // Before any sign-in, the call comes back as status 401 rather than throwing.
                Assert.Equal(401, (await client.ContactDeveloperAsync("me@example.com", "hi")).StatusCode);
                AuthClient auth = await Anonymous(client);
                // The email and content are trimmed before sending. The server stores the content
                // with the signed-in user id and the app id.
                Assert.Equal(200, (await client.ContactDeveloperAsync(" me@example.com ", " It crashes ")).StatusCode);
                // Contacts accumulate on the shared server, so the newest one belongs to this
                // call.
                JObject contact = Server.Contacts.Last();
                Assert.Equal(auth.UserId, (string)contact["userId"]);
                Assert.Equal("It crashes", (string)contact["content"]);
                Assert.Equal(client.Config.AppId, (string)contact["appId"]);
            }
        }

        [Fact]
        public async Task Messages()
        {
            using (var client = Client())
            {
                // Without a signed-in user there is no session to build a URL from, so the result
                // is null.
                Assert.Null(await client.BuildMessageUrlAsync());
                AuthClient auth = await Anonymous(client);
                string url = await client.BuildMessageUrlAsync();
                // The URL carries the app id, user id and a fresh session token that starts with
                // ms_.
                Assert.StartsWith(Server.Url + "/buy/message/?appId=" + client.Config.AppId + "&uid=" + auth.UserId + "&sessionToken=ms_", url);

                string session = (string)(await client.CreateMessageSessionAsync()).JsonBody["sessionToken"];
                // The attachment has a .bin name and a null type, yet the server records
                // image/png, so the type is found from the bytes. The content arrives trimmed.
                JObject sent = (await client.SendMessageAsync(session, "  Hello  ", new[] { new MessageImageUpload("shot.bin", null, Png) })).JsonBody;
                Assert.Equal("Hello", (string)sent["content"]);
                Assert.Equal("image/png", (string)sent["images"][0]["mimeType"]);

                JArray thread = (JArray)(await client.GetMessageThreadAsync(session)).JsonBody["messages"];
                string messageId = (string)thread.Single()["messageId"];
                // Marking as read makes the next thread fetch report the message read.
                Assert.Equal(200, (await client.MarkMessageReadAsync(session, messageId)).StatusCode);
                Assert.True((bool)((JArray)(await client.GetMessageThreadAsync(session)).JsonBody["messages"])[0]["read"]);
                // A blank message id returns null instead of a response.
                Assert.Null(await client.MarkMessageReadAsync(session, " "));

                string imageId = (string)sent["images"][0]["imageId"];
                Assert.Equal(Png, await client.GetMessageImageBytesAsync(session, imageId));
                // A session token that did not create the image gets null back.
                Assert.Null(await client.GetMessageImageBytesAsync("ms_other", imageId));
                // A full URL with app id, uid and session token in its query downloads the same
                // bytes.
                Assert.Equal(Png, await client.DownloadBytesAsync(Server.Url + (string)sent["images"][0]["url"] + "?appId=" + client.Config.AppId + "&uid=" + auth.UserId + "&sessionToken=" + session));
                // A relative path with no auth parameters yields null.
                Assert.Null(await client.DownloadBytesAsync("api/v1/messages/images/" + imageId));
            }
        }

        [Fact]
        public async Task LogUploads()
        {
            string logs = TempDir();
            // An empty log folder gives NO_LOGS_TO_UPLOAD even before sign-in.
            using (var quiet = Client(c => c.LogDirectory = TempDir()))
            {
                Assert.Equal("NO_LOGS_TO_UPLOAD", (await quiet.UploadLogsAsync("manual", progress: null)).Error.ServerError);
            }
            using (var client = Client(c => { c.EnableFileLog = true; c.LogDirectory = logs; }))
            {
                AuthClient auth = await Anonymous(client);
                // Raw text is uploaded as a file with the given upload type and file name. The
                // server holds the exact UTF-8 bytes.
                ApiResult text = await client.UploadLogsAsync("line one\nline two", "feedback", "notes.txt");
                Assert.True(text.Success);
                JObject textUpload = Server.Uploads.Last();
                Assert.Equal("line one\nline two", Encoding.UTF8.GetString(Server.UploadData((string)textUpload["uploadId"])));
                Assert.Equal("feedback", (string)textUpload["uploadType"]);
                Assert.Equal(auth.UserId, (string)textUpload["userId"]);

                // A crash log is placed where the client reads crash logs, so the automatic upload
                // bundles it.
                Directory.CreateDirectory(client.CrashLogDirectory);
                File.WriteAllText(Path.Combine(client.CrashLogDirectory, "crash-1.log"), "boom");
                client.LogChannel.I("test", "before upload");
                // The auto upload sends a zip. The crash log folder is emptied after a successful
                // upload.
                Assert.True((await client.UploadLogsAsync("auto", progress: null)).Success);
                JObject zip = Server.Uploads.Last();
                Assert.EndsWith(".zip", (string)zip["fileName"]);
                Assert.Empty(Directory.GetFiles(client.CrashLogDirectory));

                string small = Path.Combine(logs, "small.txt");
                File.WriteAllText(small, "tiny");
                Assert.True((await client.UploadLogFileAsync(small)).Success);
                // A four-byte file goes up in one piece rather than chunked.
                Assert.False((bool)Server.Uploads.Last()["chunked"]);
                // A path that does not exist fails with MISSING_FILE.
                Assert.Equal("MISSING_FILE", (await client.UploadLogFileAsync(Path.Combine(logs, "none.txt"))).Error.ServerError);
            }
        }

        [Fact]
        public async Task ProblemReports()
        {
            using (var client = Client())
            {
                string file = Path.Combine(TempDir(), "screen.png");
                File.WriteAllBytes(file, Png);
                var steps = new System.Collections.Generic.List<int>();
                // With no sign-in the report is filed under DeviceId. The email is trimmed.
                // Progress is reported at 5, 20 and 100 through the synchronous Steps recorder.
                ApiResult report = await client.ReportProblemAsync("editor", "SAVE_FAILED", "cannot save", new JObject { ["doc"] = 7 }, file, " me@example.com ", progress: new Steps(steps));
                Assert.True(report.Success);
                JObject held = Server.ProblemReports.Single(r => (string)r["reportId"] == (string)report.Response.JsonBody["reportId"]);
                Assert.Equal(client.DeviceId, (string)held["userId"]);
                Assert.Equal("me@example.com", (string)held["contactEmail"]);
                Assert.Equal(Png.Length, (long)held["files"].Single()["size"]);
                Assert.Equal(new[] { 5, 20, 100 }, steps);

                // Module and code may be null when no file is attached.
                Assert.True((await client.ReportProblemAsync(null, null, "no attachment")).Success);
                // A missing attachment path fails with MISSING_FILE.
                Assert.Equal("MISSING_FILE", (await client.ReportProblemAsync("m", "C", "d", filePath: file + ".gone")).Error.ServerError);
            }
        }

        [Fact]
        public async Task DeveloperLoginAndApps()
        {
            using (var client = Client())
            {
                // Developer endpoints return 401 until a developer token is stored.
                Assert.Equal(401, (await client.ListAppsAsync()).StatusCode);
                Assert.Equal(401, (await client.LoginDeveloperAsync("dev@example.com", "wrong")).StatusCode);
                // A failed login leaves AccessToken unset.
                Assert.Null(client.Config.AccessToken);
                Assert.Equal(200, (await client.LoginDeveloperAsync("dev@example.com", "dev-password")).StatusCode);
                // A successful login stores a token starting with dev_ in Config.AccessToken,
                // which the later calls use.
                Assert.StartsWith("dev_", client.Config.AccessToken);

                string appId = (string)(await client.CreateAppAsync("Notes", "a notes app")).JsonBody["appId"];
                Assert.Contains(appId, ((JArray)(await client.ListAppsAsync()).JsonBody["items"]).Select(a => (string)a["appId"]));
                Assert.Equal("DISABLED", (string)(await client.DisableAppAsync(appId)).JsonBody["status"]);
                Assert.Equal("ACTIVE", (string)(await client.EnableAppAsync(appId)).JsonBody["status"]);
                // An unknown status value is refused with 400.
                Assert.Equal(400, (await client.UpdateAppStatusAsync(appId, "GONE")).StatusCode);
                JObject payment = (JObject)(await client.UpdatePaymentWxAsync(appId, "mch", "key", "https://example.com/wx")).JsonBody["payment"];
                // The merchant key is masked as *** in the response.
                Assert.Equal("***", (string)payment["wxpay"]["mchKey"]);
                await client.UpdatePaymentAlipayAsync(appId, "ali", "private", "https://example.com/ali");
                // After WeChat and Alipay are set, the standard pay info lists mock, wxpay and
                // alipay in that order.
                Assert.Equal(new[] { "mock", "wxpay", "alipay" }, (await client.GetAppPayInfoAsync(appId, "standard")).JsonBody["payChannels"].Values<string>());
            }
        }

        [Fact]
        public async Task OrdersRefundsLicences()
        {
            using (var client = Client())
            {
                string appId = client.Config.AppId;
                AuthClient auth = await Anonymous(client);
                string id = (string)(await client.CreateOrderWithUserAsync(auth, "pro_lifetime", "mock", "pc")).JsonBody["orderId"];
                await client.MockPaidAsync(id);
                // The developer login comes after the user order, because the listing, licence and
                // refund calls need a developer token.
                await client.LoginDeveloperAsync("dev@example.com", "dev-password");

                Assert.Equal(id, (string)(await client.ListOrdersAsync(appId, "PAID")).JsonBody["items"].Single()["orderId"]);
                // The pro_lifetime plan is 4990 cents.
                Assert.Equal(4990, (int)(await client.GetOrderDetailAsync(id)).JsonBody["amountCents"]);
                JObject licence = (JObject)(await client.ListLicensesAsync(appId, auth.UserId)).JsonBody["items"].Single();
                Assert.Equal("ACTIVE", (string)licence["status"]);
                Assert.Equal("REVOKED", (string)(await client.RevokeLicenseAsync((string)licence["licenseId"])).JsonBody["status"]);
                // After the revoke, no active licence is left for the app.
                Assert.Equal(0, (int)(await client.ListLicensesAsync(appId, status: "ACTIVE")).JsonBody["total"]);

                Assert.Equal("REFUNDED", (string)(await client.RefundOrderAsync(id, "duplicate")).JsonBody["status"]);
                // Refunding the same order twice gives 409.
                Assert.Equal(409, (await client.RefundOrderAsync(id, "again")).StatusCode);
                Assert.Equal("duplicate", (string)(await client.ListRefundsAsync(appId)).JsonBody["items"].Single()["reason"]);
                // The refunded order no longer counts among PAID orders.
                Assert.Equal(0, (int)(await client.ListOrdersAsync(appId, "PAID")).JsonBody["total"]);
            }
        }

        [Fact]
        public async Task StatisticsAndFinance()
        {
            using (var client = Client())
            {
                string appId = client.Config.AppId;
                AuthClient auth = await Anonymous(client);
                foreach (string plan in new[] { "pro_monthly", "pro_lifetime", "pro_lifetime" })
                {
                    string id = (string)(await client.CreateOrderWithUserAsync(auth, plan, "mock", "pc")).JsonBody["orderId"];
                    await client.MockPaidAsync(id);
                }
                string refunded = (string)(await client.CreateOrderWithUserAsync(auth, "pro_monthly", "mock", "pc")).JsonBody["orderId"];
                await client.MockPaidAsync(refunded);
                await client.MockRefundedAsync(refunded);
                await client.LoginDeveloperAsync("dev@example.com", "dev-password");
                // Orders are dated in UTC, so today is taken in UTC.
                string today = System.DateTime.UtcNow.ToString("yyyy-MM-dd");

                JObject overview = (await client.StatsOverviewAsync(appId, today, today)).JsonBody;
                // The paid orders are 990 + 4990 + 4990 + 990 = 11960 cents. Revenue leaves out
                // the refunded 990, which gives 10970.
                Assert.Equal(10970, (int)overview["revenueCents"]);
                Assert.Equal(990, (int)overview["refundedCents"]);
                // A range with no orders gives zero.
                Assert.Equal(0, (int)(await client.StatsOverviewAsync(appId, "2000-01-01", "2000-12-31")).JsonBody["orders"]);
                Assert.Equal(10970, (int)(await client.StatsRevenueAsync(appId)).JsonBody["days"].Single()["cents"]);
                // All four orders share one user.
                Assert.Equal(1, (int)(await client.StatsUsersAsync(appId)).JsonBody["payingUsers"]);
                // The two lifetime orders give 2 × 4990 = 9980.
                Assert.Equal(9980, (int)(await client.StatsPlansAsync(appId)).JsonBody["items"].Single(p => (string)p["lookupKey"] == "pro_lifetime")["revenueCents"]);
                // All four orders went through the single mock channel.
                Assert.Equal(4, (int)(await client.StatsChannelsAsync(appId)).JsonBody["items"].Single()["orders"]);
                // The summary takes no app id and the server is shared, so only a lower bound
                // holds.
                Assert.True((int)(await client.StatsSummaryAsync()).JsonBody["revenueCents"] >= 10970);
                // The export has five lines after trimming, for the four orders.
                Assert.Equal(5, (await client.StatsExportAsync(appId)).RawBody.Trim().Split('\n').Length);

                JObject finance = (await client.FinanceSummaryAsync(appId)).JsonBody;
                // Gross counts every paid amount (11960). Net subtracts the 990 refund.
                Assert.Equal(11960, (int)finance["grossCents"]);
                Assert.Equal(10970, (int)finance["netCents"]);
                // A refund appears as its own transaction with a negative amount.
                Assert.Equal(-990, (int)(await client.FinanceTransactionsAsync(appId)).JsonBody["items"].Single(t => (string)t["type"] == "refund")["amountCents"]);
                Assert.Contains(refunded + ",refund,-990", (await client.FinanceExportAsync(appId)).RawBody);
            }
        }
    }

    /// <summary>Records progress synchronously, and runs an action at each step.</summary>
    internal sealed class Steps : System.IProgress<int>
    {
        /// <summary>
        /// The list belongs to the caller, who reads it after the call finishes.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _steps;
        /// <summary>
        /// Optional hook run after each value is recorded.
        /// </summary>
        private readonly System.Action _onStep;
        public Steps(System.Collections.Generic.List<int> steps, System.Action onStep = null) { _steps = steps; _onStep = onStep; }
        /// <summary>
        /// Values are recorded on the reporting thread without being posted anywhere, so the list
        /// is complete once the awaited call returns.
        /// </summary>
        public void Report(int value) { _steps.Add(value); _onStep?.Invoke(); }
    }
}
