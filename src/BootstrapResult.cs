namespace BelriLia.Sdk
{
    /// <summary>Outcome of <see cref="ElsaZaClient.BootstrapSessionAsync"/> with the response that decided it.</summary>
    public sealed class BootstrapResult
    {
        public BootstrapState State { get; }
        public ApiResponse Response { get; }

        /// <summary>
        /// Response is null for LoggedIn. It can also be null for ConfigError or Error when the
        /// call threw.
        /// </summary>
        public BootstrapResult(BootstrapState state, ApiResponse response)
        {
            State = state;
            Response = response;
        }
    }
}
