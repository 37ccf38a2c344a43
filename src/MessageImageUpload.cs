namespace BelriLia.Sdk
{
    /// <summary>An image attached to a message to the app's developer.</summary>
    public sealed class MessageImageUpload
    {
        public string FileName { get; }
        public string MimeType { get; }
        public byte[] Data { get; }

        /// <summary>
        /// Values are stored as given; BuildUploads does the checks.
        /// </summary>
        public MessageImageUpload(string fileName, string mimeType, byte[] data)
        {
            FileName = fileName;
            MimeType = mimeType;
            Data = data;
        }
    }
}
