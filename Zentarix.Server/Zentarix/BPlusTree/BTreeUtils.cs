/*
 * Provides static helpers over arrays of long ids. Sorted inputs are searched by binary search and
 * combined by linear two-pointer merges, while unsorted inputs are combined by nested linear
 * scans. The union of many sorted arrays uses one of two paths, chosen by comparing the average
 * input length with the number of inputs: concatenate, sort and dedupe, or a cursor merge. Insert
 * and remove shift elements in place with Buffer.BlockCopy, ArrayCopy copies through
 * Utils.MemCopy, and SortIt is an in-place quicksort.
 */
using System;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.Client;

namespace Zentarix.BPlusTree
{
    internal class BTreeUtils
    {
        /// <summary>
        /// Page number that stands for "no page" in every node link and in the tree root.
        /// </summary>
        public const long NullPage = -1;

        /// <summary>
        /// Searches the sorted keys from start to start + count. Returns the index when found;
        /// otherwise the negated insertion point, with int.MinValue standing for insertion point 0.
        /// </summary>
        public static int BinarySearch(long[] keys, long key, int start, int count)
        {
            int lo = start;
            int hi = start + count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (keys[mid] == key)
                {
                    return mid;
                }
                if (keys[mid] < key)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            // When the loop ends, lo is the first index in the range whose key is greater than the
            // sought key, so it is the insertion point. Negating 0 would give 0 and read as a hit
            // at index 0, so int.MinValue is returned instead. Example: keys {10,20,30}, key 25,
            // start 0, count 3. Mid 1 moves lo to 2, mid 2 moves hi to 1, and -2 is returned. An
            // empty range returns -start.
            return lo == 0 ? int.MinValue : -lo;
        }

        /// <summary>
        /// Ids present in both sorted arrays, in ascending order.
        /// </summary>
        public static long[] Intersection(long[] a, long[] b)
        {
            System.Collections.Generic.List<long> ret = new System.Collections.Generic.List<long>(Math.Min(a.Length, b.Length));
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (a[i] < b[j])
                {
                    i++;
                }
                else if (a[i] > b[j])
                {
                    j++;
                }
                else
                {
                    // On equal heads one copy is kept and both cursors move. An id repeated n
                    // times in a and m times in b therefore appears min(n, m) times.
                    ret.Add(a[i]);
                    i++;
                    j++;
                }
            }
            return ret.Count == 0 ? EmptyArray : ret.ToArray();
        }

        /// <summary>
        /// Ids of the sorted array a that are not in the sorted array b, in ascending order.
        /// </summary>
        public static long[] Minus(long[] a, long[] b)
        {
            System.Collections.Generic.List<long> ret = new System.Collections.Generic.List<long>(a.Length);
            int j = 0;
            for (int i = 0; i < a.Length; i++)
            {
                // j only moves forward, so the pass costs O(a.Length + b.Length). j stops at the
                // first b value not below a[i] and is not advanced past a match, so every copy of
                // a matched id in a is dropped. Example: a {1,3,5}, b {3,4} gives {1,5}.
                while (j < b.Length && b[j] < a[i])
                {
                    j++;
                }
                if (j == b.Length || b[j] != a[i])
                {
                    ret.Add(a[i]);
                }
            }
            return ret.Count == 0 ? EmptyArray : ret.ToArray();
        }

        /// <summary>
        /// Merges two sorted arrays into one ascending array; an id in both is kept once.
        /// </summary>
        public static long[] Union(long[] a, long[] b)
        {
            System.Collections.Generic.List<long> ret = new System.Collections.Generic.List<long>(a.Length + b.Length);
            int i = 0, j = 0;
            while (i < a.Length || j < b.Length)
            {
                // The first branch takes from a when b is exhausted (the loop condition then
                // guarantees a has items) or a's head is smaller. The second branch takes from b
                // in the mirror case. The last branch sees equal heads and writes one copy.
                // Example: {1,3} and {3,4} give {1,3,4}.
                if (j == b.Length || (i < a.Length && a[i] < b[j]))
                {
                    ret.Add(a[i++]);
                }
                else if (i == a.Length || b[j] < a[i])
                {
                    ret.Add(b[j++]);
                }
                else
                {
                    ret.Add(a[i]);
                    i++;
                    j++;
                }
            }
            return ret.Count == 0 ? EmptyArray : ret.ToArray();
        }

