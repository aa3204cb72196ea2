/*
 * Runs one low-priority thread-pool worker that, after each configured sleep, calls Clean with the
 * configured batch size on every registered tree that is still open. Init starts the worker when
 * none runs, and AddTree registers trees. The worker shares the pool lock with both, drops closed
 * trees each round, and stops once a round finds the pool empty.
 */
using System.Collections.Generic;
using System.Threading;
using Zentarix.Common;

namespace Zentarix.BPlusTree {
    internal static class TreeCleaner {
        private static readonly List<ITree> TreePool = new List<ITree>();
        private static bool WorkerRunning;

        public static void Init() {
            lock (TreePool) {
                // A worker is queued only while none runs; the running one exits only under this
                // lock, so it is never queued twice.
                if (!WorkerRunning) {
                    WorkerRunning = true;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Clean));
                }
            }
        }

        public static void AddTree(ITree tree) {
            lock (TreePool) {
                TreePool.Add(tree);
            }
        }

        private static void Clean(object stateInfo) {
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;

            // Cursor into the snapshot. Each pass runs it up to the snapshot length, so the reset
            // below always returns it to 0 and every pass walks all trees.
            int treeTobeCleaned = 0;

            while (true) {
                Thread.Sleep(Common.ConfigManager<ServerConfig>.Config.CacheConfig.IndexCleanerPeriod);

                ITree[] trees;

                lock (TreePool) {
                    trees = TreePool.ToArray();
                    foreach (ITree tree in trees) {
                        if (tree.isClosed())
                            TreePool.Remove(tree);
                    }
                    // This tests the snapshot taken before pruning. A pool that pruning has just
                    // emptied therefore gets one more sleep before the worker stops and Init can
                    // queue a new one.
                    if (trees.Length == 0) {
                        WorkerRunning = false;
                        return;
                    }
                }
                if (treeTobeCleaned >= trees.Length)
                    treeTobeCleaned = 0;
                while (treeTobeCleaned < trees.Length) {
                    if (!trees[treeTobeCleaned].isClosed())
                        trees[treeTobeCleaned].Clean(Common.ConfigManager<ServerConfig>.Config.CacheConfig.IndexCleanerBatchSize);
                    treeTobeCleaned++;
                }
            }
        }
    }
}
