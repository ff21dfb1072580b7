using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AsyncSave.Snapshot;

/// <summary>
/// Port of vanilla <c>ZDO.Serialize</c> writing into a caller-owned buffer.
/// </summary>
/// <remarks>
/// Writes straight into one buffer instead of building a <see cref="ZPackage"/> per object.
/// </remarks>
internal static class ZdoSerializer
{
    /// <summary>
    /// Lower bound on the bytes one ZDO takes in the pool buffer.
    /// </summary>
    public const int MinBytesPerZdo = 10;

    private const int FlagConn = 1 << 0;
    private const int FlagAnyExtra = 1 << 0 | 1 << 1 | 1 << 2 | 1 << 3 | 1 << 4 | 1 << 5 | 1 << 6 | 1 << 7;
    private const int FlagRotation = 1 << 12;
    private const int FlagSmallPos = 1 << 13;
    private const int DataFlagsTypeMask = 3;
    private const int DataFlagsPersistDistantMask = 12;

    /// <summary>
    /// Counts the entries whose keys are not session-only.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Kept<T>(BinarySearchDictionary<int, T> dict, HashSet<int> sessionOnly, bool anySession)
    {
        if (dict == null) return 0;
        int count = dict.Count;
        if (!anySession || count == 0) return count;
        var keys = dict.m_keys;
        int n = 0;
        for (int i = 0; i < count; i++)
            if (!sessionOnly.Contains(keys[i])) n++;
        return n;
    }

    /// <summary>
    /// Packs a rotation, doubled, into two or four bytes.
    /// </summary>
    /// <remarks>
    /// Four bytes with ten bits per axis when x or z lies strictly between 1 and 719;
    /// otherwise two bytes holding y with the top bit set.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe byte* WriteSmallRotation(byte* p, Vector3 v3)
    {
        v3 *= 2f;
        uint x = (uint)v3.x, y = (uint)v3.y, z = (uint)v3.z;

        if ((x > 1 && x < 719) || (z > 1 && z < 719))   // wide form
        {
            uint nx = x | (y << 10) | (z << 20);
            *(ushort*)p       = (ushort)(nx >> 16);
            *(ushort*)(p + 2) = (ushort)nx;
            return p + 4;
        }

        y |= 1u << 15;
        *(ushort*)p = (ushort)y;
        return p + 2;
    }

    /// <summary>
    /// Item count - one byte below 128, two above.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe byte* WriteNumItems(byte* p, int numItems)
    {
        if (numItems < 128)
        {
            *p = (byte)numItems;
            return p + 1;
        }

        // The high bit of the first byte selects the two-byte form.
        *p = (byte)((numItems >> 8) | 128);
        p[1] = (byte)numItems;
        return p + 2;
    }

    /// <summary>
    /// Writes <see cref="ZPackage.Write(string)"/> semantics directly into the pool buffer.
    /// </summary>
    /// <remarks>
    /// Avoids the intermediate UTF-8 array <see cref="ZPackage.Write(string)"/> builds,
    /// keeping the output protocol-compatible and allocation-free.
    /// </remarks>
    private static unsafe byte* WriteString(byte* p, string s)
    {
        int charCount = s.Length;
        if (charCount == 0) { *p = 0; return p + 1; }

        fixed (char* source = s)
        {
            // Names are overwhelmingly ASCII.
            if (charCount < 128)
            {
                byte* q = p + 1;
                int k = 0;
                for (; k < charCount; k++)
                {
                    char c = source[k];
                    if (c >= 128) break;
                    q[k] = (byte)c;
                }
                if (k == charCount)
                {
                    *p = (byte)charCount;
                    return p + 1 + charCount;
                }
            }

            int bytes = Encoding.UTF8.GetByteCount(source, charCount);
            uint value = (uint)bytes;
            while (value >= 128u)
            {
                *p++ = (byte)(value | 128u);
                value >>= 7;
            }
            *p++ = (byte)value;
            p += Encoding.UTF8.GetBytes(source, charCount, p, bytes);
            return p;
        }
    }
}
