/*
 * Computes application, OS and runtime details once, in the static constructor, into read-only
 * fields that FormatPlatformInfos joins into one slash-separated string. Names and versions come
 * from assembly attributes, falling back to the assembly's simple name and numeric version.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Telmeria.EvriLix
{
    internal static class PlatformUtils
    {
        public static readonly string ApplicationName;
        public static readonly Version ApplicationVersion;
        public static readonly string ApplicationVersionString;
        public static readonly string OSName;
        public static readonly string OSVersion;
        public static readonly Version EnvironmentVersion;

        static PlatformUtils()
        {
            // Without an entry assembly, this library's own assembly describes the application.
            Assembly rootAssembly =
                Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            object[] productAttrs =
                rootAssembly.GetCustomAttributes(
                    typeof(AssemblyProductAttribute), true);

            ApplicationName =
                productAttrs.Length > 0
                    ? ((AssemblyProductAttribute) productAttrs[0]).Product
                    : rootAssembly.GetName().Name;

            ApplicationVersion = rootAssembly.GetName().Version;

            ApplicationVersionString =
                GetVersionString(rootAssembly);

            OSName = GuessOsName();
            // With an empty or null service pack the joined text ends in a space, which Trim
            // removes.
            OSVersion =
                (Environment.OSVersion.Version.ToString() + " " +
                 (Environment.OSVersion.ServicePack ?? "")).Trim();

            EnvironmentVersion = Environment.Version;
        }

        private static string GuessOsName()
        {
            // Any platform ID other than MacOSX or Unix yields windows.
            string osName = "windows";

            if (Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                osName = "macosx";
            }
            else if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // A Unix ID counts as macOS only when all four root folders exist.
                if (Directory.Exists("/Applications") &&
                    Directory.Exists("/System") &&
                    Directory.Exists("/Users") &&
                    Directory.Exists("/Volumes"))
                {
                    osName = "macosx";
                }
                else
                {
                    osName = "unix";
                }
            }
            return osName;
        }

        private static string GetVersionString(Assembly assembly)
        {
            object[] attributes =
                assembly.GetCustomAttributes(
                    typeof(AssemblyInformationalVersionAttribute), true);

            // An informational version is returned as written and may hold non-numeric text.
            if (attributes.Length > 0)
            {
                return ((AssemblyInformationalVersionAttribute) attributes[0])
                    .InformationalVersion;
            }

            Version version = assembly.GetName().Version;

            return String.Format(
                "{0}.{1}.{2}",
                version.Major, version.Minor, version.Build);
        }

        public static string FormatPlatformInfos()
        {
            // Parts are OS name, OS version, OS bitness, process bitness, runtime version and UI
            // culture; a 32-bit process on 64-bit Windows gives windows/…/64/32/….
            return String.Format(
                "{0}/{1}/{2}/{3}/{4}/{5}",
                OSName, OSVersion,
                Environment.Is64BitOperatingSystem ? 64 : 32,
                Environment.Is64BitProcess ? 64 : 32,
                EnvironmentVersion,
                CultureInfo.CurrentUICulture);
        }
    }
}
