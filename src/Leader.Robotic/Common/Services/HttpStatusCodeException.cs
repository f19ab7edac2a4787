/*
 * An exception carrying an HTTP status; without a message, the status name, such as NotFound,
 * becomes the message.
 */
using System;
using System.Net;

namespace Leader.Services
{
    /// <summary> HTTP ステータスを持つ例外 </summary>
    public class HttpStatusCodeException : Exception
    {
        public HttpStatusCode StatusCode { get; }
        public HttpStatusCodeException(HttpStatusCode status, string message = null) : base(message ?? status.ToString())
        {
            StatusCode = status;
        }
    }
}
