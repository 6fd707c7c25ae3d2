/*
 * Registers ten routed RPCs. Every payload is a single length-prefixed byte array, which TryRead
 * checks before BountyWire decodes it. Five handlers run on the server: kill, deliver, confirm,
 * release and payout ack. Each one passes ServerReady and KnownSender, then gives the decoded
 * message to ServerState.Service, and Finish logs the note, marks the state changed and sends the
 * outgoing messages. The other five run on clients. Each passes ClientReady and then hands its
 * message to ClientView. Every handler catches its own exceptions, so a bad packet only produces a
 * debug line.
 */
namespace PeldeBex.BountyBoard;

using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

// Routed RPCs.
//
// The server only records packets from the host or from peers whose version handshake was validated. The
// client side only accepts packets that come from the server.
internal static class Net
{
    /// <summary>
    /// This caps the payload bytes, so a whole package may be at most 4100 bytes once the 4-byte
    /// length is counted.
    /// </summary>
    private const int MaxPayloadBytes = 4096;

    public static void Register()
    {
        // Both states are cleared before the routed instance is checked, so they are reset even
        // when nothing gets registered.
        ServerState.Reset();
        ClientView.Reset();
        var routed = ZRoutedRpc.instance;
        if (routed == null) return;
        var mod = Plugin.Mod;
        routed.Register<ZPackage>(mod.RpcName(Names.KillRpc), RPC_Kill);
        routed.Register<ZPackage>(mod.RpcName(Names.DeliverRpc), RPC_Deliver);
        routed.Register<ZPackage>(mod.RpcName(Names.ConfirmRpc), RPC_Confirm);
        routed.Register<ZPackage>(mod.RpcName(Names.ReleaseRpc), RPC_Release);
        routed.Register<ZPackage>(mod.RpcName(Names.PayoutAckRpc), RPC_PayoutAck);
        routed.Register<ZPackage>(mod.RpcName(Names.SyncRpc), RPC_Sync);
        routed.Register<ZPackage>(mod.RpcName(Names.ReplyRpc), RPC_Reply);
        routed.Register<ZPackage>(mod.RpcName(Names.DoneRpc), RPC_Done);
        routed.Register<ZPackage>(mod.RpcName(Names.PayoutRpc), RPC_Payout);
        routed.Register<ZPackage>(mod.RpcName(Names.NoticeRpc), RPC_Notice);
    }

