/*
 * Keeps the client token in a one-field JSON file and reads it back. Every file and JSON error is
 * swallowed, so callers see a null token or a silent no-op instead of an exception. Load, Save and
 * Clear each take a path, normally the per-app one DefaultPath builds, so all three must be given
 * the same path to work on the same token.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Keeps the client token minted by <c>/api/v1/apps/{app_id}/client-session</c>
    /// on disk, one file per app: <c>{ "clientToken": "..." }</c>.
    /// </summary>
    internal static class ClientSessionStore
    {
        internal static string DefaultPath(string appId)
        {
            return AppDataPaths.FilePath(appId, "client-session-" + AppDataPaths.SanitizeAppId(appId) + ".json");
        }

        internal static string Load(string path)
        {
            try
            {
                // A blank path or a missing file both mean that no token is stored.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                // Malformed JSON throws into the catch; valid JSON that is not an object gives a
                // null root and so a null token.
                JObject root = JToken.Parse(File.ReadAllText(path, Encoding.UTF8)) as JObject;
                string token = root == null ? null : root.Value<string>("clientToken");
                // A blank stored token counts as absent.
                return string.IsNullOrWhiteSpace(token) ? null : token;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void Save(string token, string path)
        {
            try
            {
                // A blank token is never written and leaves any existing file as it is, so only
                // Clear removes a stored token.
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(token)) return;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                var root = new JObject { ["clientToken"] = token };
                // Overwrites any earlier token, written as UTF-8 without a byte order mark.
                File.WriteAllText(path, root.ToString(Formatting.None), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        internal static void Clear(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }
    }
}
