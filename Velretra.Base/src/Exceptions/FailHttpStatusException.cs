/*
 * Carries a failed HTTP response's status, reason phrase and body. The message takes the form
 * "HTTP 404 Not Found".
 */
using System;
using System.Net;

namespace Velretra.Base.Exceptions
{
    public class FailHttpStatusException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }
        public string ReasonPhrase { get; private set; }
        public string Content { get; private set; }

        public FailHttpStatusException(HttpStatusCode statusCode, string reasonPhrase, string content)
            : base($"HTTP {(int)statusCode} {reasonPhrase}")
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Content = content;
        }
    }
}
