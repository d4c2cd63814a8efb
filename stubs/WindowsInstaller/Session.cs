// Stand-in for the WiX DTF Session (Microsoft.Deployment.WindowsInstaller), a plain replacement for
// the Windows Installer host: whoever plays the installer creates it and passes it to the custom
// action; Log writes each message as one line to the writer given (standard output by default),
// where Windows Installer would write to its own log.
using System;
using System.Globalization;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        private readonly TextWriter _log;

        public Session() : this(Console.Out)
        {
        }

        public Session(TextWriter log)
        {
            _log = log;
        }

        public void Log(string msg)
        {
            _log.WriteLine(msg);
            _log.Flush();
        }

        public void Log(string format, params object[] args)
        {
            Log(string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}
