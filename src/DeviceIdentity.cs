/*
 * Gives the machine one random id that outlives restarts: the first call writes a fresh GUID to a
 * file under the SDK data directory, and later calls read it back. A process-wide lock keeps
 * concurrent first calls from writing different ids. Fingerprint turns an id into a SHA-256 hex
 * string for sending in place of the raw id.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Stable per-machine device id, kept in the SDK's data directory
    /// (the root of every SDK data file, see <see cref="AppDataPaths"/>).
    /// </summary>
    internal static class DeviceIdentity
    {
        private const string DeviceIdFileName = "device-id";
        private static readonly object Gate = new object();

        internal static string DefaultDirectory()
        {
            // The per-user local application data folder plus a BelriLia folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelriLia");
        }

        internal static string Resolve()
        {
            // Without the lock, two threads could both find no file and each return a different
            // id.
            lock (Gate)
            {
                string path = Path.Combine(DefaultDirectory(), DeviceIdFileName);
                // If the file exists but cannot be read, a throwaway id is returned and the file
                // is left alone, so each call gives a different id until reading works again.
                try
                {
                    if (File.Exists(path))
                    {
                        string stored = File.ReadAllText(path, Encoding.UTF8).Trim();
                        // A blank file is treated as missing and gets overwritten with a new id.
                        if (!string.IsNullOrWhiteSpace(stored)) return stored;
                    }
                }
                catch (Exception) { return Guid.NewGuid().ToString("N"); }
                // The N format gives 32 hex digits with no hyphens.
                string deviceId = Guid.NewGuid().ToString("N");
                try
                {
                    Directory.CreateDirectory(DefaultDirectory());
                    // If the write fails, the id is still returned but is not kept, so the next
                    // call makes a different one.
                    File.WriteAllText(path, deviceId, new UTF8Encoding(false));
                }
                catch (Exception) { }
                return deviceId;
            }
        }

        /// <summary>One-way SHA-256 hex of the device id; null for a blank id.</summary>
        internal static string Fingerprint(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return null;
            using (SHA256 sha = SHA256.Create())
            {
                // The id is trimmed first, so " abc " and "abc" give the same fingerprint.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(deviceId.Trim()));
                var sb = new StringBuilder(hash.Length * 2);
                // x2 gives two lowercase hex digits per byte, so the 32-byte hash becomes a
                // 64-character string.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
