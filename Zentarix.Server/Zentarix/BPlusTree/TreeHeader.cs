/*
 * Fixed-layout tree header whose fields sit at explicit byte offsets, so the struct maps directly
 * onto the stored header block. The main constructor derives the fill thresholds from the size
 * limits. The shorter constructors supply zero for keySize, and -1 for maxDataKeyCount when only
 * the index size is given.
 */
using System.Runtime.InteropServices;

namespace Zentarix.BPlusTree
{
    [StructLayout(LayoutKind.Explicit)]
    public struct TreeHeader
    {

        public TreeHeader(int maxKeyCount, int maxDataKeyCount, int keySize)
        {

            this.MaxDataKeyCount = maxDataKeyCount;
            this.MaxKeyCount = maxKeyCount;
            this.KeySize = keySize;
            // Fixed marker value written to every new header; the field is described as a check
            // sum.
            this.Header = 0xAA5555AA; //check sum
            this.DiffKeys = 0;
            // -1 marks a tree with no root node yet, that is, an empty tree.
            this.Root = -1;
            // The fill factor is half the maximum key count and at least 1. For example,
            // MaxKeyCount 8 gives 4.
            this.IndexTreeFillFactor = this.MaxKeyCount >> 1;
            if (this.IndexTreeFillFactor < 1)
            {
                this.IndexTreeFillFactor = 1;
            }
            // With maxDataKeyCount -1 from the single-argument constructor, -1 >> 1 is still -1,
            // so the clamp raises this to 1.
            this.DataTreeFillFactor = this.MaxDataKeyCount >> 1;
            if (this.DataTreeFillFactor < 1)
            {
                this.DataTreeFillFactor = 1;
            }
            // The split fill is the maximum minus a quarter of it: 8 gives 8 - 2 = 6 and 3 gives 3
            // - 0 = 3. With -1 the result is -1 - (-1) = 0, which the clamp raises to 1.
            this.IndexTreeLeafFillCoefficient = this.MaxKeyCount - (this.MaxKeyCount >> 2);
            if (this.IndexTreeLeafFillCoefficient < 1)
            {
                this.IndexTreeLeafFillCoefficient = 1;
            }
            this.DataTreeLeafFillCoefficient = this.MaxDataKeyCount - (this.MaxDataKeyCount >> 2);
            if (this.DataTreeLeafFillCoefficient < 1)
            {
                this.DataTreeLeafFillCoefficient = 1;
            }
            this.Opened = 1;
        }

        public TreeHeader(int maxKeyCount, int maxDataKeyCount)
            : this(maxKeyCount, maxDataKeyCount, 0)
        {
        }
        public TreeHeader(int maxKeyCount)
            : this(maxKeyCount, -1, 0)
        {
        }

        /// <summary>
        /// Check sum
        /// </summary>
        [FieldOffset(0)]
        public long Header;
        /// <summary>
        /// Максимальное кол-во ключей
        /// </summary>
        [FieldOffset(8)]
        public int MaxKeyCount;
        /// <summary>
        /// Размер ключа
        /// </summary>
        [FieldOffset(12)]
        public int KeySize;
        /// <summary>
        /// Позиция узла в файле
        /// </summary>
        [FieldOffset(20)]
        public long Root;
        /// <summary>
        /// Максимальное кол-во  ключей в вложенном дереве
        /// </summary>
        [FieldOffset(28)]
        public int MaxDataKeyCount;
        /// <summary>
        /// кол-во ключей в дереве
        /// </summary>
        [FieldOffset(32)]
        public long DiffKeys;
        [FieldOffset(40)]
        public int IndexTreeLeafFillCoefficient;
        [FieldOffset(44)]
        public int DataTreeLeafFillCoefficient;
        [FieldOffset(48)]
        public int IndexTreeFillFactor;
        [FieldOffset(52)]
        public int DataTreeFillFactor;
        [FieldOffset(56)]
        public int Opened;
    }

}
