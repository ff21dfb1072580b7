/*
 * Copies the minimap's explored bits, saved pins and reference-position flag into reusable static
 * buffers in Capture, then Compress turns that capture into a byte payload and a GZip frame.
 * Capture reads the live Minimap and ZNet, while Compress and BuildPayload only read the captured
 * fields, so a Capture must come before each Compress. Reset drops the capture flag and payload
 * length but keeps every buffer for reuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace AsyncSave.Profile;

/// <summary>
/// Captures the minimap's save data on the main thread and packs it off-thread.
/// </summary>
/// <remarks>
/// Explored bits are written one byte per bit, 0 or 1.
/// </remarks>
internal static class MapSnapshot
{
    // Long-lived rather than allocated per save.
    private static byte[] _payload = new byte[0];
    /// <summary>
    /// Grow-only, so after a capture only the first (bitCount + 31) / 32 ints belong to it and any
    /// later ones can hold older data.
    /// </summary>
    private static int[] _exploredBits = new int[0];
    private static int[] _exploredOthersBits = new int[0];
    private static readonly MemoryStream _pinBlock = new MemoryStream(0x400);
    /// <summary>
    /// No byte-order mark, and invalid text throws instead of being replaced, so a pin name with an
    /// unpaired surrogate makes Write fail.
    /// </summary>
    private static readonly UTF8Encoding PinEncoding = new UTF8Encoding(false, true);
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
        var explored = map.m_explored;
        int bitCount = explored.Length;
        _bitCount = bitCount;
        _textureSize = map.m_textureSize;

        // Rounds up to whole 32-bit words, e.g. 100 bits need (100 + 31) / 32 = 4 ints.
        int size = (bitCount + 31) / 32;
        if (_exploredBits.Length < size) _exploredBits = new int[size];
        if (_exploredOthersBits.Length < size) _exploredOthersBits = new int[size];

        explored.CopyTo(_exploredBits, 0);
        map.m_exploredOthers.CopyTo(_exploredOthersBits, 0);

        // Truncate and rewind so this capture overwrites the previous pins instead of appending to
        // them.
        _pinBlock.SetLength(0);
        _pinBlock.Position = 0;
        using (var w = new BinaryWriter(_pinBlock, PinEncoding, leaveOpen: true))
        {
            var pins = map.m_pins;
            int saved = 0;
            // The saved-pin count leads the block, so it is counted in a separate pass before any
            // pin record is written.
            for (int i = 0; i < pins.Count; i++) if (pins[i].m_save) saved++;

            w.Write(saved);
            for (int i = 0; i < pins.Count; i++)
            {
                var pin = pins[i];
                if (!pin.m_save) continue;
                // m_name, m_pos.x, m_pos.y, m_pos.z, m_type, m_checked, m_ownerID, m_author.
                w.Write(pin.m_name);
                w.Write(pin.m_pos.x);
                w.Write(pin.m_pos.y);
                w.Write(pin.m_pos.z);
                w.Write((int)pin.m_type);
                w.Write(pin.m_checked);
                w.Write(pin.m_ownerID);
                w.Write(pin.m_author.ToString());
            }
            w.Flush();
        }
        _pinLength = (int)_pinBlock.Length;

        _publicPosition = ZNet.instance.IsReferencePositionPublic();

        HasCapture = true;
    }

    /// <summary>
    /// Builds the map payload and returns it GZip-compressed behind an 8-byte header.
    /// </summary>
    public static byte[] Compress()
    {
        // The returned frame is a fresh array, while _payload itself stays shared and is rebuilt
        // on every call.
        BuildPayload();

        byte[] gz;
        using (var ms = new MemoryStream())
        {
            using (var gzs = new GZipStream(ms, CompressionLevel.Fastest))
                gzs.Write(_payload, 0, _payloadLength);
            gz = ms.ToArray();
        }

        // Four little-endian bytes holding 8, four holding the compressed length, then the GZip
        // bytes; 500 compressed bytes give a 508-byte frame.
        var framed = new byte[8 + gz.Length];
        WriteInt(framed, 0, 8);
        WriteInt(framed, 4, gz.Length);
        Buffer.BlockCopy(gz, 0, framed, 8, gz.Length);
        return framed;
    }

    private static void BuildPayload()
    {
        int bitCount = _bitCount;
        // Texture size, one byte per bit for each explored array, the pin block and the position
        // byte; 100 bits and a 40-byte pin block need 4 + 100 + 100 + 40 + 1 = 245 bytes.
        int need = 4 + bitCount + bitCount + _pinLength + 1;
        if (_payload.Length < need) _payload = new byte[need];

        var dest = _payload;
        int offset = 0;
        WriteInt(dest, offset, _textureSize);
        offset += 4;

        Expand(_exploredBits, dest, offset, bitCount);
        offset += bitCount;
        Expand(_exploredOthersBits, dest, offset, bitCount);
        offset += bitCount;

        // GetBuffer rather than ToArray: nothing writes the block until the next capture.
        Buffer.BlockCopy(_pinBlock.GetBuffer(), 0, dest, offset, _pinLength);
        offset += _pinLength;

        // _payloadLength, not _payload.Length, marks the end, since the reused buffer can be
        // longer than this payload.
        dest[offset++] = _publicPosition ? (byte)1 : (byte)0;
        _payloadLength = offset;
    }

    /// <summary>
    /// Bit j of <paramref name="bits"/> becomes byte j of <paramref name="dest"/>.
    /// </summary>
    private static void Expand(int[] bits, byte[] dest, int offset, int count)
    {
        // Whole words first, then the tail: 100 bits give full = 3 words (96 bytes) and rest = 4
        // bits taken from word 3.
        int full = count >> 5;
        int at = offset;
        for (int i = 0; i < full; i++)
        {
            int w = bits[i];
            for (int b = 0; b < 32; b++)
                dest[at + b] = (byte)((w >> b) & 1);
            at += 32;
        }

        int rest = count & 31;
        if (rest != 0)
        {
            int w = bits[full];
            for (int b = 0; b < rest; b++)
                dest[at + b] = (byte)((w >> b) & 1);
        }
    }

    /// <summary>
    /// Mirrors <see cref="BinaryWriter.Write(int)"/>.
    /// </summary>
    private static void WriteInt(byte[] buf, int offset, int value)
    {
        // Lowest byte first, so 8 is written as 08 00 00 00.
        buf[offset] = (byte)value;
        buf[offset + 1] = (byte)(value >> 8);
        buf[offset + 2] = (byte)(value >> 16);
        buf[offset + 3] = (byte)(value >> 24);
    }
}
