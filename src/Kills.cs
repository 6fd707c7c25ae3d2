namespace PeldeBex.BountyBoard;

using System.Collections.Generic;
using PeldeBex.Core;

// Reports a killed creature back to the server.
//
// Only the owner of the creature's ZDO reports it, and only when the creature is not tamed, its ZDO is not
// marked as cheated and its prefab is a valid target. The players credited are the connected ones whose
// attacker flag is set on the creature's ZDO.
internal static class Kills
{
    public static void OnDeath(Character character)
    {
        if (!BountyBoardControl.SessionActive || !Plugin.Cfg.BoardEnabled.Value) return;
        if (character == null || character.IsPlayer()) return;
        var nview = character.m_nview;
        // Only the ZDO owner reports, so other machines that see the same death send nothing.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        if (character.IsTamed()) return;
        var zdo = nview.GetZDO();
        var znet = ZNet.instance;
        if (zdo == null || znet == null) return;
        if (CheatUtils.IsCheated(zdo)) return;

        var prefab = Utils.GetPrefabName(character.gameObject);
        if (!BountyRules.ValidTarget(prefab)) return;
        // Each player is credited once.
        var credited = new List<string>();
        foreach (var info in znet.GetPlayerList())
        {
            // At most 8 players are credited.
            if (credited.Count >= BountyWire.MaxReportPlayers) break;
            if (string.IsNullOrEmpty(info.m_name)) continue;
            // The attacker flag is keyed by the raw name, but the cleaned name is what gets
            // credited. Two names that clean alike count once.
            if (!zdo.GetBool(ZDOVars.s_attackers + info.m_name)) continue;
            var name = BountyRules.CleanPlayerName(info.m_name);
            if (name.Length > 0 && !credited.Contains(name)) credited.Add(name);
        }
        if (credited.Count == 0) return;

        // The creature's ZDO id is sent as the kill's identity.
        var id = zdo.m_uid;
        var report = new KillReport
        {
            KillUser = id.UserID,
            KillId = id.ID,
            Creature = prefab,
            Players = credited,
        };
        // A failed send is dropped, not retried, and only a sent report is logged.
        if (Net.TrySendToServer(Names.KillRpc, BountyWire.EncodeKill(report)))
            Log.Debug($"Reported the death of {prefab} ({id.UserID}:{id.ID}), credited to {string.Join(", ", credited)}.");
    }
}
