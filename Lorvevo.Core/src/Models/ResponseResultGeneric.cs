/*
 * Envelope of every REST answer: the HTTP status, the decoded body and, on failure, the error
 * text and code, so that callers test StatusCode and Result instead of catching exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
namespace Lorvevo.Models
{
    public class ResponseResultGeneric<T>
    {
        public HttpStatusCode StatusCode { get; set; }

        public T Result { get; set; }

        public HttpResponseHeaders Headers { get; set; }

        public string ErrorMessage { get; set; }

        public int ErrorCode { get; set; }

        /// <summary>
        /// True when the answer was built by the client itself after the request ended, not
        /// decoded from an API error body.
        /// </summary>
        public bool Handled { get; set; }

        public ResponseResultGeneric(HttpStatusCode statusCode, T result, HttpResponseHeaders headers = null, string errorMessage = null, int errorCode = 0, bool handled = false)
        {
            StatusCode = statusCode;
            Result = result;
            Headers = headers;
            ErrorMessage = errorMessage;
            ErrorCode = errorCode;
            Handled = handled;
        }
    }
}
