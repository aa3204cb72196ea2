using System.IO;

namespace Zentarix.FileSystem.SystemStorage
{
    /// <summary>
    /// Storage stream of an in-memory database. Storage.CreateStorage closes the stream it has
    /// just written and the Storage constructor opens it again from Storage.MemoryStream, so
    /// closing keeps the content and only moves back to the start, as reopening a file would.
    /// </summary>
    internal class InMemoryStream : MemoryStream
    {
        internal InMemoryStream(int initialCapacity)
            : base(initialCapacity) { }

        protected override void Dispose(bool disposing)
        {
            Position = 0;
        }
    }
}
