using System.Reflection;

// Main prints the copyright in the command-line header and the about box shows it; the version
// is the one the updater and the account API compare.
[assembly: AssemblyTitle("hubiC")]
[assembly: AssemblyCopyright("Copyright © Telmeria")]
[assembly: AssemblyVersion("1.0.0.0")]
