using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Login methods from the app-config payload: <c>enabled</c> plus the
    /// <c>loginMethods</c> ids (<c>anonymous</c>, <c>device</c>, <c>phone</c>, <c>email</c>).
    /// </summary>
    public sealed class AuthMethodConfig
    {
        private readonly bool _enabled;
        private readonly HashSet<AuthMethod> _methods;

        private AuthMethodConfig(bool enabled, HashSet<AuthMethod> methods)
        {
            _enabled = enabled;
            _methods = methods;
        }

        public static AuthMethodConfig Parse(JObject payload)
        {
            var methods = new HashSet<AuthMethod>();
            // A null payload or a non-array loginMethods leaves no methods, making the config
            // empty.
            JArray ids = payload == null ? null : payload["loginMethods"] as JArray;
            if (ids != null)
            {
                foreach (JToken id in ids)
                {
                    AuthMethod method;
                    // Non-string tokens and blank ids are skipped; ids are trimmed and case is
                    // ignored, so " Phone " gives Phone. Repeats collapse in the set.
                    string text = id.Type == JTokenType.String ? ((string)id).Trim() : null;
                    if (!string.IsNullOrWhiteSpace(text) && Enum.TryParse(text, true, out method))
                    {
                        methods.Add(method);
                    }
                }
            }
            // A missing or null "enabled" falls back to whether any id parsed, so ["email"] alone
            // enables login; an explicit false overrides any list.
            bool enabled = payload?.Value<bool?>("enabled") ?? methods.Count > 0;
            return new AuthMethodConfig(enabled, methods);
        }

        /// <summary>True when login is switched off or no method is on.</summary>
        public bool IsEmpty
        {
            get { return !_enabled || _methods.Count == 0; }
        }

        public bool IsEnabled(AuthMethod method)
        {
            return _enabled && _methods.Contains(method);
        }

        public bool ShouldAutoLogin()
        {
            return AutoLoginMethod() != null;
        }

        /// <summary>Device, else Anonymous, in the order EnsureSessionAsync tries them; null when neither is on.</summary>
        public AuthMethod? AutoLoginMethod()
        {
            // Device is checked first, so it wins when both are on.
            if (IsEnabled(AuthMethod.Device))
            {
                return AuthMethod.Device;
            }
            if (IsEnabled(AuthMethod.Anonymous))
            {
                return AuthMethod.Anonymous;
            }
            return null;
        }
    }
}
