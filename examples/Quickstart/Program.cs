/*
 * Runs a console demo of the client against the server URL given as the first argument, or a local
 * default. Main blocks on RunAsync. RunAsync builds the config, then opens one client for the
 * whole run and bootstraps a session. It then reads the marquee ad, queues an event, checks the
 * licence and flushes events, in that order.
 */
using System;
using System.Threading.Tasks;
using BelriLia.Sdk;

namespace Quickstart
{
    /// <summary>
    /// The SDK in an app, start to finish: configure a client, start the session,
    /// show the marquee ad, send an event and check the licence.
    ///   mono Quickstart.exe http://127.0.0.1:5080
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // GetAwaiter().GetResult() blocks until RunAsync ends and rethrows its exception
            // directly rather than wrapped in an AggregateException.
            return RunAsync(args.Length > 0 ? args[0] : "http://127.0.0.1:5080").GetAwaiter().GetResult();
        }

        private static async Task<int> RunAsync(string serverUrl)
        {
            var config = new ElsaZaConfig
            {
                BaseUrl = serverUrl,
                AppId = "demo-app",
                AppSecret = "demo-secret",
                AppName = "Quickstart",
                AppVersion = "1.0.0"
            };
            // The using block disposes the client on both return paths, including the early return
            // of 1.
            using (var client = new ElsaZaClient(config))
            {
                BootstrapResult start = await client.BootstrapSessionAsync();
                if (start.State == BootstrapState.LoggedIn && !client.IsLoggedIn)
                {
                    // The server refused the stored session while resuming it: start over.
                    start = await client.BootstrapSessionAsync();
                }
                Console.WriteLine("session: " + start.State + ", user " + (client.CurrentUserId ?? "-"));
                if (start.State == BootstrapState.ConfigError)
                {
                    Console.WriteLine("cannot reach " + serverUrl);
                    // A ConfigError state ends the run with exit code 1, before any ad, event or
                    // licence call.
                    return 1;
                }

                TextMarqueeAd ad = client.GetTextMarqueeAd();
                Console.WriteLine("marquee: " + (ad == null ? "(none)" : ad.Text + " -> " + ad.Url));

                Console.WriteLine("event queued: " + client.TriggerEvent("quickstart_opened"));

                ApiResult licence = await client.ExecuteAsync(() => client.VerifyLicenseWithUserAsync(client.Account));
                Console.WriteLine("licence: " + (licence.Success ? "valid" : ApiErrorText.Format(licence)));

                client.FlushEvents();
                // The one-second pause sits between FlushEvents and PendingEventCount, so the
                // count is read after that wait rather than immediately.
                await Task.Delay(1000);
                Console.WriteLine("events still queued: " + client.PendingEventCount());
            }
            // Exit code 0 means only that bootstrap did not report ConfigError; a failed licence
            // check still returns 0.
            return 0;
        }
    }
}
