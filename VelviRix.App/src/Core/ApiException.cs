/*
 * Carries API failures with a code that tells HTTP errors apart from local ones. The factory
 * methods attach localized text along with either the HTTP status or a fixed negative code: -1 for
 * an unreadable response, -2 for an empty result, -3 when the location is unavailable.
 */
namespace VelviRix.App.Core
{
    public sealed class ApiException : Exception
    {
        public ApiException(string message, int statusCode = 0) : base(message) { StatusCode = statusCode; }

        /// <summary>The HTTP status code, or a negative code when the failure was not an HTTP response.</summary>
        public int StatusCode { get; }

        public bool IsUnauthorized => StatusCode == 401;

        public static ApiException BadStatus(int code) => new(Loc.Format("error_server %lld", code), code);

        public static ApiException Unauthorized() => new(Loc.Get("error_unauthorized"), 401);

        public static ApiException InvalidResponse() => new(Loc.Get("error_invalid_response"), -1);

        public static ApiException EmptyResult() => new(Loc.Get("error_no_servers"), -2);

        public static ApiException LocationUnavailable() => new(Loc.Get("error_location_unavailable"), -3);
    }
}
