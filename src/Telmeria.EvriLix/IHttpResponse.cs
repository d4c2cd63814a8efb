/*
 * Abstracts an HTTP response: status code and text, body stream, headers as name/value pairs,
 * closing and disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Telmeria.EvriLix
{
    public interface IHttpResponse : IDisposable
    {
        int StatusCode { get; }

        string StatusDescription { get; }

        Stream ResponseStream { get; }

        IEnumerable<KeyValuePair<string, string>> Headers { get; }

        void Close();
    }
}
