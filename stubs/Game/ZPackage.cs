// Stand-in for the game's ZPackage: only what Cartografo calls. A binary buffer; every Write has its Read.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void WriteCompressed(ZPackage pkg)
    {
        MemoryStream packed = new MemoryStream();
        using (GZipStream gzip = new GZipStream(packed, CompressionLevel.Optimal))
        {
            byte[] raw = pkg.GetArray();
            gzip.Write(raw, 0, raw.Length);
        }
        Write(packed.ToArray());
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        // This bounds check belongs to the stub. The game's ZPackage passes the count straight to
        // ReadBytes, which returns a short array when too few bytes remain and throws
        // ArgumentOutOfRangeException when the count is negative.
        if (count < 0 || count > m_stream.Length - m_stream.Position)
        {
            throw new EndOfStreamException("byte array of " + count + " bytes past the end of the package");
        }
        return m_reader.ReadBytes(count);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public ZPackage ReadCompressedPackage()
    {
        MemoryStream raw = new MemoryStream();
        using (GZipStream gzip = new GZipStream(new MemoryStream(ReadByteArray()), CompressionMode.Decompress))
        {
            gzip.CopyTo(raw);
        }
        return new ZPackage(raw.ToArray());
    }
}
