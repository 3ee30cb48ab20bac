// Stand-in for the host game's network between machines (none of the game's own protocol): two processes of the
// example on this machine, one the server and one a client, joined over TCP on 127.0.0.1 only. A routed call travels
// as one frame: its length, its kind, then RoutedRPCData's bytes (message id, sender, target, method hash and the
// ZPackage of its arguments). The server runs a call meant for it or for everybody and passes on one meant for
// another peer or for everybody. Frames are read on background threads and handled on the main thread from ZNet's
// Update, as the game handles its network in its frame loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public static partial class GameHost
{
    /// <summary>Makes the game started as a server listen on 127.0.0.1:port; dedicated, it has no local player.</summary>
    public static void Host(int port, bool dedicated = false)
    {
        ZNet.instance.m_isDedicated = dedicated;
        ZNet.instance.m_link = ZLink.Listen(port);
    }

    /// <summary>Joins the server at 127.0.0.1:port: learns its id and world, then starts the game as its client.</summary>
    public static void Connect(string host, int port)
    {
        ZLink link = ZLink.Join(host, port, out long serverID, out string worldName, out long worldUID);
        StartGame(worldName, false);
        ZNet.instance.m_world = new World { m_name = worldName, m_uid = worldUID };
        ZRoutedRpc.instance.m_serverPeerID = serverID;
        ZNet.instance.m_link = link;
        link.Start(ZNet.instance.GetUID());
    }
}

public partial class ZNet
{
    internal ZLink m_link;

    private void Update() => m_link?.Pump();

    partial void OnShutdown()
    {
        m_link?.Close();
        m_link = null;
    }
}

public partial class ZRoutedRpc
{
    partial void Forward(RoutedRPCData data) => ZNet.instance?.m_link?.Send(data);
}

/// <summary>This end's connections: a server's listener and its peers, or a client's one line to the server.</summary>
internal sealed class ZLink
{
    private const byte Welcome = 1, Hello = 2, Call = 3;

    private sealed class Peer
    {
        public TcpClient Tcp;
        public BinaryWriter Writer;
        public BinaryReader Reader;
        public long ID;
    }

    private readonly bool m_server;
    private TcpListener m_listener;
    private readonly List<Peer> m_peers = new List<Peer>();
    private readonly ConcurrentQueue<Action> m_inbox = new ConcurrentQueue<Action>();
    private byte[] m_welcome;
    private volatile bool m_closed;

    private ZLink(bool server) { m_server = server; }

    internal static ZLink Listen(int port)
    {
        ZLink link = new ZLink(true);
        ZPackage welcome = new ZPackage();
        welcome.Write(ZNet.instance.GetUID());
        welcome.Write(ZNet.instance.GetWorldName());
        welcome.Write(ZNet.instance.GetWorldUID());
        link.m_welcome = welcome.GetArray();
        link.m_listener = new TcpListener(IPAddress.Loopback, port);
        link.m_listener.Start();
        new Thread(link.Accept) { IsBackground = true }.Start();
        Debug.Log("Server listening on 127.0.0.1:" + port + (ZNet.instance.IsDedicated() ? " (dedicated)" : ""));
        return link;
    }

    internal static ZLink Join(string host, int port, out long serverID, out string worldName, out long worldUID)
    {
        if (host != "127.0.0.1") throw new ArgumentException("Only 127.0.0.1 can be joined, not " + host + ".");
        TcpClient tcp = new TcpClient();
        tcp.Connect(IPAddress.Loopback, port);
        tcp.ReceiveTimeout = 10000;
        Peer server = Open(tcp);
        if (!Read(server, out byte kind, out byte[] body) || kind != Welcome)
            throw new IOException("The server at 127.0.0.1:" + port + " did not answer.");
        tcp.ReceiveTimeout = 0;
        ZPackage pkg = new ZPackage(body);
        serverID = pkg.ReadLong();
        worldName = pkg.ReadString();
        worldUID = pkg.ReadLong();
        server.ID = serverID;
        ZLink link = new ZLink(false);
        link.m_peers.Add(server);
        return link;
    }

