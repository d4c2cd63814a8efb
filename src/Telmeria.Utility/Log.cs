/*
 * Routes messages to loggers registered by minimum level, and Main holds one shared instance
 * created on first access. Each convenience method gets its caller's name from a replaceable
 * provider and calls Write. Write formats the message once and passes it to each logger whose
 * minimum level is at or below the message level. FATAL messages also end the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Telmeria.Utility
{
    /// <summary>
    /// Ordered from most to least verbose; Write relies on this order, and OFF also serves as the
    /// number of per-level lists.
    /// </summary>
    public enum LogLevel
    {
        DEBUG2, 
        DEBUG,
        INFO,
        WARN,
        ERROR,
        FATAL,
        OFF
    }

    public class Log : IDisposable
    {
        private static Log _instance;
        public static Log Main
        {
            get
            {
                if (_instance == null)
                    _instance = new Log();
                return _instance;
            }
        }

        public delegate string CallerProvider();

        public CallerProvider _getCaller { get; set; }

        /// <summary>
        /// One list per level below OFF, indexed by a logger's minimum level; this array is also
        /// the lock object.
        /// </summary>
        private List<ILogger>[] _loggers;
        private bool _isLogging;

        public Log(CallerProvider getCaller = null)
        {
            _getCaller = getCaller ?? GetCallingMethod;

            _loggers = new List<ILogger>[(int)LogLevel.OFF];
            _isLogging = false;
            PrintExceptionTrace = false;

            for (int i = 0; i < (int)LogLevel.OFF; i++)
            {
                _loggers[i] = new List<ILogger>();
            }
        }

        [Obsolete("Ignored")]
        public bool PrintExceptionTrace { get; set; }

        public void AddLogger(LogLevel minimumLevel, ILogger logger)
        {
            lock (_loggers)
                _loggers[(int)minimumLevel].Add(logger);
        }

        public void Write(string method, LogLevel level, string message, object[] formatArgs)
        {
            string toLog = null;

            lock (_loggers)
            {
                // The lock is reentrant, so a logger that writes back into this Log on the same
                // thread, such as a LogLogger aimed at it, lands here and its nested message is
                // dropped.
                if (_isLogging)
                    return; // reentrancy guard (log only what started logging)

                _isLogging = true;

                try
                {
                    LogLevel logLevel;
                    // Walks down from the message level, so a WARN message reaches loggers added
                    // at WARN, INFO, DEBUG or DEBUG2, but not those added at ERROR or FATAL.
                    for (logLevel = level; logLevel >= LogLevel.DEBUG2; logLevel--)
                    {
                        foreach (ILogger logger in _loggers[(int)logLevel])
                        {
                            // The message is formatted at most once, and only if some logger
                            // receives it; with no arguments the text is used as is, so braces in
                            // it survive.
                            if (toLog == null)
                                toLog = formatArgs.Length > 0 ? string.Format(message, formatArgs) : message;

                            try
                            {
                                // Each logger gets the message's own level, not its list's level,
                                // and a logger that throws is skipped.
                                logger.Log(toLog, method, level);
                            }
                            catch (Exception) { }
                        }
                    }
                }
                finally
                {
                    _isLogging = false;
                }
            }
        }

        public void Message(LogLevel level, string message, params object[] formatArgs)
        {
            Write(_getCaller(), level, message, formatArgs);

            // Exits with code 1 only after every logger has received the message.
            if (level == LogLevel.FATAL)
                Environment.Exit(1);
        }

        public void Debug(string message, params object[] formatArgs)
        {
            Write(_getCaller(), LogLevel.DEBUG, message, formatArgs);
        }

        public void Info(string message, params object[] formatArgs)
        {
            Write(_getCaller(), LogLevel.INFO, message, formatArgs);
        }

        public void Warn(string message, params object[] formatArgs)
        {
            Write(_getCaller(), LogLevel.WARN, message, formatArgs);
        }

        public void Error(string message, params object[] formatArgs)
        {
            Write(_getCaller(), LogLevel.ERROR, message, formatArgs);
        }

        public void Fatal(string message, params object[] formatArgs)
        {
            Write(_getCaller(), LogLevel.FATAL, message, formatArgs);
            Environment.Exit(1);
        }

        private static string GetCallingMethod()
        {
            try
            {
                StackTrace st = new StackTrace();
                // Frame 0 is this method and frame 1 is the Log method that asked for the caller,
                // so frame 2 is taken as the calling code.
                MethodBase method = st.GetFrame(2).GetMethod();
                return method.ReflectedType.Namespace + "." + method.ReflectedType.Name + "." + method.Name;
            }
            catch
            {
                // Any failure, such as a stack that is too short, gives this placeholder instead
                // of failing the log call.
                return "<unknown>";
            }
        }

        public void Dispose()
        {
            // Every logger is disposed and the lists are emptied, so later writes reach no logger.
            foreach (List<ILogger> arr in _loggers)
            {
                foreach (ILogger writer in arr)
                    writer.Dispose();

                arr.Clear();
            }
        }
    }
}
