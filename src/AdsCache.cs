/*
 * Keeps the last ads-config response body in a per-app JSON file, stamped with the UTC time it was
 * saved, and reads that body back. Load and Save both get their path from AppDataPaths.FilePath,
 * so a matching file in the shared root is used when the per-app one is absent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Last-good `getAdsConfig` body cache.
    ///
    ///   File shape: { "fetchedAt": "ISO UTC", "body": { ... } }
    ///
    /// Read failures / parse errors degrade silently to "no cache".
    /// </summary>
    internal static class AdsCache
    {
        internal static string FileName(string appId)
        {
            // The id is sanitized first, so "my/app" gives "ads-my_app.json".
            return "ads-" + AppDataPaths.SanitizeAppId(appId) + ".json";
        }

        internal static string DefaultPath(string appId)
        {
            return AppDataPaths.FilePath(appId, FileName(appId));
        }

        internal static JObject Load(string appId)
        {
            try
            {
                string path = DefaultPath(appId);
                // A missing file means there is no cache, so this returns null rather than
                // throwing.
                if (!File.Exists(path)) return null;
                string text = File.ReadAllText(path, Encoding.UTF8).Trim();
                if (text.Length == 0) return null;
                // The `as JObject` casts make a top-level array or scalar, or a "body" that is
                // missing or not an object, give null; invalid JSON throws and is caught below.
                JObject root = JToken.Parse(text) as JObject;
                return root == null ? null : root["body"] as JObject;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void Save(string appId, JObject raw)
        {
            // A null body returns early, so any existing cache file is kept.
            if (raw == null) return;
            try
            {
                string path = DefaultPath(appId);
                string dir = Path.GetDirectoryName(path);
                // The path may be a root-level file when no per-app file exists, in which case
                // that root file is overwritten.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                JObject wrap = new JObject
                {
                    ["fetchedAt"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    ["body"] = raw
                };
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(path, wrap.ToString(Formatting.None), new UTF8Encoding(false));
            }
            catch (Exception)
            {
                // Cache write is best-effort.
            }
        }
    }
}
