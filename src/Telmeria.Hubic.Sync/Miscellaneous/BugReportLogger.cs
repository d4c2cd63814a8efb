/*
 * Keeps a bounded queue of recent log entries and, when an entry reaches the configured level
 * while the global option allows bug reporting, sends the whole queue as HTML through the
 * backend's bug-report call. Each Log call enqueues before it checks the level, so the entry that
 * triggers a report is part of it. GetVersion is a standalone helper that reads the running
 * program's version.
 */
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Utility;
using System;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    public sealed class BugReportLogger : ILogger, IDisposable
    {
        /// <summary>
        /// The queue is created with messageBufferSize as its size, which caps how many entries one
        /// report can carry.
        /// </summary>
        public BugReportLogger(string customerUuid, LogLevel actualLogLevel, int messageBufferSize)
        {
            _customerUuid    = customerUuid;
            _actualLogLevel  = actualLogLevel;
            _buffer          = new FixedSizedQueue<LogEntry>(messageBufferSize);
        }

        public void Log(string message, string method, LogLevel level)
        {
            _buffer.Enqueue(new LogEntry
            {
                Date    = DateTime.Now,
                Message = message,
                Method  = method,
                Level   = level
            });

            // Every call is buffered, but only entries whose level compares at or above the
            // threshold trigger a report, so lower-level entries only travel as context for a
            // later report.
            if (level >= _actualLogLevel &&
                GlobalOptions.Instance.AllowBugReporting)
            {
                // Method and Message are HTML-encoded; for example a message "a<b" is sent as
                // "a&lt;b". Level and Date are written as their ToString output without encoding.
                string logMessages = String.Join("\n",
                    _buffer.Select(e => $"<p>[<strong>{e.Level}</strong> | {e.Date} | {WebUtility.HtmlEncode(e.Method)}]" +
                                        $"<br/><pre>{WebUtility.HtmlEncode(e.Message)}</pre></p>"));

                // A backend is created for each report; the second and last arguments are always
                // empty strings.
                PlatformManager.Instance.MakeBackend()
                    .ReportBug (_customerUuid,
                                string.Empty,
                                method,
                                level.ToString(),
                                logMessages,
                                string.Empty);
            }
        }

        public void Dispose()
        {
            // Nothing to do.
        }

        public static string GetVersion()
        {
            // The entry assembly can be null, for example when the code is loaded by a host, so
            // the executing assembly is the fallback.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var rev = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), true);
 
            // The informational version attribute is preferred; without it, the numeric assembly
            // version is returned.
            return rev.Length > 0 ? ((AssemblyInformationalVersionAttribute)rev[0]).InformationalVersion
                                    : assembly.GetName().Version.ToString();
        }

        string                      _customerUuid;
        LogLevel                    _actualLogLevel;
        FixedSizedQueue<LogEntry>   _buffer;
    }
}
