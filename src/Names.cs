/*
 * Holds the short suffixes for the mod's routed RPCs and patch groups. All turns them into full
 * names through ModInfo.RpcName and ModInfo.HarmonyId. It yields thirteen strings: ten RPC names
 * and three Harmony ids.
 */
namespace PeldeBex.BountyBoard;

using System.Collections.Generic;
using PeldeBex.Core;

// The strings that identify this mod.
internal static class Names
{
    // Routed RPC suffixes.
    public const string KillRpc = "BountyKill";
    public const string DeliverRpc = "BountyDeliver";
    public const string ConfirmRpc = "BountyConfirm";
    public const string ReleaseRpc = "BountyRelease";
    public const string PayoutAckRpc = "BountyPayoutAck";
    public const string SyncRpc = "BountySync";
    public const string ReplyRpc = "BountyReply";
    public const string DoneRpc = "BountyDone";
    public const string PayoutRpc = "BountyPayout";
    public const string NoticeRpc = "BountyNotice";

    /// <summary>
    /// Plugin.Start passes the literals "Network", "Kills" and "Signs" to PatchGroup.Apply, so
    /// these constants have to match those strings.
    /// </summary>
    public const string NetworkGroup = "Network";
    public const string KillsGroup = "Kills";
    public const string SignsGroup = "Signs";

    /// <summary>
    /// The RPCs come out in the same order in which Net.Register registers them, followed by the
    /// three patch group ids.
    /// </summary>
    public static IEnumerable<string> All(ModInfo mod)
    {
        yield return mod.RpcName(KillRpc);
        yield return mod.RpcName(DeliverRpc);
        yield return mod.RpcName(ConfirmRpc);
        yield return mod.RpcName(ReleaseRpc);
        yield return mod.RpcName(PayoutAckRpc);
        yield return mod.RpcName(SyncRpc);
        yield return mod.RpcName(ReplyRpc);
        yield return mod.RpcName(DoneRpc);
        yield return mod.RpcName(PayoutRpc);
        yield return mod.RpcName(NoticeRpc);
        yield return mod.HarmonyId(NetworkGroup);
        yield return mod.HarmonyId(KillsGroup);
        yield return mod.HarmonyId(SignsGroup);
    }
}
