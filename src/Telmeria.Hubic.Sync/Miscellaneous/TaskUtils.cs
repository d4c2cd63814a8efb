using System;
using System.Threading.Tasks;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    public static class TaskUtils
    {
        /// <summary>
        /// Logs and returns true, so every inner exception counts as handled.
        /// </summary>
        private static bool _defaultHandler(Exception e)
        {
            Log.Main.Warn("Error during a task: {0}", e);
            return true;
        }

        /// <summary>
        /// Does nothing unless the task has faulted. Reading Exception marks it observed, so it is
        /// not raised later as unobserved. Any inner exception the handler returns false for is
        /// rethrown in a new AggregateException.
        /// </summary>
        public static void HandleException(this Task t, Func<Exception, bool> handler = null)
        {
            if (t.Exception != null)
                t.Exception.Handle(handler ?? _defaultHandler);
        }
    }
}
