/*
 * Turns the country endpoint's JSON object into a typed record: absent string fields stay null,
 * WebFallbackAllowed defaults to true and TtlSec to 0.
 */
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>Typed view of <c>GET /api/v1/apps/{appId}/country</c>.</summary>
    public sealed class CountryInfo
    {
        public string CountryCode { get; set; }
        public string Market { get; set; }
        public string Reason { get; set; }
        public string FallbackFrom { get; set; }
        /// <summary>
        /// Also true for instances built directly rather than through FromJson.
        /// </summary>
        public bool WebFallbackAllowed { get; set; } = true;
        public int TtlSec { get; set; }

        public static CountryInfo FromJson(JObject json)
        {
            // Null JSON gives null rather than an empty record, so callers must check for it.
            if (json == null) return null;
            return new CountryInfo
            {
                CountryCode = json.Value<string>("countryCode"),
                Market = json.Value<string>("market"),
                Reason = json.Value<string>("reason"),
                FallbackFrom = json.Value<string>("fallbackFrom"),
                WebFallbackAllowed = json.Value<bool?>("webFallbackAllowed") ?? true,
                TtlSec = json.Value<int?>("ttlSec") ?? 0
            };
        }
    }
}
