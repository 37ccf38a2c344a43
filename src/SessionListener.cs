namespace BelriLia.Sdk
{
    /// <summary>
    /// Subclass and register with <see cref="ElsaZaClient.AddSessionListener"/>
    /// to hear when the account session starts, ends or expires.
    /// </summary>
    public class SessionListener
    {
        /// <summary>
        /// Every callback defaults to doing nothing, so a subclass overrides only the events it
        /// needs.
        /// </summary>
        public virtual void OnLogin(string userId, bool isAnonymous)
        {
        }

        public virtual void OnLogout()
        {
        }

        public virtual void OnSessionExpired()
        {
        }
    }
}
