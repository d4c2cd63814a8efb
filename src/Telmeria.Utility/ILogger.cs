/*
 * A log output that can also release its resources.
 */
using System;
namespace Telmeria.Utility
{
    public interface ILogger : IDisposable
    {
        void Log(string message, string method, LogLevel level);
    }
}
