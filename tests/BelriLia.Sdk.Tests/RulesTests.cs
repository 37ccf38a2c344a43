/*
 * Unit tests that need no server for the SDK's rule helpers: language normalisation and message
 * lookup, error descriptions, message content and image checks, folder-name sanitising,
 * login-method parsing, path redaction, legal URLs and the local event cache. ErrorText.Language
 * and ApiErrorText.ServerBaseUrl are static and shared, so the assembly disables parallel test
 * runs. Each test sets the language it needs, and Dispose puts the starting language back after
 * every test.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelriLia.Sdk.Tests
{
    /// <summary>Rules the jobs rest on that need no server.</summary>
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this captures the language as it stood
        /// before that test ran.
        /// </summary>
        private readonly string _language = ErrorText.Language;

        public void Dispose()
        {
            // Restores the static language so a test that changed it cannot change the results of
            // later tests.
            ErrorText.Language = _language;
        }

        [Fact]
        public void ErrorTextNormalisesLanguagesAndFallsBack()
        {
            // Regional variants fold onto the supported set, underscores included: zh_TW maps to
            // zh-HK, zh-Hans-CN to zh-CN and es-AR to es-MX.
            Assert.Equal("zh-HK", ErrorText.NormalizeLanguage("zh_TW"));
            Assert.Equal("zh-CN", ErrorText.NormalizeLanguage("zh-Hans-CN"));
            Assert.Equal("es-MX", ErrorText.NormalizeLanguage("es-AR"));
            // An unknown tag and null both fall back to en.
            Assert.Equal("en", ErrorText.NormalizeLanguage("xx-YY"));
            Assert.Equal("en", ErrorText.NormalizeLanguage(null));

            ErrorText.Language = "en-GB";
            // The code sent to the API differs from the UI language: en-GB is reported as en-US.
            Assert.Equal("en-US", ErrorText.ApiLanguageCode);
            Assert.Equal("Upload cancelled.", ErrorText.T("err.upload_cancelled"));
            // A key with no entry comes back as the key itself rather than null.
            Assert.Equal("no.such.key", ErrorText.T("no.such.key"));
            Assert.Contains("api.example.com", ErrorText.T("err.network_error_with_host", "api.example.com"));
            // The server code is trimmed and matched without regard to case, so " unauthorized "
            // finds the same text as UNAUTHORIZED.
            Assert.Equal(ErrorText.T("err.unauthorized"), ErrorText.ServerErrorText(" unauthorized "));
            // Null for an unknown code lets callers fall back to another text source.
            Assert.Null(ErrorText.ServerErrorText("NOT_A_KNOWN_CODE"));

            ErrorText.Language = "ja";
            Assert.Equal("アップロードがキャンセルされました。", ErrorText.T("err.upload_cancelled"));
            Assert.False(ErrorText.IsRightToLeft);
            // The web language code for ja is en, which is not the UI language.
            Assert.Equal("en", ErrorText.WebLanguageCode);

            ErrorText.Language = "th-TH";
            Assert.Equal("ยกเลิกการอัปโหลดแล้ว", ErrorText.T("err.upload_cancelled"));
            ErrorText.Language = "fil";
            Assert.Equal("Kinansela ang pag-upload.", ErrorText.T("err.upload_cancelled"));

            ErrorText.Language = "he";
            // Hebrew has no text for this key, so the English text is used, yet the layout still
            // reports right-to-left.
            Assert.Equal("Upload cancelled.", ErrorText.T("err.upload_cancelled"));
            Assert.True(ErrorText.IsRightToLeft);
        }

        [Fact]
        public void StoreCodesMapToTheirTexts()
        {
            ErrorText.Language = "en";
            // Store codes are matched without regard to case. STORE_CONTEXT_FAILED maps to the
            // purchase-failed text, not the unavailable one.
            Assert.Equal(ErrorText.T("err.microsoft_store_elevated"), ErrorText.StoreUnavailableText("store_elevated"));
            Assert.Equal(ErrorText.T("err.microsoft_store_unavailable"), ErrorText.StoreUnavailableText("STORE_UNSUPPORTED_OS"));
            Assert.Equal(ErrorText.T("err.microsoft_store_dependency_missing"), ErrorText.StoreUnavailableText("STORE_DEPENDENCY_MISSING"));
            Assert.Equal(ErrorText.T("err.microsoft_store_purchase_failed"), ErrorText.StoreUnavailableText("STORE_CONTEXT_FAILED"));
        }

        [Fact]
        public void DescribePrefersServerCodeThenMessageThenStatus()
        {
            ErrorText.Language = "en";
            // ServerBaseUrl is static, so it is cleared first to get the plain network-error text.
            ApiErrorText.ServerBaseUrl = null;
            // A known server code wins over both the status and the message.
            Assert.Equal(ErrorText.T("err.unauthorized"), ApiErrorText.Describe("UNAUTHORIZED", 400, "whatever"));
            // Status 0 counts as a network failure, whatever the message says.
            Assert.Equal(ErrorText.T("err.network_error"), ApiErrorText.Describe(null, 0, "socket closed"));
            // An unknown code with a message returns the trimmed message itself.
            Assert.Equal("Coupon expired", ApiErrorText.Describe("COUPON_EXPIRED", 400, " Coupon expired "));
            // With no code, status 404 gives the user-not-found text. The message NOT_FOUND is not
            // shown as-is.
            Assert.Equal(ErrorText.T("err.user_not_found"), ApiErrorText.Describe(null, 404, "NOT_FOUND"));
            // A JSON body in the message is ignored, and status 429 decides the text.
            Assert.Equal(ErrorText.T("err.send_code_rate_limited"), ApiErrorText.Describe(null, 429, "{\"error\":1}"));
            Assert.Equal(ErrorText.T("err.network_error"), ApiErrorText.Describe(null, 502, ""));
            // An unlisted status with no message ends at the invalid-parameters text.
            Assert.Equal(ErrorText.T("err.invalid_parameters"), ApiErrorText.Describe(null, 418, null));
            ApiErrorText.ServerBaseUrl = "http://api.example.com";
            // Once a base URL is set, the network-error text includes it.
            Assert.Contains("http://api.example.com", ApiErrorText.Describe(null, 0, null));
        }

        [Fact]
        public void MessageRulesCheckTextAndImages()
        {
            ErrorText.Language = "en";
            // These bytes are what the assertions below expect to be recognised as image/png,
            // whatever name and type are declared.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            Assert.Equal("hi", MessageRules.PrepareContent("  hi "));
            // Content that is blank after trimming is rejected with the content-required text.
            Assert.Equal(ErrorText.T("message.content_required"), Assert.Throws<MessageUploadException>(() => MessageRules.PrepareContent("  ")).Message);
            // 201 characters is over the length limit, so the limit is at most 200.
            Assert.Equal(ErrorText.T("err.invalid_message_content"), Assert.Throws<MessageUploadException>(() => MessageRules.PrepareContent(new string('x', 201))).Message);

            // Null entries are skipped. The type comes from the bytes, so a.bin declared as
            // octet-stream becomes image/png, and the declared image/jpg is written as image/jpeg.
            var uploads = MessageRules.BuildUploads(new[] { new MessageImageUpload("a.bin", "application/octet-stream", png), null, new MessageImageUpload("b", "image/jpg", new byte[] { 1, 2, 3, 4 }) });
            Assert.Equal(new[] { "image/png", "image/jpeg" }, uploads.Select(u => u.MimeType));

            var four = Enumerable.Range(0, 4).Select(i => new MessageImageUpload("p", "image/png", png));
            // Four images exceed the per-message limit.
            Assert.Equal(ErrorText.T("message.image_limit"), Assert.Throws<MessageUploadException>(() => MessageRules.BuildUploads(four)).Message);
            // A text type with bytes that are not an image is refused.
            Assert.Equal(ErrorText.T("message.image_rejected"), Assert.Throws<MessageUploadException>(() => MessageRules.BuildUploads(new[] { new MessageImageUpload("t.txt", "text/plain", new byte[] { 1, 2, 3, 4 }) })).Message);
            // The buffer is one byte over MaxImageBytes and starts with the same image bytes, so
            // only the size check can fail it.
            var big = new byte[MessageRules.MaxImageBytes + 1];
            png.CopyTo(big, 0);
            Assert.Throws<MessageUploadException>(() => MessageRules.BuildUploads(new[] { new MessageImageUpload("p", "image/png", big) }));
        }

        [Fact]
        public void SanitizeAppIdKeepsOneSafeFolderName()
        {
            // Blank input and input that is only dots and separators both fall back to default.
            Assert.Equal("default", AppDataPaths.SanitizeAppId("  "));
            Assert.Equal("default", AppDataPaths.SanitizeAppId("../.."));
            // Each separator becomes an underscore, which leaves one folder level.
            Assert.Equal("a_b_c", AppDataPaths.SanitizeAppId("a/b\\c"));
            // 80 characters are cut to 64.
            Assert.Equal(64, AppDataPaths.SanitizeAppId(new string('x', 80)).Length);
        }

        [Fact]
        public void AuthMethodConfigReadsLoginMethods()
        {
            // Method names are matched without regard to case, so Device counts. Unknown names
            // such as sso do not stop parsing.
            var both = AuthMethodConfig.Parse(JObject.Parse("{\"enabled\":true,\"loginMethods\":[\"anonymous\",\"Device\",\"email\",\"sso\"]}"));
            Assert.False(both.IsEmpty);
            Assert.True(both.IsEnabled(AuthMethod.Email));
            Assert.False(both.IsEnabled(AuthMethod.Phone));
            // When both device and anonymous are allowed, auto-login picks device.
            Assert.Equal(AuthMethod.Device, both.AutoLoginMethod());

            // This object has no enabled flag and still allows auto-login, so a missing flag is
            // not read as off.
            var anonymous = AuthMethodConfig.Parse(JObject.Parse("{\"loginMethods\":[\"anonymous\",\"phone\"]}"));
            Assert.Equal(AuthMethod.Anonymous, anonymous.AutoLoginMethod());

            var formalOnly = AuthMethodConfig.Parse(JObject.Parse("{\"enabled\":true,\"loginMethods\":[\"phone\"]}"));
            // Phone alone gives no automatic login method.
            Assert.False(formalOnly.ShouldAutoLogin());
            Assert.Null(formalOnly.AutoLoginMethod());

            var off = AuthMethodConfig.Parse(JObject.Parse("{\"enabled\":false,\"loginMethods\":[\"device\"]}"));
            // enabled false empties the config even though it lists device.
            Assert.True(off.IsEmpty);
            Assert.False(off.IsEnabled(AuthMethod.Device));
            // A null object parses to an empty config.
            Assert.True(AuthMethodConfig.Parse(null).IsEmpty);
        }

        [Fact]
        public void RedactPathHidesSecretsOnly()
        {
            // Only the value of user_token is replaced. page and the empty secret stay as given.
            Assert.Equal("/a?user_token=***&page=2&secret=", ElsaZaClient.RedactPath("/a?user_token=abc&page=2&secret="));
            // Parameter names are matched without regard to case.
            Assert.Equal("/a?Session_Token=***", ElsaZaClient.RedactPath("/a?Session_Token=x"));
            Assert.Equal("/a?page=1", ElsaZaClient.RedactPath("/a?page=1"));
            Assert.Equal("/a", ElsaZaClient.RedactPath("/a"));
        }

        [Fact]
        public void LegalUrlsCarryTheCurrentLanguage()
        {
            // Port 9 on loopback is used as the base address, with launch events, crash reports
            // and file logging turned off.
            var config = new ElsaZaConfig
            {
                BaseUrl = "http://127.0.0.1:9",
                AppId = "rules-legal",
                PrivacyPolicyUrl = "https://example.com/privacy?lang=fr&x=1#top",
                AutoLaunchEvent = false,
                AutoCrashReport = false,
                EnableFileLog = false
            };
            using (var client = new ElsaZaClient(config))
            {
                ErrorText.Language = "de-CH";
                // The existing lang parameter is removed and the current language is appended
                // last. x=1 and the #top fragment are kept.
                Assert.Equal("https://example.com/privacy?x=1&lang=de-CH#top", client.ResolvePrivacyPolicyUrl());
                // With no configured URL, the agreement address is built as
                // BaseUrl/AppId/user-agreement.html.
                Assert.Equal("http://127.0.0.1:9/rules-legal/user-agreement.html?lang=de-CH", client.ResolveUserAgreementUrl());
                // App config supplies the agreement URL, but the privacy URL set in ElsaZaConfig
                // keeps precedence, as checked below.
                client.ApplyAppConfig(JObject.Parse("{\"legal\":{\"userAgreementUrl\":\"https://example.com/terms\",\"privacyPolicyUrl\":\"https://example.com/ignored\"}}"));
                ErrorText.Language = "zh-TW";
                // zh-TW is normalised to zh-HK before it is added as lang.
                Assert.Equal("https://example.com/terms?lang=zh-HK", client.ResolveUserAgreementUrl());
                Assert.StartsWith("https://example.com/privacy?", client.ResolvePrivacyPolicyUrl());
            }
        }

        [Fact]
        public void EventCacheKeepsTheNewestAndDeletesById()
        {
            // A unique temp folder keeps runs apart. It is deleted at the end.
            string dir = Path.Combine(Path.GetTempPath(), "belrilia-tests-" + Guid.NewGuid().ToString("N"));
            var cache = new EventCache(Path.Combine(dir, "events-x.json"));
            // MaxEvents + 5 adds push the oldest entries out of the cache.
            for (int i = 0; i < EventCache.MaxEvents + 5; i++)
            {
                cache.Add(new EventRecord { EventId = "e" + i, EventName = "n" });
            }
            Assert.Equal(EventCache.MaxEvents, cache.Count());
            // Latest returns newest first. e204 is the last of the 205 adds, which puts MaxEvents
            // at 200 and keeps e5 to e204.
            Assert.Equal(new[] { "e204", "e203" }, cache.Latest(2).Select(r => r.EventId));
            // Of e204, e0, e5, blank and null, only e204 and e5 are still held: e0 was evicted,
            // and blank or null ids are ignored. The count is 2.
            Assert.Equal(2, cache.Delete(new[] { "e204", "e0", "e5", " ", null }));
            Assert.Equal(EventCache.MaxEvents - 2, cache.Count());
            // The cache is not removed while events remain.
            Assert.False(cache.RemoveIfEmpty());
            // Clear returns how many events it removed and deletes the file.
            Assert.Equal(EventCache.MaxEvents - 2, cache.Clear());
            Assert.False(File.Exists(cache.Path));

            cache.Add(new EventRecord { EventId = "old" });
            // Backdating the file by six days tests the age check.
            File.SetLastWriteTimeUtc(cache.Path, DateTime.UtcNow.AddDays(-6));
            // A six-day-old file is not older than 7 days, so it stays. The next line passing
            // shows StaleEventDays is at most 6.
            Assert.False(cache.DeleteIfOlderThan(7));
            Assert.True(cache.DeleteIfOlderThan(EventCache.StaleEventDays));
            Assert.Equal(0, cache.Count());
            Directory.Delete(dir, true);
        }
    }
}
