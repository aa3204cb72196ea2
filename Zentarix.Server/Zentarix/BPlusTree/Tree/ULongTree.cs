/*
 * Specializes MultipleKeyTree for 64-bit unsigned keys by supplying the type-specific pieces the
 * base tree calls: in-place shifts of key arrays, raw array copies, key bounds, and conversion of
 * keys to and from bytes and from query values. The array helpers work in bytes and treat each key
 * as 8 bytes, so byte offsets are element indexes times 8. The two constructors differ only in
 * that the shorter one supplies a ComparerNumber as the key comparer.
 */
using System.Collections.Generic;
using Zentarix.BPlusTree.Loaders;
using Zentarix.BPlusTree.Comparers;
using Zentarix.Common;
using Zentarix.Client;
using System;
namespace Zentarix.BPlusTree.Tree
{
    // 64 bit long number
	using System;
	using System.Collections;

    sealed class ULongTree : MultipleKeyTree<ulong>
    {
		internal ULongTree(TreeHeader Head, AbstractIndexTreeLoader<ulong> Loader, AbstractDataTreeLoader DataLoader, IComparer<ulong> Comparer)
			: base(Head, Loader, DataLoader, Comparer) {
		    
        }

		internal ULongTree(TreeHeader Head, AbstractIndexTreeLoader<ulong> Loader, AbstractDataTreeLoader DataLoader)
			: this(Head, Loader, DataLoader, new ComparerNumber()) {
		    
        }

		#region Abstract implementation

		/// <summary>
		/// Moves the keys from pos onward up one slot and then writes value at pos; arLen counts
		/// the slots including the new one. For example, with pos 1 and arLen 4, the keys at 1 and
		/// 2 move to 2 and 3.
		/// </summary>
		internal override void InsertIntoSortedArray(ulong[] a, ulong value, int pos, int arLen) {

			--arLen;
			Buffer.BlockCopy(
				a,
				(pos) * 8,
				a,
				(pos + 1) * 8,
				(arLen - pos) * 8);

			a[pos] = value;
		}

		/// <summary>
		/// MaxValue and MinValue give the full unsigned range, so 0 is the smallest key the tree
		/// can hold.
		/// </summary>
		protected override ulong MaxValue() {
			return ulong.MaxValue;
		}

		protected override ulong MinValue() {
			return 0;
		}

		/// <summary>
		/// Closes the gap at pos by moving the keys from pos+1 up to newLen down one slot, with
		/// size as the byte width of a key. For example, pos 1, newLen 3 and size 8 move bytes 16
		/// to 31 onto bytes 8 to 23.
		/// </summary>
		internal override void RemoveFromArray(ulong[] a, int pos, int newLen, int size) {
			if (newLen >= a.Length) {
				throw new ZentarixException(LogicalTable.Text.CantBeLongerOrEqualToArraySize);
			}
            
			Buffer.BlockCopy(
				a,
				(pos + 1) * size,
				a,
				(pos) * size,
				((newLen) - pos) * size);
		}

		/// <summary>
		/// Pins both arrays so the pointers stay valid during the raw copy; offsets are in keys,
		/// and the length copied is count * 8 bytes.
		/// </summary>
		internal unsafe override void ArrayCopy(ulong[] dest, ulong[] src, int destOffset, int srcOffset, int count, int size) {
			fixed (ulong* asource = src) {
				fixed (ulong* adestination = dest) {
					Utils.MemCopy((byte *)(asource + srcOffset), (byte *)(adestination + destOffset), count * 8);
				}
			}
		}

		internal override void TToBytes(ulong value, byte[] buffer, int offset) {
			Utils.CastToBytes(value, buffer, offset);
		}

		internal override ulong BytesToT(byte[] value, int offset) {
			return Utils.CastToUlong(value, offset);
		}

		/// <summary>
		/// Outside a checked context a negative value keeps its bits, so -1 becomes ulong.MaxValue.
		/// </summary>
		public override ulong TypeToT(long value) {
			return (ulong)value;
		}
		public override ulong TypeToT(double value) {
			return (ulong)value;
		}

        public override ulong TypeToT(string value)
        {
            ulong i;
			if (!ulong.TryParse(value, out i)) {
				throw new ZentarixException(string.Format(LogicalTable.Text.CannotConvert0ToLong, value));
			}
			return i;
        }

		public override ulong TypeToT(bool value) {
			return (ulong)(value ? 1 : 0);
		}

		/// <summary>
		/// The $max and $min parameters resolve to the tree's current last and first keys rather
		/// than to a literal value.
		/// </summary>
		public override ulong RpnValueToT(RpnValueItem item) {
			if (item.ParamName == "$max") {
				return this.getLastKey();
			}
			if (item.ParamName == "$min") {
				return this.getFirstKey();
			}
			return Converter.ToULong(item);
		}

        #endregion Abstract implementation

    }
}
