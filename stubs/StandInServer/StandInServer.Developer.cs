// STAND-IN for the BelriLia backend: the developer console (/api/dev/*), computed
// from the apps and orders this server holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BelriLia.StandIn
{
    public sealed partial class StandInServer
    {
        private readonly HashSet<string> _devTokens = new HashSet<string>();
        private readonly Dictionary<string, JObject> _apps = new Dictionary<string, JObject>();
        private readonly HashSet<string> _revokedLicenses = new HashSet<string>();

        private void MapDeveloper()
        {
            _apps[_settings.AppId] = NewApp(_settings.AppId, _settings.AppName, null);
            Map("POST", "/api/dev/auth/login", r =>
            {
                if (r.Str("email") != _settings.DevEmail || r.Str("password") != _settings.DevPassword) throw new StandInError(401, "INVALID_CREDENTIALS");
                string token = "dev_" + NewId();
                _devTokens.Add(token);
                return new JObject { ["accessToken"] = token, ["email"] = _settings.DevEmail, ["expiresIn"] = 86400 };
            });
            Dev("GET", "apps", r => new JObject { ["items"] = new JArray(_apps.Values) });
            Dev("POST", "apps", r =>
            {
                JObject app = NewApp("app_" + NewId(), Need(r.Str("appName"), "appName"), r.Str("description"));
                _apps[(string)app["appId"]] = app;
                JObject body = (JObject)app.DeepClone();
                body["appSecret"] = "secret_" + NewId();
                return body;
            });
            Dev("PUT", "apps/(?<app>[^/]+)/status", r =>
            {
                string status = r.Str("status");
                if (status != "ACTIVE" && status != "DISABLED") throw new StandInError(400, "INVALID_STATUS");
                JObject app = DevApp(r["app"]);
                app["status"] = status;
                return app;
            });
            Dev("PUT", "apps/(?<app>[^/]+)/payment", r =>
            {
                JObject app = DevApp(r["app"]);
                string type = r.Str("appType");
                if (type != "wxpay" && type != "alipay") throw new StandInError(400, "INVALID_PAYMENT_TYPE");
                JObject payment = (JObject)r.Body.DeepClone();
                foreach (string secret in new[] { "mchKey", "privateKey" }) if (payment[secret] != null) payment[secret] = "***";
                app["payment"][type] = payment;
                return app;
            });
            Dev("GET", "orders", r => Paged(Filtered(r).Select(o => o.ToJson()), r));
            Dev("GET", "orders/(?<id>[^/]+)", r => OrderOf(r["id"]).ToJson());
            Dev("POST", "orders/(?<id>[^/]+)/refund", r =>
            {
                Order order = OrderOf(r["id"]);
                if (order.Status != "PAID") throw new StandInError(409, "INVALID_ORDER_STATE", "order is " + order.Status);
                SetStatus(order, "REFUNDED", r.Str("reason") ?? "developer refund");
                var refund = new JObject { ["refundId"] = "rf_" + NewId(), ["kind"] = "order", ["orderId"] = order.Id, ["appId"] = order.AppId, ["amountCents"] = order.AmountCents, ["status"] = "REFUNDED", ["reason"] = r.Str("reason") };
                _refunds.Add(refund);
                return refund;
            });
            Dev("GET", "refunds", r => Paged(_refunds.Where(f => Matches(f, r, "appId") && Matches(f, r, "status")), r));
            Dev("GET", "licenses", r => Paged(Licenses().Where(l => Matches(l, r, "appId") && Matches(l, r, "userId") && Matches(l, r, "status")), r));
            Dev("POST", "licenses/(?<id>[^/]+)/revoke", r =>
            {
                JObject license = Licenses().FirstOrDefault(l => (string)l["licenseId"] == r["id"]);
                if (license == null) throw new StandInError(404, "LICENSE_NOT_FOUND");
                _revokedLicenses.Add(r["id"]);
                license["status"] = "REVOKED";
                return license;
            });
            Dev("GET", "stats/summary", r => new JObject
            {
                ["apps"] = _apps.Count,
                ["orders"] = Filtered(r).Count(),
                ["revenueCents"] = Filtered(r).Where(o => o.Status == "PAID").Sum(o => o.AmountCents)
            });
            Dev("GET", "stats/export", r => Csv(new[] { "orderId,appId,lookupKey,payChannel,status,amountCents,createdAt" }
                .Concat(Filtered(r).Select(o => string.Join(",", o.Id, o.AppId, o.LookupKey, o.PayChannel, o.Status, o.AmountCents, o.CreatedAt.ToString("o"))))));
            Dev("GET", "stats/(?<app>[^/]+)/(?<what>overview|revenue|users|plans|channels)", r =>
            {
                List<Order> orders = Filtered(r, r["app"]).ToList();
                List<Order> paid = orders.Where(o => o.Status == "PAID").ToList();
                switch (r["what"])
                {
                    case "overview":
                        return new JObject { ["orders"] = orders.Count, ["paidOrders"] = paid.Count, ["revenueCents"] = paid.Sum(o => o.AmountCents), ["refundedCents"] = orders.Where(o => o.Status == "REFUNDED").Sum(o => o.AmountCents) };
                    case "revenue":
                        return new JObject { ["totalCents"] = paid.Sum(o => o.AmountCents), ["days"] = new JArray(paid.GroupBy(o => o.CreatedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Select(g => new JObject { ["date"] = g.Key, ["cents"] = g.Sum(o => o.AmountCents) })) };
                    case "users":
                        return new JObject { ["buyers"] = orders.Where(o => o.UserId != null).Select(o => o.UserId).Distinct().Count(), ["payingUsers"] = paid.Where(o => o.UserId != null).Select(o => o.UserId).Distinct().Count() };
                    default:
                        string key = r["what"] == "plans" ? "lookupKey" : "payChannel";
                        return new JObject { ["items"] = new JArray(orders.GroupBy(o => key == "lookupKey" ? o.LookupKey : o.PayChannel).Select(g => new JObject { [key] = g.Key, ["orders"] = g.Count(), ["revenueCents"] = g.Where(o => o.Status == "PAID").Sum(o => o.AmountCents) })) };
                }
            });
            Dev("GET", "finance/summary", r =>
            {
                int gross = Filtered(r).Where(o => o.Status == "PAID" || o.Status == "REFUNDED").Sum(o => o.AmountCents);
                int refunded = Filtered(r).Where(o => o.Status == "REFUNDED").Sum(o => o.AmountCents);
                return new JObject { ["grossCents"] = gross, ["refundedCents"] = refunded, ["netCents"] = gross - refunded };
            });
            Dev("GET", "finance/transactions", r => new JObject { ["items"] = new JArray(Transactions(r)) });
            Dev("GET", "finance/export", r => Csv(new[] { "orderId,type,amountCents" }
                .Concat(Transactions(r).Select(t => string.Join(",", t["orderId"], t["type"], t["amountCents"])))));
        }

        private void Dev(string method, string pattern, Func<Req, Reply> handler)
        {
            Map(method, "/api/dev/" + pattern, r =>
            {
                if (r.Bearer == null || !_devTokens.Contains(r.Bearer)) throw new StandInError(401, "UNAUTHORIZED", "developer login required");
                return handler(r);
            });
        }

        private static JObject NewApp(string appId, string appName, string description)
        {
            return new JObject { ["appId"] = appId, ["appName"] = appName, ["description"] = description, ["status"] = "ACTIVE", ["payment"] = new JObject() };
        }

        private JObject DevApp(string appId)
        {
            JObject app;
            if (!_apps.TryGetValue(appId, out app)) throw new StandInError(404, "APP_NOT_FOUND");
            return app;
        }

        private JObject AppOrDefault(string appId)
        {
            JObject app;
            return _apps.TryGetValue(appId, out app) ? app : NewApp(appId, _settings.AppName, null);
        }

        private static bool Matches(JObject row, Req r, string name)
        {
            string wanted = r.Query[name];
            return string.IsNullOrEmpty(wanted) || (string)row[name] == wanted;
        }

        /// <summary>Orders of the app (query appId when none is given) created between from and to (yyyy-MM-dd, inclusive).</summary>
        private IEnumerable<Order> Filtered(Req r, string appId = null)
        {
            appId = appId ?? r.Query["appId"];
            string from = r.Query["from"], to = r.Query["to"], status = r.Query["status"];
            return _orders.Values.Where(o => (string.IsNullOrEmpty(appId) || o.AppId == appId)
                && (string.IsNullOrEmpty(status) || o.Status == status)
                && (string.IsNullOrEmpty(from) || string.CompareOrdinal(o.CreatedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), from) >= 0)
                && (string.IsNullOrEmpty(to) || string.CompareOrdinal(o.CreatedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), to) <= 0));
        }

        private IEnumerable<JObject> Transactions(Req r)
        {
            foreach (Order order in Filtered(r).Where(o => o.Status == "PAID" || o.Status == "REFUNDED"))
            {
                yield return new JObject { ["orderId"] = order.Id, ["type"] = "payment", ["amountCents"] = order.AmountCents };
                if (order.Status == "REFUNDED") yield return new JObject { ["orderId"] = order.Id, ["type"] = "refund", ["amountCents"] = -order.AmountCents };
            }
        }

        /// <summary>Licences bought with paid licence orders (the licence check itself still refuses every one).</summary>
        private IEnumerable<JObject> Licenses()
        {
            return _orders.Values.Where(o => o.GrantKind == "license" && o.Status == "PAID").Select(o => new JObject
            {
                ["licenseId"] = "lic_" + o.Id,
                ["orderId"] = o.Id,
                ["appId"] = o.AppId,
                ["userId"] = o.UserId,
                ["lookupKey"] = o.LookupKey,
                ["status"] = _revokedLicenses.Contains("lic_" + o.Id) ? "REVOKED" : "ACTIVE"
            });
        }
    }
}