        /// <summary>
        /// Nested loops: O(lA*lB). Each element of a that is found in b is added once, so the result
        /// is never longer than a.
        /// </summary>
        public static unsafe long[] IntersectionUnsorted(long[] a, long[] b)
        {
            if (a == null || b == null || a.Length == 0 || b.Length == 0)
            {
                return EmptyArray;
            }
            int lA = a.Length;
            int lB = b.Length;

            // Matches keep the order of a, and an id repeated in a is added once per repeat.
            long[] c2 = new long[Math.Max(lA, lB)];

            int iA, i;
            int cLen = 0;
            fixed (long* pA = a, pB = b, pC = c2)
            {
                for (iA = 0; iA < lA; iA++)
                {
                    for (i = 0; i < lB; i++)
                    {
                        if (pA[iA] == pB[i])
                        {
                            pC[cLen] = pA[iA];
                            cLen++;
                            break;
                        }
                    }
                }
            }
            if (cLen == 0)
            {
                return EmptyArray;
            }
            long[] ret = new long[cLen];
            ArrayCopy(c2, ret, cLen);
            return ret;
        }

        /// <summary>
        /// Concatenates every input, sorts the result with Array.Sort and keeps each value once.
        /// totalLength sizes the list and, when zero, makes the method return Utils.EmptyLongArray,
        /// so it must equal the sum of the input lengths.
        /// </summary>
        internal static long[] UnionViaSort(long[][] array, int totalLength)
        {
            System.Collections.Generic.List<long> id_list = new System.Collections.Generic.List<long>(totalLength);

            //concatenate all arrays: (CAT)
            for (int i = 0; i < array.Length; i++)
            {
                id_list.AddRange(array[i]);
            }

            if (totalLength == 0)
            {
                return Utils.EmptyLongArray;
            }

            long[] long_array = id_list.ToArray();

            //Sort(SORT):
            System.Array.Sort<long>(long_array);

            //remove duplicates (UNIQ)
            System.Collections.Generic.List<long> cleaned_ids = new System.Collections.Generic.List<long>(long_array.Length);

            // Ids are taken to be non-negative. -1 lets the first sorted id through, and after
            // that a value is kept only when it exceeds the last kept one, which drops the repeats
            // the sort placed side by side.
            long last_id = -1; //item that cannot have a value.
            for (int c2 = 0; c2 < long_array.Length; c2++)
            {
                if (last_id < long_array[c2])
                {
                    cleaned_ids.Add(long_array[c2]);
                    last_id = long_array[c2];
                }
            }

            return cleaned_ids.ToArray();
        }

        /// <summary>
        /// Merges sorted inputs with one cursor per input in index_array. Each round scans every
        /// head, skips heads equal to the last emitted id, picks the smallest remaining head and
        /// advances only that cursor, so each output id costs one scan over all inputs.
        /// </summary>
        internal static long[] UnionViaJoin(long[][] array, int totalLength)
        {
            int[] index_array = new int[array.Length];

            //At the worst cases this is longer
            long[] cleaned_ids = new long[totalLength];

            int cleaned_count = 0;
            long last_id = 0; //item that cannot have a value.
            // first marks the round with no previous output. In that round no head is skipped and
            // cleaned_ids is never read at index -1.
            bool first = true;

            long current_id;
            int current_pos_on_segment;
            long is_id;
            // The loop runs while another_round is false. Each round sets it to true, and any
            // input still offering a head clears it, so the loop ends after a round in which every
            // input is exhausted.
            bool another_round = false;
            while (!another_round)
            {
                // long.MaxValue seeds the search for the minimum and also marks exhausted heads,
                // which therefore never win.
                current_id = long.MaxValue;
                current_pos_on_segment = -1;
                another_round = true;

                for (int i = 0; i < array.Length; i++)
                {
                    if (index_array[i] < array[i].Length)
                    {
                        is_id = array[i][index_array[i]];
                        // A head equal to the last output value is a duplicate and the cursor
                        // moves past every copy of it; at the end of an input, MaxValue keeps it
                        // from being picked.
                        while (first == false && is_id == last_id)
                        {
                            if (++index_array[i] >= array[i].Length)
                            {
                                is_id = long.MaxValue;
                            }
                            else
                            {
                                another_round = false;
                                is_id = array[i][index_array[i]];
                            }
                        }
                        if (is_id != long.MaxValue)
                        {
                            another_round = false;
                        }

                        if (is_id < current_id)
                        {
                            //U2: we are already in the unique list
                            if (first || is_id > cleaned_ids[cleaned_count - 1])
                            {
                                current_id = is_id;
                                current_pos_on_segment = i;
                            }
                        }
                    }
                }

                first = false;

                if (current_pos_on_segment != -1)
                {
                    // Example with {1,3} and {3,4}. Round 1 emits 1. Round 2 sees heads 3 and 3,
                    // takes the first and emits 3. Round 3 skips the second input's 3 and emits 4.
                    // Round 4 finds both inputs exhausted, giving {1,3,4}.
                    cleaned_ids[cleaned_count++] = current_id;
                    index_array[current_pos_on_segment]++;

                    last_id = current_id;
                }
            }

            long[] ret = new long[cleaned_count];
            ArrayCopy(cleaned_ids, ret, cleaned_count);
            return ret;
        }

