// Stand-in for the game's networking: packages, RPC endpoints over TCP sockets on this machine, and the
// replicated world objects (ZDOs). Plain working code, written from what HideName and the host call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines (FNV-1a over UTF-16 code units).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            // The game's own string hash is a different function, so these hashes do not match the
            // ones the game computes for the same names.
            foreach (char c in text) { hash = (hash ^ (uint)(c & 0xFF)) * 16777619; hash = (hash ^ (uint)(c >> 8)) * 16777619; }
            return (int)hash;
        }
    }
}

/// <summary>A byte buffer written and read in order.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;
    public ZPackage() : this(Array.Empty<byte>()) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }
    public void Write(int v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(ZPackage v) { var data = v.GetArray(); writer.Write(data.Length); writer.Write(data); }
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZPackage ReadPackage() => new(reader.ReadBytes(reader.ReadInt32()));
    public byte[] GetArray() => stream.ToArray();
    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) => stream.Position = pos;
}

public interface ISocket
{
    bool IsConnected();
    string GetHostName();
    void Send(ZPackage package);
    /// <summary>The next received package, or null when none is waiting.</summary>
    ZPackage Recv();
    void Close();
}

/// <summary>
/// The platform transport, carried here over TCP on this machine. Each end first sends its platform
/// account id, which the other end reports as its host name.
/// </summary>
public sealed class ZSteamSocket : ISocket
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly ConcurrentQueue<ZPackage> received = new();
    private readonly object sendLock = new();
    private readonly string remote;
    private volatile bool connected = true;

    public ZSteamSocket(TcpClient client, string localAccount)
    {
        this.client = client;
        client.NoDelay = true;
        stream = client.GetStream();
        Send(Encoding.UTF8.GetBytes(localAccount));
        remote = Encoding.UTF8.GetString(ReadFrame() ?? Array.Empty<byte>());
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    public bool IsConnected() => connected;
    public string GetHostName() => remote;
    public void Send(ZPackage package) => Send(package.GetArray());
    public ZPackage Recv() => received.TryDequeue(out var package) ? package : null;
    public void Close() { connected = false; client.Close(); }

    private void Send(byte[] data)
    {
        if (!connected) return;
        try { lock (sendLock) { stream.Write(BitConverter.GetBytes(data.Length)); stream.Write(data); } }
        catch (IOException) { connected = false; }
        catch (ObjectDisposedException) { connected = false; }
    }

    private byte[] ReadFrame()
    {
        try
        {
            var header = new byte[4];
            stream.ReadExactly(header);
            var data = new byte[BitConverter.ToInt32(header)];
            stream.ReadExactly(data);
            return data;
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException) { connected = false; return null; }
    }

    private void ReadLoop()
    {
        while (connected && ReadFrame() is byte[] data) received.Enqueue(new ZPackage(data));
    }
}

/// <summary>
/// Named remote calls over a socket. Invoke writes the method hash and its arguments into a package;
/// Update reads the packages that arrived and calls the handler registered under that name.
/// </summary>
public sealed class ZRpc
{
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> handlers = new();
    public ZRpc(ISocket socket) => m_socket = socket;
    public ISocket m_socket { get; }

    public void Register<T>(string name, Action<ZRpc, T> action) => handlers[name.GetStableHashCode()] = (rpc, p) => action(rpc, Read<T>(p));
    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> action) => handlers[name.GetStableHashCode()] = (rpc, p) => { var a = Read<T1>(p); action(rpc, a, Read<T2>(p)); };
    public void Unregister(string name) => handlers.Remove(name.GetStableHashCode());

    public void Invoke(string name, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write(name.GetStableHashCode());
        foreach (var parameter in parameters)
        {
            switch (parameter)
            {
                case int v: package.Write(v); break;
                case long v: package.Write(v); break;
                case bool v: package.Write(v); break;
                case string v: package.Write(v); break;
                case ZDOID v: package.Write(v); break;
                case Vector3 v: package.Write(v); break;
                case ZPackage v: package.Write(v); break;
                // The game's RPC layer also carries further types such as float; in this stub any
                // type not listed throws.
                default: throw new ArgumentException("Unsupported RPC parameter " + parameter?.GetType().Name);
            }
        }
        m_socket.Send(package);
    }

    /// <summary>Dispatches every package received so far; unknown methods are dropped.</summary>
    public void Update()
    {
        while (m_socket.Recv() is ZPackage package)
            if (handlers.TryGetValue(package.ReadInt(), out var handler)) handler(this, package);
    }

    private static T Read<T>(ZPackage p)
    {
        object value = typeof(T) == typeof(int) ? p.ReadInt() : typeof(T) == typeof(long) ? p.ReadLong() : typeof(T) == typeof(bool) ? p.ReadBool()
            : typeof(T) == typeof(string) ? p.ReadString() : typeof(T) == typeof(ZDOID) ? p.ReadZDOID() : typeof(T) == typeof(Vector3) ? p.ReadVector3()
            : typeof(T) == typeof(ZPackage) ? p.ReadPackage() : throw new ArgumentException("Unsupported RPC parameter " + typeof(T).Name);
        return (T)value;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

/// <summary>A replicated world object: owner, prefab, position and named values.</summary>
public sealed class ZDO
{
    public ZDOID m_uid;
    private long owner;
    private int prefab;
    private Vector3 position;
    private readonly Dictionary<int, int> ints = new();
    private readonly Dictionary<int, long> longs = new();
    private readonly Dictionary<int, string> strings = new();
    public bool IsValid() => !m_uid.Equals(ZDOID.None);
    public long GetOwner() => owner;
    public void SetOwner(long value) => owner = value;
    public int GetPrefab() => prefab;
    public void SetPrefab(int value) => prefab = value;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, string value) => strings[hash] = value;

    public void Serialize(ZPackage p)
    {
        p.Write(m_uid); p.Write(owner); p.Write(prefab); p.Write(position);
        p.Write(ints.Count); foreach (var kv in ints) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(longs.Count); foreach (var kv in longs) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(strings.Count); foreach (var kv in strings) { p.Write(kv.Key); p.Write(kv.Value); }
    }

    public static ZDO Deserialize(ZPackage p)
    {
        var zdo = new ZDO { m_uid = p.ReadZDOID(), owner = p.ReadLong(), prefab = p.ReadInt(), position = p.ReadVector3() };
        for (int i = p.ReadInt(); i > 0; i--) zdo.ints[p.ReadInt()] = p.ReadInt();
        for (int i = p.ReadInt(); i > 0; i--) zdo.longs[p.ReadInt()] = p.ReadLong();
        for (int i = p.ReadInt(); i > 0; i--) zdo.strings[p.ReadInt()] = p.ReadString();
        return zdo;
    }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new();
    private uint nextId;
    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out var zdo) ? zdo : null;
    public IEnumerable<ZDO> GetAll() => objects.Values;
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++nextId) };
        zdo.SetOwner(ZNet.GetUID()); zdo.SetPrefab(prefab); zdo.SetPosition(position);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public void Put(ZDO zdo) => objects[zdo.m_uid] = zdo;
    public void Remove(ZDOID id) => objects.Remove(id);
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode(), s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode(), s_rightItem = "RightItem".GetStableHashCode(), s_chestItem = "ChestItem".GetStableHashCode(), s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode(), s_shoulderItem = "ShoulderItem".GetStableHashCode(), s_utilityItem = "UtilityItem".GetStableHashCode(), s_trinketItem = "TrinketItem".GetStableHashCode();
}
