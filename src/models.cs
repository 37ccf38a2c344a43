/*
 * Defines the result types that API calls return and turns failures into user-facing text.
 * ApiResult pairs a success flag with an ApiResponse, an ApiError, or both. ApiErrorText.Format
 * takes a server error code from the ApiError or from the response JSON's "error" field, lets
 * Describe choose the text, and prefixes a positive HTTP status. ServerBaseUrl is shared static
 * state, used to name the host in network-error text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    public sealed class ApiError
    {
        public ApiErrorCode Code { get; }
        public string Message { get; }
        public int StatusCode { get; }
        public string RequestId { get; }
        public bool IsRetryable { get; }
        public string ServerError { get; }

        public ApiError(ApiErrorCode code, string message, int statusCode = 0, string requestId = null, bool isRetryable = false, string serverError = null)
        {
            Code = code;
            // Message is never null, which lets Describe trim it safely.
            Message = message ?? string.Empty;
            StatusCode = statusCode;
            RequestId = requestId;
            IsRetryable = isRetryable;
            ServerError = serverError;
        }
    }

    public static class ApiErrorText
    {
        public static string ServerBaseUrl { get; set; }

        public static string Format(ApiResult result)
        {
            // A null result is reported as a network error.
            if (result == null) return ErrorText.T("err.network_error");
            if (result.Success) return string.Empty;
            return Format(result.Error, result.Response);
        }

        public static string Format(ApiError error, ApiResponse response)
        {
            if (error == null) return ErrorText.T("err.network_error");
            // The error's own ServerError takes precedence over the response body's "error" field.
            string serverError = error.ServerError
                ?? (response == null || response.JsonBody == null ? null : response.JsonBody.Value<string>("error"));
            int status = error.StatusCode;
            string text = Describe(serverError, status, error.Message);
            // With no positive status the text stands alone; for example, 404 with nothing mapped
            // and an empty message gives "404：" followed by the err.user_not_found text.
            return status <= 0
                ? text
                : status.ToString(CultureInfo.InvariantCulture) + "：" + text;
        }

        public static string Describe(string serverError, int statusCode, string serverMessage)
        {
            // Known server error codes win over both the status and the message.
            string mapped = ErrorText.ServerErrorText(serverError);
            if (!string.IsNullOrWhiteSpace(mapped)) return mapped;

            // Status 0 means no HTTP response was received.
            if (statusCode == 0) return NetworkErrorText();

            string message = (serverMessage ?? string.Empty).Trim();
            // A message is shown verbatim unless it is JSON-like or a bare code such as
            // "INVALID_TOKEN"; for example, "Bad input" passes through unchanged.
            bool jsonBodyMessage = message.StartsWith("{") || message.StartsWith("[");
            if (message.Length > 0 && !jsonBodyMessage && !EnumLike.IsMatch(message))
                return message;

            // Fallback by status: 403 shares the 401 text, any status of 500 or above maps to
            // network error, and other codes such as 418 map to invalid parameters.
            switch (statusCode)
            {
                case 400: return ErrorText.T("err.invalid_parameters");
                case 401: return ErrorText.T("err.unauthorized");
                case 403: return ErrorText.T("err.unauthorized");
                case 404: return ErrorText.T("err.user_not_found");
                case 429: return ErrorText.T("err.send_code_rate_limited");
                default:
                    return statusCode >= 500 ? ErrorText.T("err.network_error") : ErrorText.T("err.invalid_parameters");
            }
        }

        private static string NetworkErrorText()
        {
            // The host is named only when ServerBaseUrl is set.
            return string.IsNullOrWhiteSpace(ServerBaseUrl)
                ? ErrorText.T("err.network_error")
                : ErrorText.T("err.network_error_with_host", ServerBaseUrl);
        }

        public static string ServerErrorOf(ApiResult result)
        {
            if (result == null || result.Success) return null;
            // Uses the same precedence as Format: the error's code first, then the response JSON.
            return result.Error?.ServerError ?? result.Response?.JsonBody?.Value<string>("error");
        }

        /// <summary>
        /// Matches an uppercase letter followed by at least two of A-Z, 0-9 or '_', so "ABC"
        /// matches and "AB" does not.
        /// </summary>
        private static readonly Regex EnumLike = new Regex(@"^[A-Z][A-Z0-9_]{2,}$", RegexOptions.Compiled);
    }

    public sealed class ApiResponse
    {
        public int StatusCode { get; }
        public string RawBody { get; }
        public JObject JsonBody { get; }
        public string RequestId { get; }
        /// <summary>
        /// True for the inclusive range 200 to 299.
        /// </summary>
        public bool IsSuccessStatusCode => StatusCode >= 200 && StatusCode <= 299;

        public ApiResponse(int statusCode, string rawBody, JObject jsonBody, string requestId = null)
        {
            StatusCode = statusCode;
            RawBody = rawBody;
            JsonBody = jsonBody;
            RequestId = requestId;
        }
    }

    public sealed class ApiResult
    {
        public bool Success { get; }
        public ApiResponse Response { get; }
        public ApiError Error { get; }

        /// <summary>
        /// Private, so instances come only from Ok and Fail.
        /// </summary>
        private ApiResult(bool success, ApiResponse response, ApiError error)
        {
            Success = success;
            Response = response;
            Error = error;
        }

        public static ApiResult Ok(ApiResponse response) => new ApiResult(true, response, null);
        public static ApiResult Fail(ApiError error) => new ApiResult(false, null, error);
        /// <summary>
        /// Keeps the response so Format can read its JSON "error" field.
        /// </summary>
        public static ApiResult Fail(ApiError error, ApiResponse response) => new ApiResult(false, response, error);
    }
}