    // False when there is no server to send to.
    public static bool TrySendToServer(string suffix, byte[] data)
    {
        try
        {
            var znet = ZNet.instance;
            if (ZRoutedRpc.instance == null || znet == null) return false;
            // A host always passes this check. A client passes only while it has a server peer.
            if (!znet.IsServer() && znet.GetServerPeer() == null) return false;
            var pkg = new ZPackage();
            pkg.Write(data);
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.Mod.RpcName(suffix), pkg);
            return true;
        }
        catch (Exception e)
        {
            Log.Debug($"Could not send {suffix}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// This has no try block. Dispatch catches around each call to it.
    /// </summary>
    private static void SendTo(long target, string suffix, byte[] data)
    {
        if (ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(data);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, Plugin.Mod.RpcName(suffix), pkg);
    }

    /// <summary>
    /// When one send throws, it is logged and the rest of the messages are still sent.
    /// </summary>
    public static void Dispatch(IEnumerable<Outgoing> messages)
    {
        foreach (var message in messages)
        {
            try
            {
                SendTo(message.Target, message.Rpc, message.Data);
            }
            catch (Exception e)
            {
                Log.Debug($"Could not send {message.Rpc} to {message.Target}: {e.Message}");
            }
        }
    }

    // A byte array in a ZPackage is a 4-byte length and the bytes. Refused when the length does not fit, so a
    // packet cannot make the reader allocate as much as it likes.
    private static bool TryRead(ZPackage pkg, out byte[] data)
    {
        data = null;
        if (pkg == null) return false;
        var size = pkg.Size();
        // Size 4 or less leaves no room for a length plus bytes. For a 100-byte payload, the size
        // is 104, which is within the 4100 limit.
        if (size < 4 || size > MaxPayloadBytes + 4) return false;
        var length = pkg.ReadInt();
        // The length is compared with the bytes left after the int was read. With size 104 and
        // position 4, 100 bytes remain, so a declared length of 101 is refused.
        if (length < 1 || length > MaxPayloadBytes || length > pkg.Size() - pkg.GetPos()) return false;
        data = pkg.ReadByteArray(length);
        // The result must be non-null and exactly as long as declared.
        return data != null && data.Length == length;
    }

    // Gates a server-side RPC. Nothing is recorded while this is false.
    private static bool ServerReady()
    {
        var znet = ZNet.instance;
        // EnsureLoaded is last, so loading is only tried on an active server.
        return Plugin.Active && znet != null && znet.IsServer() && ServerState.EnsureLoaded();
    }

    // The host, or a peer whose version handshake was validated.
    private static bool KnownSender(long sender, out string name)
    {
        name = "?";
        var znet = ZNet.instance;
        if (znet == null) return false;
        // The sender is this machine's own session, so the host is calling itself.
        if (sender == ZDOMan.GetSessionID())
        {
            name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Host";
            return true;
        }
        foreach (var peer in znet.GetPeers())
        {
            // A peer counts only once its RPC exists and the version handshake marked it
            // validated. Until then its packets are ignored.
            if (peer.m_uid == sender && peer.m_rpc != null && VersionHandshake.IsValidated(peer.m_rpc))
            {
                name = peer.m_playerName;
                return true;
            }
        }
        return false;
    }

    private static void Finish(ServiceResult result, string what, long sender)
    {
        if (result.Note != null) Log.Debug($"{what} from {sender}: {result.Note}");
        // The time is stored only when the service reports a change. The outgoing messages are
        // sent either way.
        if (result.Changed) ServerState.MarkChanged(Time.unscaledTime);
        Dispatch(result.Out);
    }

    private static void RPC_Kill(long sender, ZPackage pkg)
    {
        try
        {
            if (!ServerReady() || !KnownSender(sender, out var name)) return;
            if (!TryRead(pkg, out var data) || !BountyWire.TryDecodeKill(data, out var report))
            {
                Log.Debug($"Dropped a malformed kill report from {sender}.");
                return;
            }
            // Kill handling also receives the connected players, so credit and payouts can be
            // limited to them.
            Finish(ServerState.Service.HandleKill(sender, report, Time.unscaledTime, ServerState.Settings(),
                ServerState.Players()), "Kill report", sender);
        }
        catch (Exception e)
        {
            Log.Debug($"Dropped a kill report from {sender}: {e.Message}");
        }
    }

    private static void RPC_Deliver(long sender, ZPackage pkg)
    {
        try
        {
            if (!ServerReady() || !KnownSender(sender, out var name)) return;
            if (!TryRead(pkg, out var data) || !BountyWire.TryDecodeDeliver(data, out var request))
            {
                Log.Debug($"Dropped a malformed delivery request from {sender}.");
                return;
            }
            Finish(ServerState.Service.HandleDeliver(sender, request, Time.unscaledTime, ServerState.Settings()), "Delivery request", sender);
        }
        catch (Exception e)
        {
            Log.Debug($"Dropped a delivery request from {sender}: {e.Message}");
        }
    }

    private static void RPC_Confirm(long sender, ZPackage pkg)
    {
        try
        {
            if (!ServerReady() || !KnownSender(sender, out var name)) return;
            if (!TryRead(pkg, out var data) || !BountyWire.TryDecodeConfirm(data, out var confirm))
            {
                Log.Debug($"Dropped a malformed confirm from {sender}.");
                return;
            }
            // Only confirm uses the sender's name from KnownSender, so the service can attribute
            // the delivery.
            Finish(ServerState.Service.HandleConfirm(sender, name, confirm, Time.unscaledTime,
                ServerState.Settings(), ServerState.Players()), "Delivery confirm", sender);
        }
        catch (Exception e)
        {
            Log.Debug($"Dropped a confirm from {sender}: {e.Message}");
        }
    }

    private static void RPC_Release(long sender, ZPackage pkg)
    {
        try
        {
            if (!ServerReady() || !KnownSender(sender, out var name)) return;
            if (!TryRead(pkg, out var data) || !BountyWire.TryDecodeRelease(data, out var release))
            {
                Log.Debug($"Dropped a malformed release from {sender}.");
                return;
            }
            // Release and ack need neither the settings nor the player list, only the sender and
            // the time.
            Finish(ServerState.Service.HandleRelease(sender, release, Time.unscaledTime), "Delivery release", sender);
        }
        catch (Exception e)
        {
            Log.Debug($"Dropped a release from {sender}: {e.Message}");
        }
    }

    private static void RPC_PayoutAck(long sender, ZPackage pkg)
    {
        try
        {
            if (!ServerReady() || !KnownSender(sender, out var name)) return;
            if (!TryRead(pkg, out var data) || !BountyWire.TryDecodePayoutAck(data, out var ack))
            {
                Log.Debug($"Dropped a malformed payout ack from {sender}.");
                return;
            }
            Finish(ServerState.Service.HandleAck(sender, ack, Time.unscaledTime), "Payout ack", sender);
        }
        catch (Exception e)
        {
            Log.Debug($"Dropped a payout ack from {sender}: {e.Message}");
        }
    }

    // The server's peer, as the connection reports it.
    private static bool FromServer(long sender)
    {
        var znet = ZNet.instance;
        if (znet == null) return false;
        // On the host the server is this machine, so only its own session id is accepted.
        if (znet.IsServer()) return sender == ZDOMan.GetSessionID();
        var server = znet.GetServerPeer();
        return server != null && server.m_uid == sender;
    }

    /// <summary>
    /// ClientView.Enabled is set only on machines with graphics, so a headless server ignores every
    /// client-bound packet.
    /// </summary>
    private static bool ClientReady(long sender) => Plugin.Active && ClientView.Enabled && FromServer(sender);

    private static void RPC_Sync(long sender, ZPackage pkg)
    {
        try
        {
            if (!ClientReady(sender)) return;
            if (!TryRead(pkg, out var data) || !BountyWire.TryDecodeSync(data, out var sync))
            {
                Log.Debug("Dropped a malformed sync.");
                return;
            }
            // The decoded sync is handed over as it is. What it changes is up to ClientView.
            ClientView.OnSync(sync);
        }
        catch (Exception e)
        {
            Log.Debug($"Dropped a sync: {e.Message}");
        }
    }

    private static void RPC_Reply(long sender, ZPackage pkg)
    {
        try
        {
            if (!ClientReady(sender)) return;
            if (!TryRead(pkg, out var data) || !BountyWire.TryDecodeReply(data, out var reply))
            {
                Log.Debug("Dropped a malformed delivery reply.");
                return;
            }
            ClientView.OnReply(reply);
        }
        catch (Exception e)
        {
            Log.Debug($"Dropped a delivery reply: {e.Message}");
        }
    }

    private static void RPC_Done(long sender, ZPackage pkg)
    {
        try
        {
            if (!ClientReady(sender)) return;
            if (!TryRead(pkg, out var data) || !BountyWire.TryDecodeDone(data, out var done))
            {
                Log.Debug("Dropped a malformed delivery result.");
                return;
            }
            ClientView.OnDone(done);
        }
        catch (Exception e)
        {
            Log.Debug($"Dropped a delivery result: {e.Message}");
        }
    }

    private static void RPC_Payout(long sender, ZPackage pkg)
    {
        try
        {
            if (!ClientReady(sender)) return;
            if (!TryRead(pkg, out var data) || !BountyWire.TryDecodePayout(data, out var payout))
            {
                Log.Debug("Dropped a malformed payout.");
                return;
            }
            ClientView.OnPayout(payout);
        }
        catch (Exception e)
        {
            Log.Debug($"Dropped a payout: {e.Message}");
        }
    }

    private static void RPC_Notice(long sender, ZPackage pkg)
    {
        try
        {
            if (!ClientReady(sender)) return;
            if (!TryRead(pkg, out var data) || !BountyWire.TryDecodeNotice(data, out var notice))
            {
                Log.Debug("Dropped a malformed notice.");
                return;
            }
            // Notices arrive like every other client message: through ClientReady, TryRead and a
            // decoder.
            ClientView.OnNotice(notice);
        }
        catch (Exception e)
        {
            Log.Debug($"Dropped a notice: {e.Message}");
        }
    }
}
