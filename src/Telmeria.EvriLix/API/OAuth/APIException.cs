/*
 * Exception for an API error that keeps the server's message, HTTP status and API error code, and
 * puts all three into its Message for logs.
 */
namespace Telmeria.API.OAuth
{
    using System;
    using Hubic;

    internal class APIException: Exception
    {
        public readonly string BaseMessage;
        public readonly int ResponseCode;
        public readonly ErrorCode ErrorCode;

        public APIException(string message, int responseCode, ErrorCode errorCode) :
            base($"{message} (HTTP: {responseCode}, API: {errorCode})")
        {
            this.BaseMessage = message;
            this.ResponseCode = responseCode;
            this.ErrorCode = errorCode;
        }
    }
}
