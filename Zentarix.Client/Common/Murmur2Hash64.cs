/*
 * Hashes a byte array to 64 bits with two 32-bit multiply-and-xor lanes over 4-byte words, then
 * joins them: h1 becomes the high half and h2 the low half.
 */
namespace Zentarix.Common
{
	/// <summary>
	/// MurmurHash64 2
	/// This version does reads 4 bytes at a time. It is significantly faster
	/// than alternative 64 bit algorithms for both 32 and 64 bit clients.
	/// </summary>
	internal static class Murmur2Hash64
	{
		/// <summary>
		/// Default seed used by the single-argument overload.
		/// </summary>
		private static uint murmurSeed = 0xC58F1A7B;
		internal static ulong MurmurHash64B(byte[] key)
		{
			return MurmurHash64B(key, murmurSeed);
		}

		internal static unsafe ulong MurmurHash64B(byte[] key, uint seed)
		{
			const uint m = 0x5bd1e995;
			const int r = 24;

			uint length = (uint)key.Length;
			// Folding the length into the starting state makes keys of different lengths start
			// differently.
			uint h1 = seed ^ length;
			uint h2 = 0;
			int i = 0;


			fixed (byte* pKey = key)
			{
				uint* data = (uint*)pKey;

				// Each pass takes two words, the first mixed into h1 and the second into h2.
				while (length >= 8)
				{
					uint k1 = data[i++];
					k1 *= m;
					k1 ^= k1 >> r;
					k1 *= m;
					h1 *= m;
					h1 ^= k1;
					length -= 4;

					uint k2 = data[i++];
					k2 *= m;
					k2 ^= k2 >> r;
					k2 *= m;
					h2 *= m;
					h2 ^= k2;
					length -= 4;
				}

				if (length >= 4)
				{
					uint k1 = data[i++];
					k1 *= m;
					k1 ^= k1 >> r;
					k1 *= m;
					h1 *= m;
					h1 ^= k1;
					length -= 4;
				}
				// Cases fall through from 3 down to 1, so each lower case runs too.
				switch (length)
				{
					case 3:
						h2 ^= (uint)((byte*)data)[2] << 16;
						goto case 2;
					case 2:
						h2 ^= (uint)((byte*)data)[1] << 8;
						goto case 1;
					case 1:
						h2 ^= (uint)((byte*)data)[0];
						h2 *= m;
						break;
				}
			}

			// These final rounds cross-mix the two halves so every input bit affects both.
			h1 ^= h2 >> 18;
			h1 *= m;
			h2 ^= h1 >> 22;
			h2 *= m;
			h1 ^= h2 >> 17;
			h1 *= m;
			h2 ^= h1 >> 19;
			h2 *= m;

			ulong h = h1;

			h = (h << 32) | h2;

			return h;
		}
	}
}
