/*
 * Reads the current-user JSON into a list of the user's bound identities, keeping only each
 * entry's provider.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>Typed view of <c>GET /api/v1/auth/me</c>.</summary>
    public sealed class UserMeInfo
    {
        public List<UserIdentityInfo> Identities { get; } = new List<UserIdentityInfo>();

        public static UserMeInfo FromJson(JObject json)
        {
            // Null JSON gives null; a missing or non-array identities field gives an empty list.
            if (json == null) return null;
            var info = new UserMeInfo();
            JArray rows = json["identities"] as JArray;
            if (rows != null)
            {
                foreach (JToken row in rows)
                {
                    // Entries that are not objects are skipped; an object without a provider still
                    // adds an identity whose Provider is null.
                    JObject item = row as JObject;
                    if (item != null) info.Identities.Add(new UserIdentityInfo { Provider = item.Value<string>("provider") });
                }
            }
            return info;
        }
    }
}
