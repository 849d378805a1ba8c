using System;
using System.Net;

namespace MivaRa.Managers
{
    /// <summary>
    /// A back-end call that failed. StatusCode is the status the back end answered with, or 0
    /// when no answer came (no connection, timeout).
    /// </summary>
    public class ApiClientException : Exception
    {
        public ApiClientException(HttpStatusCode statusCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
