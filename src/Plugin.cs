/*
 * Awake builds ModInfo, SyncedConfig, ModConfig and Log in that order, because ModConfig needs the
 * synced config and Log's debug switch reads the config. Start turns the mod on in stages. The
 * handshake and network patches are required. The kill patch is optional. On machines with
 * graphics it also enables ClientView, adds two console commands and applies the sign patches.
 * Active is set only after the required steps succeed, and it gates Update's ticking and
 * OnDestroy's flush.
 */
namespace PeldeBex.BountyBoard;

using BepInEx;
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

/// <summary>
/// The same id, name and version strings are repeated in the ModInfo that Awake creates.
/// </summary>
[BepInPlugin("com.garletor.peldebex.bountyboard", "PeldeBex Bounty Board", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal static ModInfo Mod;
    internal static ModConfig Cfg;
    internal static SyncedConfig Synced;
    internal static PatchGroup Handshake;
    internal static PatchGroup Network;
    internal static PatchGroup KillGroup;
    internal static PatchGroup SignGroup;
    /// <summary>
    /// Net's ServerReady and ClientReady also read this flag, so no RPC is handled before Start
    /// finishes.
    /// </summary>
    internal static bool Active;

    private void Awake()
    {
        Mod = new ModInfo("com.garletor.peldebex.bountyboard", "PeldeBex Bounty Board", "1.0.0");
        Synced = new SyncedConfig(Mod, Config);
        Cfg = new ModConfig(Config, Synced);
        Log.Init(Logger, () => Cfg.DebugLogging.Value);
    }

    private void Start()
    {
        if (!Cfg.Enabled.Value)
        {
            Log.Info("Disabled in config. No patches, no RPCs.");
            return;
        }
        VersionHandshake.Init(Mod, Synced);
        Handshake = PatchGroup.Apply(Mod, "Handshake", VersionHandshake.PatchClasses);
        // The mod is not safe without the handshake, so Start returns here and leaves Active
        // false.
        if (!Handshake.Applied)
        {
            Log.Error("The version handshake could not be patched. Bounty Board stays off, because it is not safe without it.");
            return;
        }
        Network = PatchGroup.Apply(Mod, "Network", Patches.NetworkPatches.All);
        if (!Network.Applied)
        {
            Log.Error("The network patches could not be applied. Bounty Board stays off.");
            return;
        }
        // A failed kill patch is only logged and setup goes on. Kill bounties just stop advancing.
        KillGroup = PatchGroup.Apply(Mod, "Kills", Patches.KillPatches.All);
        if (!KillGroup.Applied)
        {
            Log.Error("The kill patch could not be applied. Kill bounties will not advance.");
        }
        // The machine counts as headless when it runs in batch mode or has a null graphics device,
        // as a dedicated server does.
        var headless = Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        if (!headless)
        {
            ClientView.Enabled = true;
            // args[0] is the command itself, so fewer than two args means no creature was given.
            new Terminal.ConsoleCommand("bounty_kill", "[creature] report a kill to the bounty board", args => args.Context.AddString(args.Length < 2 ? "Usage: bounty_kill [creature]" : ClientView.ReportKill(args[1]) ? "Sent." : "Not sent."));
            // An amount that is missing or is not an integer prints the usage line instead of
            // sending.
            new Terminal.ConsoleCommand("bounty_deliver", "[item] [amount] hand items in to the bounty board", args => args.Context.AddString(args.Length < 3 || !int.TryParse(args[2], out var amount) ? "Usage: bounty_deliver [item] [amount]" : ClientView.Deliver(args[1], amount) ? "Sent." : "Not sent."));
            SignGroup = PatchGroup.Apply(Mod, "Signs", Patches.SignPatches.All);
            if (!SignGroup.Applied)
            {
                Log.Error("The sign patches could not be applied. Boards show their tag instead of the bounties.");
            }
        }
        Active = true;
        Log.Info($"{Mod.Name} {Mod.Version} loaded{(headless ? " (headless)." : ".")}");
    }

    private void Update()
    {
        if (!Active) return;
        // Synced settings are ticked before the board, so the board sees this frame's values.
        Synced.Tick(Time.unscaledTime);
        BountyBoardControl.Tick(Time.unscaledTime);
    }

    private void OnDestroy()
    {
        // Pending server state is written out on shutdown only when the mod was active.
        if (Active) ServerState.Flush();
    }
}
