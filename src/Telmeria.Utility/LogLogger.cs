/*
 * Two adapters pass log messages on: LogLogger forwards them into another Log with a bracketed
 * name prefix, and CallbackWriter formats each one as a single line for a callback.
 */
using System;

namespace Telmeria.Utility
{
    public class LogLogger : ILogger
    {
        private Log _target;
        private string _prefix;

        public LogLogger(Log target, string name)
        {
            _target = target;
            _prefix = '[' + name + "] ";
        }

        public void Log(string message, string method, LogLevel level)
        {
            // The prefixed text goes with an empty argument array, so Write never runs
            // string.Format on it; the original level is kept.
            _target.Write(method, level, _prefix + message, new object[] { });
        }

        public void Dispose() { }
    }

    public class CallbackWriter : ILogger
    {
        private Action<string> _callback;

        public CallbackWriter(Action<string> callback)
        {
            _callback = callback;
        }

        public void Log(string message, string method, LogLevel level)
        {
            _callback(string.Format("[{0} | {1} | {2}] {3}", level, DateTime.Now, method, message));
        }

        public void Dispose() { }
    }
}
