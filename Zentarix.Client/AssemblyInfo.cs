using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Zentarix.Server")]
[assembly: InternalsVisibleTo("Zentarix.Tests")]
