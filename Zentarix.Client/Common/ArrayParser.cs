/*
 * Converts arrays of fixed-size elementary values to byte buffers and back, and builds headers for
 * arrays of arrays whose elements take 8-byte slots. A simple buffer starts with an 8-byte
 * descriptor: the element type code in the high 32 bits and the rank in the low bits, where rank 0
 * means a zero-based vector. Multidimensional buffers add lower bounds and lengths before the
 * element bytes. Vectors are copied as one pinned block. Other arrays are walked element by
 * element with the last index changing fastest, so writer and reader must keep the same order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zentarix;

namespace Zentarix.Common
{
	// NOTE: Multidimensional arrays in .Net are all fixed-sized.
	// Jagged arrays are all complex arrays.

	/// <summary>
	/// Utilities to manage Reference Arrays.
	/// </summary>
	internal static class ArrayParser
	{
		#region Parsing

		/// <summary>
		/// Parse an array and check for any object that can be directly referenced 
		/// </summary>
		/// <param name="arr"></param>
		private static void ParseArray(Array arr)
		{
			int rank = arr.Rank;
			// An empty array has nothing to walk, so the method stops before allocating any index
			// buffers.
			if (arr.Length == 0)
				return;
			int[] indexes = new int[rank];
			Type elType = arr.GetType().GetElementType();
			// Only arrays whose elements are themselves arrays are walked; for any other element
			// type the method returns without doing anything.
			if (elType.IsArray)	// Jagged
			{
				int[] lowDims = new int[rank];
				int[] upDims = new int[rank];
				bool carry = false;
				for (int r = 0; r < rank; r++)
				{
					lowDims[r] = arr.GetLowerBound(r);
					upDims[r] = arr.GetUpperBound(r);
				}

				for (int p = 0; p < arr.Length; p++)
				{
					// Each element is cast to Array and parsed recursively, so each call descends
					// one level of nesting.
					ParseArray((Array)arr.GetValue(indexes));
					for (int d = 0; d < rank; d++)
					{
						if (indexes[d] == upDims[d])
						{
							indexes[d] = lowDims[d];
							carry = true;
						}
						else if (!carry)
							indexes[d]++;
						else
						{
							indexes[d]++;
							carry = false;
						}
					}
				}
			}
		}

		// Write out the Zentarix (managed) array within another array.
		// For general arrays we must include the length and a vector of bounds along each dimension.
		public unsafe static byte[] ParseSimpleArray( Array array )
		{
			// A null array yields a null buffer rather than an exception.
			if (array == null)
				return null;

			// The element type determines the data length
			Type elemType = array.GetType().GetElementType();
			// Special case for enums
			if (elemType.IsEnum)
				elemType = Enum.GetUnderlyingType(elemType);
			// Enums were already mapped to their underlying integer type above, so an enum array
			// is stored under that integer's DBTypes code; the runtime lets a boxed enum unbox to
			// its underlying type and an enum array cast to an array of it, which StoreArrayItem
			// and CopySZArray rely on.
			DBTypes type = Utils.ToDBTypes(elemType);
			// Strings and objects have no fixed element size, so only types that can be laid out
			// as typeSize bytes per element are accepted.
			if (type == DBTypes.Object || type == DBTypes.String)
				throw new ZentarixInternalException(Text.TheMethodAcceptsTheArraysOfElementaryTypesOnly);

			// typeSize is the per-element byte width, used both to size the buffer and to step
			// through it.
			int typeSize = Utils.typeInfo[type].Size;

			// Find rank, dimensions and size for simple and complex arrays ...
			
			int length, retCounter;
			bool isSZArray;
			byte[] retArray;

			// After this call retArray is sized for header plus data, and retCounter points at the
			// first element byte: 8 for a vector, 8 + 8 * rank otherwise.
			PrepareArrayHeader(array, type, typeSize, out length, out isSZArray, out retArray, out retCounter);

			// Only a rank-1 array with lower bound 0 can be cast to a typed vector, which
			// CopySZArray needs for its pinned block copy; every other shape goes through
			// per-element boxing.
			if (isSZArray)
				CopySZArray(array, type, length, retArray, retCounter);
			else
				CopyNonSZArray(array, type, retArray, retCounter);

			return retArray;
		}

		/// <summary>
		/// Computes the buffer layout for ParseSimpleArray, then writes the descriptor and, for
		/// non-vectors, the bounds vectors into it.
		/// </summary>
		private static void PrepareArrayHeader(
			Array array, DBTypes type, int typeSize, 
			out int length, out bool isSZArray, out byte[] retArray, out int retCounter)
		{
			int[] rankLengths;
			int[] lowerBounds;
			length = array.Length;
			int rank = GetRankInfo(array, out lowerBounds, out rankLengths);
			isSZArray = (rank == 1) && (array.GetLowerBound(0) == 0);

			// Example: an int[2,3] with zero lower bounds has length 6, so size is 8 + 6 *
			// typeSize, plus 8 * 2 for the lower bounds and lengths vectors at 4 bytes per
			// dimension each.
			int size = 8 + typeSize * length;
			if (!isSZArray)
				size += 8 * rank;

			retArray = new byte[size];
			
			// A vector stores rank 0 in the low half, which is how readers tell the two layouts
			// apart without any further field.
			long structDesc = ((long)type << 32) | 
				(isSZArray ? (uint)0 : (uint)rank);
			
			Utils.CastToBytes(structDesc, retArray, 0);
			retCounter = 0;
			retCounter += 8;

			// Lower bounds come before lengths; GetArrayLength and RestoreSimpleArray read them
			// back in this order.
			if (!isSZArray)	
			{
				Utils.CastToBytes(lowerBounds, retArray, retCounter);
				retCounter += lowerBounds.Length * 4;

				Utils.CastToBytes(rankLengths, retArray, retCounter);
				retCounter += rankLengths.Length * 4;
			}
		}

		/// <summary>Get enough info out of an array to rebuild the array.</summary>
		internal static int GetRankInfo(Array array, out int[] lowerBounds, out int[] rankLengths)
		{
			// Returns the rank and fills one lower bound and one length per dimension, which is
			// all Array.CreateInstance needs to rebuild the same outer shape.
			int rank = array.Rank;
			rankLengths = new int[rank];
			lowerBounds = new int[rank];
			for (int rin = 0; rin < rank; rin++)
			{
				lowerBounds[rin] = array.GetLowerBound(rin);
				rankLengths[rin] = array.GetLength(rin);
			}
			return rank;
		}

		/// <summary>
		/// Get the complexity map of a complex array (array of arrays, ...)
		/// </summary>
		/// <param name="array"></param>
		/// <returns></returns>
		internal static int[] GetComplexityInfo(Array array)
		{
			List<int> languageComplexityInfo = new List<int>();

			// Get jaggedness from the [] occurrences
			string arrayTypeName = Utils.GetFullName(array.GetType());
			// Each match is one bracket group such as [] or [,,] in the type name, so the match
			// count is the nesting depth; for a name containing [,][] the list becomes 2, 1, 0.
			Regex rx = new Regex(@"\[[,]*]");
			MatchCollection mc = rx.Matches(arrayTypeName);
			int jaggedness = mc.Count;
			languageComplexityInfo.Add(jaggedness);
			for (int i = 0; i < jaggedness; i++)
			{
				// get rank
				int rank = mc[i].Length - 2;
				languageComplexityInfo.Add(rank);
			}
			// The result always has jaggedness + 1 entries, with the count first.
			return languageComplexityInfo.ToArray();
		}

		/// <summary>
		/// Restore an array using the "complexity info" obtained from calling GetComplexityInfo.
		/// </summary>
		/// <param name="elementType"></param>
		/// <param name="complexityInfo"></param>
		/// <param name="lowerBounds"></param>
		/// <param name="rankLengths"></param>
		/// <returns></returns>
		internal static Array RestoreFromComplexityInfo(Type elementType, int[] complexityInfo,  int[] lowerBounds, int[] rankLengths)
		{
			Array array = null;
			// The loop runs only for jaggedness 2 or more. It builds empty arrays solely to obtain
			// nested array types, using the stored comma count + 1 as each level's rank; the last
			// entry of complexityInfo is not read here. Example: complexityInfo 2, 0, 1 runs once
			// with jin 1, giving elementType[] as the element type.
			for (int jin = 1; jin < complexityInfo[0]; jin++)
			{
				if (array == null)
					array = Array.CreateInstance(elementType, new int[complexityInfo[jin] + 1]);
				else
					array = Array.CreateInstance(array.GetType(), new int[complexityInfo[jin] + 1]);
			}
			// The outer array gets its real lengths and lower bounds; with jaggedness 1 or less
			// the loop did nothing, so elementType itself is the element type.
			array = Array.CreateInstance(array == null ? elementType : array.GetType(), rankLengths, lowerBounds);
			return array;
		}

		internal static void PrepareComplexArrayHeader(Array array, out int length, out byte[] retArray, out int dataPosition)
		{
			int[] complexityInfo = GetComplexityInfo(array);
			
			int[] rankLengths;
			int[] lowerBounds;
			int rank = GetRankInfo(array, out lowerBounds, out rankLengths);

			length = array.Length;

			// The layout is 8 reserved bytes, the complexity ints, a 4-byte rank, rank lower
			// bounds and rank lengths at 4 bytes each, then an 8-byte slot per element. Example: a
			// 2x3 array with complexity info 1, 1 needs 8 + 8 + 4 + 16 + 48 = 84 bytes.
			int size = 8 + 4 * complexityInfo.Length + 4 + rank * 2 * 4 + 8 * length;
			retArray = new byte[size];
			
			dataPosition = 0;
			// The first 8 bytes are skipped and left zero; writing starts after them.
			dataPosition += 8;

			Utils.CastToBytes(complexityInfo, retArray, dataPosition);
			dataPosition += 4 * complexityInfo.Length;

			Utils.CastToBytes(rank, retArray, dataPosition);
			dataPosition += 4;

			Utils.CastToBytes(lowerBounds, retArray, dataPosition);
			dataPosition += lowerBounds.Length * 4;

			Utils.CastToBytes(rankLengths, retArray, dataPosition);
			// dataPosition ends at the first element slot, the same offset
			// GetDataPositionInComplexArray later recomputes from the buffer.
			dataPosition += rankLengths.Length * 4;
		}

		/// <summary>
		/// Find the position of where the data begins in the complex array 
		/// </summary>
		/// <param name="arrData"></param>
		/// <returns></returns>
		internal static int GetDataPositionInComplexArray(byte[] arrData)
		{
			// The first complexity int is the jaggedness, which sets how many ints precede the
			// rank field. Example: jaggedness 2 and rank 3 put the rank at 8 + 12 = 20 and the
			// data at 8 + 16 + 24 = 48.
			int jaggedness = Utils.CastToInt(arrData, 8);
			int rank = Utils.CastToInt(arrData, 8 + ((jaggedness + 1) * 4));
			return 8 + ((jaggedness + 2) * 4) + (8 * rank);
		}

		/// <summary>
		/// Retrieve an array preallocated to the correct size.
		/// </summary>
		/// <param name="arrData"></param>
		/// <param name="type"></param>
		/// <param name="dataPosition"></param>
		/// <returns></returns>
		internal static Array RestoreComplexArrayFromHeader(byte[] arrData, Type type, out int dataPosition)
		{
			// Reading starts past the 8 reserved bytes and advances dataPosition field by field,
			// so on return it points at the element slots.
			dataPosition = 8;

			int jaggedness = Utils.CastToInt(arrData, dataPosition);
			// The complexity info is read including its leading count, matching the array
			// GetComplexityInfo produced.
			int[] complexityInfo = Utils.CastToIntArray(arrData, dataPosition, (jaggedness + 1) * 4);
			dataPosition += ((jaggedness + 1) * 4);

			int rank = Utils.CastToInt(arrData, dataPosition);
			dataPosition += 4;
			int[] lowerBounds = Utils.CastToIntArray(arrData, dataPosition, rank * 4);
			dataPosition += rank * 4;
			int[] rankLengths = Utils.CastToIntArray(arrData, dataPosition, rank * 4);
			dataPosition += rank * 4;

			// The rebuilt array has the stored shape but default elements; the slot contents are
			// not read here.
			return RestoreFromComplexityInfo(type, complexityInfo, lowerBounds, rankLengths);
		}

		/// <summary>
		/// Serializing a reference array
		/// </summary>
		/// <param name="array"></param>
		/// <param name="dataOffset"></param>
		/// <returns></returns>
		internal static byte[] ParseComplexArray(Array array, out int dataOffset)
		{
			if (array == null)
			{
				// A null array yields a null buffer and an offset of 0.
				dataOffset = 0;
				return null;
			}
			int length;
			byte[] retArray;
			// Only the header is written; the 8-byte slots starting at dataOffset stay zero in the
			// returned buffer.
			PrepareComplexArrayHeader(array, out length, out retArray, out dataOffset);
			return retArray;
		}

		private static void CopyNonSZArray(Array array, DBTypes type, byte[] retArray, int retCounter)
		{
			int typeLen = Utils.typeInfo[type].Size;
			int retArrayLen = retArray.Length;
			// foreach over a multidimensional array visits elements with the last index changing
			// fastest, the same order IncrementVector produces when CopyNonSZArrayBack reads them
			// back.
			foreach (object item in array)
			{
				StoreArrayItem(item, type, retArray, retCounter);
				retCounter += typeLen;
				// The write position must stay within the buffer size that PrepareArrayHeader
				// allocated; passing it raises IndexOutOfRange.
				if (retCounter > retArrayLen)
					throw new ZentarixInternalException(Text.IndexOutOfRange);
			}           
		}

		private static void StoreArrayItem(object item, DBTypes type, byte[] retArray, int retCounter)
		{
			// Each case unboxes item to the exact type its DBTypes code names, so the boxed
			// element must be of that type or an enum over it; types not listed write nothing and
			// leave their bytes zero.
			switch (type)
			{
				case DBTypes.Long:
					unsafe { Utils.CastToBytes((long)item, retArray, retCounter); }
					break;
				case DBTypes.Ulong:
					unsafe { Utils.CastToBytes((ulong)item, retArray, retCounter); }
					break;
				case DBTypes.Double:
					unsafe { Utils.CastToBytes((double)item, retArray, retCounter); }
					break;
				case DBTypes.Guid:
					unsafe { Utils.CastToBytes((Guid)item, retArray, retCounter); }
					break;
				case DBTypes.DateTime:
					unsafe { Utils.CastToBytes((DateTime)item, retArray, retCounter); }
					break;
				case DBTypes.Int:
					unsafe { Utils.CastToBytes((int)item, retArray, retCounter); }
					break;
				case DBTypes.Uint:
					unsafe { Utils.CastToBytes((uint)item, retArray, retCounter); }
					break;
				case DBTypes.Float:
					unsafe { Utils.CastToBytes((float)item, retArray, retCounter); }
					break;
				case DBTypes.Short:
					unsafe { Utils.CastToBytes((short)item, retArray, retCounter); }
					break;
				case DBTypes.Ushort:
					unsafe { Utils.CastToBytes((ushort)item, retArray, retCounter); }
					break;
				case DBTypes.Decimal:
					unsafe { Utils.CastToBytes((decimal)item, retArray, retCounter); }
					break;
				case DBTypes.Byte:
					unsafe { Utils.CastToBytes((byte)item, retArray, retCounter); }
					break;
				case DBTypes.Sbyte:
					unsafe { Utils.CastToBytes((sbyte)item, retArray, retCounter); }
					break;
				case DBTypes.Bool:
					unsafe { Utils.CastToBytes((bool)item, retArray, retCounter); }
					break;
			}
		}

		private static unsafe void CopySZArray(Array array, DBTypes type, int length, byte[] retArray, int retCounter)
		{
			// length arrives as an element count and is turned into a byte count here, so each
			// case copies length * size bytes.
			length *= Utils.typeInfo[type].Size;
			fixed (byte* pRet = retArray)
			{
				switch (type)
				{
					case DBTypes.Long:
						// Pinning both arrays stops the garbage collector from moving them during
						// the raw copy; the cast needs a zero-based rank-1 array of that element
						// type.
						fixed (long* x = (long[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Ulong:
						fixed (ulong* x = (ulong[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Guid:
						fixed (Guid* x = (Guid[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Double:
						fixed (double* x = (double[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.DateTime:
						fixed (DateTime* x = (DateTime[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Int:
						fixed (int* x = (int[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Uint:
						fixed (uint* x = (uint[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Float:
						fixed (float* x = (float[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Short:
						fixed (short* x = (short[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Ushort:
						fixed (ushort* x = (ushort[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Decimal:
						fixed (decimal* x = (decimal[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Byte:
						fixed (byte* x = (byte[])array)
						{
							Utils.MemCopy(x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Sbyte:
						fixed (sbyte* x = (sbyte[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					case DBTypes.Bool:
						fixed (bool* x = (bool[])array)
						{
							Utils.MemCopy((byte*)x, pRet + retCounter, length);
						}
						break;
					// Unlisted types copy nothing, so the data region stays zero.
					default:
						break;
				}
			}
		}
		#endregion

		public static int GetArrayLength(byte[] array)
		{
			// Input too short to hold a descriptor reports length 0 instead of throwing.
			if (array == null || array.Length < 8)
				return 0;

			int totalLen = array.Length;
			
			long arrayStructure = Utils.CastToLong(array, 0);

			// Check the obvious, in which case it is a
			// complex array
			if (arrayStructure > 0x1000000000L)
				return GetComplexArrayLength(array);

			// Check reasonableness
			DBTypes valueType = (DBTypes)(int)(arrayStructure >> 32);
			// A Null type or a code at or beyond Object is not a simple-array layout, so 0 is
			// returned.
			if (valueType == DBTypes.Null || (int)valueType >= (int)DBTypes.Object)
				return 0;

			// It is one of our types. 
			int rankNum = (int)(arrayStructure & 0x7FFFFFFF);
			// Rank 0 marks a zero-based vector, whose length follows from the data size alone:
			// with 40 bytes and an 8-byte type, (40 - 8) / 8 = 4; a type missing from typeInfo
			// falls back to 8 bytes.
			if (rankNum == 0)	
			{
				// Single dimensional.
				// We could calculate the length from the
				// lower bounds, upper bounds and remaining
				// array length but we want to do things fast.
				int typeSize = Utils.typeInfo.ContainsKey(valueType) ?
					Utils.typeInfo[valueType].Size : 8;
				return (totalLen - 8) / typeSize;
			}
			// For multidimensional data the length is the product of the stored per-dimension
			// lengths, which follow the lower bounds vector.
			int dataPos = 8;	// After the structure descriptor

			// Jump over lower bounds vector
			int vectorLength = rankNum * 4;
			dataPos += vectorLength;

			// Jump over the array dimensions
			int[] rankLengths = Utils.CastToIntArray(array, dataPos, vectorLength);
			// Aggregate without a seed starts from the first length, which exists because rankNum
			// is nonzero; lengths 2 and 3 give 6.
			return rankLengths.Aggregate(
				(product, rankLen) => product *= rankLen);
		}

		private static int GetComplexArrayLength(byte[] array)
		{
			// Skips the descriptor, the jaggedness + 1 complexity ints, the rank field and the
			// lower bounds to reach the lengths, mirroring PrepareComplexArrayHeader.
			int dataPos = 8;			// After the structure descriptor
			int jaggedness = Utils.CastToInt(array, dataPos);
			dataPos += ((jaggedness + 1) * 4);

			int rankNum = Utils.CastToInt(array, dataPos);
			dataPos += 4;
			dataPos += rankNum * 4;

			// Jump over the array dimensions
			int[] rankLengths = Utils.CastToIntArray(array, dataPos, rankNum * 4);
			// Rank 0 leaves no lengths to multiply, so length 0 is reported.
			if (rankLengths.Length == 0)
				return 0;
			int length = 1;
			// The lambda multiplies the captured length in place and returns it, so the result is
			// the product of all lengths: 4 and 5 give 20.
			return rankLengths.Aggregate(length, (notInUse, currentRank) => length *= currentRank);
		}

		#region Extracting
		/// <summary>
		/// Extracts an array from the serialized data provided
		/// </summary>
		/// <param name="array">Serialized data coming from a file or other source</param>
		/// <returns>The restored Zentarix array</returns>
		public static Array RestoreSimpleArray(byte[] array)
		{
            Array retArray = null;
			// Null input gives null; anything shorter than the 8-byte descriptor is rejected.
			if (array == null)
				return null;

			int totalLen = array.Length;
			if (totalLen < 8)
				throw new ZentarixInternalException(Text.IndexOutOfRange);

			
			long arrayStructure = Utils.CastToLong(array, 0);

			// The type code sits in the high 32 bits and the rank in the low 31 bits read below,
			// matching the descriptor ParseSimpleArray writes.
			DBTypes valueType = (DBTypes)(int)(arrayStructure >> 32);
			
			// Extract the rank -- if 0 then one-dimensional zero-based
			int rankNum = (int)(arrayStructure & 0x7FFFFFFF);
			bool isSZArray = rankNum == 0;

			int dataPos = 8;			// After the structure descriptor
			
			if (isSZArray)
			{
				int typeSize = Utils.typeInfo[valueType].Size;
				// Integer division drops any trailing partial element, so the count never exceeds
				// what the data region can hold.
				int length = (totalLen - 8) / typeSize;

				retArray = Array.CreateInstance(Utils.typeInfo[valueType].Type, length);

				// The last argument is a byte count, not an element count.
				CopySZArrayBack(array, dataPos, retArray, valueType, length * typeSize);
			}
			else
			{
				int typeSize = Utils.typeInfo[valueType].Size;
				// Both bounds vectors, 8 bytes per dimension, must fit after the descriptor; the
				// long product keeps a huge rank from overflowing this check.
				if ((long)rankNum * 8 > totalLen - dataPos)
					throw new ZentarixInternalException(Text.IndexOutOfRange);

				int vectorLength = rankNum * 4;
				int[] lowerBounds = Utils.CastToIntArray(array, dataPos, vectorLength);
				dataPos += vectorLength;

				int[] rankLengths = Utils.CastToIntArray(array, dataPos, vectorLength);
				dataPos += vectorLength;

				// available is the number of elements the remaining bytes can supply. The product
				// is checked against it after every dimension, so it never exceeds available times
				// one int length and cannot overflow a long.
				long available = (totalLen - dataPos) / typeSize;
				long totalLength = 1;
				int[] upperBounds = new int[rankNum];
				for (int ub = 0; ub < rankNum; ub++)
				{
					// Negative lengths are rejected before they can shrink the product or put an
					// upper bound below its lower bound.
					if (rankLengths[ub] < 0)
						throw new ZentarixInternalException(Text.IndexOutOfRange);
					// Upper bounds are computed for CopyNonSZArrayBack, which stops when its index
					// vector wraps back to the lower bounds.
					upperBounds[ub] = lowerBounds[ub] + rankLengths[ub] - 1;
					totalLength *= rankLengths[ub];
					if (totalLength > available)
						throw new ZentarixInternalException(Text.IndexOutOfRange);
				}

				retArray = Array.CreateInstance(Utils.typeInfo[valueType].Type, rankLengths, lowerBounds);

				// A zero-length dimension leaves nothing to copy, and the do-while copy loop would
				// write at least one element, so the copy is skipped.
				if (totalLength > 0)
					CopyNonSZArrayBack(array, dataPos, retArray, valueType, lowerBounds, upperBounds);
			}

			return retArray;
		}

		internal static object RestoreComplexArray(byte[] serializedArray, TypeByUidResolver typeResolver)
		{
			// The leading 8 bytes act as a type selector: values above Object are looked up as a
			// UDT uid through typeResolver, String maps to string, and anything else is a DBTypes
			// code resolved through Utils.typeInfo.
			long arrayStructure = Utils.CastToLong(serializedArray, 0);

			Type type;
			if (arrayStructure > (long)DBTypes.Object)	// a UDT
			{
				type = typeResolver[arrayStructure];
			}
			else if (arrayStructure == (long)DBTypes.String)
			{
				type = typeof(string);		// We do not serialize strings as actual values so we get the structure desc instead
			}
			else
			{
				type = Utils.typeInfo[(DBTypes)arrayStructure].Type;
			}
			// An unresolved type ends the restore with null.
			if (type == null)
				return null;

			int dataPos;
			// Only the shape is restored here; elements can then be filled through
			// SetElementValuesInComplexArray.
			return ArrayParser.RestoreComplexArrayFromHeader(serializedArray, type, out dataPos);
		}

		internal static void SetElementValuesInComplexArray(Array array, object[] objValues)
		{
			// Null or empty inputs leave the array untouched.
			if (array == null || array.Length == 0 || objValues == null || objValues.Length == 0)
				return;

			int len = 0;
			int[] lowerBounds, rankLengths;
			GetRankInfo(array, out lowerBounds, out rankLengths);
			int[] upperBounds = GetUpperBounds(lowerBounds, rankLengths);
			// Coordinates start at the lower bounds and advance with the last index fastest, so
			// objValues[k] lands at the k-th position in that order; objValues needs at least
			// array.Length entries.
			int[] coords = (int[])lowerBounds.Clone();
			do
			{
				array.SetValue(objValues[len++], coords);
				IncrementVector(coords, lowerBounds, upperBounds);
			} while (!ArrayParser.AreEqual(coords, lowerBounds));	// Starting over from 0, 0, ...
		}

		/// <summary>
		/// Example: lower bound 1 and length 3 give upper bound 3; a length of 0 gives an upper
		/// bound one below the lower bound.
		/// </summary>
		private static int[] GetUpperBounds(int[] lowerBounds, int[] rankLengths)
		{
			int rank = lowerBounds.Length;
			int[] upperBounds = new int[rank];
			for (int i = 0; i < rank; i++)
				upperBounds[i] = lowerBounds[i] + rankLengths[i] - 1;
			return upperBounds;
		}

		internal static long[] ExtractUidsFromComplexArray(byte[] serializedArray)
		{
			// The slots after the header are read as 8-byte values; numUids drops trailing bytes
			// that do not fill a whole slot.
			int startUidSequence = GetDataPositionInComplexArray(serializedArray);
			int len = serializedArray.Length - startUidSequence;
			int numUids = len / 8;

			long[] uidSequence = new long[numUids];
			if (len > 0)
				Utils.CastToLongArray(serializedArray, uidSequence, startUidSequence, numUids);

			return uidSequence;
		}

		// Given the vector of starting indexes (lowerBounds) and the vector
		// of upper indexes (upperBounds) we copy from the serialized array
		// (an uninterpreted array of bytes) into an array of references, each
		// one of the size of the type passed in.
		private static void CopyNonSZArrayBack(byte[] array, int counter, Array retArray, DBTypes type, int[] lowerBounds, int[] upperBounds)
		{
			// Reads typeLen bytes per element in the same order CopyNonSZArray's foreach wrote
			// them; the loop ends when IncrementVector wraps the indexes back to the lower bounds.
			int[] indexes = (int[])lowerBounds.Clone();
			int typeLen = Utils.typeInfo[type].Size;
			do
			{
				// GetValue boxes the decoded value and SetValue stores it, so the decoded type
				// must match the array's element type.
				retArray.SetValue(GetValue(array, counter, type), indexes);
				counter += typeLen;
				IncrementVector(indexes, lowerBounds, upperBounds);
			} while (!ArrayParser.AreEqual(indexes, lowerBounds));	// Starting over from 0, 0, ...
		}

		private static ValueType GetValue(byte[] array, int counter, DBTypes type)
		{
			// Decodes one element at counter by its type code; unlisted types return null.
			switch (type)
			{
				case DBTypes.Long:
					unsafe { return Utils.CastToLong(array, counter); }
				case DBTypes.Ulong:
					unsafe { return Utils.CastToUlong(array, counter); }
				case DBTypes.Double:
					unsafe { return Utils.CastToDouble(array, counter); }
				case DBTypes.Guid:
					unsafe { return Utils.CastToGuid(array, counter); }
				case DBTypes.DateTime:
					unsafe { return Utils.CastToDateTime(array, counter); }
				case DBTypes.Int:
					unsafe { return Utils.CastToInt(array, counter); }
				case DBTypes.Uint:
					unsafe { return Utils.CastToUint(array, counter); }
				case DBTypes.Float:
					unsafe { return Utils.CastToFloat(array, counter); }
				case DBTypes.Short:
					unsafe { return Utils.CastToShort(array, counter); }
				case DBTypes.Ushort:
					unsafe { return Utils.CastToUshort(array, counter); }
				case DBTypes.Decimal:
					unsafe { return Utils.CastToDecimal(array, counter); }
				case DBTypes.Byte:
					unsafe { return Utils.CastToByte(array, counter); }
				case DBTypes.Sbyte:
					unsafe { return Utils.CastToSbyte(array, counter); }
				case DBTypes.Bool:
					unsafe { return Utils.CastToBool(array, counter); }
				default:
					return null;
			}
		}
		#endregion
		#region Comparisons and Equality
		internal static bool AreEqual(int[] a, int[] b)
		{
			// Two null vectors compare as unequal, since any null argument returns false.
			if (a == null || b == null || a.Length != b.Length)
				return false;
			int length = a.Length;
			for (int i = 0; i < length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		internal static bool AreEqual(Array a, Array b)
		{
			// Arrays match only when rank, total length and every dimension's bounds agree, and
			// then each element pair is equal under object.Equals in enumeration order.
			if (a == null || b == null || a.Rank != b.Rank || a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Rank; i++)
			{
				if (a.GetUpperBound(i) != b.GetUpperBound(i) ||
					a.GetLowerBound(i) != b.GetLowerBound(i))
					return false;
			}
			IEnumerator enumB = b.GetEnumerator();
			foreach (object objA in a)
			{
				if (!enumB.MoveNext())
					return false;

				if (!Equals(objA, enumB.Current))
					return false;
			}
			return true;
		}

		internal static void IncrementVector(int[] vector, int[] lowerBounds, int[] upperBounds)
		{
			int rank = vector.Length;
			// Works like an odometer: the last dimension advances first, and a dimension at its
			// upper bound resets to its lower bound and carries left. Example with bounds 0..1 by
			// 0..2: 0,2 becomes 1,0, and 1,2 goes back to 0,0.
			for (int i = rank - 1; i >= 0; i--)
			{
				if (vector[i] != upperBounds[i])
				{
					vector[i]++;
					return;
				}
				vector[i] = lowerBounds[i];
			}
			// if we come out of the loop then we're exhausted and reset
			// all dimensions to the initial indexes. this way anyone can use this
			// method to scan whatever array accepts that type of indexing
		}
		#endregion
		#region Native array obtaining

		/// <summary>
		/// Copy the serialized data into the array of the type passed in.
		/// </summary>
		/// <param name="inArray"></param>
		/// <param name="counter"></param>
		/// <param name="array"></param>
		/// <param name="type"></param>
		/// <param name="length"></param>
		private static unsafe void CopySZArrayBack(byte[] inArray, int counter, Array array, DBTypes type, int length)
		{
			// Pins the source buffer and the typed vector, then copies length bytes starting at
			// counter; the caller passes a byte count that fits a vector allocated for that many
			// elements.
			fixed (byte* pInArray = inArray)
			{
				switch (type)
				{
					case DBTypes.Long:
						fixed (long* x = (long[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Guid:
						fixed (Guid* x = (Guid[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Ulong:
						fixed (ulong* x = (ulong[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Double:
						fixed (double* x = (double[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.DateTime:
						fixed (DateTime* x = (DateTime[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Int:
						fixed (int* x = (int[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Uint:
						fixed (uint* x = (uint[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Float:
						fixed (float* x = (float[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Short:
						fixed (short* x = (short[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Ushort:
						fixed (ushort* x = (ushort[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Decimal:
						fixed (decimal* x = (decimal[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Byte:
						fixed (byte* x = (byte[])array)
						{
							Utils.MemCopy(pInArray + counter, x, length);
						}
						break;
					case DBTypes.Sbyte:
						fixed (sbyte* x = (sbyte[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					case DBTypes.Bool:
						fixed (bool* x = (bool[])array)
						{
							Utils.MemCopy(pInArray + counter, (byte*)x, length);
						}
						break;
					// Unlisted types copy nothing, so the array keeps its default values.
					default:
						break;
				}
			}
		}
		#endregion
		#region Packing and Unpacking
		/// <summary>
		/// Given an array of base type N="name" we obtain the base type of the elements in the
		/// complex array.
		/// </summary>
		/// <param name="arrayType"></param>
		/// <returns></returns>
		internal static Type GetElementType(Type arrayType)
		{
			Type t = arrayType;
			// Strips every array level, so int[][,] yields int.
			while (t.IsArray)
			{
				t = t.GetElementType();
			}

			return t;
		}

		/// <summary>
		/// Get the LooseType from a serialized array.
		/// </summary>
		/// <param name="fixedData"></param>
		/// <returns></returns>
		internal static LooseTypes GetLDTType(byte[] fixedData)
		{
			// Reads the int at byte offset 16 of the buffer as the LooseTypes value.
			return (LooseTypes)Utils.CastToInt(fixedData, 16);
		}

		internal static bool IsComplexArray(byte[] ptFixed)
		{
			return GetLDTType(ptFixed) == LooseTypes.ComplexArray;
		}
		#endregion
	}
}
