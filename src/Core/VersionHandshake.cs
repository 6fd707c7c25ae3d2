namespace PeldeBex.Core;

using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

// Both sides send their version on every new connection. The server validates a peer whose version matches
// and sends it the synced values; a peer whose peer info comes before that is refused, so a server with the
// plugin refuses clients without it. A client's session starts when the server's version matches.
public static class VersionHandshake
{
    private static readonly object Mark = new();
    private static readonly ConditionalWeakTable<ZRpc, object> Validated = new();
    private static ModInfo _mod;
    private static SyncedConfig _synced;
    // The client ZNet whose server sent a matching version.
    private static ZNet _matched;

    public static Type[] PatchClasses => new[] { typeof(NewConnectionPatch), typeof(PeerInfoPatch) };

    // A server's session lasts while its ZNet does; a client's while the ZNet the server matched on does.
    public static bool SessionActive
    {
        get
        {
            var znet = ZNet.instance;
            return znet != null && (znet.IsServer() || znet == _matched);
        }
    }

    public static void Init(ModInfo mod, SyncedConfig synced)
    {
        _mod = mod;
        _synced = synced;
    }

    public static bool IsValidated(ZRpc rpc) => rpc != null && Validated.TryGetValue(rpc, out _);

    private static string Describe(ZNetPeer peer) => peer.m_playerName ?? "peer " + peer.m_uid;

    private static void OnVersion(ZNet znet, ZNetPeer peer, ZPackage pkg)
    {
        try
        {
            var version = pkg.ReadString();
            if (znet.IsServer())
            {
                if (version != _mod.Version)
                {
                    Log.Warning($"{Describe(peer)} has {_mod.Name} {version}, not {_mod.Version}. It is not validated.");
                    return;
                }
                if (!Validated.TryAdd(peer.m_rpc, Mark)) return;
                Log.Info($"{Describe(peer)} validated ({_mod.Name} {version}).");
                _synced.SendAll(peer.m_rpc);
            }
            else if (peer.m_server)
            {
                if (version != _mod.Version)
                {
                    Log.Error($"The server has {_mod.Name} {version}, this machine has {_mod.Version}. The mod stays idle.");
                    return;
                }
                _matched = znet;
                Log.Info($"The server has {_mod.Name} {version}.");
            }
        }
        catch (Exception e)
        {
            Log.Warning($"Dropped a version message from {Describe(peer)}: {e.Message}");
        }
    }

    // Only the server's values count on a client.
    private static void OnConfig(ZNet znet, ZNetPeer peer, ZPackage pkg)
    {
        if (znet.IsServer() || !peer.m_server) return;
        try { _synced.Apply(znet, pkg); }
        catch (Exception e) { Log.Warning($"Dropped the server's config values: {e.Message}"); }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class NewConnectionPatch
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            var rpc = peer.m_rpc;
            rpc.Register(_mod.RpcName("Version"), (_, pkg) => OnVersion(__instance, peer, pkg));
            rpc.Register(_mod.RpcName("Config"), (_, pkg) => OnConfig(__instance, peer, pkg));
            var version = new ZPackage();
            version.Write(_mod.Version);
            rpc.Invoke(_mod.RpcName("Version"), version);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    private static class PeerInfoPatch
    {
        private static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer() || IsValidated(rpc)) return true;
            var peer = __instance.GetPeers().Find(p => p.m_rpc == rpc);
            Log.Warning($"Refused {(peer != null ? Describe(peer) : "a peer")}: it has not shown {_mod.Name} {_mod.Version}.");
            if (peer != null) __instance.Disconnect(peer);
            return false;
        }
    }
}
