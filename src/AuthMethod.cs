namespace BelriLia.Sdk
{
    /// <summary>Ways <see cref="AuthClient"/> logs a user in.</summary>
    public enum AuthMethod
    {
        /// <summary>
        /// Members are matched case-insensitively against config ids, so renaming changes parsing.
        /// </summary>
        Anonymous,
        Device,
        Phone,
        Email
    }
}
