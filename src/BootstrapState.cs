/*
 * Outcomes a session bootstrap can end in; LoggedIn is the first member and therefore the default
 * value.
 */
namespace BelriLia.Sdk
{
    /// <summary>Where <see cref="ElsaZaClient.BootstrapSessionAsync"/> ended up.</summary>
    public enum BootstrapState
    {
        LoggedIn,
        Refreshed,
        ConfigError,
        AuthDisabled,
        AutoLoggedIn,
        Error,
        LoginRequired
    }
}
