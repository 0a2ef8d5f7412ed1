// Stand-in for the game (Valheim): plain. ZPackage, a byte buffer that writes and reads values in order.
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data)
        : this()
    {
        Load(data);
    }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public void Write(ZPackage pkg)
    {
        byte[] array = pkg.GetArray();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte data)
    {
        m_writer.Write(data);
    }

    public void Write(bool data)
    {
        m_writer.Write(data);
    }

    public void Write(int data)
    {
        m_writer.Write(data);
    }

    public void Write(uint data)
    {
        m_writer.Write(data);
    }

    public void Write(short data)
    {
        m_writer.Write(data);
    }

    public void Write(ushort data)
    {
        m_writer.Write(data);
    }

    public void Write(long data)
    {
        m_writer.Write(data);
    }

    public void Write(float data)
    {
        m_writer.Write(data);
    }

    public void Write(double data)
    {
        m_writer.Write(data);
    }

    public void Write(string data)
    {
        m_writer.Write(data ?? "");
    }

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

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public ZPackage ReadPackage()
    {
        int count = m_reader.ReadInt32();
        return new ZPackage(m_reader.ReadBytes(count));
    }

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public byte ReadByte()
    {
        return m_reader.ReadByte();
    }

    public bool ReadBool()
    {
        return m_reader.ReadBoolean();
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public uint ReadUInt()
    {
        return m_reader.ReadUInt32();
    }

    public short ReadShort()
    {
        return m_reader.ReadInt16();
    }

    public ushort ReadUShort()
    {
        return m_reader.ReadUInt16();
    }

    public long ReadLong()
    {
        return m_reader.ReadInt64();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public double ReadDouble()
    {
        return m_reader.ReadDouble();
    }

    public string ReadString()
    {
        return m_reader.ReadString();
    }

    public ZDOID ReadZDOID()
    {
        long userID = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(userID, id);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos)
    {
        m_stream.Position = pos;
    }

    public int GetPos()
    {
        return (int)m_stream.Position;
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

}
