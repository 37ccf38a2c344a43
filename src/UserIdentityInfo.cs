namespace BelriLia.Sdk
{
    /// <summary>One login identity (phone, email, …) bound to the user.</summary>
    public sealed class UserIdentityInfo
    {
        /// <summary>
        /// Read from the row's "provider" field. Null when the row lacks it.
        /// </summary>
        public string Provider { get; set; }
    }
}
