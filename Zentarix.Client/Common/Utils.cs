/*
 * Static helpers that convert values to and from raw byte arrays for a typed storage layer, and
 * compare, copy, fill and pack those bytes. Readers and writers cast a pinned pointer at an
 * offset, so values keep the machine's native byte order and round-trip only through the matching
 * overload on the same platform. Bulk work runs through the pointer-based MemCopy, MemCmp,
 * AreEqual and MemSet, which move 16 bytes per pass and then an 8/4/2/1-byte tail.
 * ParseSimpleArray packs arrays of elementary types as a header plus payload; GetArrayLength and
 * ArrayElementsEnumeration read that header back with ArrayParser. The static constructor fills
 * typeMap and typeInfo, which ToDBTypes and every size lookup depend on. String helpers turn LIKE
 * patterns into regexes and translate generic type names so types can be found across loaded
 * assemblies.
 */
using System;
using System.Collections;
using Zentarix.Common;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace Zentarix.Common {
	/// <summary>
	/// Every member is static, and the runtime runs the static constructor before first use, so
	/// typeMap and typeInfo are always filled when a method reads them.
	/// </summary>
	internal static class Utils {
		#region Constants

		/// <summary>
		/// Shared zero-length arrays are handed out instead of new allocations, so callers may get
		/// the same instance twice and must never write into it.
		/// </summary>
		public static readonly string[] EmptyStringArray = new string[0];
		public static readonly long[] EmptyLongArray = new long[0];

		public static readonly byte[] EmptyByteArray = new byte[0];
		public static readonly object[] EmptyObjectArray = new object[0];
		public static readonly byte[][] EmptyByteArrayArray = new byte[0][];
		/// <summary>
		/// Unlike EmptyByteArrayArray, this outer array has one entry, and that entry is the shared
		/// empty byte array.
		/// </summary>
		public static readonly byte[][] EmptyByteArrayInArray = new byte[][] { EmptyByteArray };


		/// <summary>
		/// Pairs a CLR type with its byte width in packed arrays; typeInfo holds one per DBTypes
		/// code, and String and Object get 0 because their data has no fixed width.
		/// </summary>
		internal class DataTypeInfo {
			//----------------------------------------------------------
			//
			public System.Type Type;
			public Int32	   Size;
			//------
			public DataTypeInfo(System.Type type, Int32 size)
			{ Type = type; Size = size; } 
			//
			//----------------------------------------------------------
		}

		/// <summary>
		/// Public and not readonly, so any caller can change this value for the whole process.
		/// </summary>
		public static int LdtFixedRecordSize = 20;

		#endregion 

		// encodes anything into a raw byte stream
		public static byte[] RawSerialize(object anything) {
			// GetBuffer returns the stream's backing array without copying, so the result can be
			// longer than the serialized bytes; the extra tail is zero.
			MemoryStream stream = new MemoryStream();
			BinaryFormatter formatter = new BinaryFormatter();
			formatter.Serialize(stream, anything);
			return stream.GetBuffer();
		}

		// decodes a raw byte into anything (the result is expected in a proper class) 
		public static object RawDeserialize(byte[]rawdatas, int offset) {
			// The stream covers offset through the end of rawdatas; the formatter builds one
			// object graph from there, and the caller must cast it to the expected class.
			MemoryStream stream = new MemoryStream(rawdatas, offset, rawdatas.Length - offset);
			BinaryFormatter formatter = new BinaryFormatter();
			return formatter.Deserialize(stream);			
		} 
		//
		// CastToBytes
		//
		public static byte[] CastToBytes(ValueType anything) {
			// Marshal.SizeOf gives the marshalled size, which for structs with bool, string or
			// array fields can differ from the managed size; the struct arrives boxed through the
			// ValueType parameter.
			int len = Marshal.SizeOf(anything);
			// Unmanaged scratch memory of exactly the marshalled size; it is released with
			// FreeHGlobal once the bytes are copied out.
			IntPtr i = Marshal.AllocHGlobal(len);
			// Fields the marshaller leaves unwritten (a null fixed-size array) stay zero.
			Marshal.Copy(new byte[len], 0, i, len);

			// Create another array to receive the data
			Marshal.StructureToPtr(anything, i, false);
			byte[] arr = new byte[len];

			// Copy the struct to the array and cleanup
			Marshal.Copy(i, arr, 0, len);
			Marshal.FreeHGlobal(i);
			return arr;
		}

		/// <summary>
		/// Copies size bytes from rawdatas at offset into unmanaged memory and lets PtrToStructure
		/// build a boxed instance of anytype, which the caller must unbox or cast.
		/// </summary>
		public static object CastToObject(byte[]rawdatas, int offset, Type anytype) {
			int size = Marshal.SizeOf(anytype);

			//
			// avoid the Marshaling confusion if array's gonna be shortened
			//
			if(size > rawdatas.Length) return null;

			// Create another array to receive the data
			IntPtr i = Marshal.AllocHGlobal(size);

			// Marshal.Copy throws when offset plus size runs past the end of rawdatas.
			Marshal.Copy(rawdatas, offset, i, size);
			object ret = Marshal.PtrToStructure(i, anytype);

			// Copy the struct to the array and cleanup
			Marshal.FreeHGlobal(i);

			return ret;
		}

		//
		//	Optimized From segments of byte[].  
		//
		public static long CastToLong(this byte[]rawdata, int offset) {
			// All the pointer readers below follow this pattern: check that enough bytes remain,
			// pin the array, then reinterpret the bytes at offset in native order, so only data
			// written by the matching CastToBytes overload reads back correctly.
			if(rawdata.Length < (offset + 8))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				// fixed pins the array so the garbage collector cannot move it while the raw
				// pointer is in use.
				fixed ( byte * p = rawdata )
					return *((long*) (p + offset));
			} 
		}

		/// <summary>
		/// Same pattern as CastToLong, but a short buffer throws InternalBufferOverflowException
		/// rather than ZentarixInternalException, so a caller catching one type will not catch the
		/// other.
		/// </summary>
		public static int CastToInt(this byte[] rawdata, int offset) {
			if(rawdata.Length < (offset + 4))
				throw new InternalBufferOverflowException( "CastToInt" ); 
			unsafe {
				fixed ( byte * p = rawdata )
					return *((int*) (p + offset));
			} 
		}
	
		public static uint CastToUint(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 4))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = rawdata )
					return *((uint*) (p + offset));
			} 
		}

		public static ulong CastToUlong(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 8))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = rawdata )
					return *((ulong*) (p + offset));
			} 
		}

		public static short CastToShort(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 2))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = rawdata )
					return *((short*) (p + offset));
			} 
		}

		public static ushort CastToUshort(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 2))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = rawdata )
					return *((ushort*) (p + offset));
			} 
		}

		/// <summary>
		/// Copies 16 bytes through the array MemCopy, which supplies the bounds check, and passes
		/// them to the Guid constructor; this reverses CastToBytes(Guid), which writes
		/// Guid.ToByteArray.
		/// </summary>
		public static Guid CastToGuid(byte[]rawdata, int offset) {
			byte[] barr = new byte[16];		// =>  unsafe
			MemCopy(rawdata, offset, barr, 0, barr.Length);
			return new Guid(barr);
		} 

		/// <summary>
		/// This works because a marshalled decimal is 16 bytes, the length the Guid constructor
		/// requires, so every decimal maps to some Guid.
		/// </summary>
		public static Guid CastToGuid(decimal value) {
			byte[] barr = CastToBytes(value);
			return new Guid(barr);
		} 

		/// <summary>
		/// FromBinary reverses the ToBinary encoding used by the DateTime writers, so the value's
		/// Kind comes back along with its ticks.
		/// </summary>
		public static DateTime CastToDateTime(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 8))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = rawdata )
					return DateTime.FromBinary(*((long*) (p + offset)));
			} 
		}

		public static DateTime CastToDateTime(long value) {
			return DateTime.FromBinary(value);
		}

		public static byte CastToByte(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 1))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			return rawdata[offset]; 
		}

		/// <summary>
		/// Any nonzero byte reads as true, not only the value 1.
		/// </summary>
		public static bool CastToBool(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 1))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = rawdata )
					return *((sbyte*)(p + offset)) != 0;
			} 
		} 

		/// <summary>
		/// Like CastToInt, a short buffer here throws InternalBufferOverflowException rather than
		/// ZentarixInternalException.
		/// </summary>
		public static sbyte CastToSbyte(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 1))
				throw new InternalBufferOverflowException( "CastToSbyte" ); 
			unsafe {
				fixed ( byte * p = rawdata )
					return *((sbyte*)(p + offset));
			} 
		}

		public static double CastToDouble(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 8))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = rawdata )
					return *((double*) (p + offset));
			} 
		}

		public static float CastToFloat(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 4))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = rawdata )
					return *((float*) (p + offset));
			} 
		}
		
		/// <summary>
		/// Reinterprets 16 bytes as the runtime's in-memory decimal, which is exactly what
		/// CastToBytes(decimal) writes.
		/// </summary>
		public static decimal CastToDecimal(byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 16))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = rawdata )
					return *((decimal*) (p + offset));
			}
		} 

		/// <summary>
		/// Treats every byte from offset to the end as UTF-16 code units; an odd byte count rounds
		/// the char count up, so 7 bytes give (7&gt;&gt;1)+1 = 4 chars and 6 bytes give 3.
		/// </summary>
		public static string CastToString(byte[]rawdata, int offset) {
			if(null == rawdata)
				return null;
			// offset equal to the array length passes the check and produces an empty string.
			if(rawdata.Length < offset)
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = rawdata ) {
					int len =  rawdata.Length - offset;
					char* pc = (char*)(p + offset);
					if((len & 0x00000001) == 0x00000001)
						return new string(pc, 0, (len >> 1) + 1);
					else
						return new string(pc, 0, len >> 1);  
				}
			} 
		}

		/// <summary>
		/// len is a byte count, not a char count. A null array returns null and len 0 returns
		/// Empty, both before the bounds check; the same odd-count rounding as the overload above
		/// applies.
		/// </summary>
		public static string CastToString(byte[]rawdata, int offset, int len) {
			if(null == rawdata) {
				return null;
			} else if(len == 0) {
				return string.Empty;
			}
			if(rawdata.Length < (offset + len))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
				unsafe {
				fixed ( byte * p = rawdata ) {
					char* pc = (char*)(p + offset);
					if((len & 0x00000001) == 0x00000001)
						return new string(pc, 0, (len >> 1) + 1);  
					else
						return new string(pc, 0, len >> 1);  
				}
			} 
		}

		//
		// bidirectional conversion to byte[] (not very efficient, but generic )
		//

		//
		//	CastToBytes
		//

		public static void CastToBytes(byte value, byte[]rawdata, int offset) {
			// No explicit check here; the array indexer itself throws on a null array or an offset
			// out of range.
			rawdata[offset] = value; 
		}

		public static void CastToBytes(float value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 4))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				// Taking &rawdata[offset] pins the array and range-checks offset itself, and the
				// check above ensures the following 4 bytes fit.
				fixed ( byte * p = &rawdata[offset] ) {
					*((float*)p) = value;
				}
			} 
		}

		public static void CastToBytes(double value, byte[] rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 8))
				throw new InternalBufferOverflowException( "CastToBytes" ); 
			unsafe {
				fixed ( byte * p = &rawdata[offset] ) {
					*((double*)p) = value;
				}
			} 
		} 
		
		public static void CastToBytes(decimal value, byte[] rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 16))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] ) {
					*((decimal*)p) = value;
				}
			} 
		} 

		/// <summary>
		/// Declared as an extension on int, so value.CastToBytes(buffer, offset) also resolves to
		/// this overload.
		/// </summary>
		public static void CastToBytes(this int value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 4))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] )
					*((int*)p) = value;
			}
		} 

		/// <summary>
		/// The cast to int keeps the same 32 bits, so CastToUint reads back the original value.
		/// </summary>
		public static void CastToBytes(uint value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 4))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] )
					*((int*)p) = (int)value;
			}
		} 

		public static void CastToBytes(short value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 2))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] )
					*((short*)p) = value;
			}
		} 

		public static void CastToBytes(ushort value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 2))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] )
					*((ushort*)p) = value;
			}
		} 

		/// <summary>
		/// The cast to long keeps the same 64 bits, so CastToUlong returns the original value even
		/// above long.MaxValue.
		/// </summary>
		public static void CastToBytes(ulong value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 8))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] )
					*((long*)p) = (long)value;
			}
		} 

		public static void CastToBytes(Guid value, byte[]rawdata, int offset) {
			// Marshal.SizeOf of a Guid is 16, the byte count copied below.
			if(null == rawdata || rawdata.Length < (offset + Marshal.SizeOf(value))) {
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			}

			// ToByteArray's layout is the one the Guid(byte[]) constructor in CastToGuid expects,
			// so the two round-trip.
			MemCopy( value.ToByteArray() , 0, rawdata, offset, 16); 
		} 


		/// <summary>
		/// Stores the ToBinary form rather than Ticks, so CastToDateTime restores the Kind as well.
		/// </summary>
		public static void CastToBytes(DateTime value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 8))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] )
					*((long*)p) = value.ToBinary();
			}
		} 

		public static void CastToBytes(this long value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 8))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] )
					*((long*)p) = value;
			}
		}

		/// <summary>
		/// One byte is written; a C# true is stored as 1 and false as 0.
		/// </summary>
		public static void CastToBytes(bool value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 1))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] )
					*((bool*)p) = value;
			} 
		} 

		public static void CastToBytes(sbyte value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 1))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] )
					*((sbyte*)p) = value;
			} 
		}


		/// <summary>
		/// Writes the char as one 2-byte UTF-16 code unit in native order.
		/// </summary>
		public static void CastToBytes(char value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + 2))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			unsafe {
				fixed ( byte * p = &rawdata[offset] )
					*((char*)p) = value;
			} 
		}

		/// <summary>
		/// value.Length &lt;&lt; 2 is the byte count, so 3 ints need 12 bytes from offset; a null
		/// value throws from value.Length before the buffer is checked.
		/// </summary>
		public static void CastToBytes(int[] value, byte[]rawdata, int offset) {
			if(null == rawdata || rawdata.Length < (offset + (value.Length << 2))) {
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			} else {
				unsafe {
					fixed ( int* src = value ) {
						fixed ( byte * dst = rawdata )
							MemCopy((byte*)src, dst + offset, value.Length << 2);
					}
				} 
			}
		}


		//
		//	A simple method is exposed to keep string type in non-object column tables.
		//	I don't want to deal with inferior object serialization.
		//

		public static unsafe byte[] CastToBytes(string str, byte[] barr, int offset) {
			// Writes the string's UTF-16 code units into barr at offset, two bytes per char, and
			// returns barr itself. An empty string returns the shared EmptyByteArray without
			// touching barr, and a null str throws from str.Length.
			int len;
			if((len = (str.Length << 1)) == 0) {
				return EmptyByteArray;
			} else if (null == barr || barr.Length < (offset + len)) {
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			}
			fixed (byte* pbarr = barr) 
				fixed (char* pstr = str)
					MemCopy((byte*)pstr, pbarr + offset, len);
			return barr;
		}


		/// <summary>
		/// Produces a new array of 2 bytes per char in native order, the form CastToString reads
		/// back; null returns null, and an empty string returns the shared EmptyByteArray.
		/// </summary>
		public static unsafe byte[] CastToBytes(string str) {
			if (null == str) {
				return null;
			} else {
				int len;
				if((len = str.Length) == 0) {
					return EmptyByteArray;
				}
				byte[] barr = new byte[len = (len << 1)];
				fixed (byte* pbarr = barr) 
					fixed (char* pstr = str)
						MemCopy((byte*)pstr, pbarr, len);
				return barr;
			}
		} 

		private unsafe delegate char * GetFirstCharDelegate(String str);

		/// <summary>
		/// Emits a dynamic method that takes a string, pushes the address of its private
		/// m_firstChar field and returns it, which gives a pointer to the first character; it
		/// depends on the runtime's String having a field of that name.
		/// </summary>
		private static unsafe GetFirstCharDelegate GenerateStringToBytesMethod() 
		{
			FieldInfo firstCharField = typeof(string).GetField("m_firstChar", BindingFlags.Instance | BindingFlags.NonPublic);
			// skipVisibility is true and the method is owned by Utils, which lets the IL load a
			// non-public field of string.
			DynamicMethod method = new DynamicMethod("", MethodAttributes.Public | MethodAttributes.Static, CallingConventions.Standard, typeof(char *), new Type[] { typeof(string) }, typeof(Utils), true);
			ILGenerator generator = method.GetILGenerator(32);
			// IL_0000: ldarg.0'
			generator.Emit(OpCodes.Ldarg_0);
			// IL_0001: ldflda 'm_firstChar'
			generator.Emit(OpCodes.Ldflda, firstCharField);
			// IL_0006: ret
			generator.Emit(OpCodes.Ret);
			return (GetFirstCharDelegate)method.CreateDelegate(typeof(GetFirstCharDelegate));
		}

		/// <summary>
		/// Same as the int writer above but without a null test; a null array throws
		/// NullReferenceException from rawdata.Length.
		/// </summary>
		public static unsafe void CastToBytesSafe(int value, byte[]rawdata, int offset) {
			if(rawdata.Length < (offset + 4))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			else {
				fixed ( byte * p = &rawdata[offset] )
					*((int*)p) = value;
			}
		}

		//
		//	Bytes to byte[]
		//
		public static unsafe byte[] CastToBytes(double value) {
			// Each overload below allocates an array exactly as wide as its type, writes the value
			// at index 0 in native order and returns it, so no bounds check is needed.
			int len = 8;
			byte[] barr = new byte[len];
			fixed (byte* p = barr)
				*((double*)p) = value;
			return barr;
		} 
		
		public static unsafe byte[] CastToBytes(int value) {
			int len = 4;
			byte[] barr = new byte[len];
			fixed (byte* p = barr)
				*((int*)p) = value;
			return barr;
		}

		public static unsafe byte[] CastToBytes(long value) {
			int len = 8;
			byte[] barr = new byte[len];
			fixed (byte* p = barr)
				*((long*)p) = value;
			return barr;
		}

		public static unsafe byte[] CastToBytes(ulong value) {
			int len = 8;
			byte[] barr = new byte[len];
			fixed (byte* p = barr)
				*((long*)p) = (long)value;
			return barr;
		}


		public static unsafe byte[] CastToBytes(decimal value) {
			int len = 16;
			byte[] barr = new byte[len];
			fixed (byte* p = barr)
				*((decimal*)p) = value;
			return barr;
		}

		public static byte[] CastToBytes(Guid value) {
			return value.ToByteArray();
		}

		/// <summary>
		/// Uses ToBinary, matching CastToDateTime, so the Kind survives the round trip.
		/// </summary>
		public static unsafe byte[] CastToBytes(DateTime value) {
			byte[] barr = new byte[8];
			fixed (byte* p = barr)
				*((long*)p) = value.ToBinary();
			return barr;
		} 

		public static unsafe byte[] CastToBytes(int[] data) {
			// Byte count is 4 per element, so 3 ints give a 12-byte array; an empty input gives a
			// new zero-length array.
			int len = data.Length << 2;
			byte[] barr = new byte[len];
			fixed (int* p = data) {
				fixed (byte* b = barr)
					MemCopy((byte*)p, b, len);
			}
			return barr;
		} 

		public static unsafe byte[] CastToBytes(long[] data) {
			// Byte count is 8 per element, the layout CastToLong(byte[]) turns back into longs.
			int len = data.Length << 3;
			byte[] barr = new byte[len];
			fixed (long* p = data) {
				fixed (byte* b = barr)
					MemCopy((byte*)p, b, len);
			}
			return barr;
		} 

		//
		// Converts characters (or wide char ushorts - C# uses UCS2 not UTF16) to byte[] 
		// char[] data are assumed to be bounded-fixed size.
		//
		public static unsafe byte[] CastToBytes(char[] data) {
			int len = data.Length << 1;
			byte[] barr = new byte[len];
			fixed (char* p = data) {
				fixed (byte* b = barr)
					MemCopy((byte*)p, b, len);
			}
			return barr;
		} 

		/// <summary>
		/// The caller must leave room for data.Length * 2 bytes after offset; only offset itself is
		/// range-checked, by the indexer in the fixed statement.
		/// </summary>
		public static unsafe void CastToBytes(char[] data, byte[]rawdata, int offset) {
			int len = data.Length << 1;
			fixed (char* p = data) {
				fixed (byte* b = &rawdata[offset])
					MemCopy((byte*)p, b, len);
			}
		} 

		/// <summary>
		/// Same precondition as the char overload: data.Length * 8 bytes must fit after offset,
		/// because only the starting index is checked.
		/// </summary>
		public static unsafe void CastToBytes(this long[] data, byte[]rawdata, int offset) {
			int len = data.Length << 3;
			fixed (long* p = data) {
				fixed (byte* b = &rawdata[offset])
					MemCopy((byte*)p, b, len);
			}
		} 

		/// <summary>
		/// Dispatches on a DBTypes code, unboxes data to that exact type, writes it and returns the
		/// byte count. Unboxing needs the exact type, so an int boxed for a Long code throws
		/// InvalidCastException. String reports 0 although it writes two bytes per char, and an
		/// unknown code writes nothing and returns -1.
		/// </summary>
		public static int CastToBytes(Object data, int typeCode, byte[] rawdata, int offset) {
			switch(typeCode) {
				case (int) DBTypes.Long:
					CastToBytes(  (long)data, rawdata, offset );
					return 8;
				case (int) DBTypes.Ulong:
					CastToBytes(  (ulong)data, rawdata, offset );
					return 8;
				case (int) DBTypes.Double:
					CastToBytes(  (double)data, rawdata, offset );
					return 8;
				case (int) DBTypes.Int:
					CastToBytes(  (int)data, rawdata, offset );
					return 4;
				case (int) DBTypes.Uint:
					CastToBytes(  (uint)data, rawdata, offset );
					return 4;
				case (int) DBTypes.Float:
					CastToBytes(  (float)data, rawdata, offset );
					return 4;
				case (int) DBTypes.Short:
					CastToBytes(  (short)data, rawdata, offset );
					return 2;
				case (int) DBTypes.Ushort:
					CastToBytes(  (ushort)data, rawdata, offset );
					return 2;
				case (int) DBTypes.Decimal:
					CastToBytes(  (decimal)data, rawdata, offset );
					return 16;
				case (int) DBTypes.Byte:
					CastToBytes(  (byte)data, rawdata, offset );
					return 1;
				case (int) DBTypes.Sbyte:
					CastToBytes(  (sbyte)data, rawdata, offset );
					return 1;
				case (int) DBTypes.Bool:
					CastToBytes(  (bool)data, rawdata, offset );
					return 1;
				case (int) DBTypes.DateTime:
					CastToBytes(  (DateTime)data, rawdata, offset );
					return 8;
				case (int) DBTypes.Guid:
					CastToBytes(  (Guid)data, rawdata, offset );
					return 16;
				case (int) DBTypes.String:
					CastToBytes( (string)data, rawdata, offset );
					return 0;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Fixed-width values are read at byte 8 of fixedData, so its first 8 bytes are skipped.
		/// Strings, Guid, decimal and simple arrays come from the first entry of varData instead.
		/// ComplexArray and unknown codes yield null.
		/// </summary>
		public static Object CastFromBytes(byte[] fixedData, byte[][] varData, LooseTypes type) {
			switch(type) {
				case LooseTypes.VariableType:			return CastToString(varData[0], 0);
				case LooseTypes.IntType:				return CastToInt(fixedData, 8);
				case LooseTypes.UIntType:				return CastToUint(fixedData, 8); 
				case LooseTypes.LongType:				return CastToLong(fixedData, 8); 
				case LooseTypes.ULongType:				return CastToUlong(fixedData, 8); 
				case LooseTypes.ShortType:				return CastToShort(fixedData, 8); 
				case LooseTypes.UShortType:				return CastToUshort(fixedData, 8); 
				case LooseTypes.ByteType:				return CastToByte(fixedData, 8); 
				case LooseTypes.SByteType:				return CastToSbyte(fixedData, 8); 
				case LooseTypes.BoolType:				return CastToBool(fixedData, 8); 
				case LooseTypes.DoubleType:				return CastToDouble(fixedData, 8); 
				case LooseTypes.FloatType:				return CastToFloat(fixedData, 8); 
				case LooseTypes.DateTimeType:			return CastToDateTime(fixedData, 8); 
				case LooseTypes.GuidType:				return CastToGuid(varData[0], 0); 
				case LooseTypes.DecimalType:			return CastToDecimal(varData[0], 0); 
				case LooseTypes.SimpleArray:			return ArrayParser.RestoreSimpleArray(varData[0]);
				case LooseTypes.ComplexArray:			return null;
				default:								return null;
			}
		} 

		/// <summary>
		/// Same mapping as CastFromBytes, but every value, whatever its width, is read from offset
		/// 0 of one buffer.
		/// </summary>
		public static Object CastFromBytesLT(byte[] serializedData, LooseTypes type) {
			switch(type) {
				case LooseTypes.VariableType:			return CastToString(serializedData, 0);
				case LooseTypes.IntType:				return CastToInt(serializedData, 0);
				case LooseTypes.UIntType:				return CastToUint(serializedData, 0); 
				case LooseTypes.LongType:				return CastToLong(serializedData, 0); 
				case LooseTypes.ULongType:				return CastToUlong(serializedData, 0); 
				case LooseTypes.ShortType:				return CastToShort(serializedData, 0); 
				case LooseTypes.UShortType:				return CastToUshort(serializedData, 0); 
				case LooseTypes.ByteType:				return CastToByte(serializedData, 0); 
				case LooseTypes.SByteType:				return CastToSbyte(serializedData, 0); 
				case LooseTypes.BoolType:				return CastToBool(serializedData, 0); 
				case LooseTypes.DoubleType:				return CastToDouble(serializedData, 0); 
				case LooseTypes.FloatType:				return CastToFloat(serializedData, 0); 
				case LooseTypes.DateTimeType:			return CastToDateTime(serializedData, 0); 
				case LooseTypes.GuidType:				return CastToGuid(serializedData, 0); 
				case LooseTypes.DecimalType:			return CastToDecimal(serializedData, 0); 
				case LooseTypes.SimpleArray:			return ArrayParser.RestoreSimpleArray(serializedData);
				case LooseTypes.ComplexArray:			return null;
				default:								return null;
			}
		} 


		/// <summary>
		/// Returns null unless the length is a multiple of 4; 10 bytes give 10 &amp; 3 = 2 and so
		/// null, while 12 bytes give 3 ints. Buffer.BlockCopy counts bytes on both sides.
		/// </summary>
		public static int[] CastToInt(byte[] data) {
            int len = data.Length;
			if( 0 != (len & 3))
				return null;
			int[] intArr = new int[len >> 2];
            Buffer.BlockCopy( data, 0, intArr, 0, len );
			return intArr;
		} 

		/// <summary>
		/// Returns null unless the length is a multiple of 8; 24 bytes give 3 longs.
		/// </summary>
		public static long[] CastToLong(byte[] data) {
			int len = data.Length;
			if( 0 != (len & 7))
				return null;
			long[] longArr = new long[len >> 3];
			Buffer.BlockCopy( data, 0, longArr, 0, len );
			return longArr;
		} 

		/// <summary>
		/// len counts longs here. The check needs len*8 bytes from offset in data and at least len
		/// slots in LongArray; len &lt;&lt;= 3 then turns 3 longs into the 24 bytes MemCopy
		/// expects.
		/// </summary>
		public static unsafe void CastToLongArray(this byte[] data, long[] LongArray, int offset, int len) {
			if(null == data || null == LongArray || data.Length < (offset + (len << 3)) || LongArray.Length < len)
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			len <<=3;
			fixed (byte * pByte = &data[offset]) {
				fixed (long *pLong = LongArray)
					MemCopy(pByte, (byte*)pLong, len);
			}
		} 


		/// <summary>
		/// Here len is a byte count, and the result holds len &gt;&gt; 2 ints, so 12 bytes give 3
		/// ints.
		/// </summary>
		public static unsafe int[] CastToIntArray(byte[] data, int offset, int len) {
			if(null == data || data.Length < (offset + len))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			int[] intArr = new int[len >> 2];
			fixed (byte * p = data) {
				fixed (int *pint = intArr)
					MemCopy(p + offset, (byte*)pint, len);
		}
			return intArr;
		} 

		/// <summary>
		/// Offsets are long, so count plus offset is summed in long and the bounds test cannot wrap
		/// around int.
		/// </summary>
		public static unsafe void BlockCopy(byte[] src, long srcOffset, byte[] dst, long dstOffset, int count) {
			if(null == src || null == dst || srcOffset < 0 || dstOffset < 0 || dst.Length < (count + dstOffset) || src.Length < (count + srcOffset))
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			fixed (byte * p = src, d = dst)
				MemCopy(p + srcOffset, d + dstOffset, count);
		}

		/// <summary>
		/// Returns a negative, zero or positive value ordered by the first differing byte, like C
		/// memcmp. Words are compared four bytes at a time in 16-byte passes, then an 8/4/2/1 tail
		/// picked by the low bits of len; len 23 runs one 16-byte pass, then 4, 2 and 1. A
		/// differing word only signals a mismatch, and CompareBytes then finds the byte that
		/// decides the order. len 0 returns 0.
		/// </summary>
		public static unsafe int MemCmp(byte* src, byte *dest, int len)  {
			if (len >= 16) {
				do {
					unchecked {
						uint cmp;
						if ((cmp = (*(uint*)src) - *((uint*)dest)) != 0)
							return CompareBytes(src, dest);
						if ((cmp = *(uint*)(src+4) - *((uint*)(dest+4))) != 0)
							return CompareBytes(src+4, dest+4);
						if ((cmp = *(uint*)(src+8) - *((uint*)(dest+8))) != 0)
							return CompareBytes(src+8, dest+8);
						if ((cmp = *(uint*)(src+12) - *((uint*)(dest+12))) != 0)
							return CompareBytes(src+12, dest+12);
					}
					dest += 16;
					src += 16;
				}
				while ((len -= 16) >= 16);
			}
 
			if (len > 0) {
				if ((len & 8) != 0) {
					unchecked {
						uint cmp;
						if ((cmp = (*(uint*)src) - *((uint*)dest)) != 0)
							return CompareBytes(src, dest);
						if ((cmp = *(uint*)(src+4) - *((uint*)(dest+4))) != 0)
							return CompareBytes(src+4, dest+4);
					}
					dest += 8;
					src += 8;
				}
 
				if ((len & 4) != 0) {
					unchecked {
						uint cmp;
						if ((cmp = (*(uint*)src) - *((uint*)dest)) != 0) {
							return CompareBytes(src, dest);
						}
					}
					dest += 4;
					src += 4;
				}
				if ((len & 2) != 0) {
					int cmp;
					if ((cmp = (*(ushort*)src) - *((ushort*)dest)) != 0) {
						return CompareBytes(src, dest);
					}
					dest += 2;
					src += 2;
				}
 
				if ((len & 1) != 0) {
					int cmp;
 					if ((cmp = (*src) - *dest) != 0) {
						return cmp;
					}
				}
			}
			return 0;
		}

		// Called where a word is known to differ: its first differing byte gives the order, as MemCmp's last byte does.
		private static unsafe int CompareBytes(byte* src, byte *dest)  {
			// The loop always stops within the current word, because the caller has already found
			// a difference there.
			while (*src == *dest) {
				src++;
				dest++;
			}
			// Both bytes are promoted to int before subtracting, so the result lies between -255
			// and 255.
			return *src - *dest;
		}

		/// <summary>
		/// Same 16-byte pass and 8/4/2/1 tail as MemCmp, but it returns false at the first
		/// differing word and gives no ordering; len 0 returns true.
		/// </summary>
		public static unsafe bool AreEqual(byte* src, byte *dest, int len)  {
			if (len >= 16) {
				do {
					unchecked {
						if (*((int*)dest) != *(int*)src)
							return false;
						if (*(int*)(dest+4) != *((int*)(src+4)))
							return false;
						if (*(int*)(dest+8) != *((int*)(src+8)))
							return false;
						if (*(int*)(dest+12) != *((int*)(src+12)))
							return false;
					}
					dest += 16;
					src += 16;
				}
				while ((len -= 16) >= 16);
			}
 
			if (len > 0) {
				if ((len & 8) != 0) {
					unchecked {
						if (*((int*)dest) != *(int*)src)
							return false;
						if (*(int*)(dest+4) != *((int*)(src+4)))
							return false;
					}
					dest += 8;
					src += 8;
				}
 
				if ((len & 4) != 0) {
					if (*((int*)dest) != *(int*)src) {
						return false;
					}
					dest += 4;
					src += 4;
				}
				if ((len & 2) != 0) {
					if (*((short*)dest) != *(short*)src) {
						return false;
					}
					dest += 2;
					src += 2;
				}
 
				if ((len & 1) != 0) {
 					if ((*dest) != *src) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Copies len longs from src[offset] to the start of dest; with src of 10 longs and offset
		/// 6, len 4 passes and len 5 throws. dest must hold at least len longs.
		/// </summary>
		public static unsafe void MemCopy(long[] src, int offset, long[] dest, int len) {
			if (null == src || null == dest || dest.Length << 3 < (len << 3) || src.Length < offset + len || offset < 0)
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			fixed (long* s = src, d = dest)
				MemCopy((byte*)(s + offset), (byte*)d, len << 3);
		}

		/// <summary>
		/// srcOffset and len count bytes of the string's UTF-16 data, not chars. Only dest is
		/// bounds-checked, so the caller must keep srcOffset + len within str.Length * 2.
		/// </summary>
		public static unsafe void MemCopy(string str, int srcOffset, byte[] dest, int dstOffset, int len) {
			if (null == str || null == dest || dest.Length < len + dstOffset)
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			fixed (char* s = str) fixed (byte* d = dest) 
					MemCopy((byte*)s + srcOffset, d + dstOffset, len);
		}

		/// <summary>
		/// Bounds-checked array form of MemCopy: both arrays must hold len bytes past their
		/// offsets.
		/// </summary>
		public static unsafe void MemCopy(byte[] src, int srcOffset, byte[] dest, int dstOffset, int len) {
			if (null == src || null == dest || dest.Length < len + dstOffset || src.Length < len + srcOffset)
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			fixed (byte* s = src, d = dest) 
				MemCopy( s + srcOffset, d + dstOffset, len);
		}




		/// <summary>
		/// Copies 4-byte words in 16-byte passes, then an 8/4/2/1-byte tail chosen by the low bits
		/// of len. The copy runs front to back, so ranges that overlap with dest after src are
		/// overwritten before they are read. A null src returns without writing, and len of 0 or
		/// less copies nothing.
		/// </summary>
		public static unsafe void MemCopy(byte* src, byte *dest, int len)  {
			if (src == null)
				return;

			if (len >= 16) {
				do {
					*((int*)dest) = *(int*)src;
					*((int*)(dest+4)) = *(int*)(src+4);
					*((int*)(dest+8)) = *(int*)(src+8);
					*((int*)(dest+12)) = *(int*)(src+12);
					dest += 16;
					src += 16;
				}
				while ((len -= 16) >= 16);
			}
 
			if (len > 0) {
				if ((len & 8) != 0) {
					*((int*)dest) = *(int*)src;
					*((int*)(dest+4)) = *(int*)(src+4);
					dest += 8;
					src += 8;
				}
 
				if ((len & 4) != 0) {
					*((int*)dest) = *(int*)src;
					dest += 4;
					src += 4;
				}
				if ((len & 2) != 0) {
					*((short*)dest) = *(short*)src;
					dest += 2;
					src += 2;
				}
 
				if ((len & 1) != 0) {
 					*dest = *src;
				}
			}
		}


		/// <summary>
		/// Writes value as 4-byte words, and the 2- and 1-byte tails use only its low 16 and 8
		/// bits. To fill with a single byte b, repeat b in all four bytes of value, for example
		/// 0x41414141.
		/// </summary>
		public static unsafe void MemSet(byte* dest, uint value, int len)  {
			if (len >= 16) {
				do {
					*((int*)dest) = (int)value;
					*((int*)(dest+4)) = (int)value;
					*((int*)(dest+8)) = (int)value;
					*((int*)(dest+12)) = (int)value;
					dest += 16;
				}
				while ((len -= 16) >= 16);
			}
 
			if (len > 0) {
				if ((len & 8) != 0) {
					*((int*)dest) = (int)value;
					*((int*)(dest+4)) = (int)value;
					dest += 8;
				}
 
				if ((len & 4) != 0) {
					*((int*)dest) = (int)value;
					dest += 4;
				}
				if ((len & 2) != 0) {
					*((ushort*)dest) = (ushort)value;
					dest += 2;
				}
 
				if ((len & 1) != 0) {
 					*dest = (byte)value;
				}
			}
		}

		/// <summary>
		/// Returns one of the inputs itself, not a copy, when the other is null or empty; when both
		/// are null, the result is null.
		/// </summary>
		public static unsafe long[] ArrayConcat(long[] a, long[] b) {
			if (null == b || b.Length == 0) {
				return a;
			} else if (null == a || a.Length == 0) {
				return b;
			} else {
				long[] result = new long[a.Length + b.Length];
				fixed (long* pa = a, pb = b, pr = result) {
					MemCopy((byte*)pa, (byte*)pr, a.Length << 3);
					MemCopy((byte*)pb, (byte*)(pr + a.Length), b.Length << 3);
				}
				return result;
			}
		} 


		/// <summary>
		/// Copies the smaller of the old and new lengths, so growing 5 longs to 8 copies 40 bytes
		/// and leaves the tail zero, and shrinking drops the end. An unchanged size returns without
		/// reallocating, so the caller keeps the same array.
		/// </summary>
		public static unsafe void Resize(ref long[] array, int newSize) {
			if (newSize == array.Length) {
				return;
			}
			long[] newArray = new long[newSize];
			fixed (long* pold = array, pnew = newArray) {
				if (newSize > array.Length) {
					MemCopy((byte*)pold, (byte*)pnew, array.Length << 3);
				} else {
					MemCopy((byte*)pold, (byte*)pnew, newSize << 3);
				}
			}
			array = newArray;
		} 

		/// <summary>
		/// stringを配列に変換
		/// </summary>
		/// <param name="item">配列に変換したいstring</param>
		/// <returns>変換後の配列</returns>
		public static unsafe byte[] ToByteArray(string item) {
			// Gives the same bytes as CastToBytes(string), except that an empty string yields a
			// new zero-length array rather than the shared one.
			if (null == item) {
				return null;
			}
			char[] strArr = item.ToCharArray();
			int len = strArr.Length*2;
			byte[] retVal = new byte[len];
			fixed(char* c = strArr) {
				fixed(byte* p = retVal) {
					MemCopy((byte*)c, p, len);
				}
			}
			return retVal;
		}

		/// <summary>
		/// One offset is applied to both arrays, and nothing is bounds-checked, so the caller must
		/// ensure offset + len fits in both.
		/// </summary>
		public static unsafe bool AreEqual(byte[] src, byte[] dst, int offset, int len) {
			fixed(byte* pbsrc = src) {
				fixed(byte* pbdst = dst) { 
					return AreEqual(pbsrc + offset, pbdst + offset, len);
				}
			}
		}

		/// <summary>
		/// Each array has its own offset; as above, the caller must keep both ranges inside their
		/// arrays.
		/// </summary>
		public static unsafe bool AreEqual(byte[] src, int srcoffset, byte[] dst, int dstoffset, int len) {
			fixed(byte* pbsrc = src) {
				fixed(byte* pbdst = dst) { 
					return AreEqual(pbsrc + srcoffset, pbdst + dstoffset, len);
				}
			}
		}


		/// <summary>
		/// A length mismatch returns false before any byte is compared; a null array throws from
		/// .Length.
		/// </summary>
		public static unsafe bool AreEqual(byte[] src, byte[] dst) {
			int len;
			if ((len = src.Length) != dst.Length) {
				return false;
			}
			fixed(byte* pbsrc = src) {
				fixed(byte* pbdst = dst) { 
					return AreEqual(pbsrc, pbdst, len);
				}
			}
		}

		/// <summary>
		/// Checks that both arrays hold at least len bytes, then orders them by MemCmp over that
		/// prefix.
		/// </summary>
		public static unsafe int CompareByteArrays(byte[] src, byte[] dst, int len) {
			if (src.Length < len || dst.Length < len)
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			fixed(byte* pbsrc = src) {
				fixed(byte* pbdst = dst) { 
					return MemCmp(pbsrc, pbdst, len);
				}
			}
		}

		/// <summary>
		/// Without a culture, strings compare by UTF-16 code unit value, optionally ignoring case;
		/// with a culture, that culture's rules decide the order.
		/// </summary>
		public static int CompareStrings(string src, string dst, bool CaseInsensitive, CultureInfo Culture) {
			if (null == Culture) {
				if (CaseInsensitive) {
					return System.String.Compare(src, dst, StringComparison.OrdinalIgnoreCase);
				} else {
					return System.String.Compare(src, dst, StringComparison.Ordinal);
				}
			} else {
				return System.String.Compare(src, dst, CaseInsensitive, Culture);
			}

		}
		/// <summary>
		/// Fills from startIndex through the end of the array; a startIndex at or past the length
		/// changes nothing.
		/// </summary>
		public static void MemSet(byte[] src, int startIndex, byte value) {
			for (int i = startIndex; i < src.Length; i++) {
				src[i] = value;
			}
		} 


		/// <summary>
		/// Shifts pKeys[pos..Length-2] right by one, dropping the last element, then writes key at
		/// pos; [a,b,c,d] with pos 1 and key x becomes [a,x,b,c].
		/// </summary>
		public static void InsertIntoArray<T>(T[] pKeys, int pos, T key) {
			for (int i = pKeys.Length - 2; i >= pos; i--) {
				pKeys[i + 1] = pKeys[i];
			}
			pKeys[pos] = key;
		} 

		/// <summary>
		/// arrayLen is the count of used slots after the insert. With [a,b,c,_,_], arrayLen 4 and
		/// pos 1, c moves to slot 3 and b to slot 2, giving [a,x,b,c,_]. A pos beyond arrayLen
		/// throws.
		/// </summary>
		public static void InsertIntoArray<T>(T[] pKeys, int pos, int arrayLen, T key) {
			if (pos > arrayLen) {
				throw new ZentarixInternalException(Text.CannotInsertAboveTheSpecifiedIndex);
			}
			for (int i = arrayLen - 2; i >= pos; i--) {
				pKeys[i + 1] = pKeys[i];
			}
			pKeys[pos] = key;
		} 

		//
		// serialize an array. In order to allow deserialize it one needs to know the type.
		//	byte[] = {{typeCode},{itemeTypeCode}, {arrayTypeCode}, {rank}, {rank*(lbound, ubound)},   {1-dimension array}}
		//  byte[] = {{typeCode},{arrayTypeCode}, {rank}, {rank*(lbound, ubound)}},	      ...
		//	

		//
		//	Multi-Dimensional Arrays.
		//
		public static bool IsSimpleType(Type type) {
			return(Array.IndexOf(SimpleTypes, type) >= 0);
		}
		/// <summary>
		/// Returns at once for an empty array or one whose elements are not arrays; otherwise it
		/// calls itself on each nested array it indexes.
		/// </summary>
		private static void ParseArray(Array arr) {
			int arrayRank = arr.Rank;
			if (0 == arr.Length) {
				return;
			}
			int[] arrayIndicesArray = new int[arrayRank];
			Type type = arr.GetType().GetElementType();
			if (type.IsArray) {
				int[] lowerBoundArr = new int[arrayRank];
				int[] upperBoundArr = new int[arrayRank];
				bool carry = false;
				for (int i =0; i < arrayRank; i++) {
					lowerBoundArr[i] = arr.GetLowerBound(i);
					upperBoundArr[i] = arr.GetUpperBound(i);
				}
				for (int i = 0; i < arr.Length; i++) {
					ParseArray((Array)arr.GetValue(arrayIndicesArray));
					for (int j=0; j<arrayRank; j++) {
						if (arrayIndicesArray[j] == upperBoundArr[j]) {
							arrayIndicesArray[j] = lowerBoundArr[j];
							carry = true;
						} else {
							if (!carry) {
								arrayIndicesArray[j]++;
							} else {
								if (arrayIndicesArray[j] == upperBoundArr[j]) {
									arrayIndicesArray[j] = lowerBoundArr[j];
									carry = true;
								} else {
									arrayIndicesArray[j]++;
									carry = false;
								}
							}
						}
					}

				}
			}
		}

		//
		//	byte[] = {{typeCode},{itemeTypeCode}, {arrayTypeCode}, {rank}, {rank*(lbound, ubound)},   {1-dimension array}}
		//  byte[] = {{typeCode},{arrayTypeCode}, {rank}, {rank*(lbound, ubound)}},	      ...
		//
		public static byte[] ParseSimpleArray(Array array) {
			// Output layout: an 8-byte header with the element's DBTypes code in the high 32 bits
			// and the rank in the low 32 bits, or 0 for a zero-based one-dimensional array. When
			// the rank is nonzero, rank int lower bounds and rank int lengths follow, then the
			// elements packed at typeInfo widths. int[3] gives 8 + 12 = 20 bytes; int[2,3] gives 8
			// + 16 + 24 = 48.
			if (null == array) {
				return null;
			}
			int len = array.Length;
			int rank = array.Rank;
			// Only rank 1 with lower bound 0 gets the compact form; a one-dimensional array
			// starting at another index is written like a multi-dimensional one with rank 1.
			bool isZeroBasedSingleDimensionArray = (1 == rank) && (0 == array.GetLowerBound(0));
			
			int[] lengthArr = new int[rank];

			int[] lowerBoundsArr = new int[rank];			// upper = (lower + length)

			for (int i = 0; i < rank; i++) {
				lowerBoundsArr[i] = array.GetLowerBound(i);
				lengthArr[i] = array.GetLength(i);
			}

			Type elementType = array.GetType().GetElementType();

			// Enum arrays are packed exactly like arrays of their underlying integer type.
			if (elementType.IsEnum) {
				elementType = Enum.GetUnderlyingType(elementType);
			}

			DBTypes itemType = ToDBTypes(elementType);		// ArrayElementType
			// Relies on the DBTypes ordering: String and every code from Object upward are
			// rejected, and unknown CLR types reach this point as Object through ToDBTypes.
			if (((int) itemType) >= (int) DBTypes.Object || DBTypes.String == itemType) {
				throw new ZentarixInternalException(Text.TheMethodAcceptsTheArraysOfElementaryTypesOnly);
			}
			// 8 header bytes plus element width times element count; typeInfo must hold a width
			// for every code that passes the check above.
			int arrsize = 8 + typeInfo[itemType].Size * len;
			if (!isZeroBasedSingleDimensionArray) {
				arrsize += 8 * rank ;	// int[] LowerBounds, LengthArr;						// ( rank * 4 + rank * 4);
			}
			byte[] retArray = new byte[arrsize];

			//
			//			TypeCode + ItemType
			//
			long typeCodes = (((long)(int) itemType) << 32) | ((!isZeroBasedSingleDimensionArray) ? (long)rank : 0L);  
			int retCounter = 0;
			// Written with the long writer, so the header is in native order; on a little-endian
			// machine the rank field is in bytes 0–3 and the type code in bytes 4–7.
			CastToBytes(typeCodes, retArray, 0);
			retCounter += 8;

			//
			//		If Multi dimensional = Rank + LowerBounds + Length
			//
			if (!isZeroBasedSingleDimensionArray) {
				// Lower bounds come before lengths, each taking rank * 4 bytes, which matches the
				// 8 * rank added to arrsize.
				CastToBytes(lowerBoundsArr, retArray, retCounter);
				retCounter += lowerBoundsArr.Length * 4;
				CastToBytes(lengthArr, retArray, retCounter);
				retCounter += lengthArr.Length * 4;
			}
			// The compact case copies the whole element block in one pass; other shapes go element
			// by element in enumeration order, which for multi-dimensional arrays has the last
			// index changing fastest.
			if (isZeroBasedSingleDimensionArray) {
				CopySZArray(array, itemType, len, retArray, retCounter);
			} else {
				CopyNonSZArray(array, itemType, retArray, retCounter);
			}
			return retArray;
		}

		/// <summary>
		/// Each element comes boxed from foreach and is written by StoreArrayItem at the running
		/// position, which moves forward by the type's typeInfo width.
		/// </summary>
		private static void CopyNonSZArray(Array array, DBTypes type, byte[] retArray, int retCounter) {
			int elementSize = typeInfo[type].Size;
			int len = retArray.Length;
			foreach (object item in array) {
				StoreArrayItem(item, type, retArray, retCounter);
				retCounter += elementSize;
				if (retCounter > len) {
					throw new ZentarixInternalException(Text.IndexOutOfRange);
				}
			}
		}

		/// <summary>
		/// Unboxes item to the exact CLR type for the code and writes it with the matching offset
		/// writer; a code not listed, such as String, writes nothing.
		/// </summary>
		private static void StoreArrayItem(Object item, DBTypes type, byte[] retArray, int retCounter) {
			switch (type) {
				case DBTypes.Long:
					CastToBytes((long)item, retArray, retCounter);
					return;
				case DBTypes.Ulong:
					CastToBytes((ulong)item, retArray, retCounter);
					return;
				case DBTypes.Double:
					CastToBytes((double)item, retArray, retCounter);
					return;
				case DBTypes.DateTime:
					CastToBytes((DateTime)item, retArray, retCounter);
					return;
				case DBTypes.Guid:
					CastToBytes((Guid)item, retArray, retCounter);
					return;
				case DBTypes.Int:
					CastToBytes((int)item, retArray, retCounter);
					return;
				case DBTypes.Uint:
					CastToBytes((uint)item, retArray, retCounter);
					return;
				case DBTypes.Float:
					CastToBytes((float)item, retArray, retCounter);
					return;
				case DBTypes.Short:
					CastToBytes((short)item, retArray, retCounter);
					return;
				case DBTypes.Ushort:
					CastToBytes((ushort)item, retArray, retCounter);
					return;
				case DBTypes.Decimal:
					CastToBytes((decimal)item, retArray, retCounter);
					return;
				case DBTypes.Byte:
					CastToBytes((byte)item, retArray, retCounter);
					return;
				case DBTypes.Sbyte:
					CastToBytes((sbyte)item, retArray, retCounter);
					return;
				case DBTypes.Bool:
					CastToBytes((bool)item, retArray, retCounter);
					return;
			}
		}

		/// <summary>
		/// length arrives as an element count and becomes a byte count through the typeInfo width
		/// before the copy, so 5 doubles give 40 bytes. array must be castable to the typed array
		/// named in each case.
		/// </summary>
		private static unsafe void CopySZArray(Array array, DBTypes type, int length, byte[] retArray, int retCounter) {
			if (null == array || retArray.Length < length + retCounter) {
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			}
			length *= typeInfo[type].Size;
			fixed (byte* pretArray = retArray) {
				switch (type) {
					case DBTypes.Long:
						fixed (long* pArray = (long[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Ulong:
						fixed (ulong* pArray = (ulong[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Double:
						fixed (double* pArray = (double[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Guid:
						fixed (Guid* pArray = (Guid[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.DateTime:
						fixed (DateTime* pArray = (DateTime[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Int:
						fixed (int* pArray = (int[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Uint:
						fixed (uint* pArray = (uint[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Float:
						fixed (float* pArray = (float[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Short:
						fixed (short* pArray = (short[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Ushort:
						fixed (ushort* pArray = (ushort[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Decimal:
						fixed (decimal* pArray = (decimal[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Byte:
						fixed (byte* pArray = (byte[])array) {
							MemCopy(pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Sbyte:
						fixed (sbyte* pArray = (sbyte[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
					case DBTypes.Bool:
						fixed (bool* pArray = (bool[])array) {
							MemCopy((byte*)pArray, pretArray + retCounter, length);
						}
						return;
				}
			}
		}

		/// <summary>
		/// Runs lazily: nothing executes until the first MoveNext, and a null array yields an empty
		/// sequence. A header code known to typeInfo means a simple array, which ArrayParser
		/// restores and whose elements are yielded; any other code is treated as a complex array,
		/// and its long uids are yielded instead.
		/// </summary>
		public static IEnumerable ArrayElementsEnumeration(byte[] array) {
			if (null != array) {
				long typeCode = CastToLong(array, 0);
				DBTypes arrayType = (DBTypes)((int)(typeCode >> 32));
				if (typeInfo.ContainsKey(arrayType)) {
					Array simpleArray = ArrayParser.RestoreSimpleArray(array);
					foreach (object item in simpleArray) {
						yield return item;
					}
				} else {
					long[] uids = ArrayParser.ExtractUidsFromComplexArray(array);
					for (int i = 0; i < uids.Length; i++) {
						yield return uids[i];
					}
				}
			}
		} 


		/*
		 + @return the median of a[lo..hi].
		 + <p>
		 + This is an optimized version of
		 + <tt>PrimArrays.sort(Arrays.copyOfRange(a,lo,hi+1))[(lo+hi)/2];</tt>
		 */
		public static double GetMedian(double[] arr, int lo, int hi, int ind) {
			// Quickselect: partitions arr[lo..hi] around arr[lo] by moving a hole between the two
			// ends, then recurses only into the side that holds ind, reordering arr in place. It
			// returns the value that would sit at ind after sorting, so ind must lie within
			// lo..hi; [5,1,4,2,3] with lo 0, hi 4 and ind 2 returns 3.
			int lo0 = lo;
			int hi0 = hi;
			double pivot = arr[lo];
			while (lo < hi) {
				while (hi > lo && (arr[hi] >= pivot)) {
					hi--;
				}
				arr[lo] = arr[hi];
				while (lo < hi && (arr[lo] <= pivot)) {
					lo++;
				}
				arr[hi] = arr[lo];
			}
			arr[lo] = pivot;
			if (ind < lo) {
				return GetMedian(arr, lo0, lo - 1, ind);
			} else if (ind > hi) {
				return GetMedian(arr, hi + 1, hi0, ind);
			} else {
				return arr[ind];
			}
		} 

		//
		// Does not expect the basic types (Ulong... String) - they are not missing, but all these
		// types are represented by fixed sized (=>8) columns so len stays 8 in all these cases and there is no
		// reason to compute the length.
		//
		public static int GetArrayLength(byte[] array) {
			if(null == array)
				return 0;
			// For a simple array the count is (bytes − 8 − 8·rank) / width, with the rank taken
			// from the header's low 32 bits through (int)typeCode; a 48-byte int[2,3] buffer gives
			// (48 − 8 − 16) / 4 = 6. Unknown codes are treated as complex arrays of 8-byte uids
			// starting where ArrayParser reports.
			long typeCode = CastToLong(array, 0);
			DBTypes arrayType = (DBTypes)((int)(typeCode >> 32));
			int length = array.Length;
			int typeSize;
			if(typeInfo.ContainsKey(arrayType)) {
				typeSize = typeInfo[arrayType].Size;
			} else {
				int dataStart = ArrayParser.GetDataPositionInComplexArray(array);
				return (array.Length - dataStart)/8;
			}
			return (array.Length - 8 - 8 * (int)typeCode)/typeSize;
		}
		
		/// <summary>
		/// Reads one element of the given code at counter and returns it boxed; Long and any code
		/// not listed both fall through to an 8-byte long read.
		/// </summary>
		private static ValueType GetValue(byte[] array, int counter, DBTypes type) {
			switch (type) {
				case DBTypes.Ulong:
						return (ValueType)Utils.CastToUlong(array, counter);
				case DBTypes.Double:
					return (ValueType)Utils.CastToDouble(array,counter);
				case DBTypes.DateTime:
					return (ValueType)Utils.CastToDateTime(array, counter);
				case DBTypes.Int:
					return (ValueType)Utils.CastToInt(array, counter);
				case DBTypes.Uint:
					return (ValueType)Utils.CastToUint(array, counter);
				case DBTypes.Float:
					return (ValueType)Utils.CastToFloat(array, counter);
				case DBTypes.Short:
					return (ValueType)Utils.CastToShort(array, counter);
				case DBTypes.Ushort:
					return (ValueType)Utils.CastToUshort(array, counter);
				case DBTypes.Decimal:
					return (ValueType)Utils.CastToDecimal(array, counter);
				case DBTypes.Byte:
					return (ValueType)Utils.CastToByte(array, counter);
				case DBTypes.Sbyte:
					return (ValueType)Utils.CastToSbyte(array, counter);
				case DBTypes.Bool:
					return (ValueType)Utils.CastToBool(array, counter);
				case DBTypes.Guid:
					return (ValueType)Utils.CastToGuid(array, counter);
				case DBTypes.Long:
				default:
					return (ValueType)Utils.CastToLong(array, counter);
			}
		}

		/// <summary>
		/// Null on either side returns false, even when both are null.
		/// </summary>
		internal static bool AreEqual(int[] a, int[] b) {
			if (null == a || null == b || a.Length != b.Length) {
				return false;
			}
			int len = a.Length;
			for (int i = 0; i < len; i++) {
				if (a[i] != b[i]) {
					return false;
				}
			}
			return true;
		} 

		internal static bool AreEqual(Array a, Array b) {
			//
			// Checking only a---b is not enough, for example: double[][] a and double[,] b are element-wise subsets of each other.
			// but they are needs to be distinguished for obvious reasons.
			//
			if(null == a || null == b || a.Rank != b.Rank || a.Length != b.Length) {
				return false;
			}
			for (int i = 0; i < a.Rank; i ++) {
				if (a.GetUpperBound(i) != b.GetUpperBound(i) || a.GetLowerBound(i) != b.GetLowerBound(i)) {
					return false;
				}
			}
			// Once the shapes match, b's enumerator is stepped alongside a's foreach in the same
			// element order. object.Equals compares boxed values by value and nested arrays by
			// reference.
			IEnumerator enumb = b.GetEnumerator();
			foreach(object itema in a) {
				if(!enumb.MoveNext())
						return false;
					if(!Equals(itema, enumb.Current))
						return false;
				}
			return true;
		} 


		/// <summary>
		/// An odometer step with the last index changing fastest, matching the order in which
		/// arrays enumerate. The rightmost position below its upper bound is incremented and every
		/// position after it is reset. With bounds 0..1 and 0..2, [0,2] becomes [1,0], and [1,2]
		/// wraps to [0,0].
		/// </summary>
		internal static void IncrementVector(int[] vector, int[] lowerBounds, int[] upperBounds) {
			int len = vector.Length;
			for (int i = (len -1); i >= 0; i --) {
				if (vector[i] != upperBounds[i]) {
					vector[i] ++;
					return;
				} else {
					vector[i] = lowerBounds[i];
				}
			}
		} 

		/// <summary>
		/// Reverse of CopySZArray: copies from inArray at counter into the typed array's storage,
		/// with length passed to MemCopy as the byte count; codes not listed copy nothing.
		/// </summary>
		private static unsafe void CopySZArrayBack(byte[] inArray, int counter, Array array, DBTypes type, int length) {
			if (null == inArray || null == array || array.Length < length) {
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			}
			fixed(byte* pInArray = inArray) {
				switch (type) {
					case DBTypes.Long:
						fixed (long* pArray = (long[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Ulong:
						fixed (ulong* pArray = (ulong[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Double:
						fixed (double* pArray = (double[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.DateTime:
						fixed (DateTime* pArray = (DateTime[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Int:
						fixed (int* pArray = (int[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Uint:
						fixed (uint* pArray = (uint[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Float:
						fixed (float* pArray = (float[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Short:
						fixed (short* pArray = (short[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Ushort:
						fixed (ushort* pArray = (ushort[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Decimal:
						fixed (decimal* pArray = (decimal[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Byte:
						fixed (byte* pArray = (byte[])array) {
							MemCopy(pInArray + counter, pArray, length);
						}
						return;
					case DBTypes.Sbyte:
						fixed (sbyte* pArray = (sbyte[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Bool:
						fixed (bool* pArray = (bool[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
					case DBTypes.Guid:
						fixed (Guid* pArray = (Guid[])array) {
							MemCopy(pInArray + counter, (byte*)pArray, length);
						}
						return;
				}
			}
		}

		/// <summary>
		/// Reads the array as UTF-16 code units, dropping an odd final byte so 7 bytes give 3
		/// chars, then trims trailing NUL characters so zero-padded fixed-width fields come back at
		/// their natural length.
		/// </summary>
		public static string ToString2(byte[] array) {
			int len = array.Length;
			len >>= 1;
			char[] carr = new char [len];
			BlockCopy(array, 0, carr, 0, len << 1);
			string str = new string(carr);
			char[] t = new char[1] {'\0'};
			return str.TrimEnd(t);
			
		}

		/// <summary>
		/// Taking &amp;src[srcOffset] and &amp;dst[dstOffset] pins both arrays and range-checks
		/// each starting index, so an empty or 1-byte input to ToString2, which leaves dst empty,
		/// throws IndexOutOfRangeException here.
		/// </summary>
		private static unsafe void BlockCopy(byte[] src, int srcOffset, char[] dst, int dstOffset, int lenBytes) {
			if(null == src || null == dst || dst.Length < lenBytes) {
				throw new ZentarixInternalException(Text.IndexOutOfRange);
			}
			fixed (byte* psrc = &src[srcOffset])
			fixed (char* pdst = &dst[dstOffset])
					MemCopy(psrc, (byte*)pdst, lenBytes);
		} 
	
		/// <summary>
		/// Enumerates input once into a List, then copies it into a right-sized array.
		/// </summary>
		public static T[] ToArray<T>(IEnumerable<T> input) {
			return new List<T>(input).ToArray();
		} 

		public static bool InternalParse(string str, int offset, int len, out int result) {
			unsafe {
				fixed(char* pdigit = str)
					return InternalParse(pdigit + offset, len, out result);
			}
		} 

		public static bool InternalParse(string str, int offset, out int result) {
			unsafe {
				fixed(char* pdigit = str)
					return InternalParse(pdigit + offset, out result);
			}
		} 

		/// <summary>
		/// Takes an optional leading '-', then decimal digits, computing ((r&lt;&lt;2)+r)&lt;&lt;1
		/// = 10r before adding each digit, so "123" builds 1, 12, 123. It stops at the first
		/// non-digit or when len runs out, and reports success only when it stopped on a '\0'. For
		/// "12345" with len 3, result holds 123 but the call returns false because it stopped on
		/// '4'.
		/// </summary>
		private static unsafe bool InternalParse(char* digit, int len, out int result) {
			result = 0;
			bool positive = true;
			if (*digit == '-') {
				digit++;
				positive = false;
			}
			while(*digit >= (char)0x30 &&								// '0'
				*digit <= ((char)0x39) &&								// '9'
				len-- > 0) {
				result = (((result << 2) + result) << 1) + (*digit - '0');
				digit++;
			}
			if(!positive)
				result = -result;
			if(*digit != (char)0)
				return false;
			return true;
		} 

		/// <summary>
		/// Digits only, with no sign and no length limit; a pointer already at '\0' succeeds with
		/// 0.
		/// </summary>
		private static unsafe bool InternalParse(char* digit, out int result) {
			result = 0;
			while(*digit >= ((char)0x30) &&					// '0'
				*digit <= ((char)0x39)){					// '9'
				result = (((result << 2) + result) << 1) + (*digit - '0');
				digit++;
			}
			if(*digit != (char)0)
				return false;
			return true;
		} 

		public static string LikeToRegExPattern(string patternLike) {
			int posFirst = patternLike.IndexOf("%"); 
			int posLast = patternLike.LastIndexOf("%");
			// we don't need patternLike().*| at the end
			if (posLast == (patternLike.Length - 1))
				posLast = -1;

			int index = 0;
			StringBuilder retPattern = new StringBuilder();
			// A pattern starting with % is left unanchored at the front, so the match may begin
			// anywhere.
			if(posFirst != 0)
				retPattern.Append("^(");		// ^()$ => patternLike()%, ^pattern():$ => %patternLike():%();
												
			foreach(char c in patternLike.ToCharArray()) {
				if (index > 0 && posFirst == index) {
					retPattern.Append(")");
				}
				switch (c) {
					case '%':
						retPattern.Append(".*");
						break;
					case '_':
						retPattern.Append(".");
						break;
					default:
						retPattern.Append(string.Format("\\u{0:X4}", (int) c ));
						break;
				}
				if (index == posLast) {
					retPattern.Append("(");
				}
				// Moved the pointer.
				index ++;
			}
			// Closes and anchors the trailing group when a % sits before the end, or when the
			// pattern has no % at all and the whole string must match.
			if (posLast >= 0 || posFirst < 0) {
				retPattern.Append(")$");
			}
			return retPattern.ToString();
		} 

		public static string ToUtf(string str) {
			StringBuilder retPattern = new StringBuilder();
			foreach(char c in str.ToCharArray()) {
				retPattern.Append(string.Format("\\u{0:X4}", (int) c ));
			}
			return retPattern.ToString();
		}

		//
		//	Creating a static member variable to store all the map for DBType with Key. 
		//

		internal static Dictionary<string, DBTypes> typeMap = new Dictionary<string, DBTypes>();
		/// <summary>
		/// typeMap is keyed by CLR full names such as System.Int32; typeInfo gives each DBTypes
		/// code its width in packed arrays. The static constructor fills both once.
		/// </summary>
		internal static Dictionary<DBTypes, DataTypeInfo> typeInfo = new Dictionary<DBTypes, DataTypeInfo>();

		/// <summary>
		/// Dictionary.Add throws on a duplicate key, so each CLR type and each code is registered
		/// exactly once. Field initializers such as SimpleTypes, EmptyPattern and extraBrackets run
		/// before this body.
		/// </summary>
		static Utils() {
			//
			// frequently used
			//
			typeMap.Add(typeof(long).FullName, DBTypes.Long);
			typeMap.Add(typeof(ulong).FullName, DBTypes.Ulong);
			typeMap.Add(typeof(double).FullName, DBTypes.Double);
			typeMap.Add(typeof(DateTime).FullName, DBTypes.DateTime);
			typeMap.Add(typeof(Guid).FullName, DBTypes.Guid);
			typeMap.Add(typeof(int).FullName, DBTypes.Int);
			typeMap.Add(typeof(uint).FullName, DBTypes.Uint);
			typeMap.Add(typeof(float).FullName, DBTypes.Float);
			typeMap.Add(typeof(short).FullName, DBTypes.Short);
			typeMap.Add(typeof(ushort).FullName, DBTypes.Ushort);
			typeMap.Add(typeof(decimal).FullName, DBTypes.Decimal);
			typeMap.Add(typeof(byte).FullName, DBTypes.Byte);
			typeMap.Add(typeof(sbyte).FullName, DBTypes.Sbyte);
			typeMap.Add(typeof(bool).FullName, DBTypes.Bool);
			typeMap.Add(typeof(string).FullName, DBTypes.String);
			typeMap.Add(typeof(object).FullName, DBTypes.Object);

			//
			typeInfo.Add(DBTypes.Bool, new DataTypeInfo(typeof(bool), 1));
			typeInfo.Add(DBTypes.Byte, new DataTypeInfo(typeof(byte), 1));
			typeInfo.Add(DBTypes.DateTime, new DataTypeInfo(typeof(DateTime), 8));
			typeInfo.Add(DBTypes.Guid, new DataTypeInfo(typeof(Guid), 16));
			typeInfo.Add(DBTypes.Decimal, new DataTypeInfo(typeof(decimal), 16));
			typeInfo.Add(DBTypes.Double, new DataTypeInfo(typeof(double), 8));
			typeInfo.Add(DBTypes.Float, new DataTypeInfo(typeof(float), 4));
			typeInfo.Add(DBTypes.Int, new DataTypeInfo(typeof(int), 4));
			typeInfo.Add(DBTypes.Long, new DataTypeInfo(typeof(long), 8));
			typeInfo.Add(DBTypes.Object, new DataTypeInfo(typeof(object), 0));
			typeInfo.Add(DBTypes.Sbyte, new DataTypeInfo(typeof(sbyte), 1));
			typeInfo.Add(DBTypes.Short, new DataTypeInfo(typeof(short), 2));
			typeInfo.Add(DBTypes.String, new DataTypeInfo(typeof(string), 0));
			typeInfo.Add(DBTypes.Uint, new DataTypeInfo(typeof(uint), 4));
			typeInfo.Add(DBTypes.Ulong, new DataTypeInfo(typeof(ulong), 8));
			typeInfo.Add(DBTypes.Ushort, new DataTypeInfo(typeof(ushort), 2));
		}	

		/// <summary>
		/// An equality test, not an ordering: null inputs, even both null, or different lengths
		/// return false; otherwise it returns true only when MemCmp finds every byte equal.
		/// </summary>
		public static unsafe bool MemCmp(byte[] src, byte[] dst) {
			if (null == src || null == dst) {
				return false;
			}
			if (src.Length != dst.Length) {
				return false;
			} else {
				fixed (byte* pdst = dst) fixed (byte* psrc = src) {
						return (0 == MemCmp(psrc, pdst, src.Length));
					}
			}
		} 

		//
		//	Generic type name translation
		//
		internal static string DecorateGenericTypeName(string simpleName) {
			// Converts a C#-style generic name into reflection's form: "A<B,C>" becomes
			// "A`2[B,C]", and the open form "List<>" becomes "List`1".
			string fullName = string.Empty;
			int pos = 0;
			TranslateGenericName(simpleName, ref pos, ref fullName);
			return fullName;
		} 

		/// <summary>
		/// Walks input from pos, copying characters and rewriting angle-bracket argument lists. At
		/// '&gt;' it records the position in pos and returns the number of comma-separated
		/// arguments it saw. Only the outermost call reaches the end of the input, runs the cleanup
		/// below and returns -1.
		/// </summary>
		public static int TranslateGenericName(string input, ref int pos, ref string output) {
			int argumentCount = 1;
			for (int i = pos; i < input.Length; i++) {
				if ('<' == input[i]) {
					// index points just past the backtick about to be appended, which is where the
					// argument count is inserted once the nested call returns.
					int index = output.Length + 1;
					output = string.Format("{0}`<", output);
					i++;
					// The nested call starts after '<', moves i to the matching '>' through ref
					// and returns the argument count, so "A<B,C>" reads "A`<B,C>" and then becomes
					// "A`2<B,C>".
					int ret = TranslateGenericName(input, ref i, ref output);
					output = output.Insert(index, ret.ToString());
				} else if ('>' == input[i]) {
					output = string.Format("{0}>", output);
					pos = i;
					return argumentCount;
				} else if (',' == input[i]) {
					argumentCount ++;
					output = string.Format("{0},",output);
				} else {
					output = string.Format("{0}{1}",output,input[i]);
				}
			}
			// Removes empty argument lists of open generics, so "Dictionary`2<,>" becomes
			// "Dictionary`2", and then turns the remaining angle brackets into square ones.
			output = EmptyPattern.Replace(output, delegate(Match emptyPattern) {
				return string.Empty;
			});
			output = output.Replace('<', '[');
			output = output.Replace('>', ']');
			return -1;
		} 

		public static Type GetType(string typeName) {
			string typeFullName = DecorateGenericTypeName(typeName);
			//----------------------------------------------------------
			//
			Assembly[] assemblyArray = AppDomain.CurrentDomain.GetAssemblies();
			Type type = null;
			for(int i = 0; i < assemblyArray.Length; ++i) {
				if(null != (type = assemblyArray[i].GetType(typeFullName)))
					break;
			}
			// GetFullName names a nested class four.five: on a miss, the last '.' is tried as '+'
			int dot = typeFullName.LastIndexOf('.');
			// Each miss turns the rightmost remaining '.' into '+' and recurses, so A.B.C is tried
			// as A.B+C and then A+B+C before null is returned.
			if (type == null && dot > 0)
				return GetType(typeFullName.Substring(0, dot) + "+" + typeFullName.Substring(dot + 1));
			return type;
			//
			//	
			//----------------------------------------------------------
		} 

		public static DBTypes ToDBTypes(Type type) {
			// Looks the type up by FullName, so array types, generic types and any type not
			// registered in typeMap fall back to the Object code.
			return ToDBTypes(type.FullName);
		}

		public static DBTypes ToDBTypes(string typeName) {
			DBTypes type;
			// Names missing from typeMap fall back to the entry for ObjectTypeName, which as
			// initialised is DBTypes.Object.
			if (typeMap.TryGetValue(typeName, out type)) {
				return type;
			} else {
				return typeMap[ObjectTypeName];
			}
		}

		public static DBTypes ToDBTypes(long value) {
			// Values from 0 up to but excluding the Object code map straight onto DBTypes;
			// negative values and anything from Object upward become Object.
			if (value >= (long) DBTypes.Object || value < 0) {
				return DBTypes.Object;
			}
			return (DBTypes)(int) value;
		} 

		internal static readonly byte[] SystemPK = 
			new byte[8] {0xB7,0x7A,0x5C,0x56,0x19,0x34,0xE0,0x89};

		internal static readonly byte[] SystemExtPK = 
			new byte[8] {0xB0,0x3F,0x5F,0x7F,0x11,0xD5,0x0A,0x3A};

		/// <summary>
		/// IsSimpleType searches this list; Guid, char and string are not in it.
		/// </summary>
		public static readonly Type[] SimpleTypes = 
			new Type[] {typeof(long), typeof(ulong), typeof(double), typeof(int), typeof(uint), typeof(float), 
						typeof(short), typeof(ushort), typeof(decimal), typeof(byte), typeof(sbyte), 
						typeof(bool), typeof(DateTime)};

		public static string ObjectTypeName = "System.Object";
		//----------------------------------------------------------
		//
		#region helper methods

		private static Regex EmptyPattern = new Regex(@"(\<,*\>)", RegexOptions.Compiled);

		/// <summary>
		/// Strips parentheses that wrap the whole string, with optional surrounding whitespace,
		/// repeating while the regex still matches, so "((a))" becomes "(a)" and then "a". The
		/// evaluator sets more on each match so the loop runs once more, and it is created only
		/// once and reused.
		/// </summary>
		internal static string RemoveExtraBrack(string str)
		{
			MatchEvaluator evaluator = null;bool more = true;while (more)
			{	more = false;str = extraBrackets.Replace(str, 
				evaluator ?? (evaluator = (Match m) => {
					more = true;
					return m.Groups["arg"].Value;
				}));
			}
			return str;
		}

		static Regex extraBrackets = new Regex(@"^(\s+)?\((?<arg>.+)\)(\s+)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// These widths differ from typeInfo's: Short, Ushort, Byte and Sbyte report 4 here, and
		/// unlisted codes such as String and Object report 8.
		/// </summary>
		internal static int GetSize(DBTypes type) {
			switch(type) {
				case DBTypes.Long:
					return 8;
				case DBTypes.Ulong:
					return 8;
				case DBTypes.Double:
					return 8;
				case DBTypes.Int:
					return 4;
				case DBTypes.Uint:
					return 4;
				case DBTypes.Float:
					return 4;
				case DBTypes.Short:
					return 4;
				case DBTypes.Ushort:
					return 4;
				case DBTypes.Decimal:
					return 16;
				case DBTypes.Guid:
					return 16;
				case DBTypes.Byte:
					return 4;
				case DBTypes.Sbyte:
					return 4;
				case DBTypes.Bool:
					return 1;
				case DBTypes.DateTime:
					return 8;
				default:
					return 8;
			}
		}

		/// <summary>
		/// Returns the C# keyword for the basic codes and "DateTime" or "Guid" for the two structs;
		/// Object and any unlisted code return "long".
		/// </summary>
		internal static string GetTypeName(DBTypes type) {
			switch(type) {
				//
				//	Basic
				//
				case DBTypes.Long:
					return "long";
				case DBTypes.Ulong:
					return "ulong";
				case DBTypes.Double:
					return "double";
				case DBTypes.Int:
					return "int";
				case DBTypes.Uint:
					return "uint";
				case DBTypes.Float:
					return "float";
				case DBTypes.Short:
					return "short";
				case DBTypes.Ushort:
					return "ushort";
				case DBTypes.Decimal:
					return "decimal";
				case DBTypes.Byte:
					return "byte";
				case DBTypes.Sbyte:
					return "sbyte";
				case DBTypes.Bool:
					return "bool";
				case DBTypes.DateTime:
					return "DateTime";
				case DBTypes.Guid:
					return "Guid";
				case DBTypes.String:
					return "string";
				default:
					return "long";
			}
		}

		internal static bool IsDelegateType(this Type type)
		{
			// True for Delegate itself and for every delegate type, since all derive from it.
			return typeof(Delegate).IsAssignableFrom(type);
		}


		internal static bool IsTypeType(this System.Type type)
		{
			// True when the type is System.Type or derives from it, that is, when its instances
			// are type objects.
			return typeof(System.Type).IsAssignableFrom(type);
		}

		// helpers:
		public static string Reverse(this string original)
		{
			// reverse a string
			var count = original.Length;

			// Reverses UTF-16 code units one at a time, so a surrogate pair comes out with its
			// halves swapped.
			var sb = new StringBuilder(count);
			for (int i = count - 1; i >= 0; --i)
				sb.Append(original[i]);
			return sb.ToString();
		}

		public static string GetHashedString(this string originalString, int maxLength)
		{
			// The last 32 characters are reserved for two hash values formatted as 16 hex digits
			// each, so a maxLength of 32 or less throws.
			int safeLimit = maxLength - 32;
			if (safeLimit <= 0)
				throw new ArgumentOutOfRangeException("maxLength", 
					string.Format("Length should be greater than {0}", 32));
			// Longer strings keep their first maxLength − 32 chars and gain hashes of the UTF-16
			// bytes of the string and of its reverse; with maxLength 100, a 90-char input keeps 68
			// chars. Shorter strings come back unchanged.
			if (originalString.Length > safeLimit)
				return string.Format(
					"{0}{1:X16}{2:X16}",
					originalString.Substring(0, safeLimit),
					Murmur2Hash64.MurmurHash64B(Utils.CastToBytes(originalString)),
					Murmur2Hash64.MurmurHash64B(Utils.CastToBytes(originalString.Reverse())));
			return originalString;

		}


		static string GetShortNameForGeneric(Type genType, bool getShortestName)
		{
			// Name holds only the innermost nested part, while FullName holds the namespace and
			// every outer class joined by '+'.
			var genName = getShortestName ? genType.Name : genType.FullName;
			var genParts = genName.Split('+');
			string ret = string.Empty;
			// The short form keeps only the last part without its arity, while the full form
			// rejoins every part with '+', so "N.Outer+Inner`1" becomes "N.Outer+Inner".
			if (getShortestName)
			{
				var i = genParts.Length - 1;
				ret = GetGenericTypeName(genParts[i]);
			}
			else
				for (int i = 0; i < genParts.Length; i++)
				{
					if (i == 0)
						ret = GetGenericTypeName(genParts[i]);
					else
						ret = ret + "+" + GetGenericTypeName(genParts[i]);
				}
			return ret;
		}
		static string GetGenericTypeName(string genericTypeName)
		{
			// Cuts at the first backtick, so "List`1" becomes "List"; a name with no backtick, or
			// one starting with it, is returned whole.
			int index = genericTypeName.IndexOf('`');
			// if found
			if (index > 0)
				// this string only has qty of parameters
				return genericTypeName.Substring(0, index);
			return genericTypeName;
		}

		internal static string GetFullName(Type type)
		{
			// Dictionary<string,List<int>> becomes
			// System.Collections.Generic.Dictionary<System.String,System.Collections.Generic.List<System.Int32>>,
			// the angle-bracket form that DecorateGenericTypeName accepts.
			var value = type.IsGenericType ? GetShortName(type, false) : type.FullName;
			// on DB side, child classes are called four.five
			return value.Replace('+', '.');
		}

		internal static string GetShortName(Type type)
		{
			return GetShortName(type, true);
		}

		/// <summary>
		/// Builds Name&lt;Arg1,Arg2&gt; recursively, taking the generic definition's name without
		/// its arity and spelling each argument the same way; a non-generic type yields its Name or
		/// FullName depending on getShortestName.
		/// </summary>
		internal static string GetShortName(Type type, bool getShortestName)
		{
			if (type.IsGenericType)
			{
				var oriType = type.GetGenericTypeDefinition();
				var genTypes = type.GetGenericArguments();
				var builder = new StringBuilder();
				for (var i = 0; i < genTypes.Length; i++)
				{
					if (builder.Length == 0)
						builder.Append(GetShortName(genTypes[i], getShortestName));
					else
						builder.Append("," + GetShortName(genTypes[i], getShortestName));
				}
				// With getShortestName, Dictionary<string,List<int>> comes out as
				// Dictionary<String,List<Int32>>.
				return string.Format("{0}<{1}>", GetShortNameForGeneric(oriType, getShortestName), builder.ToString());
			}
			if (!getShortestName)
				return type.FullName;
			return type.Name;
		}


		#endregion
	}

	
}
