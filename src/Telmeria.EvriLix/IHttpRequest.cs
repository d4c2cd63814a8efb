/*
 * Abstracts an HTTP request as a body stream and an IHttpResponse.
 */
using System;
using System.IO;

namespace Telmeria.EvriLix
{
    public interface IHttpRequest : IDisposable
    {
        IHttpResponse GetResponse();

        Stream GetRequestStream();
    }
}
