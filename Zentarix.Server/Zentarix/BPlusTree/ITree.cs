/*
 * Defines the index tree contract. ITree covers lifecycle and maintenance calls that need no key
 * type; ITree<T> adds lookups that return row ids as long[] or ranges as LeafSet, set operations
 * mixing both, insert and remove, and conversion of literals and Rpn items to the key type.
 */
using System;
using Zentarix.FileSystem;
using Zentarix.Common;
using Zentarix.Client;
using Zentarix.BPlusTree.Tree;

namespace Zentarix.BPlusTree
{
    public interface ITree
    {
        void Close();

        int Clean(int NodesToClean);

        bool isClosed();

        bool isValid();

        int GetDiffKeysIndication();
    }

    internal interface ITree<T> : ITree
    {
        LeafSet Between(T keyA, T keyB);
        LeafSet GetRightLS(T key, bool includeSelf, int limitRecords);
        LeafSet GetLeftLS(T key, bool includeSelf, int limitRecords);
        Int64[] GetLeft(T key, bool includeSelf, int limitRecords);
        Int64[] GetRight(T key, bool includeSelf, int limitRecords);
        Int64[] Get(T key);
        LeafSet GetLS(T key);
        Int64[] GetTop(T key, int limit, bool inverseOrder);
        LeafKey<T> GetLeaf(T key);

        Int64[] LeafSetToLong(LeafSet leafSet, bool getKeys);

        Int64[] Intersection(LeafSet a, LeafSet b);
        Int64[] Minus(LeafSet a, LeafSet b);
        LeafSet[] Union(LeafSet a, LeafSet b);

        Int64 Insert(T key, Int64 value);
        bool Remove(T key, Int64 value);
        bool Remove(T key, Int64 value, out bool lastValue);

        long[] Intersection(LeafSet a, long[] b);
        long[] Union(LeafSet a, long[] b);
        long[] Minus(LeafSet a, long[] b);
        long[] Minus(long[] b, LeafSet a);

        long[] Union(long[][] array);
        LeafSet[] Union(LeafSet[] ls);
        long[] Intersection(LeafSet[] ls);
        long[] LeafSetToLong(LeafSet[] ls);
        long[] LeafSetToLongNatural(LeafSet leafSet, bool getKeys);

        T TypeToT(long value);
        T TypeToT(double value);
        T TypeToT(string value);
        T TypeToT(bool value);
        T RpnValueToT(RpnValueItem item);
        long[] GetStartingWith(T key, int limit);
        long[] GetStartingWithNatural(T key);

        T getFirstKey();
        T getLastKey();
        int getKeySize();
        int getKeysPerLeaf();
    }

    /// <summary>
    /// Range result of the LS lookups; LeafSetToLong and LeafSetToLongNatural turn one or more of
    /// them into row ids.
    /// </summary>
    public struct LeafSet
    {
        public int FirstLeafKeyIndex;
        public int LastLeafKeyIndex;
        public Int64[] Leaves;
    }

    /// <summary>
    /// Cases for how the page lists of two leaf sets relate: equal, one inside the other,
    /// overlapping with A or B at the head, or disjoint.
    /// </summary>
    public enum leafSetsPages : byte
    {
        ArrayAIsEqualsArrayB = 0,
        ArrayAIsInArrayB = 1,
        ArrayBIsInArrayA = 2,
        IntersectAisHead = 3,
        IntersectBisHead = 4,
        DontIntersect = 5
    }

    /// <summary>
    /// Outcome of comparing two leaf sets' page chains, with their shared pages in
    /// intersectedPages.
    /// </summary>
    public struct LeafSetsChain
    {
        internal leafSetsPages pageChain;
        internal bool haveOneHead;
        internal bool haveOneTail;
        internal bool headAisTailB;
        internal bool headBisTailA;
        internal Int64[] intersectedPages;
    }

    internal enum ObjectType : byte
    {
        DataTree = 0,
        IndexTree = 1,
        IndexNode = 2,
        Leaf = 3,
        DataLeaf = 4,
        DataIndexNode = 5
    }

    /// <summary>
    /// Position of a key within a leaf. As EnumeratorForGet reads it, Index is the key's slot when
    /// Present is true, and otherwise the slot where the key would be inserted.
    /// </summary>
    internal struct LeafKey<T>
    {
        public Leaf<T> Leaf;
        public int Index;
        public bool Present;
    }
}
