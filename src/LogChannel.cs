/*
 * Writes one app's leveled log lines and crash reports to files, and packs them into a zip on
 * request. Each log line is appended under a lock shared by every channel in the process. Before
 * an append that would push the file past MaxBytes, the file is rolled into numbered backups.
 * Crash files are separate, one per crash, named by UTC time under the crash subdirectory. FileLog
 * and CrashLog switch the two outputs. The write paths swallow exceptions, but ZipLogs catches
 * nothing, so its file errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Writes one app's log lines to <c>&lt;prefix&gt;&lt;app_id&gt;.log</c>, rolling over at
    /// <see cref="MaxBytes"/> into <c>.1</c> … <c>.N</c> backups, and crash files into the crash directory.
    /// </summary>
    public sealed class LogChannel
    {
        /// <summary>
        /// Because this lock is static, all channels in the process share it, even those for
        /// different apps, for writes, rollovers and zipping; it does not coordinate with other
        /// processes.
        /// </summary>
        private static readonly object WriteGate = new object();

        internal string AppName { get; }
        internal string Directory { get; }
        internal long MaxBytes { get; }
        internal int BackupCount { get; }
        internal string FilePrefix { get; }
        internal bool FileLog { get; }
        internal bool CrashLog { get; }
        private readonly string _fileName;

        internal LogChannel(string appId, string appName, string directory, long maxBytes, int backupCount, string filePrefix, bool fileLog, bool crashLog)
        {
            AppName = appName;
            Directory = directory;
            // A zero or negative maximum falls back to 5 MB, and a negative backup count becomes
            // 0.
            MaxBytes = maxBytes > 0 ? maxBytes : 5 * 1024 * 1024;
            BackupCount = Math.Max(0, backupCount);
            FilePrefix = filePrefix ?? string.Empty;
            FileLog = fileLog;
            CrashLog = crashLog;
            // The name is the prefix, then the sanitized app id, then .log; with no prefix the
            // name is the id alone.
            _fileName = FilePrefix + AppDataPaths.SanitizeAppId(appId) + ".log";
        }

        public void D(string tag, string message)
        {
            Write("D", tag, message, null);
        }

        public void I(string tag, string message)
        {
            Write("I", tag, message, null);
        }

        public void W(string tag, string message)
        {
            Write("W", tag, message, null);
        }

        public void E(string tag, string message, Exception exception)
        {
            Write("E", tag, message, exception);
        }

        public string GetLogDirectory()
        {
            return Directory;
        }

        public string GetCrashDirectory()
        {
            return Path.Combine(Directory, "crash");
        }

        /// <summary>A temporary zip of the log and crash files, or null when there are none.</summary>
        public string ZipLogs()
        {
            var files = new List<string>();
            // GetFiles lists only top-level files, so crash files, which sit in a subdirectory,
            // are added by the next line and not here.
            if (System.IO.Directory.Exists(Directory)) files.AddRange(System.IO.Directory.GetFiles(Directory));
            if (System.IO.Directory.Exists(GetCrashDirectory())) files.AddRange(System.IO.Directory.GetFiles(GetCrashDirectory()));
            // Empty files are dropped, so directories holding only empty files make this return
            // null.
            files.RemoveAll(file => new FileInfo(file).Length == 0);
            if (files.Count == 0)
            {
                return null;
            }
            // A random name in the temp directory; nothing here deletes the zip afterwards, so
            // that is left to the caller.
            string archive = Path.Combine(Path.GetTempPath(), "belrilia-logs-" + Guid.NewGuid().ToString("N") + ".zip");
            // Holding the write lock means no line is appended or file rolled over by this process
            // while the copy runs.
            lock (WriteGate)
            {
                using (ZipArchive zip = new ZipArchive(File.Create(archive), ZipArchiveMode.Create))
                {
                    foreach (string file in files)
                    {
                        // Crash files go under crash/ in the zip, decided by an ordinal prefix
                        // test on the full path.
                        string entryName = (file.StartsWith(GetCrashDirectory(), StringComparison.Ordinal) ? "crash/" : string.Empty) + Path.GetFileName(file);
                        // FileShare.ReadWrite lets the copy open a file that another handle still
                        // has open for writing.
                        using (Stream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (Stream target = zip.CreateEntry(entryName).Open())
                        {
                            source.CopyTo(target);
                        }
                    }
                }
            }
            return archive;
        }

        public void DeleteCrashLogs()
        {
            try
            {
                if (!System.IO.Directory.Exists(GetCrashDirectory())) return;
                // Only crash files are deleted, and the regular logs and backups are kept; a
                // failure ends the loop and leaves the remaining files.
                foreach (string file in System.IO.Directory.GetFiles(GetCrashDirectory())) File.Delete(file);
            }
            catch (Exception) { }
        }

        internal void WriteCrash(Exception exception)
        {
            // With CrashLog off, this does nothing.
            if (!CrashLog) return;
            try
            {
                System.IO.Directory.CreateDirectory(GetCrashDirectory());
                // The name is stamped to the millisecond in UTC, so two crashes in the same
                // millisecond share one file and the later one replaces the earlier.
                string path = Path.Combine(GetCrashDirectory(), "crash-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".log");
                // The header holds the app name and the round-trip UTC time; the exception's
                // ToString follows on the next line, stack trace included.
                File.WriteAllText(path, (AppName ?? string.Empty) + " " + DateTime.UtcNow.ToString("o") + Environment.NewLine + exception, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        private void Write(string level, string tag, string message, Exception exception)
        {
            if (!FileLog) return;
            try
            {
                // Log lines use local time, unlike crash files; each line is "time level/tag:
                // message", with any exception text on the lines after it.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + "/" + tag + ": " + message
                    + (exception == null ? string.Empty : Environment.NewLine + exception) + Environment.NewLine;
                string path = Path.Combine(Directory, _fileName);
                lock (WriteGate)
                {
                    System.IO.Directory.CreateDirectory(Directory);
                    // Example: with MaxBytes 1000, a 990-byte file and a 20-byte line, 1010 is
                    // more than 1000, so the file rolls over and the line starts a fresh file; a
                    // single line longer than MaxBytes is still written whole.
                    if (File.Exists(path) && new FileInfo(path).Length + Encoding.UTF8.GetByteCount(line) > MaxBytes) RollOver(path);
                    File.AppendAllText(path, line, new UTF8Encoding(false));
                }
            }
            catch (Exception) { }
        }

        private void RollOver(string path)
        {
            // With no backups kept, the full log is simply deleted.
            if (BackupCount == 0)
            {
                File.Delete(path);
                return;
            }
            // Example with BackupCount 3: .3 is deleted, .2 becomes .3, .1 becomes .2, and the
            // live file becomes .1.
            string oldest = path + "." + BackupCount;
            if (File.Exists(oldest)) File.Delete(oldest);
            // Runs from the highest index down, so each move targets a name that has already been
            // freed.
            for (int index = BackupCount - 1; index >= 1; index--)
            {
                if (File.Exists(path + "." + index)) File.Move(path + "." + index, path + "." + (index + 1));
            }
            File.Move(path, path + ".1");
        }
    }
}
