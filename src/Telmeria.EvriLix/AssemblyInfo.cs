using System.Runtime.CompilerServices;

// The client tests set the segment size and reach the Swift types directly.
[assembly: InternalsVisibleTo("Client.Tests")]
