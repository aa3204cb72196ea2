using System;
using System.IO;
using System.Linq;
using Xunit;
using Zentarix.BPlusTree;
using Zentarix.FileSystem.SystemStorage;

namespace Zentarix.Tests
{
    /// <summary>
    /// Pages of index and data trees as their loaders hand them out, free and reuse them, through
    /// trees made and opened by TreeFactory over storage entries.
    /// </summary>
    [Collection("Storage")]
    public class TreePageTests : IDisposable
    {
        readonly string path = Path.Combine(Path.GetTempPath(), "zx_pages_" + Guid.NewGuid().ToString("N"));
        readonly Storage storage;

        public TreePageTests()
        {
            Storage.CreateStorage(path, 64 * 1024, true);
            storage = new Storage(path);
        }

        public void Dispose()
        {
            storage.Close();
            File.Delete(path);
        }

        SingleKeyTree<long> CreateSingle(string name, int maxDataKeyCount)
        {
            storage.CreateEntry(name + ".idx");
            TreeFactory<long>.CreateTree(new TreeHeader(128, maxDataKeyCount), storage.GetStream(name + ".idx"));
            return TreeFactory<long>.OpenTree(storage.GetStream(name + ".idx"));
        }

        MultipleKeyTree<long> CreateMultiple(string name)
        {
            storage.CreateEntry(name + ".idx");
            storage.CreateEntry(name + ".dat");
            TreeFactory<long>.CreateTree(new TreeHeader(128, 16), storage.GetStream(name + ".idx"), storage.GetStream(name + ".dat"));
            return TreeFactory<long>.OpenTree(storage.GetStream(name + ".idx"), storage.GetStream(name + ".dat"));
        }

        static long[] All(ITree<long> tree)
        {
            return tree.GetRight(long.MinValue, true, 0).OrderBy(v => v).ToArray();
        }

        [Fact]
        public void SingleKeyTreeWithoutDataKeysOpensBesideMultipleKeyTree()
        {
            MultipleKeyTree<long> multiple = CreateMultiple("mul");
            SingleKeyTree<long> single = CreateSingle("sgl", 0);
            for (long k = 0; k < 1000; k++)
            {
                multiple.Insert(k % 10, k);
                single.Insert(k, k);
            }
            Assert.Equal(Enumerable.Range(0, 100).Select(v => v * 10L + 3).ToArray(), multiple.Get(3));
            Assert.Equal(Enumerable.Range(0, 1000).Select(v => (long)v).ToArray(), All(single));
            single.Close();
            multiple.Close();
        }

        [Fact]
        public void ClearedIndexReusesFreedPagesWithoutOverwritingLiveNodes()
        {
            SingleKeyTree<long> tree = CreateSingle("clr", 1);
            // Removing most of 40000 keys frees more pages than one free-pages list holds.
            for (long k = 0; k < 40000; k++)
                tree.Insert(k, k);
            for (long k = 0; k < 39000; k++)
                tree.Remove(k, k);
            tree.Clear();

            for (long k = 0; k < 20000; k++)
                tree.Insert(k, k);
            for (long k = 0; k < 10000; k++)
                tree.Remove(k, k);
            for (long k = 20000; k < 40000; k++)
                tree.Insert(k, k);
            Assert.Equal(Enumerable.Range(10000, 30000).Select(v => (long)v).ToArray(), All(tree));
            tree.Close();
        }

        [Fact]
        public void ResetDataTreeReusesFreedPagesWithoutOverwritingLiveNodes()
        {
            MultipleKeyTree<long> tree = CreateMultiple("rst");
            // The values of one key fill a data tree; removing most of them frees more data pages
            // than one free-pages list holds.
            for (long v = 0; v < 4000; v++)
                tree.Insert(1, v);
            for (long v = 0; v < 3900; v++)
                tree.Remove(1, v);
            tree.Reset();

            for (long v = 0; v < 2000; v++)
                tree.Insert(2, v);
            for (long v = 0; v < 1000; v++)
                tree.Remove(2, v);
            for (long v = 2000; v < 4000; v++)
                tree.Insert(3, v);
            Assert.Equal(Enumerable.Range(1000, 1000).Select(v => (long)v).ToArray(), tree.Get(2));
            Assert.Equal(Enumerable.Range(2000, 2000).Select(v => (long)v).ToArray(), tree.Get(3));
            tree.Close();
        }
    }
}