        public static long[] Union(long[][] array)
        {
            if (array == null || array.Length == 0)
            {
                return Utils.EmptyLongArray;
            }

            //Required speed gain wil happen at worst cases
            //  { 3000, 2100, 1500 } (6600), etc

            //Calculate total length (P)
            int totalLength = 0;
            for (int i = 0; i < array.Length; i++)
            {
                totalLength += array[i].Length;
            }

            // Integer average length is compared with the input count. Lengths {400,300,200}
            // average 300, which is above 3, so the cursor merge runs. Ten inputs of 5 ids average
            // 5, not above 10, so the sort path runs.
            if (totalLength / array.Length > array.Length)
                return UnionViaJoin(array, totalLength);
            else
                return UnionViaSort(array, totalLength);
        }

        /// <summary>
        /// Repeats inside a or inside b are kept. Only ids of a that also occur in b are dropped,
        /// and b's copy stands in for them. Each element of a costs a linear scan of b, O(lA*lB).
        /// </summary>
        public static unsafe long[] UnionUnsorted(long[] a, long[] b)
        {
            int lA = a.Length;
            int lB = b.Length;
            int i;
            long[] c2 = new long[lA + lB];

            int cLen = 0;
            fixed (long* pA = a, pB = b, pC = c2)
            {
                for (i = 0; i < lA; i++)
                {
                    // The elements of a that are not in b, then all of b.
                    if (SearchInUnsorted(pB, lB, pA[i]) < 0)
                    {
                        pC[cLen] = pA[i];
                        cLen++;
                    }
                }
                for (i = 0; i < lB; i++)
                {
                    pC[cLen] = pB[i];
                    cLen++;
                }
            }

            long[] ret = new long[cLen];
            ArrayCopy(c2, ret, cLen);
            return ret;
        }

        /// <summary>
        /// Keeps each element of a that the linear scan does not find in b, in a's order and with
        /// a's repeats, at O(lA*lB).
        /// </summary>
        public static unsafe long[] MinusUnsorted(long[] a, long[] b)
        {
            int lA = a.Length;
            int lB = b.Length;
            int i;
            long[] c2 = new long[lA + lB];

            int cLen = 0;
            fixed (long* pA = a, pB = b, pC = c2)
            {
                for (i = 0; i < lA; i++)
                {
                    if (SearchInUnsorted(pB, lB, pA[i]) < 0)
                    {
                        pC[cLen] = pA[i];
                        cLen++;
                    }
                }
            }

            long[] ret = new long[cLen];
            ArrayCopy(c2, ret, cLen);
            return ret;
        }

        /// <summary>
        /// arLen is the element count after insertion, so the array needs room at index arLen - 1.
        /// After the decrement, the arLen - 1 - pos elements from pos up move one slot right (byte
        /// offsets are index &lt;&lt; 3 for 8-byte longs), and value fills pos. Example:
        /// {10,30,0,0}, value 20, pos 1, arLen 3: one element moves and the array becomes
        /// {10,20,30,0}.
        /// </summary>
        public static void InsertIntoSortedArray(long[] a, long value, int pos, int arLen)
        {
            arLen--; //This is an programming artifact: see to forward.-
            Buffer.BlockCopy(a, pos << 3, a, (pos + 1) << 3, ((arLen - pos)) << 3);
            a[pos] = value;
        }

