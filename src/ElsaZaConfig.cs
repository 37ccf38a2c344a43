namespace BelriLia.Sdk
{
    /// <summary>
    /// Settings an app hands to <see cref="ElsaZaClient"/>: backend address,
    /// app identity, purchase routing, file log and local data paths.
    /// </summary>
    public sealed class ElsaZaConfig
    {
        /// <summary>
        /// BaseUrl through DeviceName have no defaults here, so each stays null unless the app sets
        /// it.
        /// </summary>
        public string BaseUrl { get; set; }
        public string AppId { get; set; }
        public string AppSecret { get; set; }
        public string AppName { get; set; }
        public string AppDisplayName { get; set; }
        public string AppVersion { get; set; }
        public string Market { get; set; }
        public string DeviceName { get; set; }

        /// <summary>Bearer token for calls that attach it; a developer login stores its token here.</summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Example: informational version "1.4.0+abc" gives "BelriLia-CSharp-SDK/1.4.0". It becomes
        /// "BelriLia-CSharp-SDK/0.0.0" when the attribute is missing.
        /// </summary>
        public string UserAgent { get; set; } = "BelriLia-CSharp-SDK/" + EventReporter.SdkVersion;
        public int TimeoutSeconds { get; set; }
        public string BuyPageUrl { get; set; }

        public string PrivacyPolicyUrl { get; set; }
        public string UserAgreementUrl { get; set; }

        /// <summary>True when the app gave its own privacy policy URL.</summary>
        public bool HasExplicitPrivacyPolicyUrl
        {
            // A whitespace-only value counts as not given.
            get { return !string.IsNullOrWhiteSpace(PrivacyPolicyUrl); }
        }

        /// <summary>True when the app gave its own user agreement URL.</summary>
        public bool HasExplicitUserAgreementUrl
        {
            get { return !string.IsNullOrWhiteSpace(UserAgreementUrl); }
        }

        /// <summary>Ask the backend which purchase market to use instead of the local one.</summary>
        public bool PurchaseRouting { get; set; }
        public string[] PurchaseSupportedMarkets { get; set; }

        /// <summary>
        /// File log, launch event and crash report are on unless the app turns them off.
        /// </summary>
        public bool EnableFileLog { get; set; } = true;
        public string LogDirectory { get; set; }
        public long LogMaxBytes { get; set; }
        public int LogBackupCount { get; set; }

        public string EventQueuePath { get; set; }
        /// <summary>
        /// Defaults to the same 5-day cutoff EventCache uses.
        /// </summary>
        public int EventStaleDays { get; set; } = EventCache.StaleEventDays;
        public string AuthStorePath { get; set; }

        public bool AutoLaunchEvent { get; set; } = true;
        public bool AutoCrashReport { get; set; } = true;
    }
}
