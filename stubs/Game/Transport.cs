// Plain stand-in for the game's transport: whole packages over TCP between processes (stub-only).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

// One connection. A background thread queues each package received; the main thread takes them.
public class ZSocket : ISocket
{
    readonly TcpClient m_client;
    readonly NetworkStream m_stream;
    readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    internal string m_hostName;
    internal volatile bool m_closed;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = client.Client.RemoteEndPoint?.ToString();
        new Thread(Read) { IsBackground = true }.Start();
    }

    // On the server: the platform id the peer gave in its peer info.
    public string GetHostName() => m_hostName;

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try { lock (m_stream) { m_stream.Write(BitConverter.GetBytes(data.Length)); m_stream.Write(data); } }
        catch (Exception) { m_closed = true; }
    }

    internal bool TryReceive(out ZPackage pkg) => m_received.TryDequeue(out pkg);

    void Read()
    {
        var reader = new BinaryReader(m_stream);
        try
        {
            while (true)
            {
                int size = reader.ReadInt32();
                byte[] data = reader.ReadBytes(size);
                if (data.Length < size) break;
                m_received.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception) { }
        m_closed = true;
    }

    internal void Close()
    {
        m_closed = true;
        m_client.Close();
    }
}

// A bare connection of the stand-in game's own, with no world: the tests' other end.
public class StandInConnection
{
    public readonly ZRpc Rpc;
    readonly ZSocket m_socket;

    // The routed calls received: who sent them, their name and their package.
    public readonly List<(long Sender, string Name, ZPackage Pkg)> Routed = new List<(long, string, ZPackage)>();

    public StandInConnection(TcpClient client)
    {
        Rpc = new ZRpc(m_socket = new ZSocket(client));
        Rpc.Register<ZPackage>("RoutedRPC", (r, p) =>
        {
            long sender = p.ReadLong();
            p.ReadLong();
            Routed.Add((sender, p.ReadString(), new ZPackage(p.ReadByteArray())));
        });
    }

    public static StandInConnection Connect(string address, int port) => new StandInConnection(new TcpClient(address, port));

    public void Close() => m_socket.Close();

    // Handles the packages received so far.
    public void Poll()
    {
        while (m_socket.TryReceive(out var pkg)) Rpc.Receive(pkg);
    }

    // A call with one package holding these values; a routed call with sender, target and name.
    public void Send(string rpc, params object[] values) => Rpc.Invoke(rpc, Pack(values));
    public void SendRouted(long sender, long target, string name, params object[] values) =>
        Send("RoutedRPC", sender, target, name, Pack(values).GetArray());

    public static ZPackage Pack(params object[] values)
    {
        var pkg = new ZPackage();
        foreach (var v in values)
            switch (v)
            {
                case long l: pkg.Write(l); break;
                case int i: pkg.Write(i); break;
                case string s: pkg.Write(s); break;
                case double d: pkg.Write(d); break;
                case bool b: pkg.Write(b); break;
                case byte[] a: pkg.Write(a); break;
            }
        return pkg;
    }
}
