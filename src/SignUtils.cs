/*
 * Gives the current UTC time as whole seconds since the Unix epoch.
 */
using System;

namespace BelriLia.Sdk
{
    internal static class SignUtils
    {
        internal static long UnixTimeSeconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
