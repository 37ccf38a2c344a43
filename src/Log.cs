/*
 * Keeps one configured LogChannel per sanitized app id in a static table, and builds channels on
 * demand from that table. Config replaces an app's entry on every call. The first call that asks
 * for it also hooks the AppDomain's unhandled-exception event, so a crash is written by every
 * configured channel. ForApp does not return the stored channel but a new one, whose null
 * arguments fall back first to the stored settings and then to built-in defaults. One lock guards
 * the table and the hook flag.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelriLia.Sdk
{
    /// <summary>
    /// The app's file log: <see cref="Config"/> sets it up once per app id,
    /// <see cref="ForApp"/> hands out the <see cref="LogChannel"/> that writes it.
    /// Default directory: <c>&lt;SDK data root&gt;\&lt;app_id&gt;\logs</c>, crash files under <c>crash</c> beside the logs.
    /// </summary>
    public static class Log
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, LogChannel> Configured = new Dictionary<string, LogChannel>(StringComparer.Ordinal);
        private static bool _unhandledHooked;

        public static void Config(
            string appId,
            string appName,
            string directory,
            long maxBytes,
            int backupCount,
            string filePrefix,
            bool enabled,
            bool fileLog,
            bool crashLog,
            bool catchUnhandled)
        {
            // The enabled switch gates both outputs: enabled false turns off file and crash
            // logging whatever fileLog and crashLog say.
            var channel = new LogChannel(appId, appName, ResolveDirectory(appId, directory), maxBytes, backupCount, filePrefix, enabled && fileLog, enabled && crashLog);
            lock (Gate)
            {
                // Keyed by the sanitized id, so ids that sanitize alike share one entry, and a
                // later Config replaces an earlier one.
                Configured[AppDataPaths.SanitizeAppId(appId)] = channel;
                // The handler is attached at most once per process; later calls only update the
                // table, yet a first call without catchUnhandled does not stop a later call from
                // hooking.
                if (!catchUnhandled || _unhandledHooked)
                {
                    return;
                }
                // The flag is set under the lock, so exactly one caller goes on to attach the
                // handler after the lock is released.
                _unhandledHooked = true;
            }
            AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs args)
            {
                LogChannel[] channels;
                lock (Gate)
                {
                    // Takes a snapshot under the lock, so crash files are written without holding
                    // it, covering the channels configured by that moment.
                    channels = new List<LogChannel>(Configured.Values).ToArray();
                }
                foreach (LogChannel each in channels)
                {
                    // A crash object that is not an Exception arrives as null, and WriteCrash then
                    // writes a file holding only the header line.
                    each.WriteCrash(args.ExceptionObject as Exception);
                }
            };
        }

        /// <summary>The channel for the app; null overrides take what <see cref="Config"/> set.</summary>
        public static LogChannel ForApp(
            string appId,
            string appName,
            string directory,
            long? maxBytes,
            int? backupCount,
            string filePrefix,
            bool? crashLog,
            bool fileLog)
        {
            LogChannel configured;
            lock (Gate)
            {
                // With no entry, configured stays null and every ?. below falls through to the
                // defaults.
                Configured.TryGetValue(AppDataPaths.SanitizeAppId(appId), out configured);
            }
            // Example with no earlier Config: null maxBytes gives 5 MB, null backupCount gives 5,
            // and null crashLog takes the fileLog value; fileLog itself always comes from the
            // caller.
            return new LogChannel(
                appId,
                appName ?? configured?.AppName,
                string.IsNullOrWhiteSpace(directory) ? configured?.Directory ?? ResolveDirectory(appId, null) : directory,
                maxBytes ?? configured?.MaxBytes ?? 5 * 1024 * 1024,
                backupCount ?? configured?.BackupCount ?? 5,
                filePrefix ?? configured?.FilePrefix,
                fileLog,
                crashLog ?? configured?.CrashLog ?? fileLog);
        }

        private static string ResolveDirectory(string appId, string directory)
        {
            // By default, logs go in a logs folder inside the app's data directory.
            return string.IsNullOrWhiteSpace(directory) ? Path.Combine(AppDataPaths.AppDirectory(appId), "logs") : directory;
        }
    }
}
