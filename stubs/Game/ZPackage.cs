// Stands in for the game's network package (ZPackage): a byte buffer with typed writes and reads,
// used for RPC arguments, ZDO data and saved inventories.
using System;
using System.Collections.Generic;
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

    public ZPackage(byte[] data) : this()
    {
        if (data != null) m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array?.Length ?? 0); if (array != null) m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Vector2i v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public short ReadShort() => m_reader.ReadInt16();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }

    /// <summary>Writes RPC arguments by their runtime type (the routed RPC wire format).</summary>
    public static void Serialize(ZPackage pkg, object[] parameters)
    {
        foreach (object p in parameters ?? Array.Empty<object>())
        {
            switch (p)
            {
                case int i: pkg.Write(i); break;
                case uint u: pkg.Write(u); break;
                case long l: pkg.Write(l); break;
                case ulong ul: pkg.Write(ul); break;
                case float f: pkg.Write(f); break;
                case double d: pkg.Write(d); break;
                case bool b: pkg.Write(b); break;
                case byte by: pkg.Write(by); break;
                case short s: pkg.Write(s); break;
                case string str: pkg.Write(str); break;
                case byte[] arr: pkg.Write(arr); break;
                case ZPackage zp: pkg.Write(zp); break;
                case Vector3 v: pkg.Write(v); break;
                case Vector2i v2: pkg.Write(v2); break;
                case Quaternion q: pkg.Write(q); break;
                case ZDOID id: pkg.Write(id); break;
                case HitData hit: hit.Serialize(pkg); break;
                case List<string> list: pkg.Write(list.Count); foreach (string item in list) pkg.Write(item); break;
                case null: throw new ArgumentNullException(nameof(parameters), "RPC argument is null");
                default: throw new NotSupportedException("RPC argument type " + p.GetType());
            }
        }
    }

    /// <summary>Reads one RPC argument of the given type.</summary>
    public static object Deserialize(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Vector2i)) return pkg.ReadVector2i();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(HitData)) { var hit = new HitData(); hit.Deserialize(pkg); return hit; }
        if (type == typeof(List<string>))
        {
            var list = new List<string>();
            for (int n = pkg.ReadInt(); n > 0; n--) list.Add(pkg.ReadString());
            return list;
        }
        throw new NotSupportedException("RPC argument type " + type);
    }
}
