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

        /// <summary>
        /// Appends one object's record at the buffer's cursor (the layout ZDO.Save writes, from the
        /// live extra-data tables, session-only keys left out) and returns its length; block and
        /// offset say where it starts. Given a maxLength, as RewriteEntry does after it Seeks to the
        /// old record, a record longer than that is not written and -1 is returned.
        /// </summary>
        public static unsafe int Write(ZDO zdo, SnapshotBuffer buffer, out int block, out int offset,
            int maxLength = int.MaxValue)
        {
            ZDOID uid = zdo.m_uid;
            ZDOExtraData.s_floats.TryGetValue(uid, out var floats);
            ZDOExtraData.s_vec3.TryGetValue(uid, out var vec3s);
            ZDOExtraData.s_quats.TryGetValue(uid, out var quats);
            ZDOExtraData.s_ints.TryGetValue(uid, out var ints);
            ZDOExtraData.s_longs.TryGetValue(uid, out var longs);
            ZDOExtraData.s_strings.TryGetValue(uid, out var strings);
            ZDOExtraData.s_byteArrays.TryGetValue(uid, out var bytes);
            ZDOExtraData.s_connectionsHashData.TryGetValue(uid, out var conn);
            // The replacement tables the PrepareSave hooks see hold exactly what this record was
            // written from.
            if (PreparedSave.Enabled) PreparedSave.Record(uid, floats, vec3s, quats, ints, longs, strings, bytes, conn);

            var sessionOnly = ZDOExtraData.s_sessionOnlyKeys;
            bool anySession = sessionOnly.Count > 0;
            int nFloats = Kept(floats, sessionOnly, anySession);
            int nVec3s = Kept(vec3s, sessionOnly, anySession);
            int nQuats = Kept(quats, sessionOnly, anySession);
            int nInts = Kept(ints, sessionOnly, anySession);
            int nLongs = Kept(longs, sessionOnly, anySession);
            int nStrings = Kept(strings, sessionOnly, anySession);
            int nBytes = Kept(bytes, sessionOnly, anySession);

            Vector3 pos = zdo.m_position;
            Vector3 rot = zdo.m_rotation;
            bool hasRotation = rot.x != 0f || rot.y != 0f || rot.z != 0f;
            bool smallPos = pos.y == 0f;

            int flags = conn != null ? FlagConn : 0;
            if (nFloats > 0) flags |= 1 << 1;
            if (nVec3s > 0) flags |= 1 << 2;
            if (nQuats > 0) flags |= 1 << 3;
            if (nInts > 0) flags |= 1 << 4;
            if (nLongs > 0) flags |= 1 << 5;
            if (nStrings > 0) flags |= 1 << 6;
            if (nBytes > 0) flags |= 1 << 7;
            flags |= (zdo.m_dataFlags & (DataFlagsTypeMask | DataFlagsPersistDistantMask)) << 8;
            if (hasRotation) flags |= FlagRotation;
            if (smallPos) flags |= FlagSmallPos;

            // The exact length is known before a byte is written, so a record that no longer fits
            // its old slot leaves the buffer untouched.
            int length = 4 + 4 + 2 + 4 + (smallPos ? 8 : 12);
            if (hasRotation) length += (Utils.QuantizeHalfDegrees(rot.x) | Utils.QuantizeHalfDegrees(rot.z)) == 0 ? 2 : 4;
            if (conn != null) length += 5;
            length += FixedTableBytes(nFloats, 4) + FixedTableBytes(nVec3s, 12) + FixedTableBytes(nQuats, 16)
                    + FixedTableBytes(nInts, 4) + FixedTableBytes(nLongs, 8);
            if (nStrings > 0)
            {
                length += NumItemsBytes(nStrings);
                for (int i = 0, n = strings.Count; i < n; i++)
                {
                    if (anySession && sessionOnly.Contains(strings.m_keys[i])) continue;
                    int byteCount = Encoding.UTF8.GetByteCount(strings.m_values[i]);
                    length += 4 + byteCount + VarIntBytes(byteCount);
                }
            }
            if (nBytes > 0)
            {
                length += NumItemsBytes(nBytes);
                for (int i = 0, n = bytes.Count; i < n; i++)
                {
                    if (anySession && sessionOnly.Contains(bytes.m_keys[i])) continue;
                    length += 8 + bytes.m_values[i].Length;
                }
            }

            if (length > maxLength)
            {
                block = buffer.Block;
                offset = buffer.Position;
                return -1;
            }

            buffer.EnsureFree(length);
            block = buffer.Block;
            offset = buffer.Position;
            fixed (byte* start = &buffer.Data[offset])
            {
                byte* p = start;
                *(int*)p = uid.UserKey;
                *(uint*)(p + 4) = uid.ID;
                *(ushort*)(p + 8) = (ushort)flags;
                *(int*)(p + 10) = zdo.m_prefab;
                p += 14;
                *(float*)p = pos.x;
                p += 4;
                if (!smallPos) { *(float*)p = pos.y; p += 4; }
                *(float*)p = pos.z;
                p += 4;
                if (hasRotation) p = WriteSmallRotation(p, rot);
                if (conn != null)
                {
                    *p = conn.m_type;
                    *(int*)(p + 1) = conn.m_hash;
                    p += 5;
                }
                p = WriteTable(p, floats, nFloats, sessionOnly, anySession);
                p = WriteTable(p, vec3s, nVec3s, sessionOnly, anySession);
                p = WriteTable(p, quats, nQuats, sessionOnly, anySession);
                p = WriteTable(p, ints, nInts, sessionOnly, anySession);
                p = WriteTable(p, longs, nLongs, sessionOnly, anySession);
                if (nStrings > 0)
                {
                    p = WriteNumItems(p, nStrings);
                    for (int i = 0, n = strings.Count; i < n; i++)
                    {
                        if (anySession && sessionOnly.Contains(strings.m_keys[i])) continue;
                        *(int*)p = strings.m_keys[i];
                        p = WriteString(p + 4, strings.m_values[i]);
                    }
                }
                if (nBytes > 0)
                {
                    p = WriteNumItems(p, nBytes);
                    for (int i = 0, n = bytes.Count; i < n; i++)
                    {
                        if (anySession && sessionOnly.Contains(bytes.m_keys[i])) continue;
                        byte[] value = bytes.m_values[i];
                        *(int*)p = bytes.m_keys[i];
                        *(int*)(p + 4) = value.Length;
                        p += 8;
                        if (value.Length > 0) { fixed (byte* src = value) Buffer.MemoryCopy(src, p, value.Length, value.Length); }
                        p += value.Length;
                    }
                }
            }
            buffer.Position += length;
            return length;
        }

        // Item count prefix plus a 4-byte key and the value for each kept item.
        private static int FixedTableBytes(int kept, int valueBytes) =>
            kept == 0 ? 0 : NumItemsBytes(kept) + kept * (4 + valueBytes);

        private static int NumItemsBytes(int numItems) => numItems < 0x80 ? 1 : 2;

        // The 7-bit length prefix WriteString puts before the UTF-8 bytes.
        private static int VarIntBytes(int value)
        {
            int n = 1;
            while (value >= 128) { value >>= 7; n++; }
            return n;
        }

        // One table of fixed-size values: the count, then key and value per kept key, in key order.
        private static unsafe byte* WriteTable<T>(byte* p, BinarySearchDictionary<int, T> d, int kept,
            HashSet<int> sessionOnly, bool anySession) where T : unmanaged
        {
            if (kept == 0) return p;
            p = WriteNumItems(p, kept);
            var keys = d.m_keys;
            var values = d.m_values;
            for (int i = 0, n = d.Count; i < n; i++)
            {
                if (anySession && sessionOnly.Contains(keys[i])) continue;
                *(int*)p = keys[i];
                *(T*)(p + 4) = values[i];
                p += 4 + sizeof(T);
            }
            return p;
        }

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
                uint remaining = (uint)byteCount;
                while (remaining >= 128)
                {
                    *p++ = (byte)(remaining | 128u);
                    remaining >>= 7;
                }

                *p++ = (byte)remaining;
                p += Encoding.UTF8.GetBytes(src, length, p, byteCount);
                return p;
            }
        }
    }


}
