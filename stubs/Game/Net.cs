// Plain stand-in for the game's networking and world objects: only what the plug-in calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using UnityEngine;

public class World
{
    public string m_name;
    public long m_uid;
    public World(string name, long uid) { m_name = name; m_uid = uid; }
}

public interface ISocket
{
    string GetHostName();
    void Send(ZPackage pkg);
}

// One connection's named calls; the ZNet (or a bare connection) feeds Receive on the main thread.
public class ZRpc
{
    readonly ISocket m_socket;
    readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    public ZRpc(ISocket socket) { m_socket = socket; }

    public void Register<T>(string name, Action<ZRpc, T> handler) where T : ZPackage => m_functions[name] = (r, p) => handler(r, (T)p);

    public void Invoke(string name, params object[] args)
    {
        var pkg = new ZPackage();
        pkg.Write(name);
        foreach (var a in args) pkg.Write(((ZPackage)a).GetArray());
        m_socket.Send(pkg);
    }

    internal void Receive(ZPackage pkg)
    {
        if (m_functions.TryGetValue(pkg.ReadString(), out var f)) f(this, new ZPackage(pkg.ReadByteArray()));
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ISocket m_socket;
    public string m_playerName = "";
    public long m_playerID;
    public ZDOID m_characterID = ZDOID.None;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;
    internal static bool s_joining;
    internal bool m_isServer = true, m_admin;
    internal double m_netTime;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly ConcurrentQueue<ZSocket> m_accepted = new ConcurrentQueue<ZSocket>();
    TcpListener m_listener;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        m_isServer = !s_joining;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc(m_isServer);
    }

    // The world's clock follows the frames; packages received are handled here, in order.
    void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_accepted.TryDequeue(out var accepted)) OnNewConnection(new ZNetPeer { m_socket = accepted, m_rpc = new ZRpc(accepted) });
        foreach (var peer in m_peers.ToArray())
        {
            if (!(peer.m_socket is ZSocket s)) continue;
            bool closed = s.m_closed;
            while (m_peers.Contains(peer) && s.TryReceive(out var pkg)) peer.m_rpc.Receive(pkg);
            if (!closed || !m_peers.Contains(peer)) continue;
            Disconnect(peer);
            if (!m_isServer) { System.Console.WriteLine("The server has gone"); StandInGame.EndWorld(false); return; }
        }
    }

    void OnDestroy()
    {
        if (instance != this) return;
        Close();
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    // Other processes join on this port; 0 takes any free one. Returns the port.
    internal int Listen(IPAddress address, int port)
    {
        var listener = m_listener = new TcpListener(address, port);
        listener.Start();
        new Thread(() =>
        {
            try { while (true) m_accepted.Enqueue(new ZSocket(listener.AcceptTcpClient())); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    // The joining side: the connection, then its peer info (the plug-in's handshake goes first).
    internal void Connect(ZSocket socket, string platformId)
    {
        var peer = new ZNetPeer { m_socket = socket, m_rpc = new ZRpc(socket) };
        OnNewConnection(peer);
        var player = Player.m_localPlayer;
        peer.m_rpc.Invoke("PeerInfo", StandInConnection.Pack(ZDOMan.GetSessionID(), player.GetPlayerName(), player.GetPlayerID(), platformId));
    }

    internal void Close()
    {
        m_listener?.Stop();
        foreach (var peer in m_peers) (peer.m_socket as ZSocket)?.Close();
    }

    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public double GetTimeSeconds() => m_netTime;

    // adminlist.txt in the game's root: one id per line; // starts a comment.
    public bool IsAdmin(string hostName)
    {
        var path = Path.Combine(Paths.GameRootPath, "adminlist.txt");
        if (string.IsNullOrEmpty(hostName) || !File.Exists(path)) return false;
        foreach (var line in File.ReadAllLines(path))
            if (!line.StartsWith("//") && line.Trim() == hostName) return true;
        return false;
    }

    // A client knows it from the server's answer to its peer info.
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_admin;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => ZRoutedRpc.instance?.Receive(peer, pkg));
        System.Console.WriteLine("Connection from " + peer.m_socket?.GetHostName());
    }

    // The server records the joiner (session id, name, player id, platform id) and answers with its
    // session id, world and clock, and whether the joiner is an admin; the client takes that answer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        if (!m_isServer)
        {
            World = new World(pkg.ReadString(), pkg.ReadLong());
            m_netTime = pkg.ReadDouble();
            m_admin = pkg.ReadBool();
            System.Console.WriteLine("Joined world " + World.m_name);
            return;
        }
        peer.m_playerName = pkg.ReadString();
        peer.m_playerID = pkg.ReadLong();
        string platformId = pkg.ReadString();
        if (peer.m_socket is ZSocket s) s.m_hostName = platformId;
        ZRoutedRpc.instance.m_peers.Add(peer);
        rpc.Invoke("PeerInfo", StandInConnection.Pack(ZDOMan.GetSessionID(), World.m_name, World.m_uid, m_netTime, IsAdmin(platformId)));
        System.Console.WriteLine(peer.m_playerName + " joined");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        ZRoutedRpc.instance?.m_peers.Remove(peer);
        (peer.m_socket as ZSocket)?.Close();
        System.Console.WriteLine(m_isServer ? "Disconnected " + peer.m_playerName : "Disconnected from the server");
    }

    // The world's end; the host destroys the world's objects after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_listener?.Stop();
        foreach (var peer in m_peers.ToArray()) Disconnect(peer);
        System.Console.WriteLine("World " + World?.m_name + " shut down");
    }
}

