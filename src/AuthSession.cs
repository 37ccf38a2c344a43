/*
 * Holds a signed-in user's identity, tokens and expiry values, and persists them as JSON at a path
 * the caller supplies. Load returns an empty instance, not an error, when the path is blank, the
 * file is missing or unreadable, or its contents deserialize to null. Save and Clear swallow IO
 * errors. Clear resets every property to its default before deleting the file.
 */
using System.IO;
using Newtonsoft.Json;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Persisted session identity plus expiry timestamps so the SDK can resume
    /// after a restart.
    /// </summary>
    public sealed class AuthSession
    {
        public string UserId { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Provider { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public bool IsAnonymous { get; set; }
        public int UserType { get; set; }
        public long AccessExpiresAt { get; set; }
        public long RefreshExpiresAt { get; set; }
        /// <summary>Whether the user account has a login password set.</summary>
        public bool HasPassword { get; set; }

        public static AuthSession Load(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    // The `??` covers a file whose JSON is the literal null.
                    return JsonConvert.DeserializeObject<AuthSession>(File.ReadAllText(path)) ?? new AuthSession();
                }
            }
            catch { }
            // Reached for a blank path, a missing file, or any read or parse exception.
            return new AuthSession();
        }

        public void Save(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                string dir = Path.GetDirectoryName(path);
                // Creates the parent directory only when the path has one.
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Every public property, including both tokens, is serialized as plain JSON.
                File.WriteAllText(path, JsonConvert.SerializeObject(this));
            }
            catch { }
        }

        public void Clear(string path)
        {
            UserId = null;
            AccessToken = null;
            RefreshToken = null;
            Provider = null;
            Phone = null;
            Email = null;
            IsAnonymous = false;
            UserType = 0;
            AccessExpiresAt = 0;
            RefreshExpiresAt = 0;
            HasPassword = false;
            // The in-memory reset above stands even if the delete fails.
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
