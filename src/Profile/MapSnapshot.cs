/*
 * Copies the minimap's explored masks, saved pins and public-position flag on the main thread into
 * private buffers, then later turns those copies into a gzip blob without reading the Minimap
 * again. Capture must run before Compress, which rebuilds a reusable payload with one byte per
 * explored bit and prefixes the gzip with a version and a length. Reset only clears HasCapture and
 * the payload length; the buffers stay allocated for the next capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using AsyncSave.Util;

namespace AsyncSave.Profile
{
    // One snapshot of the minimap's explored masks and saved pins, taken on the main
    // thread, and its gzip.
    internal static class MapSnapshot
    {
        private static int _payloadLength;
        private static int _bitCount;
        private static int _textureSize;
        private static bool _publicPosition;
        private static int _pinLength;

        public static bool HasCapture { get; private set; }

        public static void Reset()
        {
            HasCapture = false;
            _payloadLength = 0;
        }

        public static void Capture(Minimap map)
        {
            int count = map.m_explored.Length;
            _bitCount = count;
            _textureSize = map.m_textureSize;

            // BitArray.CopyTo into int[] packs 32 bits per int, so 100 bits need 4 words; the
            // arrays only grow.
            int words = (count + 31) / 32;
            if (_exploredBits.Length < words) _exploredBits = new int[words];
            if (_exploredOthersBits.Length < words) _exploredOthersBits = new int[words];
            map.m_explored.CopyTo(_exploredBits, 0);
            map.m_exploredOthers.CopyTo(_exploredOthersBits, 0);

            // The pin stream is reused: truncating and rewinding it drops the previous capture's
            // pins.
            _pinBlock.SetLength(0);
            _pinBlock.Position = 0;
            // leaveOpen keeps _pinBlock usable after the writer is disposed.
            using (var writer = new BinaryWriter(_pinBlock, PinEncoding, leaveOpen: true))
            {
                var pins = map.m_pins;
                int saved = 0;
                // The saved-pin count is written before the pins, so a first pass counts them.
                for (int i = 0; i < pins.Count; i++) if (pins[i].m_save) saved++;
                writer.Write(saved);
                for (int i = 0; i < pins.Count; i++)
                {
                    var pin = pins[i];
                    if (!pin.m_save) continue;
                    writer.Write(pin.m_name);
                    writer.Write(pin.m_pos.x);
                    writer.Write(pin.m_pos.y);
                    writer.Write(pin.m_pos.z);
                    writer.Write((int)pin.m_type);
                    writer.Write(pin.m_checked);
                    writer.Write(pin.m_ownerID);
                    writer.Write(pin.m_author.ToString());
                }
                writer.Flush();
            }
            _pinLength = (int)_pinBlock.Length;

            _publicPosition = ZNet.instance.IsReferencePositionPublic();
            HasCapture = true;
        }

        // The map version, the compressed length, then the gzip of the payload.
        public static byte[] Compress()
        {
            BuildPayload();

            byte[] compressed;
            using (var output = new MemoryStream())
            {
                using (var gz = new GZipStream(output, CompressionLevel.Fastest))
                    gz.Write(_payload, 0, _payloadLength);
                compressed = output.ToArray();
            }

            // For a 1000-byte gzip the result is 1008 bytes: version, length, then the gzip.
            byte[] result = new byte[8 + compressed.Length];
            WriteInt(result, 0, ProfileFormat.MapVersion);
            WriteInt(result, 4, compressed.Length);
            Buffer.BlockCopy(compressed, 0, result, 8, compressed.Length);
            return result;
        }

        // 4 + n + n + pin block + 1 bytes.
        private static byte[] _payload = new byte[0];

        private static int[] _exploredBits = new int[0];
        private static int[] _exploredOthersBits = new int[0];
        private static readonly MemoryStream _pinBlock = new MemoryStream(1024);
        /// <summary>
        /// No byte-order mark, and throwOnInvalidBytes is true, so a pin name with an unpaired
        /// surrogate makes Capture throw instead of being altered.
        /// </summary>
        private static readonly UTF8Encoding PinEncoding = new UTF8Encoding(false, true);

        private static void BuildPayload()
        {
            int n = _bitCount;
            // For 100 explored bits and a 20-byte pin block, required is 4 + 100 + 100 + 20 + 1 =
            // 225.
            int required = 4 + n + n + _pinLength + 1;
            if (_payload.Length < required) _payload = new byte[required];
            byte[] buf = _payload;
            int offset = 0;

            WriteInt(buf, offset, _textureSize); offset += 4;

            Expand(_exploredBits, buf, offset, n); offset += n;
            Expand(_exploredOthersBits, buf, offset, n); offset += n;

            // GetBuffer returns the stream's whole backing array, which can be longer than the
            // data, so only _pinLength bytes are copied.
            Buffer.BlockCopy(_pinBlock.GetBuffer(), 0, buf, offset, _pinLength); offset += _pinLength;
            buf[offset++] = (byte)(_publicPosition ? 1 : 0);
            _payloadLength = offset;
        }

        // Low bit first, matching BitArray.Get(index) == (m_array[index >> 5] & (1 << (index & 31))) != 0.
        private static void Expand(int[] bits, byte[] dest, int offset, int count)
        {
            int full = count >> 5;
            int o = offset;
            for (int w = 0; w < full; w++)
            {
                int word = bits[w];
                for (int k = 0; k < 32; k++) dest[o + k] = (byte)((word >> k) & 1);
                o += 32;
            }

            // A count that is not a multiple of 32 leaves a partial last word, whose low rem bits
            // are expanded.
            int rem = count & 31;
            if (rem != 0)
            {
                int word = bits[full];
                for (int k = 0; k < rem; k++) dest[o + k] = (byte)((word >> k) & 1);
            }
        }

        // little-endian
        private static void WriteInt(byte[] buf, int offset, int value)
        {
            buf[offset] = (byte)value;
            buf[offset + 1] = (byte)(value >> 8);
            buf[offset + 2] = (byte)(value >> 16);
            buf[offset + 3] = (byte)(value >> 24);
        }
    }
}
