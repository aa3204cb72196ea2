using System.IO;
using Zentarix.FileSystem.Cache;

namespace Zentarix.FileSystem
{
#if PORTABLE
    public
#else
    internal
#endif
    class BufferFile
    {
        public ZentarixCache Cache { get; set; }

        public const int INTSTORAGE = 4;
        public const int LONGSTORAGE = 8;
        public const int SHORTSTORAGE = 2;
        public const int DEFAULT_C = 4;
        public int CurrentPage { get; set; }
        public int PageSize;
        
        public BufferFile(Stream stream, int PageSize, int c)
        {
            this.PageSize = PageSize;
            CurrentPage = (int)(stream.Length / this.PageSize);
            long residue = stream.Length % this.PageSize;
            if (residue > 0)
                CurrentPage++;
            Cache = CacheManager.GetInstance().CreateCache(stream, PageSize);
        }
        public BufferFile(Stream stream, int PageSize)
            : this(stream, PageSize, DEFAULT_C)
        {
        }

        public static BufferFile InitializeBufferFileInStream(Stream stream, int PageSize)
        {
            return InitializeBufferFileInStream(stream, PageSize,DEFAULT_C);
        }

        public static BufferFile InitializeBufferFileInStream(Stream stream, int PageSize, int c)
        {
            return new BufferFile(stream, PageSize,c);
        }

        public void Close()
        {
            CacheManager.GetInstance().Close(Cache);
        }

        public void Flush()
        {
            Cache.Flush();
        }

        public int NextPageNumber()
        {
            return CurrentPage++;
        }
    }
}
