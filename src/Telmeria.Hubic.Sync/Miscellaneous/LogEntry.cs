/*
 * One log record: its time, source method, message text and level.
 */
using System;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    struct LogEntry
    {
        public DateTime Date;
        public string Method;
        public string Message;
        public Telmeria.Utility.LogLevel Level;
    }
}
