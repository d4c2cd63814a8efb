using System;
using System.IO;

namespace Telmeria.Hubic.Sync.Library.Interface.Constant
{
    public class Miscellaneous
    {
        public const string PROGRAM_NAME = "hubiC";

        /// <summary>
        /// The directory is created on first use of this type, so later code can assume it exists.
        /// </summary>
        static Miscellaneous()
        {
            // Places the directory under the user's application data folder, in a subfolder named
            // after PROGRAM_NAME.
            CONF_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PROGRAM_NAME);
            if (!Directory.Exists(CONF_DIRECTORY))
            {
                Directory.CreateDirectory(CONF_DIRECTORY);
            }
        }

        /// <summary>
        /// Configuration directory. Multiple files, such as hubic credentials or application logs are stored here
        /// </summary>
        public static readonly string CONF_DIRECTORY;
    }
}