        /// <summary>
        /// size is the element width in bytes and newLen the count after removal; elements pos + 1
        /// through newLen shift one slot left over pos. Example: five longs, pos 1, newLen 3, size
        /// 8. 16 bytes move, slots 1 and 2 take the old slots 2 and 3, and slots 3 and 4 keep their
        /// old values.
        /// </summary>
        public static void RemoveFromArray(long[] a, int pos, int newLen, int size)
        {
            if (newLen >= a.Length)
            {
                throw new ZentarixException(Zentarix.LogicalTable.Text.CantBeLongerOrEqualToArraySize);
            }

            Buffer.BlockCopy(a, (pos + 1) * size, a, pos * size, (newLen - pos) * size);
        }

        /// <summary>
        /// Wrapper over MemCpy()
        /// </summary>
        /// <param name="src"></param>
        /// <param name="srcOffset"></param>
        /// <param name="dest"></param>
        /// <param name="destOffset"></param>
        /// <param name="count"></param>
        /// <param name="size"></param>
        public static unsafe void ArrayCopy(long[] src, int srcOffset, long[] dest, int destOffset, int count, int size)
        {
            // Offsets and count are in elements: pointer arithmetic on long* steps 8 bytes, and
            // count << 3 turns the count into bytes. The pointers carry no lengths, so the caller
            // keeps both ranges inside their arrays.
            fixed (void* destOfs = dest, srcOfs = src)
            {
                Utils.MemCopy((byte*)((long*)(srcOfs) + srcOffset), (byte*)((long*)destOfs + destOffset), count << 3);
            }
        }

        public static unsafe void ArrayCopy(long[] src, int srcOffset, long[] dest, int destOffset, int count)
        {
            fixed (void* destOfs = dest, srcOfs = src)
            {
                Utils.MemCopy((byte*)((long*)(srcOfs) + srcOffset), (byte*)((long*)destOfs + destOffset), count << 3);
            }
        }

        public static unsafe void ArrayCopy(long[] src, long[] dest, int count, int size)
        {
            fixed (void* destOfs = dest, srcOfs = src)
            {
                Utils.MemCopy((byte*)srcOfs, (byte*)destOfs, count << 3);
            }
        }

        public static unsafe void ArrayCopy(long[] src, long[] dest, int count)
        {
            fixed (void* destOfs = dest, srcOfs = src)
            {
                Utils.MemCopy((byte*)srcOfs, (byte*)destOfs, count << 3);
            }
        }

        /// <summary>
        /// Linear scan returning the first index holding val, or -1; the unsorted set helpers read
        /// a negative result as absent.
        /// </summary>
        public static unsafe int SearchInUnsorted(long* pA, int length, long val)
        {
            for (int i = 0; i < length; i++)
            {
                if (pA[i] == val)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sorts in place and returns the same array, except that null or empty input returns
        /// EmptyArray.
        /// </summary>
        public static long[] SortIt(long[] a)
        {
            if (a == null || a.Length == 0)
            {
                return EmptyArray;
            }

            return SortIt(a, 0, a.Length - 1);
        }

        /// <summary>
        /// Quicksort on a[left..right] with the middle element as pivot. i and j move toward each
        /// other past elements already on the correct side, and out-of-place pairs are swapped. The
        /// parts left..j and i..right are then sorted recursively, and the i &lt; right and j &gt;
        /// left guards keep the scans inside the range.
        /// </summary>
        private static long[] SortIt(long[] a, int left, int right)
        {
            int i = left;
            int j = right;
            long pivot = a[(left + right) >> 1];
            do
            {
                while (a[i] < pivot && i < right)
                {
                    i++;
                }
                while (pivot < a[j] && j > left)
                {
                    j--;
                }

                // Swap
                if (i <= j)
                {
                    long tmp = a[i];
                    a[i] = a[j];
                    a[j] = tmp;
                    i++;
                    j--;
                }

            } while (i <= j);

            if (left < j)
            {
                SortIt(a, left, j);
            }

            if (i < right)
            {
                SortIt(a, i, right);
            }

            return a;
        }

        /// <summary>
        /// Shared zero-length result returned by the set helpers and SortIt when nothing remains.
        /// </summary>
        public static long[] EmptyArray = new long[0];
    }
}
