/*
 * Stand-in for the game's ZPackage: a little-endian byte package over a MemoryStream, written with a
 * BinaryWriter and read with a BinaryReader, with gzip compression for whole packages.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;

public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    /// <summary>Reads a package that GetCompressed produced.</summary>
    public static ZPackage FromCompressed(byte[] compressed)
    {
        using (var input = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            input.CopyTo(output);
            return new ZPackage(output.ToArray());
        }
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public void Flush() => m_writer.Flush();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public byte[] GetCompressed()
    {
        using (var output = new MemoryStream())
        {
            using (var gz = new GZipStream(output, CompressionLevel.Fastest))
            {
                var data = GetArray();
                gz.Write(data, 0, data.Length);
            }
            return output.ToArray();
        }
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Vector2s v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public short ReadShort() => m_reader.ReadInt16();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2s ReadVector2s() => new Vector2s(ReadShort(), ReadShort());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
}
