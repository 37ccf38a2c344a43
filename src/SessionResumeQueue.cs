/*
 * Keeps pending session-resume events in one file as a JSON array of string-keyed objects, and
 * rewrites the whole file on every change. Append loads, adds and saves under the instance lock;
 * the lock is reentrant, so Load and Save take it again inside. Saving an empty or null list
 * deletes the file. Every file and JSON error is swallowed: a failed read looks like an empty
 * queue, and a failed write is lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Session-resume events not yet sent, kept in a JSON file so they
    /// survive a restart. Read failures degrade to an empty queue.
    /// </summary>
    internal sealed class SessionResumeQueue
    {
        private readonly string _path;
        /// <summary>
        /// The lock is per instance, so two instances on the same path, or other processes, are not
        /// coordinated.
        /// </summary>
        private readonly object _gate = new object();

        internal SessionResumeQueue(string path)
        {
            _path = path;
        }

        internal List<Dictionary<string, object>> Load()
        {
            lock (_gate)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_path) || !File.Exists(_path))
                    {
                        return new List<Dictionary<string, object>>();
                    }
                    // A JSON null deserializes to null and becomes an empty list. Json.NET returns
                    // integers as long and nested values as its own token types, not the types
                    // that were saved.
                    return JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(File.ReadAllText(_path, Encoding.UTF8))
                        ?? new List<Dictionary<string, object>>();
                }
                catch (Exception)
                {
                    return new List<Dictionary<string, object>>();
                }
            }
        }

        internal void Save(List<Dictionary<string, object>> items)
        {
            lock (_gate)
            {
                try
                {
                    if (items == null || items.Count == 0)
                    {
                        // File.Exists is false for a null path, so saving an empty list with no
                        // path just returns.
                        if (File.Exists(_path)) File.Delete(_path);
                        return;
                    }
                    string dir = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(_path, JsonConvert.SerializeObject(items), new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }

        internal void Append(Dictionary<string, object> item)
        {
            // A null item is dropped without touching the file.
            if (item == null) return;
            lock (_gate)
            {
                // If the file cannot be read, this yields an empty list, and the save below then
                // overwrites that file with only the new item.
                List<Dictionary<string, object>> items = Load();
                items.Add(item);
                Save(items);
            }
        }
    }
}
