/*
 * Calls to Assert are removed from builds without the DEBUG symbol. When the condition is false,
 * it breaks into an attached debugger and then logs a fatal entry with the formatted message and
 * the current stack trace.
 */
using Telmeria.Utility;
using System;
using System.Diagnostics;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    class Debug
    {
        [Conditional("DEBUG")]
        public static void Assert(bool condition, string message = "", params object[] formatArgs)
        {
            if (!condition)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                Log.Main.Fatal("/!\\ DEBUG ASSERTION FAILED /!\\\n" + message +
                               "\n\nStack trace:\n" + Environment.StackTrace, formatArgs);
            }
        }
    }
}
