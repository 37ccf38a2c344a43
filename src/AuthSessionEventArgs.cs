using System;

namespace BelriLia.Sdk
{
    /// <summary>Raised by <see cref="AuthClient"/> when its session starts, ends or expires.</summary>
    public sealed class AuthSessionEventArgs : EventArgs
    {
        public SessionChangeKind Kind { get; }
        public string UserId { get; }
        public bool IsAnonymous { get; }

        /// <summary>
        /// Values are stored as given; userId is not checked, so listeners may receive a null or
        /// blank id.
        /// </summary>
        public AuthSessionEventArgs(SessionChangeKind kind, string userId, bool isAnonymous)
        {
            Kind = kind;
            UserId = userId;
            IsAnonymous = isAnonymous;
        }
    }
}
