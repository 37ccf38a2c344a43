/*
 * Builds paths for SDK data files under a shared root, with one subdirectory per sanitized app id,
 * and moves files from the flat root into that subdirectory. FilePath prefers an existing per-app
 * file, then an existing root-level file, and otherwise returns the per-app path.
 * MigrateAppScopedFiles moves the four app-scoped names, and a move happens only when the root
 * file exists and the per-app target does not.
 */
using System;
using System.IO;
using System.Text;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Every SDK data file lives under one <see cref="Root"/> directory,
    /// partitioned into one sanitized subdirectory per client app_id:
    /// <code>
    ///   &lt;sanitized app_id&gt;\
    ///     session-resume-&lt;app_id&gt;.json
    ///     events-&lt;app_id&gt;.json
    ///     ads-&lt;app_id&gt;.json
    ///     device-owned-&lt;app_id&gt;.flag
    /// </code>
    /// The root directory reuses <see cref="DeviceIdentity.DefaultDirectory"/>.
    /// </summary>
    internal static class AppDataPaths
    {
        /// <summary>
        /// Used whenever the id is blank or sanitizes to nothing.
        /// </summary>
        internal const string DefaultAppId = "default";

        /// <summary>
        /// Re-evaluated on every access rather than cached.
        /// </summary>
        internal static string Root { get { return DeviceIdentity.DefaultDirectory(); } }

        internal static string SanitizeAppId(string appId)
        {
            // Null or whitespace-only ids fall back to DefaultAppId.
            string raw = (appId ?? string.Empty).Trim();
            if (raw.Length == 0) return DefaultAppId;
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(raw.Length);
            foreach (char ch in raw)
            {
                // Control characters are dropped, not replaced.
                if (ch < 0x20) continue;
                // Both slash kinds become '_' even on platforms whose invalid-name list omits one
                // of them.
                if (ch == '/' || ch == '\\' || Array.IndexOf(invalid, ch) >= 0) sb.Append('_');
                else sb.Append(ch);
            }
            // Strips leading and trailing dots and underscores, so "..app__" becomes "app" and
            // "___" becomes empty, which falls back to the default.
            string sanitized = sb.ToString().Trim().Trim('.', '_');
            if (sanitized.Length == 0) return DefaultAppId;
            // Ids longer than 64 characters are cut to their first 64.
            return sanitized.Length <= 64 ? sanitized : sanitized.Substring(0, 64);
        }

        internal static string AppDirectory(string appId)
        {
            return Path.Combine(Root, SanitizeAppId(appId));
        }

        /// <summary>
        /// Always gives the per-app path, with no fallback to the root.
        /// </summary>
        internal static string NewFilePath(string appId, string fileName)
        {
            return Path.Combine(AppDirectory(appId), fileName);
        }

        internal static string FilePath(string appId, string fileName)
        {
            string preferred = Path.Combine(AppDirectory(appId), fileName);
            if (File.Exists(preferred)) return preferred;
            string legacy = Path.Combine(Root, fileName);
            // When neither file exists, the per-app path is returned so new writes land there.
            return File.Exists(legacy) ? legacy : preferred;
        }

        internal static void MigrateLegacyFile(string appId, string fileName)
        {
            try
            {
                string target = Path.Combine(AppDirectory(appId), fileName);
                string legacy = Path.Combine(Root, fileName);
                // Never overwrites an existing per-app file, and does nothing when there is no
                // root file.
                if (File.Exists(target) || !File.Exists(legacy)) return;
                Directory.CreateDirectory(AppDirectory(appId));
                // Any failure is ignored, which leaves the root file in place.
                File.Move(legacy, target);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The names are built from the sanitized id, so they match what AdsCache.FileName produces
        /// for the same id.
        /// </summary>
        internal static string[] AppScopedFileNames(string appId)
        {
            string id = SanitizeAppId(appId);
            return new string[]
            {
                "session-resume-" + id + ".json",
                "events-" + id + ".json",
                "ads-" + id + ".json",
                "device-owned-" + id + ".flag"
            };
        }

        internal static void MigrateAppScopedFiles(string appId)
        {
            foreach (string fileName in AppScopedFileNames(appId)) MigrateLegacyFile(appId, fileName);
        }
    }
}
