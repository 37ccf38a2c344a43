// STAND-IN for the BelriLia backend: orders, store receipts, licence, trial, credits,
// coupons, wallet and notices. Billing is not rebuilt: every store receipt is answered
// unpaid, the licence check always refuses, no trial is offered, credits are zero, and
// an order changes state only through the mock webhooks.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BelriLia.StandIn
{
    public sealed partial class StandInServer
    {
        private sealed class Order
        {
            public string Id, PollToken, AppId, UserId, LookupKey, PayChannel, Market, Status = "PENDING", GrantKind;
            public int AmountCents;
            public DateTime CreatedAt = DateTime.UtcNow;

            public JObject ToJson()
            {
                return new JObject
                {
                    ["orderId"] = Id,
                    ["appId"] = AppId,
                    ["userId"] = UserId,
                    ["lookupKey"] = LookupKey,
                    ["payChannel"] = PayChannel,
                    ["market"] = Market,
                    ["status"] = Status,
                    ["grantKind"] = GrantKind,
                    ["amountCents"] = AmountCents,
                    ["currency"] = "CNY",
                    ["createdAt"] = CreatedAt.ToString("o")
                };
            }
        }

        private readonly Dictionary<string, Order> _orders = new Dictionary<string, Order>();
        private readonly List<JObject> _refunds = new List<JObject>();

        private void MapCommerce()
        {
            const string O = "/api/v1/orders/(?<id>[^/]+)/";
            Map("POST", "/api/v1/orders/quote", r => new JObject
            {
                ["lookupKey"] = r.Str("lookupKey"),
                ["amountCents"] = Price(r),
                ["currency"] = "CNY"
            });
            Map("POST", "/api/v1/orders", r =>
            {
                User user = r.Str("lookupKey") == _settings.RechargeLookupKey ? RequireUser(r) : UserOrNull(r);
                if (!string.IsNullOrWhiteSpace(r.Str("couponCode"))) throw new StandInError(404, "COUPON_NOT_FOUND");
                var order = new Order
                {
                    Id = "ord_" + NewId(),
                    PollToken = "poll_" + NewId(),
                    AppId = Need(r.Str("appId"), "appId"),
                    UserId = user == null ? null : user.Id,
                    LookupKey = r.Str("lookupKey"),
                    PayChannel = r.Str("payChannel") ?? "mock",
                    Market = r.Str("market") ?? "standard",
                    AmountCents = Price(r)
                };
                order.GrantKind = order.LookupKey == _settings.RechargeLookupKey ? "wallet" : "license";
                _orders[order.Id] = order;
                JObject body = order.ToJson();
                body["pollToken"] = order.PollToken;
                body["payUrl"] = Url + "/buy/pay?orderId=" + order.Id;
                return body;
            });
            Map("GET", O + "status", r =>
            {
                Order order = OrderOf(r["id"]);
                if (r.Bearer != order.PollToken) throw new StandInError(403, "INVALID_POLL_TOKEN");
                return order.ToJson();
            });
            Map("POST", O + "(?<store>huawei|apple|google|xiaomi|vivo|microsoft)-verify", r =>
            {
                Order order = OrderOf(r["id"]);
                return new Reply
                {
                    Status = 402,
                    Json = new JObject
                    {
                        ["error"] = "STORE_NOT_PAID",
                        ["message"] = "the " + r["store"] + " store reports no payment for this order",
                        ["storeState"] = "unpaid",
                        ["orderId"] = order.Id,
                        ["status"] = order.Status,
                        ["productId"] = r.Str("productId")
                    }
                };
            });
            Map("POST", O + "microsoft-key-ticket", r =>
            {
                User user = RequireUser(r);
                Order order = OrderOf(r["id"]);
                return new JObject { ["orderId"] = order.Id, ["serviceTicket"] = "ticket_" + NewId(), ["publisherUserId"] = user.Id };
            });
            Map("GET", "/api/v1/orders/mine", r =>
            {
                User user = RequireUser(r);
                return Paged(_orders.Values.Where(o => o.UserId == user.Id).Select(o => o.ToJson()), r);
            });
            Map("POST", "/api/v1/webhooks/mock-(?<what>paid|cancelled|refunded)", r =>
            {
                Order order = OrderOf(r.Str("orderId"));
                string from = r["what"] == "refunded" ? "PAID" : "PENDING";
                if (order.Status != from) throw new StandInError(409, "INVALID_ORDER_STATE", "order is " + order.Status);
                SetStatus(order, r["what"].ToUpperInvariant(), "mock webhook");
                return order.ToJson();
            });
            Map("POST", "/api/v1/license/verify", r => new Reply
            {
                Status = 403,
                Json = new JObject { ["error"] = "LICENSE_NOT_FOUND", ["message"] = "no licence for this user", ["licensed"] = false, ["appId"] = r.Str("appId") }
            });
            Map("GET", "/api/v1/trial/status", r =>
            {
                RequireClient(r, true);
                RequireUser(r);
                return new JObject { ["appId"] = r.Query["appId"], ["available"] = false, ["claimed"] = false, ["reason"] = "NO_TRIAL" };
            });
            Map("POST", "/api/v1/trial/claim", r =>
            {
                RequireClient(r, true);
                RequireUser(r);
                throw new StandInError(403, "TRIAL_NOT_AVAILABLE");
            });
            Map("POST", "/api/v1/credits/consume", r =>
            {
                RequireClient(r, true);
                RequireUser(r);
                int amount = r.Body.Value<int?>("amount") ?? 0;
                if (amount <= 0 || string.IsNullOrWhiteSpace(r.Str("refId"))) throw new StandInError(400, "INVALID_PARAMETERS");
                throw new StandInError(402, "INSUFFICIENT_CREDITS", "balance 0, required " + amount);
            });
            Map("POST", "/api/v1/coupons/redeem", r =>
            {
                RequireUser(r);
                Need(r.Str("code"), "code");
                throw new StandInError(404, "COUPON_NOT_FOUND");
            });
            Map("GET", "/api/v1/wallet/mine", r =>
            {
                User user = RequireUser(r);
                string type = r.Query["type"];
                JObject body = Paged(user.Ledger.Where(e => type == null || e.Value<string>("type") == type), r);
                body["balanceCents"] = user.WalletCents;
                return body;
            });
            Map("POST", "/api/v1/wallet/refund-requests", r =>
            {
                User user = RequireUser(r);
                int amount = r.Body.Value<int?>("amountCents") ?? 0;
                if (amount <= 0) throw new StandInError(400, "INVALID_PARAMETERS");
                if (amount > user.WalletCents) throw new StandInError(400, "INSUFFICIENT_BALANCE", "balance " + user.WalletCents);
                user.WalletCents -= amount;
                var refund = new JObject { ["refundId"] = "rf_" + NewId(), ["kind"] = "wallet", ["userId"] = user.Id, ["amountCents"] = amount, ["status"] = "PENDING", ["reason"] = r.Str("reason") };
                _refunds.Add(refund);
                user.Ledger.Add(new JObject { ["type"] = "refund_request", ["amountCents"] = -amount, ["refundId"] = refund["refundId"] });
                return refund;
            });
            Map("GET", "/api/v1/notices", r => Paged(RequireUser(r).Notices, r));
            Map("POST", "/api/v1/notices/read", r =>
            {
                User user = RequireUser(r);
                var ids = (r.Body["noticeIds"] as JArray)?.Select(t => (string)t).ToList();
                int updated = 0;
                foreach (JObject notice in user.Notices.Where(n => !n.Value<bool>("read") && (ids == null || ids.Contains(n.Value<string>("noticeId")))))
                {
                    notice["read"] = true;
                    updated++;
                }
                return Ok(new JObject { ["updated"] = updated });
            });
            Map("GET", "/api/v1/notices/summary", r =>
            {
                User user = RequireUser(r);
                return new JObject { ["total"] = user.Notices.Count, ["unread"] = user.Notices.Count(n => !n.Value<bool>("read")) };
            });
        }

        private int Price(Req r)
        {
            int custom = r.Body.Value<int?>("customAmountCents") ?? 0, price;
            if (custom > 0) return custom;
            if (_settings.Prices.TryGetValue(r.Str("lookupKey") ?? string.Empty, out price)) return price;
            throw new StandInError(404, "PLAN_NOT_FOUND", "no price for " + r.Str("lookupKey"));
        }

        private Order OrderOf(string id)
        {
            Order order;
            if (id == null || !_orders.TryGetValue(id, out order)) throw new StandInError(404, "ORDER_NOT_FOUND");
            return order;
        }

        /// <summary>Moves an order on; its user gets a notice, and a recharge moves the wallet.</summary>
        private void SetStatus(Order order, string status, string reason)
        {
            order.Status = status;
            User user;
            if (order.UserId == null || !_users.TryGetValue(order.UserId, out user)) return;
            user.Notices.Add(new JObject
            {
                ["noticeId"] = "n_" + NewId(),
                ["title"] = "订单 " + order.Id + " 状态：" + status,
                ["content"] = reason,
                ["orderId"] = order.Id,
                ["read"] = false
            });
            if (order.GrantKind != "wallet" || status == "CANCELLED") return;
            int delta = status == "PAID" ? order.AmountCents : -order.AmountCents;
            user.WalletCents += delta;
            user.Ledger.Add(new JObject { ["type"] = status == "PAID" ? "recharge" : "refund", ["amountCents"] = delta, ["orderId"] = order.Id });
        }
    }
}
