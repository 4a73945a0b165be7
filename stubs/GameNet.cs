// Stand-in for the game's network (ZNet, its peers, routed calls and packages), which cannot be had here. Only
// the members that the plug-in calls. A world started on this machine is the server of its session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>Values written one after another and read back in the same order.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(int v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");
    public void Write(byte[] v) { _writer.Write(v.Length); _writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray()
    {
        int n = _reader.ReadInt32();
        byte[] b = _reader.ReadBytes(n);
        if (b.Length != n) throw new EndOfStreamException($"{b.Length} of {n} bytes");
        return b;
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public int GetPos() => (int)_stream.Position;
    public int Size() => (int)_stream.Length;
    public byte[] GetArray() => _stream.ToArray();
}

/// <summary>A connection's far end, as the server sees it.</summary>
public sealed class ZSocket
{
    private readonly string _hostName;
    public ZSocket(string hostName) { _hostName = hostName; }
    public string GetHostName() => _hostName;
}

/// <summary>Another machine of the session: a player on the server, the server on a client.</summary>
public sealed class ZNetPeer
{
    public long m_uid;
    public ZSocket m_socket;
    public Vector3 m_refPos;
    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>The session: who is the server, the world's name, the peers and the admin list.</summary>
public sealed class ZNet : MonoBehaviour
{
    private static ZNet _instance;
    public static ZNet instance => _instance ? _instance : null;

    public string m_worldName = "";
    public bool m_dedicated;
    public bool m_isServer = true;
    public readonly List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

    private void Awake() => _instance = this;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public string GetWorldName() => m_worldName;
    public List<ZNetPeer> GetPeers() => _peers.ToList();
    public List<ZNetPeer> GetConnectedPeers() => _peers.ToList();
    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : _peers.FirstOrDefault();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>A console line for the server to run; on the server itself it runs here.</summary>
    public void RemoteCommand(string line)
    {
        if (m_isServer && Console.instance != null) Console.instance.TryRunCommand(line);
    }
}

/// <summary>Calls by name to one peer, to the server, or to everybody (0).</summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new Dictionary<string, Action<long, ZPackage>>();

    public void Register(string name, Action<long> f) => _handlers[name] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => _handlers[name] = (s, p) => f(s, Read<T>(p));
    public void Register<T, U>(string name, Action<long, T, U> f) => _handlers[name] = (s, p) => { T t = Read<T>(p); f(s, t, Read<U>(p)); };

    /// <summary>To the server.</summary>
    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(ServerUid(), method, parameters);

    /// <summary>To one peer, or to everybody with 0, this machine included.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        var p = new ZPackage();
        foreach (object o in parameters) WriteValue(p, o);
        long me = ZDOMan.GetSessionID();
        if (targetPeerID == 0L || targetPeerID == me) Handle(me, method, p.GetArray());
    }

    private static long ServerUid() => ZNet.instance == null || ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;

    internal void Handle(long sender, string method, byte[] payload)
    {
        if (_handlers.TryGetValue(method, out Action<long, ZPackage> h)) h(sender, new ZPackage(payload));
    }

    private static void WriteValue(ZPackage p, object o)
    {
        switch (o)
        {
            case ZPackage z: p.Write(z); break;
            case string s: p.Write(s); break;
            case bool b: p.Write(b); break;
            case int i: p.Write(i); break;
            case long l: p.Write(l); break;
            case float f: p.Write(f); break;
            case byte[] a: p.Write(a); break;
            default: throw new ArgumentException("a routed call cannot carry " + (o?.GetType().Name ?? "null"));
        }
    }

    private static T Read<T>(ZPackage p)
    {
        Type t = typeof(T);
        object v = t == typeof(ZPackage) ? p.ReadPackage() : t == typeof(string) ? p.ReadString() : t == typeof(bool) ? p.ReadBool()
            : t == typeof(int) ? p.ReadInt() : t == typeof(long) ? p.ReadLong() : t == typeof(float) ? p.ReadSingle()
            : t == typeof(byte[]) ? (object)p.ReadByteArray() : throw new ArgumentException("a routed call cannot carry " + t.Name);
        return (T)v;
    }
}
