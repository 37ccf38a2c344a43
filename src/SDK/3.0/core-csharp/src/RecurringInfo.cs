using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>Recurring-subscription fields of a licence verify body.</summary>
    public sealed class RecurringInfo
    {
        public string Status { get; set; }
        public string Period { get; set; }
        public string ExpiresAt { get; set; }
        public string ManageUrl { get; set; }

        /// <summary>Null when the body carries no recurring field.</summary>
        public static RecurringInfo Parse(JObject body)
        {
            if (body == null) return null;
            var info = new RecurringInfo
            {
                Status = body.Value<string>("recurring_status"),
                Period = body.Value<string>("recurring_period"),
                ExpiresAt = body.Value<string>("recurring_expires_at"),
                ManageUrl = body.Value<string>("recurring_manage_url")
            };
            if (info.Status == null && info.Period == null && info.ExpiresAt == null && info.ManageUrl == null) return null;
            return info;
        }
    }
}
