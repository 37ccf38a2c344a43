/*
 * Categories a failed call can be reported under; Unknown is the first member and therefore the
 * default value.
 */
namespace BelriLia.Sdk
{
    public enum ApiErrorCode
    {
        Unknown,
        BadRequest,
        Unauthorized,
        Forbidden,
        NotFound,
        Conflict,
        RateLimited,
        ServerError,
        NetworkError,
        Timeout,
        InvalidSign
    }
}
