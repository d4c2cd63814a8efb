/*
 * An exception carrying the status and name of the web service call that failed.
 */
using System;

namespace Telmeria.WS
{
    public class WebServiceException : Exception
    {
        public readonly WebServiceStatus Status;

        public readonly string WebService;

        public WebServiceException(WebServiceStatus status, string message, string webService)
            : base(message)
        {
            Status = status;
            WebService = webService;
        }

        /// <summary>
        /// Placeholders are used out of order. For example, Status X, Message "m" and WebService
        /// "w" give "(Calling: w, Status: X) m", and the stack trace is not included.
        /// </summary>
        public override string ToString()
        {
            return string.Format("(Calling: {2}, Status: {0}) {1}", Status.ToString(), Message, WebService);
        }
    }
}