    /// <summary>A client's first word to the server: its peer id; then its calls are read.</summary>
    internal void Start(long uid)
    {
        Peer server = m_peers[0];
        ZPackage pkg = new ZPackage();
        pkg.Write(uid);
        Write(server, Hello, pkg.GetArray());
        new Thread(() => Listen(server)) { IsBackground = true }.Start();
        Debug.Log("Connected to the server " + server.ID + " at " + server.Tcp.Client.RemoteEndPoint + ".");
    }

    private static Peer Open(TcpClient tcp)
    {
        tcp.NoDelay = true;
        NetworkStream stream = tcp.GetStream();
        return new Peer { Tcp = tcp, Writer = new BinaryWriter(stream), Reader = new BinaryReader(stream) };
    }

    private void Accept()
    {
        while (!m_closed)
        {
            TcpClient tcp;
            try { tcp = m_listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            Peer peer = Open(tcp);
            Write(peer, Welcome, m_welcome);
            m_inbox.Enqueue(() => m_peers.Add(peer));
            new Thread(() => Listen(peer)) { IsBackground = true }.Start();
        }
    }

    // Reads frames until the line closes; each is handled on the main thread.
    private void Listen(Peer peer)
    {
        while (!m_closed && Read(peer, out byte kind, out byte[] body))
            m_inbox.Enqueue(() => Received(peer, kind, body));
        m_inbox.Enqueue(() => Gone(peer));
    }

    private static bool Read(Peer peer, out byte kind, out byte[] body)
    {
        kind = 0;
        body = null;
        try
        {
            int length = peer.Reader.ReadInt32();
            kind = peer.Reader.ReadByte();
            body = peer.Reader.ReadBytes(length);
            return body.Length == length;
        }
        catch (Exception) { return false; }
    }

    private static void Write(Peer peer, byte kind, byte[] body)
    {
        lock (peer)
        {
            try
            {
                peer.Writer.Write(body.Length);
                peer.Writer.Write(kind);
                peer.Writer.Write(body);
                peer.Writer.Flush();
            }
            catch (Exception) { peer.Tcp.Close(); }
        }
    }

    /// <summary>Handles what has arrived: called from the main thread every frame.</summary>
    internal void Pump()
    {
        while (m_inbox.TryDequeue(out Action received)) received();
    }

    private void Received(Peer from, byte kind, byte[] body)
    {
        if (kind == Hello && m_server)
        {
            from.ID = new ZPackage(body).ReadLong();
            Debug.Log("Peer " + from.ID + " connected.");
            return;
        }
        if (kind != Call || ZRoutedRpc.instance == null) return;
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(new ZPackage(body));
        long me = ZNet.instance != null ? ZNet.instance.GetUID() : 0L;
        if (data.m_targetPeerID == me || data.m_targetPeerID == ZRoutedRpc.Everybody) ZRoutedRpc.instance.HandleRoutedRPC(data);
        // The server passes on what is meant for another peer, or for everybody.
        if (m_server && data.m_targetPeerID != me) Send(data, from);
    }

    private void Gone(Peer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.Tcp.Close();
        if (m_closed) return;
        Debug.Log(m_server ? "Peer " + peer.ID + " disconnected." : "The server closed the connection.");
    }

    /// <summary>A call to its target: everybody, or the one peer of that id (on a client, everything goes to the server).</summary>
    internal void Send(RoutedRPCData data) => Send(data, null);

    private void Send(RoutedRPCData data, Peer except)
    {
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        byte[] body = pkg.GetArray();
        foreach (Peer peer in m_peers.ToArray())
            if (peer != except && (!m_server || data.m_targetPeerID == ZRoutedRpc.Everybody || data.m_targetPeerID == peer.ID))
                Write(peer, Call, body);
    }

    internal void Close()
    {
        m_closed = true;
        m_listener?.Stop();
        foreach (Peer peer in m_peers) peer.Tcp.Close();
        m_peers.Clear();
    }
}
