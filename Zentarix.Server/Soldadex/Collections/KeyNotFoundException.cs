using System;


namespace Soldadex.Collections {
/// <summary>
/// Raised when a key is not found in the dictionary.
/// </summary>
[Serializable()]
/// <summary>This Exception is thrown, if an Key is not contained in the Dictionary</summary>
public sealed class KeyNotFoundException : Exception
{
}
}
