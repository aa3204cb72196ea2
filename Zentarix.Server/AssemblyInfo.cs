using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Zentarix.Tests")]
