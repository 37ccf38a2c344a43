/*
 * Validates a message before upload. PrepareContent trims the text and checks its length.
 * BuildUploads drops null candidates, enforces the image count and byte limits, and resolves each
 * image's MIME type. The type comes from the image's leading bytes via SniffImageMime, with the
 * declared type through NormalizeMime as a fallback. Every rejection is a MessageUploadException
 * that carries only a message key.
 */
using System.Collections.Generic;

namespace BelriLia.Sdk
{
    // MessageRules 模块：留言正文、MIME 嗅探、数量/大小校验。
    public static class MessageRules
    {
        /// <summary>
        /// Compared against the trimmed text's Length, so it counts UTF-16 code units rather than
        /// displayed characters.
        /// </summary>
        public const int MaxContentLength = 200;
        public const int MaxImages = 3;
        /// <summary>
        /// Per-image cap of 5 MiB, 5,242,880 bytes; an image one byte larger is rejected as
        /// message.image_rejected.
        /// </summary>
        public const long MaxImageBytes = 5L * 1024 * 1024;
        /// <summary>
        /// Cap on the running total across all images; the check is strictly greater-than, so three
        /// images of exactly 5 MiB, 15,728,640 bytes together, still pass.
        /// </summary>
        public const long MaxTotalImageBytes = 15L * 1024 * 1024;
        public const int UploadMaxSide = 800;

        public static string PrepareContent(string text)
        {
            // Null is treated as empty and so fails the required check; "  hi " comes back as
            // "hi".
            var normalized = (text ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                throw new MessageUploadException("message.content_required", null);
            }
            // The empty check runs first, so whitespace-only text reports content_required rather
            // than the invalid-content key.
            if (normalized.Length > MaxContentLength)
            {
                throw new MessageUploadException("err.invalid_message_content", null);
            }
            return normalized;
        }

        public static string SniffImageMime(byte[] data)
        {
            // Inputs shorter than four bytes yield null, which BuildUploads takes as the cue to
            // use the declared MIME type instead.
            if (data == null || data.Length < 4) { return null; }
            // Each branch compares a fixed leading signature; the first match wins and an
            // unrecognised format returns null.
            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) { return "image/jpeg"; }
            if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) { return "image/png"; }
            if (data.Length >= 12 &&
                data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 &&
                data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
            {
                return "image/webp";
            }
            return null;
        }

        public static string NormalizeMime(string mime)
        {
            if (string.IsNullOrWhiteSpace(mime)) { return null; }
            var normalized = mime.Trim().ToLowerInvariant();
            // Accepts the jpg alias, so " Image/JPG " normalizes to image/jpeg; anything outside
            // the three supported types yields null.
            if (normalized == "image/jpg") { normalized = "image/jpeg"; }
            if (normalized != "image/jpeg" && normalized != "image/png" && normalized != "image/webp")
            {
                return null;
            }
            return normalized;
        }

        /// <summary>
        /// Returns new MessageImageUpload objects whose MimeType is the resolved type; nulls are
        /// dropped before counting, so four entries with one null still meet the limit of three.
        /// </summary>
        public static IList<MessageImageUpload> BuildUploads(IEnumerable<MessageImageUpload> candidates)
        {
            var list = new List<MessageImageUpload>();
            if (candidates != null)
            {
                foreach (var item in candidates)
                {
                    if (item != null) { list.Add(item); }
                }
            }
            // The count is checked before any content is inspected, so too many images fail
            // regardless of their sizes.
            if (list.Count > MaxImages)
            {
                throw new MessageUploadException("message.image_limit", null);
            }
            var uploads = new List<MessageImageUpload>(list.Count);
            long total = 0;
            foreach (var item in list)
            {
                var data = item.Data ?? new byte[0];
                // The sniffed type overrides the declared one, so a PNG declared as image/jpeg is
                // uploaded as image/png.
                var sniffed = SniffImageMime(data) ?? NormalizeMime(item.MimeType);
                if (string.IsNullOrEmpty(sniffed) || data.Length > MaxImageBytes)
                {
                    throw new MessageUploadException("message.image_rejected", null);
                }
                total += data.Length;
                // Checked after each addition, so the image that pushes the total over the cap
                // throws and no list is returned.
                if (total > MaxTotalImageBytes)
                {
                    throw new MessageUploadException("err.message_images_too_large", null);
                }
                uploads.Add(new MessageImageUpload(item.FileName, sniffed, data));
            }
            return uploads;
        }
    }
}
