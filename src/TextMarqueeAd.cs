using System;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Typed model for an active <c>text_marquee</c> ad.
    /// </summary>
    public sealed class TextMarqueeAd
    {
        public const string WireType = "text_marquee";

        /// <summary>
        /// Marquee text content. <see langword="null"/> when not configured.
        /// </summary>
        public string Text;

        /// <summary>
        /// Click-through URL. <see langword="null"/> when not configured.
        /// </summary>
        public string Url;

        /// <summary>
        /// Build a typed view of the <c>text_marquee</c> slot from the raw
        /// <c>getAdsConfig</c> response, or <see langword="null"/> when no
        /// <c>text_marquee</c> slot is present / the response is malformed.
        /// </summary>
        internal static TextMarqueeAd From(JObject payload)
        {
            if (payload == null) return null;
            JArray ads = payload["ads"] as JArray;
            if (ads == null) return null;
            // Only the first slot whose type matches is used, and any later text_marquee slots are
            // ignored.
            foreach (JToken token in ads)
            {
                if (token == null) continue;
                // The comparison is ordinal, so it is case-sensitive.
                if (!String.Equals(token.Value<string>("type"), WireType, StringComparison.Ordinal)) continue;
                // A matching slot without a config object still yields an ad, with Text and Url
                // both null.
                JObject cfg = token["config"] as JObject;
                return new TextMarqueeAd
                {
                    Text = cfg == null ? null : cfg.Value<string>("text"),
                    Url = cfg == null ? null : cfg.Value<string>("url")
                };
            }
            return null;
        }
    }
}
