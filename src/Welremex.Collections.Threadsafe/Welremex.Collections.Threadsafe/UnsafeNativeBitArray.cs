/*
 * A bit set stored in uint words of an UnsafeNativeArray, where bit i lives in word i / 32 at
 * position i % 32, counted from the least significant bit. Single-bit, two-bit and run writes read
 * a word through GetRef, change only the bits in question and write it back, so the other bits of
 * that word keep their values. Nothing here is synchronized or checks indices, and Dispose frees
 * the words.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;

namespace Welremex.Collections.Native
{
    public struct UnsafeNativeBitArray32<TAlloc> where TAlloc : struct, IUnsafeAllocator
    {
        UnsafeNativeArray<uint, TAlloc> data;
        public UnsafeNativeArray<uint, TAlloc> Data { get { return data; } }
        
        public UnsafeNativeBitArray32(int totalBitCount)
        {
            // Masking with 0b11111 tests divisibility by 32: 64 bits give 2 words, 40 throws, and
            // 0 gives an empty array. ClearMemory starts every bit false.
            if ((totalBitCount & 0b11111) != 0)
                throw new ArgumentOutOfRangeException(nameof(totalBitCount), "Must be divisible by 32");
            data = new UnsafeNativeArray<uint, TAlloc>((totalBitCount / 32), NativeArrayOptions.ClearMemory);
        }

        /// <summary>
        /// Tests whole words and returns at the first non-zero one; an empty array gives false.
        /// AnyFalse does the same, looking for a word that is not all ones.
        /// </summary>
        public bool AnyTrue
        {
            get
            {
                for (int i = 0; i < data.Length; i++)
                {
                    if ((uint)data[i] != 0)
                        return true;
                }
                return false;
            }
        }
        public bool AnyFalse
        {
            get
            {
                for (int i = 0; i < data.Length; i++)
                {
                    if ((uint)data[i] != uint.MaxValue)
                        return true;
                }
                return false;
            }
        }
        
        public bool this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Example: index 35 tests bit 3 of word 1.
                return (data[index / 32] & (1 << (index % 32))) != 0;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // The target bit is cleared and then 0 or 1 is ORed in at that position, so
                // writing the value a bit already has changes nothing.
                int largerIndex = index % 32;
                int smallerIndex = index / 32;
                
                ref uint val = ref data.GetRef(smallerIndex);
                val = (uint)((val & ~(1 << largerIndex)) | ((value ? 1 : 0) << largerIndex));
            }
        }
        public bool TryGetFirstTrue(out int index)
        {
            for(int i = 0; i < data.Length; i++)
            {
                ref uint myInt = ref data.GetRef(i);
                if ((uint)myInt != 0)
                {
                    // math.tzcnt counts trailing zeros, which gives the lowest set bit: word 1
                    // holding 0b1000 gives 32 + 3 = 35. If no bit is set, index is 0 and the
                    // result false.
                    index = (i * 32) + math.tzcnt(myInt);
                    return true;
                }
            }
            index = 0;
            return false;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TrySetBitTrue(int index)
        {
            int intIndex = index / 32;
            ref uint current = ref data.GetRef(intIndex);
            uint mask = (1u << (index % 32));
            if ((current & mask) != 0)
            {
                return false;
            }
            else
            {
                current |= mask;
                return true;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TrySetBitFalse(int index)
        {
            int intIndex = index / 32;
            ref uint current = ref data.GetRef(intIndex);
            uint mask = (1u << (index % 32));
            if ((current & mask) == 0)
            {
                return false;
            }
            else
            {
                current &= ~mask;
                return true;
            }
        }

        /// <summary>
        /// Sets times bits starting at index in three steps: a partial first word, whole words
        /// written outright, then a partial last word. Example index 30, times 5: bits 30 and 31 of
        /// word 0, then bits 0 to 2 of word 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetBitsRow(uint index, bool state, uint times)
        {
            var endIndex = index + times;
            var curIntIndex = index / 32;
            var curIndex = index % 32;
            var endIntIndex = endIndex / 32;
            var endInt = endIndex % 32;
            uint stateInt = state ? uint.MaxValue : 0u;

            // Skipped when the run starts on a word boundary, which keeps the shift 32 - curIndex
            // at 31 or less; C# masks a 32-bit shift count, so shifting by 32 would shift by 0.
            if (curIndex != 0)
            {
                if (curIntIndex != endIntIndex)
                {
                    //first int != last int, perform current bit AND operation to only set the current bits and go to the next integer of the data array
                    uint valueBits = ((1u << 32 - (int)curIndex) - 1) << (int)curIndex;
                    ref uint current = ref data.GetRef(curIntIndex);
                    current = (current & ~valueBits) | (uint)(stateInt & valueBits);
                    curIntIndex++;
                }
                else
                {
                    //first int = last int, perform current bit AND operation to only set the current bits and set everything, and finish.
                    uint endValueBits = ((1u << (int)(endInt - curIndex)) - 1) << (int)curIndex;
                    // Example index 3, times 4: the mask ((1 << 4) - 1) << 3 covers bits 3 to 6.
                    // With times 0 the mask is empty and nothing changes.
                    ref uint current = ref data.GetRef(curIntIndex);
                    current = (current & ~endValueBits) | (uint)(stateInt & endValueBits);
                    return;
                }
            }

            while (curIntIndex != endIntIndex)
            {
                data[curIntIndex++] = stateInt;
            }

            // endInt of 0 means the run ends exactly on a word boundary, so no partial last word
            // is touched.
            if (endInt != 0)
            {
                uint endValueBits = (1u << (int)endInt) - 1;
                ref uint current = ref data.GetRef(curIntIndex);
                current = (current & ~endValueBits) | (uint)(stateInt & endValueBits);
            }
        }
        
        /// <summary>
        /// Writes a 2-bit field at index. index % 32 must be at most 30 for both bits to lie in one
        /// word, and state is not masked, so only the values 0 to 3 leave the neighbouring bits as
        /// they were.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Set2Bits(int index, uint state)
        {
            int largerIndex = index % 32;
            int currentIndex = index / 32;

            ref uint val = ref data.GetRef(currentIndex);
            val = (val & ~(0b11u << largerIndex)) | (state << largerIndex);
        }

        /// <summary>
        /// Reads back what Set2Bits wrote: index 4 returns bits 4 and 5 of word 0 as a value from 0
        /// to 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint Read2Bits(int index)
        {
            int largerIndex = index % 32;
            int currentIndex = index / 32;

            return (data[currentIndex] >> largerIndex) & 0b11u;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetAll(bool state)
        {
            SetAll(state ? uint.MaxValue : 0u);
        }
        /// <summary>
        /// Writes state as a raw word into every slot, so its bit pattern repeats every 32 bits.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetAll(uint state)
        {
            for (int i = 0; i < data.Length; i++)
                data[i] = state;
        }

        public void Dispose()
        {
            data.Dispose();
        }
    }
}
