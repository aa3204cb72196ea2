/*
 * Opens and creates typed B+ trees over index and optional data streams. OpenTree reads the
 * header, builds the loaders and adds them to a static loader list. Because that list lives in a
 * generic class, each T has its own list and its own KB cache budget. OpenTree then re-splits that
 * budget into node counts for every loader in the list, picks the concrete tree by T, links the
 * data loader to the tree's data tree and registers the tree with TreeCleaner. CreateTree fixes
 * the header key size per type, then constructs and closes the tree without registering it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zentarix.LogicalTable;
using Zentarix.BPlusTree.Loaders;
using Zentarix.BPlusTree.Tree;
using Zentarix.BPlusTree.Comparers;
using Zentarix.Common;
using Zentarix.Client;
using Text = Zentarix.LogicalTable.Text;

namespace Zentarix.BPlusTree {
    internal static class TreeFactory<T> {
        /// <summary>
        /// Budget in kilobytes, since it is multiplied by 1024 below. It is set from config per
        /// closed type T and, being public, can be changed before the next open.
        /// </summary>
        public static int CacheSize = Common.ConfigManager<ServerConfig>.Config.CacheConfig.IndexCacheSize;
        /// <summary>
        /// Loaders of the trees opened so far; those of closed trees are dropped at the next open,
        /// so only open trees share the budget.
        /// </summary>
        private static readonly List<Loader> treeLoaders = new List<Loader>();

        #region MultipleKeyTree<T>
        public static MultipleKeyTree<T> OpenTree(Stream IndexStream, Stream DataStream) {
            return OpenTree(IndexStream, DataStream, null);
        }

        /// <summary>
        /// IndexStream is required. A null DataStream gives a tree with no data loader. The result
        /// is null when T matches none of the supported types.
        /// </summary>
        public static MultipleKeyTree<T> OpenTree(Stream IndexStream, Stream DataStream, IComparer<T> Comparer) {
            if (IndexStream == null)
                throw new ZentarixException(Text.IndexStreamIsNULL);

            // Starts the cleaner worker if it has stopped, so the tree added below gets cleaned.
            TreeCleaner.Init();

            // The header must be read first, because its key size and key count size the index
            // loader.
            TreeHeader header = ZentarixLoaderForIndexTree<T>.LoadTreeHeader(IndexStream);

            ZentarixLoaderForIndexTree<T> indexTreeLoader = new ZentarixLoaderForIndexTree<T>(IndexStream, header.KeySize, header.MaxKeyCount, 1, false, Comparer);
            treeLoaders.RemoveAll(loader => loader.Closed);
            treeLoaders.Add(indexTreeLoader);

            ZentarixLoaderForDataTree dataTreeLoader = null;

            if (DataStream != null) {
                dataTreeLoader = new ZentarixLoaderForDataTree(DataStream, header.MaxDataKeyCount, 1, false);
                treeLoaders.Add(dataTreeLoader);
            }

            // The budget is split evenly across the loaders of the open trees, and every loader is
            // resized by its own node size. For example, 4096 KB over 4 loaders gives each
            // 1,048,576 bytes.
            int capacity = (TreeFactory<T>.CacheSize * 1024) / treeLoaders.Count;

            // Every listed loader is resized, not only the new ones, so opening a tree shrinks the
            // node cache of every tree already open for the same T.
            foreach (Loader loader in treeLoaders) {
                if (loader is ZentarixLoaderForDataTree) {
                    // A data node is counted as 8 bytes per key. With 128 keys a node is 1024
                    // bytes, and a capacity of 1,048,576 bytes yields 1024 nodes. Integer division
                    // gives 0 nodes when one node exceeds the capacity.
                    int datanodeSize = ((ZentarixLoaderForDataTree)loader).MaxKeyCount * 8;
                    int nodeCount = capacity / datanodeSize;
                    loader.CacheSize = nodeCount;
                }
                else {
                    // Index node size is key count times key size. With 64 keys of 16 bytes a node
                    // is 1024 bytes.
                    ZentarixLoaderForIndexTree<T> indexLoader = (ZentarixLoaderForIndexTree<T>)loader;
                    int nodeSize = indexLoader.MaxKeyCount * indexLoader.KeySize;
                    int nodeCount = capacity / nodeSize;
                    loader.CacheSize = nodeCount;
                }
            }
            // IsAssignableFrom also matches when T is a base type of the key type, and the first
            // matching branch wins, so the order of these checks matters.
            if (typeof(T).IsAssignableFrom(typeof(UInt64))) {
                ULongTree tree = new ULongTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<UInt64>, dataTreeLoader);
                // Linking is done after construction because DTree is exposed by the tree that was
                // just built.
                if (dataTreeLoader != null)
                    dataTreeLoader.SetDataTree(tree.DTree);
                // From here the cleaner calls Clean on this tree each period until isClosed
                // reports true.
                TreeCleaner.AddTree(tree);
                return tree as MultipleKeyTree<T>;
            }

            if (typeof(T).IsAssignableFrom(typeof(Int64))) {
                LongTree tree = new LongTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<Int64>, dataTreeLoader);
                if (dataTreeLoader != null)
                    dataTreeLoader.SetDataTree(tree.DTree);
                TreeCleaner.AddTree(tree);
                return tree as MultipleKeyTree<T>;
            }

            if (typeof(T).IsAssignableFrom(typeof(Int32))) {
                IntTree tree = new IntTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<Int32>, dataTreeLoader);
                if (dataTreeLoader != null)
                    dataTreeLoader.SetDataTree(tree.DTree);
                TreeCleaner.AddTree(tree);
                return tree as MultipleKeyTree<T>;
            }

            if (typeof(T).IsAssignableFrom(typeof(String))) {
                // The default comparer reaches only the tree. The index loader was already built
                // with the caller's comparer, which is null on this path.
                if (Comparer == null)
                    Comparer = new ComparerString(false) as IComparer<T>;
                StringTree tree = new StringTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<String>, dataTreeLoader, Comparer as IComparer<String>);
                if (dataTreeLoader != null)
                    dataTreeLoader.SetDataTree(tree.DTree);
                TreeCleaner.AddTree(tree);
                return tree as MultipleKeyTree<T>;
            }

            if (typeof(T).IsAssignableFrom(typeof(DateTime))) {
                DateTimeTree tree = new DateTimeTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<DateTime>, dataTreeLoader);
                if (dataTreeLoader != null)
                    dataTreeLoader.SetDataTree(tree.DTree);
                TreeCleaner.AddTree(tree);
                return tree as MultipleKeyTree<T>;
            }

            if (typeof(T).IsAssignableFrom(typeof(Decimal))) {
                DecimalTree tree = new DecimalTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<decimal>, dataTreeLoader);
                if (dataTreeLoader != null)
                    dataTreeLoader.SetDataTree(tree.DTree);
                TreeCleaner.AddTree(tree);
                return tree as MultipleKeyTree<T>;
            }

            if (typeof(T).IsAssignableFrom(typeof(Double))) {
                DoubleTree tree = new DoubleTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<Double>, dataTreeLoader);
                if (dataTreeLoader != null)
                    dataTreeLoader.SetDataTree(tree.DTree);
                TreeCleaner.AddTree(tree);
                return tree as MultipleKeyTree<T>;
            }

            // Guid is matched only by exact type, not through IsAssignableFrom.
            if (typeof(T) == typeof(Guid)) {
                GuidTree tree = new GuidTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<Guid>, dataTreeLoader);
                if (dataTreeLoader != null)
                    dataTreeLoader.SetDataTree(tree.DTree);
                TreeCleaner.AddTree(tree);
                return tree as MultipleKeyTree<T>;
            }

            return null;
        }

        /// <summary>
        /// A header with MaxDataKeyCount above 1 needs a data stream. A data stream with a count of
        /// 1 or less is accepted.
        /// </summary>
        public static void CreateTree(TreeHeader header, Stream IndexStream, Stream DataStream) {
            if (IndexStream == null)
                throw new ZentarixException(Text.IndexStreamIsNULL);
            if (header.MaxDataKeyCount > 1 && DataStream == null)
                throw new ZentarixException(Text.ItIsNotClearWhetherTreeIntentedToBeMultiKeyOrSingleKey);
            // A positive header key size wins. Otherwise the size comes from T: a Decimal tree
            // gets 16 bytes. For string T, GetKeySize returns -1, so a string key size comes only
            // from the header.
            int keySize = (header.KeySize <= 0) ? TreeFactory<T>.GetKeySize() : header.KeySize;
            ZentarixLoaderForIndexTree<T> indexTreeLoader = new ZentarixLoaderForIndexTree<T>(IndexStream, keySize, header.MaxKeyCount, 1024, true, null);
            ZentarixLoaderForDataTree dataTreeLoader = null;

            if (DataStream != null) {
                dataTreeLoader = new ZentarixLoaderForDataTree(DataStream, header.MaxDataKeyCount, 1024, true);
            }

            // The header key size is overwritten with the type's fixed size after the loader was
            // built with keySize. For fixed-size types the value the tree receives is therefore
            // the type size, whatever the caller set.
            if (typeof(T).IsAssignableFrom(typeof(UInt64))) {
                header.KeySize = 8;
                ULongTree tree = new ULongTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<UInt64>, dataTreeLoader);
                // The tree is closed right away and is neither added to treeLoaders nor to
                // TreeCleaner, so creating a tree leaves the cache split of open trees unchanged.
                // It must be opened with OpenTree to be used.
                tree.Close();
                return;
            }

            if (typeof(T).IsAssignableFrom(typeof(Int64))) {
                header.KeySize = 8;
                LongTree tree = new LongTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<Int64>, dataTreeLoader);
                tree.Close();
                return;
            }

            if (typeof(T).IsAssignableFrom(typeof(Int32))) {
                header.KeySize = 4;
                IntTree tree = new IntTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<Int32>, dataTreeLoader);
                tree.Close();
                return;
            }

            if (typeof(T).IsAssignableFrom(typeof(String))) {
                // No key size is forced for strings, so the header keeps the caller's value.
                StringTree tree = new StringTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<String>, dataTreeLoader, null);
                tree.Close();
                return;
            }

            if (typeof(T).IsAssignableFrom(typeof(DateTime))) {
                header.KeySize = 8;
                DateTimeTree tree = new DateTimeTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<DateTime>, dataTreeLoader);
                tree.Close();
                return;
            }

            if (typeof(T).IsAssignableFrom(typeof(Decimal))) {
                header.KeySize = 8 + 8;
                DecimalTree tree = new DecimalTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<decimal>, dataTreeLoader);
                tree.Close();
                return;
            }

            if (typeof(T).IsAssignableFrom(typeof(Double))) {
                header.KeySize = 8;
                DoubleTree tree = new DoubleTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<Double>, dataTreeLoader);
                tree.Close();
                return;
            }

            if (typeof(T) == typeof(Guid)) {
                header.KeySize = 8 + 8;
                GuidTree tree = new GuidTree(header, indexTreeLoader as ZentarixLoaderForIndexTree<Guid>, dataTreeLoader);
                tree.Close();
                return;
            }
        }
        #endregion

        #region SingleKeyTree<T>
        /// <summary>
        /// Wraps a multi-key tree opened with no data stream and the default comparer. For string
        /// keys that default is ComparerString.
        /// </summary>
        public static SingleKeyTree<T> OpenTree(Stream IndexStream) {
            return new SingleKeyTree<T>(OpenTree(IndexStream, null, null));
        }

        public static SingleKeyTree<T> OpenTree(Stream IndexStream, IComparer<T> Comparer) {
            return new SingleKeyTree<T>(OpenTree(IndexStream, null, Comparer));
        }

        /// <summary>
        /// Passing no data stream means a header whose MaxDataKeyCount is above 1 throws.
        /// </summary>
        public static void CreateTree(TreeHeader header, Stream IndexStream) {
            CreateTree(header, IndexStream, null);
        }
        #endregion

        /// <summary>
        /// Returns the fixed byte size for types whose keys have one: 8 for UInt64, Int64, Double
        /// and DateTime, 4 for Int32, and 16 for Decimal and Guid. Any other T gives -1.
        /// </summary>
        private static int GetKeySize() {
            if (typeof(T).IsAssignableFrom(typeof(UInt64)) || typeof(T).IsAssignableFrom(typeof(Int64)) || typeof(T).IsAssignableFrom(typeof(Double)) || typeof(T).IsAssignableFrom(typeof(DateTime)))
                return 8;
            else if (typeof(T).IsAssignableFrom(typeof(Int32)))
                return 4;
            else if (typeof(T).IsAssignableFrom(typeof(Decimal)) || typeof(T) == typeof(Guid))
                return 8 + 8;
            else
                return -1;
        }
    }
}
