// STAND-IN for the BelriLia backend: support contacts, messages to the developer,
// log uploads (direct and chunked) and problem reports with their attachments.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BelriLia.StandIn
{
    public sealed partial class StandInServer
    {
        private const long DirectUploadLimit = 5L * 1024 * 1024;

        private sealed class Upload
        {
            public string Id, Base, AppId, UserId, Name, Type;
            public long Size;
            public int ChunkSize, Total;
            public readonly Dictionary<int, byte[]> Chunks = new Dictionary<int, byte[]>();
        }

        private readonly List<JObject> _contacts = new List<JObject>();
        private readonly Dictionary<string, Tuple<string, string>> _messageSessions = new Dictionary<string, Tuple<string, string>>();
        private readonly List<JObject> _messages = new List<JObject>();
        private readonly Dictionary<string, Tuple<string, byte[]>> _images = new Dictionary<string, Tuple<string, byte[]>>();
        private readonly Dictionary<string, Upload> _openUploads = new Dictionary<string, Upload>();
        private readonly List<JObject> _uploads = new List<JObject>();
        private readonly Dictionary<string, byte[]> _uploadData = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, JObject> _reports = new Dictionary<string, JObject>();

        public List<JObject> Contacts { get { lock (_gate) { return _contacts.ToList(); } } }

        /// <summary>Finished uploads (logs and attachments): uploadId, base, fileName, size, uploadType, chunks.</summary>
        public List<JObject> Uploads { get { lock (_gate) { return _uploads.ToList(); } } }

        public List<JObject> ProblemReports { get { lock (_gate) { return _reports.Values.ToList(); } } }

        public byte[] UploadData(string uploadId)
        {
            lock (_gate) { byte[] data; return _uploadData.TryGetValue(uploadId ?? string.Empty, out data) ? data : null; }
        }

        /// <summary>Refuses the chunk with this index once (then resets to -1), as a dropped connection would.</summary>
        public int FailChunkOnce { get; set; } = -1;

        private void MapSupport()
        {
            Map("POST", "/api/v1/support/contact", r =>
            {
                User user = RequireUser(r);
                r.Body["ticketId"] = "t_" + NewId();
                r.Body["userId"] = user.Id;
                Need(r.Str("content"), "content");
                _contacts.Add(r.Body);
                return Ok(new JObject { ["ticketId"] = r.Body["ticketId"] });
            });
            MapMessages();
            const string Base = "(?<base>/api/v1/logs/upload|/api/v1/apps/[^/]+/problem-reports/[^/]+/file)";
            Map("POST", "/api/v1/apps/(?<app>[^/]+)/problem-reports", r =>
            {
                RequireClient(r, false);
                r.Body["reportId"] = "pr_" + NewId();
                r.Body["appId"] = r["app"];
                r.Body["files"] = new JArray();
                _reports[(string)r.Body["reportId"]] = r.Body;
                return Ok(new JObject { ["reportId"] = r.Body["reportId"] });
            });
            Map("POST", Base, r =>
            {
                RequireClient(r, false);
                var parts = ReadParts(r);
                var file = parts.FirstOrDefault(p => p.Item1 == "file" && p.Item2 != null);
                if (file == null || file.Item4.Length == 0) throw new StandInError(400, "MISSING_FILE");
                if (file.Item4.Length > DirectUploadLimit) throw new StandInError(413, "FILE_TOO_LARGE");
                return Finish(new Upload { Id = "up_" + NewId(), Base = r["base"], AppId = Field(parts, "appId"), UserId = Field(parts, "userId"), Name = file.Item2, Type = Field(parts, "uploadType"), Size = file.Item4.Length }, file.Item4, false);
            });
            Map("POST", Base + "/init", r =>
            {
                RequireClient(r, false);
                long size = r.Body.Value<long?>("fileSize") ?? 0;
                if (size <= 0) throw new StandInError(400, "INVALID_PARAMETERS", "fileSize is required");
                if (size > _settings.MaxUploadBytes) throw new StandInError(413, "FILE_TOO_LARGE");
                Upload upload = _openUploads.Values.FirstOrDefault(u => u.Base == r["base"] && u.AppId == r.Str("appId") && u.UserId == r.Str("userId")
                    && u.Name == r.Str("originalFilename") && u.Size == size);
                if (upload == null)
                {
                    upload = new Upload { Id = "up_" + NewId(), Base = r["base"], AppId = r.Str("appId"), UserId = r.Str("userId"), Name = r.Str("originalFilename"), Type = r.Str("uploadType"), Size = size, ChunkSize = _settings.ChunkSize };
                    upload.Total = (int)((size + upload.ChunkSize - 1) / upload.ChunkSize);
                    _openUploads[upload.Id] = upload;
                }
                return new JObject { ["uploadId"] = upload.Id, ["chunkSize"] = upload.ChunkSize, ["totalChunks"] = upload.Total };
            });
            Map("POST", Base + "/(?<up>[^/]+)/chunk", r =>
            {
                RequireClient(r, false);
                Upload upload = OpenUpload(r);
                var parts = ReadParts(r);
                int index;
                var file = parts.FirstOrDefault(p => p.Item1 == "file");
                if (!int.TryParse(Field(parts, "chunkIndex"), out index) || index < 0 || index >= upload.Total || file == null)
                {
                    throw new StandInError(400, "INVALID_CHUNK");
                }
                long expected = Math.Min(upload.ChunkSize, upload.Size - (long)index * upload.ChunkSize);
                if (file.Item4.Length != expected) throw new StandInError(400, "INVALID_CHUNK", "chunk " + index + " should hold " + expected + " bytes");
                if (FailChunkOnce == index)
                {
                    FailChunkOnce = -1;
                    throw new StandInError(503, "CHUNK_NOT_STORED");
                }
                upload.Chunks[index] = file.Item4;
                return Ok(new JObject { ["chunkIndex"] = index, ["received"] = upload.Chunks.Count });
            });
            Map("GET", Base + "/(?<up>[^/]+)/status", r =>
            {
                RequireClient(r, false);
                Upload upload = OpenUpload(r);
                return new JObject { ["uploadId"] = upload.Id, ["totalChunks"] = upload.Total, ["uploadedChunks"] = new JArray(upload.Chunks.Keys.OrderBy(i => i)) };
            });
            Map("POST", Base + "/(?<up>[^/]+)/complete", r =>
            {
                RequireClient(r, false);
                Upload upload = OpenUpload(r);
                if (upload.Chunks.Count != upload.Total) throw new StandInError(400, "CHUNKS_MISSING", upload.Chunks.Count + " of " + upload.Total + " chunks received");
                _openUploads.Remove(upload.Id);
                return Finish(upload, Enumerable.Range(0, upload.Total).SelectMany(i => upload.Chunks[i]).ToArray(), true);
            });
            Map("DELETE", Base + "/(?<up>[^/]+)", r =>
            {
                RequireClient(r, false);
                _openUploads.Remove(OpenUpload(r).Id);
                return Ok(new JObject { ["aborted"] = r["up"] });
            });
        }

        private Upload OpenUpload(Req r)
        {
            Upload upload;
            if (!_openUploads.TryGetValue(r["up"], out upload) || upload.Base != r["base"]) throw new StandInError(404, "UPLOAD_NOT_FOUND");
            return upload;
        }

        private JObject Finish(Upload upload, byte[] data, bool chunked)
        {
            var summary = new JObject
            {
                ["uploadId"] = upload.Id,
                ["base"] = upload.Base,
                ["fileName"] = upload.Name,
                ["size"] = data.LongLength,
                ["uploadType"] = upload.Type,
                ["appId"] = upload.AppId,
                ["userId"] = upload.UserId,
                ["chunked"] = chunked
            };
            if (upload.Base.EndsWith("/file", StringComparison.Ordinal))
            {
                string reportId = upload.Base.Split('/')[6];
                if (!_reports.ContainsKey(reportId)) throw new StandInError(404, "REPORT_NOT_FOUND");
                ((JArray)_reports[reportId]["files"]).Add(summary);
            }
            _uploads.Add(summary);
            _uploadData[upload.Id] = data;
            return Ok(summary);
        }

        private void MapMessages()
        {
            Map("POST", "/api/v1/messages/session", r =>
            {
                User user = RequireUser(r);
                string token = "ms_" + NewId();
                _messageSessions[token] = Tuple.Create(user.Id, Need(r.Query["appId"], "appId"));
                return new JObject { ["sessionToken"] = token, ["expiresIn"] = 3600 };
            });
            Map("GET", "/api/v1/messages/thread", r =>
            {
                RequireUser(r);
                string uid = MessageSession(r.Query["sessionToken"], r.Query["uid"]);
                return new JObject { ["messages"] = new JArray(_messages.Where(m => (string)m["uid"] == uid && (string)m["appId"] == r.Query["appId"])) };
            });
            Map("POST", "/api/v1/messages", r =>
            {
                var parts = ReadParts(r);
                string uid = MessageSession(Field(parts, "sessionToken"), Field(parts, "uid"));
                string content = (Field(parts, "content") ?? string.Empty).Trim();
                if (content.Length == 0 || content.Length > 200) throw new StandInError(400, "INVALID_MESSAGE_CONTENT");
                var files = parts.Where(p => p.Item1 == "images").ToList();
                if (files.Count > 3) throw new StandInError(400, "TOO_MANY_IMAGES");
                var images = new JArray();
                foreach (var file in files)
                {
                    if (!new[] { "image/jpeg", "image/png", "image/webp" }.Contains(file.Item3) || file.Item4.Length > DirectUploadLimit)
                    {
                        throw new StandInError(400, "IMAGE_REJECTED");
                    }
                    string imageId = "img_" + NewId();
                    _images[imageId] = Tuple.Create(file.Item3, file.Item4);
                    images.Add(new JObject { ["imageId"] = imageId, ["url"] = "/api/v1/messages/images/" + imageId, ["mimeType"] = file.Item3 });
                }
                var message = new JObject
                {
                    ["messageId"] = "m_" + NewId(),
                    ["appId"] = Field(parts, "appId"),
                    ["uid"] = uid,
                    ["content"] = content,
                    ["images"] = images,
                    ["from"] = "user",
                    ["read"] = false
                };
                _messages.Add(message);
                return message;
            });
            Map("POST", "/api/v1/messages/(?<id>[^/]+)/read", r =>
            {
                RequireUser(r);
                string uid = MessageSession(r.Query["sessionToken"], r.Query["uid"]);
                JObject message = _messages.FirstOrDefault(m => (string)m["messageId"] == r["id"] && (string)m["uid"] == uid);
                if (message == null) throw new StandInError(404, "MESSAGE_NOT_FOUND");
                message["read"] = true;
                return Ok(new JObject { ["messageId"] = r["id"] });
            });
            Map("GET", "/api/v1/messages/images/(?<id>[^/]+)", r =>
            {
                MessageSession(r.Query["sessionToken"], r.Query["uid"]);
                Tuple<string, byte[]> image;
                if (!_images.TryGetValue(r["id"], out image)) throw new StandInError(404, "IMAGE_NOT_FOUND");
                return new Reply { Bytes = image.Item2, ContentType = image.Item1 };
            });
        }

        /// <summary>The user of a message session token; 403 when it does not belong to that user.</summary>
        private string MessageSession(string token, string uid)
        {
            Tuple<string, string> session;
            if (token == null || !_messageSessions.TryGetValue(token, out session) || session.Item1 != uid)
            {
                throw new StandInError(403, "INVALID_MESSAGE_SESSION");
            }
            return session.Item1;
        }
    }
}
