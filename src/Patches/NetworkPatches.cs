namespace PeldeBex.BountyBoard.Patches;

using System;
using HarmonyLib;
using PeldeBex.Core;

// The game creates its routed RPC system when the network starts; the board's RPCs are registered on it then.
internal static class NetworkPatches
{
    public static readonly Type[] All = { typeof(RoutedRpcCreated) };

    [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
    private static class RoutedRpcCreated
    {
        // A failure here must not break the game's network start.
        private static void Postfix()
        {
            try { Net.Register(); }
            catch (Exception e) { Log.Error($"Could not register the board's RPCs: {e.Message}"); }
        }
    }
}
