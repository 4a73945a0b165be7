// Stand-in for the game's network (ZNet, its peers, routed calls and packages), which cannot be had here. Only
// the members that the plug-in calls, and what the host needs to serve or join. A world started on this machine
// is the server of its session; players join it over TCP on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
    internal readonly TcpClient Client;
    private readonly object _sendLock = new object();

    internal ZSocket(TcpClient client, string hostName) { Client = client; _hostName = hostName; }
    public string GetHostName() => _hostName;

    /// <summary>One message: its length, then its bytes.</summary>
    internal void Send(ZPackage message)
    {
        byte[] data = message.GetArray();
        try
        {
            lock (_sendLock)
            {
                NetworkStream s = Client.GetStream();
                s.Write(BitConverter.GetBytes(data.Length), 0, 4);
                s.Write(data, 0, data.Length);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
    }

    /// <summary>Reads messages on a thread of its own into the queue; null once the connection is closed.</summary>
    internal void ReadInto(ConcurrentQueue<KeyValuePair<ZSocket, byte[]>> queue)
    {
        new Thread(() =>
        {
            try
            {
                var reader = new BinaryReader(Client.GetStream());
                while (true) queue.Enqueue(new KeyValuePair<ZSocket, byte[]>(this, reader.ReadBytes(reader.ReadInt32())));
            }
            catch (Exception) { queue.Enqueue(new KeyValuePair<ZSocket, byte[]>(this, null)); }
        }) { IsBackground = true }.Start();
    }
}

/// <summary>Another machine of the session: a player on the server, the server on a client.</summary>
public sealed class ZNetPeer
{
    public long m_uid;
    public ZSocket m_socket;
    public Vector3 m_refPos;
    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>The session: who is the server, the world's name, the peers and the admin list. Machines talk over
/// TCP; what arrives is handled on the main thread, in the frame after it came.</summary>
public sealed class ZNet : MonoBehaviour
{
    private static ZNet _instance;
    public static ZNet instance => _instance ? _instance : null;

    internal enum Msg : byte { Hello, Welcome, Rpc, RefPos, Command }

    public string m_worldName = "";
    public bool m_dedicated;
    public bool m_isServer = true;
    public readonly List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<KeyValuePair<ZSocket, byte[]>> _received = new ConcurrentQueue<KeyValuePair<ZSocket, byte[]>>();
    private TcpListener _listener;
    private ZSocket _server;
    private float _sinceRefPos;

    private void Awake() => _instance = this;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public string GetWorldName() => m_worldName;
    public List<ZNetPeer> GetPeers() => _peers.ToList();
    public List<ZNetPeer> GetConnectedPeers() => _peers.ToList();
    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : _peers.FirstOrDefault();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    internal static void Log(string text) => System.Console.WriteLine("[Info   :      Game] " + text);

    internal void Listen(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Log($"server '{m_worldName}' listening on {_listener.LocalEndpoint}");
        new Thread(() =>
        {
            try { while (true) new ZSocket(_listener.AcceptTcpClient(), "").ReadInto(_received); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    internal void Connect(string host, int port, string name)
    {
        _server = new ZSocket(new TcpClient(host, port), host + ":" + port);
        _server.ReadInto(_received);
        _server.Send(Message(Msg.Hello, ZDOMan.GetSessionID(), name));
        Log($"connecting to {host}:{port} as '{name}'");
    }

    internal void Close()
    {
        _listener?.Stop();
        _server?.Client.Close();
        foreach (ZNetPeer p in _peers) p.m_socket.Client.Close();
        _peers.Clear();
    }

    internal static ZPackage Message(Msg type, params object[] values)
    {
        var p = new ZPackage();
        p.Write((int)type);
        foreach (object v in values) ZRoutedRpc.WriteValue(p, v);
        return p;
    }

    /// <summary>A console line for the server to run, where the sender's name is on its admin list.</summary>
    public void RemoteCommand(string line)
    {
        if (m_isServer) Console.instance?.TryRunCommand(line);
        else _server?.Send(Message(Msg.Command, line));
    }

    private void Update()
    {
        while (_received.TryDequeue(out KeyValuePair<ZSocket, byte[]> m))
        {
            if (m.Value == null) { Closed(m.Key); continue; }
            var p = new ZPackage(m.Value);
            Handle(m.Key, (Msg)p.ReadInt(), p);
        }
        // A player tells the server where it is, for the zones the server keeps around it.
        _sinceRefPos += Time.deltaTime;
        if (!m_isServer && _sinceRefPos >= 0.5f && Player.m_localPlayer != null && GetServerPeer() != null)
        {
            _sinceRefPos = 0f;
            Vector3 p = Player.m_localPlayer.transform.position;
            _server.Send(Message(Msg.RefPos, p.x, p.y, p.z));
        }
    }

    private void Handle(ZSocket from, Msg type, ZPackage p)
    {
        ZNetPeer peer = _peers.FirstOrDefault(x => x.m_socket.Client == from.Client);
        switch (type)
        {
            case Msg.Hello when m_isServer:
                long uid = p.ReadLong();
                peer = new ZNetPeer { m_uid = uid, m_socket = new ZSocket(from.Client, p.ReadString()) };
                _peers.Add(peer);
                peer.m_socket.Send(Message(Msg.Welcome, ZDOMan.GetSessionID(), m_worldName));
                Log($"player '{peer.m_socket.GetHostName()}' joined as peer {uid}");
                break;
            case Msg.Welcome when !m_isServer:
                _peers.Add(new ZNetPeer { m_uid = p.ReadLong(), m_socket = from });
                m_worldName = p.ReadString();
                Log($"joined the server's world '{m_worldName}'");
                Game.MakeWorld();
                break;
            case Msg.Rpc:
                long sender = p.ReadLong(), target = p.ReadLong();
                ZRoutedRpc.instance?.Route(sender, target, p.ReadString(), p.ReadByteArray(), peer);
                break;
            case Msg.RefPos when peer != null:
                peer.m_refPos = new Vector3(p.ReadSingle(), p.ReadSingle(), p.ReadSingle());
                break;
            case Msg.Command when m_isServer && peer != null:
                string line = p.ReadString(), name = peer.m_socket.GetHostName();
                if (!IsAdmin(name)) { Log($"refused '{line}' from '{name}': not on the admin list"); break; }
                Log($"running '{line}' for admin '{name}'");
                Console.instance?.TryRunCommand(line);
                break;
        }
    }

    private void Closed(ZSocket socket)
    {
        ZNetPeer peer = _peers.FirstOrDefault(x => x.m_socket.Client == socket.Client);
        if (m_isServer)
        {
            if (peer == null) return;
            _peers.Remove(peer);
            Log($"player '{peer.m_socket.GetHostName()}' left");
            return;
        }
        Log("disconnected from the server: the session is over");
        Game.LeaveWorld();
    }
}

/// <summary>Calls by name to one peer, to the server, or to everybody (0), this machine included. Handlers run on
/// the main thread.</summary>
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
        Route(ZDOMan.GetSessionID(), targetPeerID, method, p.GetArray(), null);
    }

    private static long ServerUid() => ZNet.instance == null || ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;

    /// <summary>A call from sender, made here (from null) or come from a peer: handled here where it is for this
    /// machine or everybody, and passed on to the peers it is for that it has not come from.</summary>
    internal void Route(long sender, long target, string method, byte[] payload, ZNetPeer from)
    {
        long me = ZDOMan.GetSessionID();
        ZNet net = ZNet.instance;
        if (net != null && (from == null || net.IsServer()) && target != me)
        {
            ZPackage m = ZNet.Message(ZNet.Msg.Rpc, sender, target, method, payload);
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer != from && (target == 0L || target == peer.m_uid || !net.IsServer())) peer.m_socket.Send(m);
        }
        if ((target == 0L || target == me) && _handlers.TryGetValue(method, out Action<long, ZPackage> h)) h(sender, new ZPackage(payload));
    }

    internal static void WriteValue(ZPackage p, object o)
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
