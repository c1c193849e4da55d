// Stand-in for the game's ZPackage: a growable binary buffer with a read/write position.
// Little-endian primitives (BinaryWriter layout), strings as 7-bit length + UTF-8, byte arrays and
// nested packages as an int length + bytes, ZDOID as long + uint, vectors as floats.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(byte[] data, int dataSize) : this()
    {
        m_writer.Write(data, 0, dataSize);
        m_stream.Position = 0L;
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64))
            Load(Convert.FromBase64String(base64));
    }

    /// <summary>Replaces the content with the given bytes and rewinds.</summary>
    public void Load(byte[] data)
    {
        Clear();
        if (data != null)
            m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(sbyte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(List<string> list)
    {
        m_writer.Write(list.Count);
        foreach (string s in list)
            Write(s);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public void ReadPackage(ref ZPackage pkg)
    {
        byte[] data = ReadByteArray();
        if (pkg == null)
            pkg = new ZPackage();
        pkg.Load(data);
    }

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return ReadByteArray(count);
    }

    public byte[] ReadByteArray(int num)
    {
        if (num < 0 || num > m_stream.Length - m_stream.Position)
            throw new EndOfStreamException("ZPackage: byte array of " + num + " bytes runs past the end.");
        return m_reader.ReadBytes(num);
    }

    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public char ReadChar() => m_reader.ReadChar();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Vector2i ReadVector2i()
    {
        var v = new Vector2i();
        v.x = m_reader.ReadInt32();
        v.y = m_reader.ReadInt32();
        return v;
    }

    /// <summary>A new package holding a copy of this one's bytes, positioned at the start.</summary>
    public ZPackage Copy() => new ZPackage(GetArray());
}
