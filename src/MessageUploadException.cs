using System;

namespace BelriLia.Sdk
{
    /// <summary>A message that <see cref="MessageRules"/> refused; the message is the localized text of the key.</summary>
    public sealed class MessageUploadException : Exception
    {
        /// <summary>
        /// The key is shown only through its localized text; inner stays reachable as
        /// InnerException.
        /// </summary>
        public MessageUploadException(string key, Exception inner)
            : base(ErrorText.T(key), inner)
        {
        }
    }
}
