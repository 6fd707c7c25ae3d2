namespace PeldeBex.BountyBoard.Patches;

using System;
using HarmonyLib;

// The kill patch: every character's death goes to Kills, which decides whether to report it.
internal static class KillPatches
{
    public static readonly Type[] All = { typeof(OnDeathPatch) };

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    private static class OnDeathPatch
    {
        private static void Prefix(Character __instance) => Kills.OnDeath(__instance);
    }
}
