namespace PeldeBex.BountyBoard;

using System.Collections.Generic;
using PeldeBex.Core;

// Runs once a frame from Plugin.Update: the server's board on a server, and the client view with a screen.
internal static class BountyBoardControl
{
    // Seconds from the first unsaved change to the save.
    public const double SaveDelaySeconds = 10;

    // Peers that were there on the last tick, for the service they were sent.
    private static readonly HashSet<long> KnownPeers = new();
    private static BountyService _peersOf;

    public static bool SessionActive => Plugin.Active && VersionHandshake.SessionActive;

    public static void Tick(float now)
    {
        var znet = ZNet.instance;
        if (znet != null && znet.IsServer() && ServerState.EnsureLoaded()) ServerTick(now);
        if (ClientView.Enabled) ClientView.Tick(now);
    }

    private static void ServerTick(float now)
    {
        // The world's day comes from its environment, which may not be up yet.
        var env = EnvMan.instance;
        if (env == null) return;
        var service = ServerState.Service;
        var players = ServerState.Players();
        var lastDay = service.Book.LastDay;
        var result = service.Tick(now, env.GetCurrentDay(), ServerState.Settings(), players);
        if (result.Note != null) Log.Debug(result.Note);
        // A new day is saved too, so a restart does not rotate again.
        if (result.Changed || service.Book.LastDay != lastDay) ServerState.MarkChanged(now);
        Net.Dispatch(result.Out);

        // A new service is a new world, where nobody has been sent the board yet.
        if (_peersOf != service)
        {
            KnownPeers.Clear();
            _peersOf = service;
        }
        var here = new HashSet<long>();
        var host = ZDOMan.GetSessionID();
        foreach (var player in players)
        {
            if (player.Id == host) continue;
            here.Add(player.Id);
            // A peer that joined since the last tick gets the whole board.
            if (!KnownPeers.Contains(player.Id)) Net.Dispatch(new[] { service.Snapshot(player.Id) });
        }
        KnownPeers.Clear();
        KnownPeers.UnionWith(here);

        var sync = service.TakeSync(now);
        if (sync != null) Net.Dispatch(new[] { sync });
        if (ServerState.Pending && now - ServerState.ChangedAt >= SaveDelaySeconds) ServerState.Flush();
    }
}
