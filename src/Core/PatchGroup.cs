namespace PeldeBex.Core;

using System;
using HarmonyLib;

// Patch classes applied together under one Harmony id: all of them, or none.
public sealed class PatchGroup
{
    public bool Applied { get; }

    private PatchGroup(bool applied) => Applied = applied;

    public static PatchGroup Apply(ModInfo mod, string name, Type[] classes)
    {
        var id = mod.HarmonyId(name);
        var harmony = new Harmony(id);
        try
        {
            foreach (var c in classes) harmony.CreateClassProcessor(c).Patch();
            return new PatchGroup(true);
        }
        catch (Exception e)
        {
            // The classes patched before the failure are undone, so nothing of the group stays.
            Log.Error($"Patch group {name} failed: {(e.InnerException ?? e).Message}");
            harmony.UnpatchAll(id);
            return new PatchGroup(false);
        }
    }
}