// Routed calls go through the server: to it, to one peer, or to everybody. The sender is the
// caller's session id; the server takes a client's from its peer info, not from the package.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    readonly bool m_server;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly Dictionary<string, Action<long, object>> m_functions = new Dictionary<string, Action<long, object>>();

    public ZRoutedRpc(bool server) { m_server = server; }

    public void Register<T>(string name, Action<long, T> handler) => m_functions[name] = (s, a) => handler(s, (T)a);

    public void InvokeRoutedRPC(string name, params object[] args) =>
        InvokeRoutedRPC(m_server ? ZDOMan.GetSessionID() : ZNet.instance?.GetServerPeer()?.m_uid ?? Everybody, name, args);

    public void InvokeRoutedRPC(long target, string name, params object[] args) =>
        Route(null, ZDOMan.GetSessionID(), target, name, args.Length > 0 ? ((ZPackage)args[0]).GetArray() : new byte[0]);

    internal void Receive(ZNetPeer from, ZPackage pkg)
    {
        if (m_server && !m_peers.Contains(from)) return;
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        Route(from, m_server ? from.m_uid : sender, target, pkg.ReadString(), pkg.ReadByteArray());
    }

    // Runs the call here if it is for here; a client sends its own calls on to the server, the
    // server forwards to the target, or to every peer but the one it came from.
    void Route(ZNetPeer from, long sender, long target, string name, byte[] data)
    {
        long me = ZDOMan.GetSessionID();
        if ((target == me || target == Everybody) && m_functions.TryGetValue(name, out var f)) f(sender, new ZPackage(data));
        if (target == me) return;
        var to = m_server ? m_peers.FindAll(p => p != from && (target == Everybody || p.m_uid == target))
            : from == null && ZNet.instance?.GetServerPeer() is ZNetPeer server ? new List<ZNetPeer> { server } : new List<ZNetPeer>();
        foreach (var p in to) p.m_rpc.Invoke("RoutedRPC", StandInConnection.Pack(sender, target, name, data));
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }

    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public string ReadString() => m_reader.ReadString();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public byte[] ReadByteArray(int count) => m_reader.ReadBytes(count);
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public byte[] GetArray() => m_stream.ToArray();
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
    public bool IsNone() => UserID == 0 && ID == 0;
}

public class ZDO
{
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public long GetLong(int hash, long def) => m_longs.TryGetValue(hash, out var v) ? v : def;
}

public class ZDOMan
{
    public static ZDOMan instance;
    static readonly long s_sessionID = System.Random.Shared.NextInt64(1, long.MaxValue);
    internal readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    public static long GetSessionID() => s_sessionID;
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var z) ? z : null;
}

public static class ZDOVars
{
    public static readonly int s_playerID = 0x4f1d2c; // the key's hash: any fixed number
}
