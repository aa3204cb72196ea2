/*
 * Exercises the B+ tree indexes that TreeFactory creates over entries of a Storage file in the
 * temp folder. Each test builds a tree through Create, CreateSingle or CreateMultiple, fills and
 * prunes it, and compares its answers with a SortedDictionary model mapping each key to its set of
 * record ids. Reopen closes both the tree and the storage and opens them again, so the same checks
 * run against what was written. Unique trees use only an .idx entry, while non-unique ones also
 * need a .dat entry for the per-key data trees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Zentarix.BPlusTree;
using Zentarix.FileSystem.SystemStorage;

namespace Zentarix.Tests
{
    /// <summary>
    /// Index trees made and opened through TreeFactory over storage entries, as Database does.
    /// The storage keeps its in-memory switch in static state, so its users run one at a time.
    /// </summary>
    [Collection("Storage")]
    public class IndexTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own file, since xUnit creates a new class instance per test.
        /// </summary>
        readonly string path = Path.Combine(Path.GetTempPath(), "zx_index_" + Guid.NewGuid().ToString("N"));
        Storage storage;

        public IndexTests()
        {
            Storage.CreateStorage(path, 64 * 1024, true);
            storage = new Storage(path);
        }

        public void Dispose()
        {
            storage.Close();
            File.Delete(path);
        }

        void Create<T>(string name, bool unique, int keySize)
        {
            storage.CreateEntry(name + ".idx");
            if (!unique)
                storage.CreateEntry(name + ".dat");
            // A unique tree gets 1 as the second header value and a non-unique one gets 16;
            // CreateSingle names that value maxDataKeyCount. KeySize is 0 for the long keys and 64
            // for the string keys used here.
            TreeHeader header = new TreeHeader(128, unique ? 1 : 16);
            header.KeySize = keySize;
            TreeFactory<T>.CreateTree(header, storage.GetStream(name + ".idx"), unique ? null : storage.GetStream(name + ".dat"));
        }

        ITree<T> Open<T>(string name, bool unique, IComparer<T> comparer)
        {
            if (unique)
                return TreeFactory<T>.OpenTree(storage.GetStream(name + ".idx"), comparer);
            return TreeFactory<T>.OpenTree(storage.GetStream(name + ".idx"), storage.GetStream(name + ".dat"), comparer);
        }

        ITree<T> Reopen<T>(ITree<T> tree, string name, bool unique, IComparer<T> comparer)
        {
            tree.Close();
            // Reopening the storage as well as the tree makes the following checks read what is in
            // the file, not state kept by the open objects.
            storage.Close();
            storage = new Storage(path);
            return Open<T>(name, unique, comparer);
        }

        static long[] Ids<T>(SortedDictionary<T, SortedSet<long>> model, Func<T, bool> take)
        {
            // Distinct matters when a range spans keys that share ids. In the numeric test, key -2
            // keeps ids 51 to 60, which other keys also hold, so such an id is listed once.
            return model.Where(p => take(p.Key)).SelectMany(p => p.Value).Distinct().OrderBy(v => v).ToArray();
        }

        static long[] Sorted(long[] ids)
        {
            // The results of GetLeft and GetRight are sorted before comparing, so only their
            // contents are checked, not their order.
            return ids.OrderBy(v => v).ToArray();
        }

        /// <summary>
        /// Lookups and ranges around each probe key give what the model holds.
        /// </summary>
        static void AssertAnswers<T>(ITree<T> tree, SortedDictionary<T, SortedSet<long>> model, T[] probes)
        {
            IComparer<T> c = model.Comparer;
            for (int i = 0; i < probes.Length; i++)
            {
                T p = probes[i];
                // A single key is looked up two ways: as a leaf set, and as the range from p to p.
                Assert.Equal(Ids(model, k => c.Compare(k, p) == 0), tree.LeafSetToLong(tree.GetLS(p), false));
                Assert.Equal(Ids(model, k => c.Compare(k, p) == 0), tree.LeafSetToLong(tree.Between(p, p), false));
                // As the model comparisons show, GetLeft with false gives keys strictly below p,
                // and GetRight with true gives keys from p upward.
                Assert.Equal(Ids(model, k => c.Compare(k, p) < 0), Sorted(tree.GetLeft(p, false, 0)));
                Assert.Equal(Ids(model, k => c.Compare(k, p) >= 0), Sorted(tree.GetRight(p, true, 0)));
                if (i > 0)
                {
                    T q = probes[i - 1];
                    // Between is called with the larger bound first, because the probes ascend,
                    // and must still return the keys from q to p inclusive. For example,
                    // Between(500, 499) gives the ids of key 500.
                    Assert.Equal(Ids(model, k => c.Compare(k, q) >= 0 && c.Compare(k, p) <= 0), tree.LeafSetToLong(tree.Between(p, q), false));
                }
            }
        }

        [Fact]
        public void NonUniqueNumericIndexAnswersAfterRemovalsAndReopen()
        {
            const int n = 20000;
            var model = new SortedDictionary<long, SortedSet<long>>();
            Create<long>("num", false, 0);
            ITree<long> tree = Open<long>("num", false, null);
            Action<long, long> insert = (k, v) =>
            {
                tree.Insert(k, v);
                if (!model.ContainsKey(k))
                    model[k] = new SortedSet<long>();
                model[k].Add(v);
            };
            // Scrambled order, a third of the keys twice, and one key with 60 values given in
            // descending order: pages split on all levels of the index and in a data tree.
            for (long i = 0; i < n; i++)
                insert(i * 7919 % n * 2, i);
            for (long i = 0; i < n; i += 3)
                insert(i * 2, n + i);
            for (long v = 60; v >= 1; v--)
                insert(-2, v);

            // All ids of the even keys 10000 to 29998 are removed, 10000 keys in all, leaving a
            // gap in the middle of the index.
            for (long k = 10000; k < 30000; k += 2)
            {
                foreach (long v in model[k])
                    Assert.True(tree.Remove(k, v));
                model.Remove(k);
            }
            // Afterwards key -2 keeps only the values 51 to 60.
            for (long v = 1; v <= 50; v++)
            {
                tree.Remove(-2, v);
                model[-2].Remove(v);
            }

            // The probes include odd numbers that are never keys, the edges of the removed gap
            // (10000, 29999, 30000), the extremes -3 and 40000, and -2 with its remaining ids.
            long[] probes = { -3, -2, -1, 0, 499, 500, 9998, 10000, 20001, 29999, 30000, 33334, 39998, 40000 };
            AssertAnswers(tree, model, probes);
            // Get returns a key's ids in ascending order, here 51 to 60.
            Assert.Equal(model[-2].ToArray(), tree.Get(-2));
            // Scans in key order give each key's ids in turn, on every pass over the sequence.
            MultipleKeyTree<long> m = (MultipleKeyTree<long>)tree;
            foreach (long p in probes)
            {
                // This is enumerated twice below, to check that each pass starts again from p.
                IEnumerable<long> right = m.GetRightNaturalEnum(p, false);
                // The expected order is by key, then by id within a key, because that is how
                // SortedDictionary and SortedSet enumerate. Ids are not made distinct here.
                long[] expected = model.Where(e => e.Key >= p).SelectMany(e => e.Value).ToArray();
                Assert.Equal(expected, right.ToArray());
                Assert.Equal(expected, right.ToArray());
                Assert.Equal(model.Where(e => e.Key <= p).SelectMany(e => e.Value).ToArray(), m.GetLeftNaturalEnum(p, false).ToArray());
            }
            tree = Reopen(tree, "num", false, null);
            AssertAnswers(tree, model, probes);
            tree.Close();
        }

        [Fact]
        public void UniqueStringIndexAnswersAfterRemovalsAndReopen()
        {
            const int n = 15000;
            // The model orders keys ordinally, and the tree, opened with no comparer, is expected
            // to answer in that same order.
            var model = new SortedDictionary<string, SortedSet<long>>(StringComparer.Ordinal);
            Create<string>("str", true, 64);
            ITree<string> tree = Open<string>("str", true, null);
            for (int i = 0; i < n; i++)
            {
                // 7919 is coprime to 15000 too, so each of k000000 to k014999 is inserted once
                // with i as its id; i = 1 gives k007919.
                string k = "k" + (i * 7919 % n).ToString("D6");
                tree.Insert(k, i);
                model[k] = new SortedSet<long> { i };
            }
            // A key inserted again keeps only its new value.
            tree.Insert("k000007", 99999);
            model["k000007"] = new SortedSet<long> { 99999 };
            // Removes k002000 to k008999, 7000 keys, each by its single id.
            for (int i = 2000; i < 9000; i++)
            {
                string k = "k" + i.ToString("D6");
                Assert.True(tree.Remove(k, model[k].Min));
                model.Remove(k);
            }

            // In ordinal order the probes ascend. k005 falls inside the removed range, k0123456
            // sorts just after k012345, and a and l lie outside all keys.
            string[] probes = { "a", "k000007", "k001999", "k002000", "k005", "k009000", "k012345", "k0123456", "l" };
            AssertAnswers(tree, model, probes);
            // The intersection of keys from k001000 upward with keys up to k010000 is the closed
            // range between them. Because k002000 to k008999 are gone, it holds the ids of k001000
            // to k001999 and of k009000 to k010000.
            LeafSet[] ranges = { tree.GetRightLS("k001000", true, 0), tree.GetLeftLS("k010000", true, 0) };
            Assert.Equal(Ids(model, k => string.CompareOrdinal(k, "k001000") >= 0 && string.CompareOrdinal(k, "k010000") <= 0), tree.Intersection(ranges));
            tree = Reopen(tree, "str", true, null);
            AssertAnswers(tree, model, probes);
            tree.Close();
        }

        [Fact]
        public void UnionOfRangesKeepsEveryPageAndMergesRepeatedIds()
        {
            Create<long>("set", false, 0);
            ITree<long> tree = Open<long>("set", false, null);
            for (long k = 0; k < 1000; k++)
                tree.Insert(k, k);
            // The one key's page lies among the wide range's pages, not at their start.
            LeafSet wide = tree.Between(100, 900), one = tree.GetLS(500);
            // Range(100, 801) runs from 100 to 900 inclusive, which are the ids of keys 100 to
            // 900, since each key's id equals the key.
            long[] expected = Enumerable.Range(100, 801).Select(k => (long)k).ToArray();
            // Union must give the same result in either argument order.
            Assert.Equal(expected, tree.LeafSetToLong(tree.Union(one, wide)));
            Assert.Equal(expected, tree.LeafSetToLong(tree.Union(wide, one)));
            // An id given three times in one list and larger ids in the other come out once each.
            Task<long[]> merged = Task.Run(() => tree.Union(new long[][] { new long[] { 1, 1, 1, 4 }, new long[] { 2, 3, 5 } }));
            Assert.True(merged.Wait(10000));
            Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, merged.Result);
            tree.Close();
        }

        [Fact]
        public void UnsortedSetOperationsReadBothArrays()
        {
            long[] a = { 7, 3, 9 }, b = { 3, 5 };
            // As shown here, UnionUnsorted gives the values of the first array that are not in the
            // second, then the whole second array. MinusUnsorted keeps the first array's order.
            Assert.Equal(new long[] { 7, 9, 3, 5 }, BTreeUtils.UnionUnsorted(a, b));
            Assert.Equal(new long[] { 7, 9 }, BTreeUtils.MinusUnsorted(a, b));
            // A value in both arrays, twice in each, comes once for each time it is in the first.
            Assert.Equal(new long[] { 3, 3 }, BTreeUtils.IntersectionUnsorted(new long[] { 7, 3, 3 }, new long[] { 3, 5, 3 }));
        }

        [Fact]
        public void PrefixSearchKeepsItsLimitAndRepeats()
        {
            Create<string>("pre", false, 64);
            MultipleKeyTree<string> tree = (MultipleKeyTree<string>)Open<string>("pre", false, null);
            // An empty tree gives no ids.
            Assert.Empty(tree.GetStartingWith("ab", -1));
            string[] keys = { "aa", "ab1", "ab2", "ab3", "ac" };
            for (int i = 0; i < keys.Length; i++)
            {
                // Each key gets two ids, 10 + i and 20 + i: ab1 holds 11 and 21, ab2 holds 12 and
                // 22, and ab3 holds 13 and 23.
                tree.Insert(keys[i], 10 + i);
                tree.Insert(keys[i], 20 + i);
            }
            // A limit of 2 takes the first two matching keys, ab1 and ab2, and returns their ids
            // in ascending order: 11, 12, 21, 22.
            Assert.Equal(new long[] { 11, 12, 21, 22 }, tree.GetStartingWith("ab", 2));
            IEnumerable<long> found = new GetStartingWithIEnum("ab", tree);
            // The enumerator instead goes key by key, giving each key's ids in turn across all
            // three ab keys, and gives the same on a second pass.
            long[] all = { 11, 21, 12, 22, 13, 23 };
            Assert.Equal(all, found.ToArray());
            Assert.Equal(all, found.ToArray());
            tree.Close();
        }

        [Fact]
        public void SingleKeyTreeStepsBackOverItsRecordIds()
        {
            Create<long>("uid", true, 0);
            // The unique tree is opened through the two-stream overload with no data stream and no
            // comparer. It is wrapped in a SingleKeyTree for inserts, while the cursor methods are
            // called on the inner tree.
            MultipleKeyTree<long> tree = TreeFactory<long>.OpenTree(storage.GetStream("uid.idx"), null, null);
            ITree<long> single = new SingleKeyTree<long>(tree);
            tree.Reset(0L);
            // On an empty tree the cursor has nothing before it.
            Assert.False(tree.HasPrevious());
            for (long k = 0; k < 300; k++)
                single.Insert(k, k * 10);
            // Set just past the last key, the cursor stands on key 299.
            tree.Reset(300L);
            var back = new List<long>();
            while (tree.HasPrevious())
                back.AddRange(tree.PreviousKey());
            Assert.Equal(Enumerable.Range(0, 299).Reverse().Select(k => k * 10L), back);
            single.Close();
        }

        [Fact]
        public void LongSequenceGivesItsIdsOnEachPass()
        {
            // Built with true, the sequence gives the array's last element first: 3, 2, 1.
            IEnumerable<long> ids = new LongToEnumerable(new long[] { 1, 2, 3 }, true);
            for (int pass = 0; pass < 2; pass++)
            {
                var got = new List<long>();
                // A fresh enumerator is taken on every pass, and each must start from the
                // beginning.
                IEnumerator<long> e = ids.GetEnumerator();
                while (e.MoveNext())
                    got.Add(e.Current);
                Assert.Equal(new long[] { 3, 2, 1 }, got);
            }
        }

        [Fact]
        public void CaseInsensitiveStringIndexFindsKeyInOtherCase()
        {
            // The same case-insensitive comparer is passed to Open and again to Reopen.
            IComparer<string> comparer = new Zentarix.Common.StringComparer(true, CultureInfo.InvariantCulture);
            Create<string>("ci", false, 64);
            ITree<string> tree = Open("ci", false, comparer);
            tree.Insert("Zürich", 1);
            tree.Insert("Bern", 2);
            tree.Insert("ZÜRICH", 3);
            tree = Reopen(tree, "ci", false, comparer);
            // Zürich and ZÜRICH compare equal, so one key holds ids 1 and 3, and after the reopen
            // a lookup in a third casing finds both.
            Assert.Equal(new long[] { 1, 3 }, tree.Get("zürich"));
            Assert.Equal(new long[] { 2 }, tree.Get("BERN"));
            tree.Close();
        }

        // Pages of index and data trees as their loaders hand them out, free and reuse them.

        SingleKeyTree<long> CreateSingle(string name, int maxDataKeyCount)
        {
            // maxDataKeyCount becomes the second header value; the tests below pass 0 and 1.
            storage.CreateEntry(name + ".idx");
            TreeFactory<long>.CreateTree(new TreeHeader(128, maxDataKeyCount), storage.GetStream(name + ".idx"));
            return TreeFactory<long>.OpenTree(storage.GetStream(name + ".idx"));
        }

        MultipleKeyTree<long> CreateMultiple(string name)
        {
            // Uses the same header values as a non-unique Create: 128 and 16.
            storage.CreateEntry(name + ".idx");
            storage.CreateEntry(name + ".dat");
            TreeFactory<long>.CreateTree(new TreeHeader(128, 16), storage.GetStream(name + ".idx"), storage.GetStream(name + ".dat"));
            return TreeFactory<long>.OpenTree(storage.GetStream(name + ".idx"), storage.GetStream(name + ".dat"));
        }

        static long[] All(ITree<long> tree)
        {
            // A right scan from long.MinValue inclusive covers every key, and its ids are sorted
            // before comparing.
            return tree.GetRight(long.MinValue, true, 0).OrderBy(v => v).ToArray();
        }

        [Fact]
        public void SingleKeyTreeWithoutDataKeysOpensBesideMultipleKeyTree()
        {
            MultipleKeyTree<long> multiple = CreateMultiple("mul");
            SingleKeyTree<long> single = CreateSingle("sgl", 0);
            for (long k = 0; k < 1000; k++)
            {
                // k % 10 spreads 1000 ids over keys 0 to 9, 100 ids each, so key 3 holds 3, 13,
                // and so on up to 993.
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
            // Keys 39000 to 39999 are still present when Clear runs.
            for (long k = 0; k < 39000; k++)
                tree.Remove(k, k);
            // After Clear, the inserts, removals and further inserts draw on freed pages. The
            // final scan must find exactly the ids 10000 to 39999, 30000 in all, so no reused page
            // overwrote a live node.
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
            // Reset runs while key 1 still holds 100 ids. Keys 2 and 3 then get new data trees,
            // and their complete answers show that no live data page was reused.
            tree.Reset();

            for (long v = 0; v < 2000; v++)
                tree.Insert(2, v);
            for (long v = 0; v < 1000; v++)
                tree.Remove(2, v);
            for (long v = 2000; v < 4000; v++)
                tree.Insert(3, v);
            // Key 2 keeps 1000 to 1999 after its first 1000 ids are removed, and key 3 holds 2000
            // to 3999.
            Assert.Equal(Enumerable.Range(1000, 1000).Select(v => (long)v).ToArray(), tree.Get(2));
            Assert.Equal(Enumerable.Range(2000, 2000).Select(v => (long)v).ToArray(), tree.Get(3));
            tree.Close();
        }
    }
}
