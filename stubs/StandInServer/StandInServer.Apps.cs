// STAND-IN for the BelriLia backend: app config, ads, country, features, events and exception reports.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BelriLia.StandIn
{
    public sealed partial class StandInServer
    {
        private readonly List<JObject> _events = new List<JObject>();
        private readonly List<JObject> _exceptions = new List<JObject>();

        /// <summary>Analytics events received, in order.</summary>
        public List<JObject> Events { get { lock (_gate) { return _events.ToList(); } } }

        /// <summary>Exception reports received, in order.</summary>
        public List<JObject> Exceptions { get { lock (_gate) { return _exceptions.ToList(); } } }

        /// <summary>When true, the events endpoint answers 503, as a backend with analytics switched off.</summary>
        public bool EventsUnavailable { get; set; }

        private void MapApps()
        {
            const string App = "/api/v1/apps/(?<app>[^/]+)/";
            Map("GET", App + "app-config", r => new JObject
            {
                ["appId"] = r["app"],
                ["appName"] = _settings.AppName,
                ["enabled"] = _settings.AuthEnabled,
                ["loginMethods"] = new JArray(_settings.LoginMethods),
                ["legal"] = new JObject
                {
                    ["privacyPolicyUrl"] = _settings.PrivacyPolicyUrl,
                    ["userAgreementUrl"] = _settings.UserAgreementUrl,
                    ["defaultPrivacyPolicyUrl"] = Url + "/" + r["app"] + "/privacy-policy.html",
                    ["defaultUserAgreementUrl"] = Url + "/" + r["app"] + "/user-agreement.html"
                }
            });
            Map("GET", App + "ads", r =>
            {
                var ads = new JArray();
                if (!string.IsNullOrWhiteSpace(_settings.MarqueeText))
                {
                    ads.Add(new JObject
                    {
                        ["type"] = "text_marquee",
                        ["config"] = new JObject { ["text"] = _settings.MarqueeText, ["url"] = _settings.MarqueeUrl }
                    });
                }
                return new JObject { ["appId"] = r["app"], ["lang"] = r.Query["lang"], ["advertisingEnabled"] = ads.Count > 0, ["ads"] = ads };
            });
            Map("GET", App + "country", r =>
            {
                string asked = (r.Query["market"] ?? string.Empty).Trim().ToLowerInvariant();
                string[] supported = (r.Query["supported"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                bool served = asked.Length > 0 && (supported.Length == 0 || supported.Contains(asked));
                string market = served ? asked : supported.Length > 0 ? supported[0] : "standard";
                return new JObject
                {
                    ["countryCode"] = (r.Query["region"] ?? string.Empty).Trim().ToUpperInvariant(),
                    ["timezone"] = r.Query["timezone"],
                    ["market"] = market,
                    ["reason"] = served ? "market_supported" : asked.Length == 0 ? "default_market" : "market_fallback",
                    ["fallbackFrom"] = served || asked.Length == 0 ? null : asked,
                    ["webFallbackAllowed"] = true,
                    ["ttlSec"] = 300
                };
            });
            Map("POST", App + "exceptions", r =>
            {
                r.Body["appId"] = r["app"];
                _exceptions.Add(r.Body);
                return Ok(new JObject { ["count"] = _exceptions.Count });
            });
            Map("GET", App + "payinfo", r =>
            {
                JObject app = AppOrDefault(r["app"]);
                var channels = new JArray("mock");
                foreach (var pay in ((JObject)app["payment"]).Properties()) if (pay.Value.Value<bool>("enabled")) channels.Add(pay.Name);
                if (r.Query["market"] == "microsoft") channels.Add("microsoft_iap");
                return new JObject { ["appId"] = r["app"], ["appName"] = app["appName"], ["market"] = r.Query["market"], ["payChannels"] = channels };
            });
            Map("GET", "/api/v1/server/features", r => new JObject
            {
                ["features"] = new JObject
                {
                    ["auth"] = _settings.AuthEnabled,
                    ["loginMethods"] = new JArray(_settings.LoginMethods),
                    ["ads"] = !string.IsNullOrWhiteSpace(_settings.MarqueeText),
                    ["events"] = !EventsUnavailable,
                    ["trial"] = false,
                    ["markets"] = new JArray(_settings.SupportedMarkets),
                    ["chunkSize"] = _settings.ChunkSize
                }
            });
            Map("POST", "/api/v1/events/batch", r =>
            {
                if (EventsUnavailable) throw new StandInError(503, "EVENTS_DISABLED");
                User user = RequireUser(r);
                JArray events = r.Body["events"] as JArray ?? new JArray();
                foreach (JObject ev in events.OfType<JObject>())
                {
                    ev["appId"] = r.Str("appId");
                    ev["userId"] = user.Id;
                    _events.Add(ev);
                }
                return Ok(new JObject { ["accepted"] = events.Count });
            });
        }
    }
}
