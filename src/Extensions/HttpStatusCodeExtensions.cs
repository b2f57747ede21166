/*
 * Classifies an HttpStatusCode by its numeric class: 2xx is success, 4xx is a client error and 5xx
 * is a server error.
 */
using System.Net;

namespace Resto.Front.Api.RalvoRio.Extensions
{
    public static class HttpStatusCodeExtensions
    {
        public static bool IsServerError(this HttpStatusCode code)
        {
            // The bounds are half-open, so 500 through 599 count and 600 does not.
            return ((int)code >= 500) && ((int)code < 600);
        }

        public static bool IsClientError(this HttpStatusCode code)
        {
            return ((int)code >= 400) && ((int)code < 500);
        }

        public static bool IsSuccess(this HttpStatusCode code)
        {
            return ((int)code >= 200) && ((int)code < 300);
        }
    }
}
