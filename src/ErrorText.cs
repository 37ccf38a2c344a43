using System;
using System.Collections.Generic;
using System.Globalization;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Single source of truth for every user-visible string the SDK outputs.
    /// The using-site only ever outputs <c>ErrorText.T(key)</c>.
    /// Dictionary array order must exactly match <c>LanguageCodes</c>.
    /// <see cref="IsRightToLeft"/> reports whether the current language is
    /// written right-to-left.
    /// </summary>
    public static partial class ErrorText
    {
        /// <summary>
        /// This order is the column order of every Texts array. Index 1 ("en") is the LanguageIndex
        /// fallback, and index 0 is what Pick returns when an array is short.
        /// </summary>
        public static readonly string[] LanguageCodes = new[]
        {
            "zh-CN", "en", "zh-HK", "ja", "ko", "id", "fil-PH", "th", "es-ES",
            "es-MX", "pt-BR", "ar-SA", "ar-MA", "hi", "fr-FR", "fr-CA",
            "de-DE", "de-CH", "nl-BE", "sv-SE", "it-IT", "fi-FI", "cs-CZ",
            "ru", "tr", "ms-MY", "mt-MT", "vi"
        };

        private static readonly Dictionary<string, string[]> Texts;

        private static string _language;

        /// <summary>
        /// .NET culture name, BCP-47 style. Defaults to the system UI language
        /// on first read; the UI layer may assign it.
        /// </summary>
        public static string Language
        {
            // Resolved on first read and then cached. Assigning null or blank gives "en", not the
            // system language again.
            get { return _language ?? (_language = ResolveSystemLanguage()); }
            set { _language = NormalizeLanguage(value); }
        }

        public static bool IsRightToLeft
        {
            get
            {
                string language = Language;
                return language == "ar-SA" || language == "ar-MA" || language == "he-IL";
            }
        }

        /// <summary>
        /// Request language value for the orders API. The compatibility spelling
        /// <c>en</c> is sent as <c>en-US</c>; every other code is passed through.
        /// </summary>
        public static string ApiLanguageCode
        {
            // Example: "en" becomes "en-US", and "pt-BR" stays "pt-BR".
            get { return Language == "en" ? "en-US" : Language; }
        }

        /// <summary>
        /// Website language selector value for the current language.
        /// </summary>
        public static string WebLanguageCode
        {
            get { return ToWebLanguage(Language); }
        }

        /// <summary>
        /// SDK display language → website language. Any Chinese locale maps to
        /// <c>zh-CN</c>; everything else falls back to English.
        /// </summary>
        public static string ToWebLanguage(string language)
        {
            string n = NormalizeLanguage(language);
            // Example: "zh-HK" and "zh-CN" both give "zh-CN", while "ja" gives "en".
            if (n.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh-CN";
            return "en";
        }

        /// <summary>System language clamped to the supported set.</summary>
        public static string ResolveSystemLanguage()
        {
            // Falls back to "en" if reading the UI culture throws.
            try { return NormalizeLanguage(CultureInfo.CurrentUICulture.Name); }
            catch { return "en"; }
        }

        /// <summary>
        /// Legacy/system culture name → supported code. Every unsupported
        /// language family falls back to <c>en</c>, never to a Chinese locale.
        /// </summary>
        public static string NormalizeLanguage(string language)
        {
            if (string.IsNullOrWhiteSpace(language)) return "en";

            // Example: " zh_Hant_TW " becomes "zh-hant-tw", with primary "zh" and region
            // "HANT-TW".
            string normalized = language.Trim().Replace('_', '-').ToLowerInvariant();
            string primary = normalized.Split('-')[0];
            string region = normalized.Length > primary.Length
                ? normalized.Substring(primary.Length + 1).ToUpperInvariant()
                : "";

            switch (primary)
            {
                case "zh":
                    if (region == "HK" || region == "TW" || region == "MO" || region == "HANT") return "zh-HK";
                    // Catches script-plus-region tags such as "HANT-TW". "HANS-CN" falls through
                    // to zh-CN.
                    if (region.StartsWith("HANT", StringComparison.Ordinal)) return "zh-HK";
                    return "zh-CN";
                case "en": return "en";
                case "es":
                    // Latin American regions map to es-MX. Plain "es", "es-US" and any other
                    // region map to es-ES.
                    switch (region)
                    {
                        case "MX": case "AR": case "CO": case "CL": case "CR": case "PE": case "PA":
                        case "PY": case "PR": case "VE": case "UY": case "EC": case "GT": case "DO":
                        case "BO": case "SV": case "HN": case "NI": return "es-MX";
                        default: return "es-ES";
                    }
                case "pt": return "pt-BR";
                case "de": return region == "CH" ? "de-CH" : "de-DE";
                case "fr": return region == "CA" ? "fr-CA" : "fr-FR";
                case "nl": return "nl-BE";
                case "cs": return "cs-CZ";
                case "fi": return "fi-FI";
                case "he":
                // "iw" is the older ISO code for Hebrew.
                case "iw": return "he-IL";
                case "ms": return "ms-MY";
                case "mt": return "mt-MT";
                case "tl":
                case "fil": return "fil-PH";
                case "sv": return "sv-SE";
                case "ja": return "ja";
                case "th": return "th";
                case "ko": return "ko";
                case "ru": return "ru";
                case "it": return "it-IT";
                case "ar": return region == "MA" ? "ar-MA" : "ar-SA";
                case "hi": return "hi";
                case "id":
                // "in" is the older ISO code for Indonesian.
                case "in": return "id";
                case "tr": return "tr";
                case "vi": return "vi";
                default: return "en";
            }
        }

        public static int LanguageIndex(string language)
        {
            string code = NormalizeLanguage(language);
            // Codes not present in LanguageCodes fall back to index 1.
            for (int index = 0; index < LanguageCodes.Length; index++)
                if (LanguageCodes[index] == code) return index;
            return 1;
        }

        /// <summary>
        /// A null or empty array resolves to empty string. Missing tail entries
        /// fall back to the first value.
        /// </summary>
        public static string Pick(string[] values, string language)
        {
            if (values == null || values.Length == 0) return string.Empty;
            int index = LanguageIndex(language);
            // A short array falls back to index 0, the zh-CN column, not to English.
            return index < values.Length ? values[index] : values[0];
        }

        /// <summary>
        /// Single output entry for managed strings, NEVER returns null:
        /// known key → localized text (String.Format applied when args are
        /// given); unknown key → the key itself, so a missing entry is
        /// visible in the UI instead of a blank or an exception.
        /// Missing translations fall back to the first value via
        /// <see cref="Pick"/>; null or empty value arrays yield an empty string.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            string[] values;
            if (!Texts.TryGetValue(key, out values)) return key;

            string language = Language;
            string text = Pick(values, language);
            // Formatting uses the invariant culture, so numbers do not follow Language. A
            // placeholder beyond the given args throws FormatException.
            return args == null || args.Length == 0
                ? text
                : string.Format(CultureInfo.InvariantCulture, text, args);
        }

        /// <summary>
        /// Maps a stable server error code to its localized text, or null when
        /// the code has no table entry — callers then fall back to the
        /// backend's own text.
        /// </summary>
        public static string ServerErrorText(string serverError)
        {
            if (string.IsNullOrWhiteSpace(serverError)) return null;
            // Example: " Foo_Bar " becomes key "err.foo_bar".
            string key = "err." + serverError.Trim().ToLowerInvariant();
            // This check makes unknown codes return null, instead of the key that T would echo.
            if (!Texts.ContainsKey(key)) return null;
            return T(key);
        }

        /// <summary>
        /// Maps a stable microsoft_store init error code (<c>STORE_*</c>) to
        /// its localized text; unknown codes return the generic purchase
        /// failure text.
        /// </summary>
        public static string StoreUnavailableText(string code)
        {
            // A null or blank code takes the default branch.
            switch ((code ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "STORE_ELEVATED":
                    return T("err.microsoft_store_elevated");
                case "STORE_NO_PACKAGE_IDENTITY":
                case "STORE_UNSUPPORTED_OS":
                    return T("err.microsoft_store_unavailable");
                case "STORE_DEPENDENCY_MISSING":
                    return T("err.microsoft_store_dependency_missing");
                default:
                    return T("err.microsoft_store_purchase_failed");
            }
        }
    }
}
