/*
 * Records the purchase market chosen for the client together with the backend's country decision
 * behind it.
 */
namespace BelriLia.Sdk
{
    /// <summary>The purchase market chosen for this client, and why.</summary>
    public sealed class PurchaseRoute
    {
        public string Market { get; set; }
        public string Reason { get; set; }
        public string SourceMarket { get; set; }
        public string DecisionReason { get; set; }
        public string CountryCode { get; set; }
        public string FallbackFrom { get; set; }
        public bool WebFallbackAllowed { get; set; } = true;
        public int TtlSec { get; set; }

        /// <summary>
        /// Blank markets default to "standard", and Reason is fixed to "server". A null info throws
        /// NullReferenceException.
        /// </summary>
        public static PurchaseRoute FromCountryInfo(CountryInfo info, string localMarket)
        {
            return new PurchaseRoute
            {
                Market = string.IsNullOrWhiteSpace(info.Market) ? "standard" : info.Market,
                Reason = "server",
                SourceMarket = string.IsNullOrWhiteSpace(localMarket) ? "standard" : localMarket,
                DecisionReason = info.Reason,
                CountryCode = info.CountryCode,
                FallbackFrom = info.FallbackFrom,
                WebFallbackAllowed = info.WebFallbackAllowed,
                TtlSec = info.TtlSec
            };
        }

        /// <summary>Copy handed out for a route served from the cache.</summary>
        public PurchaseRoute Cached()
        {
            // The copy is shallow, but every field is a string, bool or int, so it shares nothing
            // mutable with the cached route, which keeps Reason "server".
            PurchaseRoute copy = (PurchaseRoute)MemberwiseClone();
            copy.Reason = "cached";
            return copy;
        }
    }
}
