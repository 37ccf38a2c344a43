using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>Recurring-subscription fields of a licence verify body.</summary>
    public sealed class RecurringInfo
    {
        public string Status { get; set; }
        public string ManageUrl { get; set; }

        /// <summary>Null when the body carries no recurring field.</summary>
        public static RecurringInfo Parse(JObject body)
        {
            // A null body gives null. If either field is present, a result is returned, and the
            // other field may still be null.
            string status = body?.Value<string>("recurring_status");
            string manageUrl = body?.Value<string>("recurring_manage_url");
            if (status == null && manageUrl == null) return null;
            return new RecurringInfo { Status = status, ManageUrl = manageUrl };
        }
    }
}
