using System.Runtime.CompilerServices;

// GenerateAssemblyInfo is off, so the csproj InternalsVisibleTo items are not emitted.
[assembly: InternalsVisibleTo("Core.Tests")]
[assembly: InternalsVisibleTo("Engine.Tests")]
