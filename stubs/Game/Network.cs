// Stand-in for the game's network layer (ZNet, ZRpc, ZRoutedRpc, ZPackage, ZDO): only the members this project
// calls. There are no sockets: a ZRpc hands what it sends to whoever plays the other end (the host), and
// HandlePackage runs what arrives. The methods that patches target are kept out of inlining.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

// A byte buffer: ints, strings and byte arrays (a 4-byte length and the bytes) written and read in order.
public class ZPackage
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
        _writer = new BinaryWriter(_stream, Encoding.UTF8);
        _reader = new BinaryReader(_stream, Encoding.UTF8);
    }

    public void Write(int value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);

    public void Write(byte[] data)
    {
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public int ReadInt() => _reader.ReadInt32();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray(int count) => _reader.ReadBytes(count);
    public int Size() => (int)_stream.Length;
    public int GetPos() => (int)_stream.Position;
    public byte[] GetArray() => _stream.ToArray();
}

// One connection. Invoke hands the message to the other end; HandlePackage runs a message that arrived.
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _handlers = new();
    public Action<string, ZPackage> m_send;

    public void Register(string method, Action<ZRpc, ZPackage> handler) => _handlers[method] = handler;

    public void Invoke(string method, ZPackage pkg) => m_send?.Invoke(method, new ZPackage(pkg.GetArray()));

    public void HandlePackage(string method, ZPackage pkg)
    {
        if (_handlers.TryGetValue(method, out var handler)) handler(this, new ZPackage(pkg.GetArray()));
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName;
    public bool m_server;

    public ZNetPeer(ZRpc rpc, long uid, bool server)
    {
        m_rpc = rpc;
        m_uid = uid;
        m_server = server;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public struct PlayerInfo
    {
        public string m_name;
        public long m_uid;
    }

    public bool m_isServer = true;
    public string m_worldName = "World";
    private readonly List<ZNetPeer> _peers = new();

    // The game creates its routed RPC system when the network starts.
    public void Awake()
    {
        instance = this;
        new ZRoutedRpc(m_isServer);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;
    public string GetWorldName() => m_worldName;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(_peers);

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (var peer in _peers)
            if (peer.m_server) return peer;
        return null;
    }

    // The players in the world: the local player on this machine, then every peer that sent its peer info.
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_uid = ZDOMan.GetSessionID() });
        foreach (var peer in _peers)
            if (peer.m_playerName != null) list.Add(new PlayerInfo { m_name = peer.m_playerName, m_uid = peer.m_uid });
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        _peers.Add(peer);
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
    }

    // The other end's player name. With it the peer is in the game and gets routed RPCs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = _peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_playerName = pkg.ReadString();
        ZRoutedRpc.instance?.AddPeer(peer);
        Console.WriteLine($"[net] {peer.m_playerName} joined.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!_peers.Remove(peer)) return;
        ZRoutedRpc.instance?.RemovePeer(peer);
        Console.WriteLine($"[net] {peer.m_playerName ?? "peer " + peer.m_uid} disconnected.");
    }
}

// RPCs routed by session id. Target 0 is everybody, this machine included; a message for this machine runs
// at once, with the sender's session id. Others go over the peer's connection as "RoutedRPC".
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;

    private readonly bool _server;
    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new();
    private readonly List<ZNetPeer> _peers = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        _server = server;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> handler) where T : ZPackage
        => _handlers[name] = (sender, pkg) => handler(sender, (T)pkg);

    public void AddPeer(ZNetPeer peer)
    {
        _peers.Add(peer);
        peer.m_rpc.Register("RoutedRPC", (rpc, pkg) => HandleRoutedRPC(peer, pkg));
    }

    public void RemovePeer(ZNetPeer peer) => _peers.Remove(peer);

    // Without a target the message goes to the server.
    public void InvokeRoutedRPC(string method, ZPackage pkg)
    {
        if (_server) InvokeRoutedRPC(ZDOMan.GetSessionID(), method, pkg);
        else
        {
            var server = _peers.Find(p => p.m_server);
            if (server != null) InvokeRoutedRPC(server.m_uid, method, pkg);
        }
    }

    public void InvokeRoutedRPC(long target, string method, ZPackage pkg)
    {
        var self = ZDOMan.GetSessionID();
        foreach (var peer in _peers.ToArray())
        {
            if (target != Everybody && target != peer.m_uid) continue;
            var routed = new ZPackage();
            routed.Write(method);
            routed.Write(pkg.GetArray());
            peer.m_rpc.Invoke("RoutedRPC", routed);
        }
        if (target == Everybody || target == self) Run(self, method, pkg);
    }

    private void HandleRoutedRPC(ZNetPeer from, ZPackage routed)
    {
        var method = routed.ReadString();
        var data = routed.ReadByteArray(routed.ReadInt());
        Run(from.m_uid, method, new ZPackage(data));
    }

    private void Run(long sender, string method, ZPackage pkg)
    {
        if (_handlers.TryGetValue(method, out var handler)) handler(sender, new ZPackage(pkg.GetArray()));
    }
}
