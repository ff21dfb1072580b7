/*
 * Low-level helpers that write parts of a ZDO straight into raw memory through byte pointers; each
 * returns the pointer just past what it wrote, so calls chain. No helper checks bounds, so the
 * caller must have reserved enough room.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using AsyncSave.Profile;
using AsyncSave.Util;
using UnityEngine;

namespace AsyncSave.Snapshot
{
    internal static class ZdoSerializer
    {
        public const int MinBytesPerZdo = 10;

        private const int FlagConn = 1 << 0;
        private const int FlagAnyExtra = 0xFF;
        private const int FlagRotation = 1 << 12;
        private const int FlagSmallPos = 1 << 13;

        private const int DataFlagsTypeMask = 3;
        private const int DataFlagsPersistDistantMask = 3 << 2;

        // Counts the keys of d that are not session-only, reading the cached key array with
        // no enumerator allocation.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int Kept<T>(BinarySearchDictionary<int, T> d,
            HashSet<int> sessionOnly, bool anySession)
        {
            if (d == null) return 0;
            int n = d.Count;
            // With no session-only keys the answer is the dictionary's Count, skipping the per-key
            // lookup; otherwise only the first Count keys are checked.
            if (!anySession || n == 0) return n;
            var keys = d.m_keys;
            int count = 0;
            for (int i = 0; i < n; i++) if (!sessionOnly.Contains(keys[i])) count++;
            return count;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe byte* WriteSmallRotation(byte* p, Vector3 v3)
        {
            uint rx = Utils.QuantizeHalfDegrees(v3.x);
            uint ry = Utils.QuantizeHalfDegrees(v3.y);
            uint rz = Utils.QuantizeHalfDegrees(v3.z);
            // When x and z quantize to zero only y is written, in two bytes with bit 15 set to
            // mark the short form; otherwise the three values are packed at bit offsets 0, 10 and
            // 20 and written as two ushorts, high half first, in native byte order.
            if ((rx | rz) == 0)
            {
                *(ushort*)p = (ushort)(ry | (1 << 15));
                return p + 2;
            }

            uint word = rx | (ry << 10) | (rz << 20);
            *(ushort*)p = (ushort)(word >> 16);
            *(ushort*)(p + 2) = (ushort)word;
            return p + 4;
        }

        // One byte below 0x80, otherwise two with the high bit set on the first.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe byte* WriteNumItems(byte* p, int numItems)
        {
            if (numItems < 0x80)
            {
                *p = (byte)numItems;
                return p + 1;
            }
            *p = (byte)((numItems >> 8) | 0x80);
            p[1] = (byte)numItems;
            return p + 2;
        }

        private static unsafe byte* WriteString(byte* p, string s)
        {
            int length = s.Length;
            if (length == 0) { *p = 0; return p + 1; }

            fixed (char* src = s)
            {
                // ASCII strings take a register loop with no Encoding call.
                if (length < 128)
                {
                    byte* dstBody = p + 1;
                    int i = 0;
                    for (; i < length; i++)
                    {
                        char c = src[i];
                        if (c >= 128) break;
                        dstBody[i] = (byte)c;
                    }
                    // If a non-ASCII char stopped the loop, the bytes already copied are
                    // overwritten by the general path below.
                    if (i == length)
                    {
                        *p = (byte)length;
                        return p + 1 + length;
                    }
                }

                // The general path writes the UTF-8 byte count as a 7-bit varint, low group first
                // with the high bit marking more to come, then the bytes: 200 bytes gives the
                // prefix 0xC8 0x01.
                int byteCount = Encoding.UTF8.GetByteCount(src, length);
                uint num2 = (uint)byteCount;
                while (num2 >= 128)
                {
                    *p++ = (byte)(num2 | 128u);
                    num2 >>= 7;
                }

                *p++ = (byte)num2;
                p += Encoding.UTF8.GetBytes(src, length, p, byteCount);
                return p;
            }
        }
    }


}
