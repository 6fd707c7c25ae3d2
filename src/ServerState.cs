namespace PeldeBex.BountyBoard;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using PeldeBex.Core;

// The server's board for the open world, its save file, and the settings and players handed to it.
//
// The save is one file per world in the loader's config folder: the bytes of the book's own Save, written to
// a temp file and moved over the old one.
internal static class ServerState
{
    public static BountyService Service { get; private set; } = new BountyService(new System.Random());

    // True while the board has changes the file does not have, since ChangedAt.
    public static bool Pending { get; private set; }
    public static double ChangedAt { get; private set; }

    private static bool _loaded;
    // Kept from the load, so a late Flush still writes to the world the board came from.
    private static string _path;
    private static readonly PoolCache KillPool = new("KillPool", "a creature");
    private static readonly PoolCache DeliverPool = new("DeliverPool", "an item");

    public static void Reset()
    {
        Flush();
        Service = new BountyService(new System.Random());
        _loaded = false;
        _path = null;
        Pending = false;
        KillPool.Clear();
        DeliverPool.Clear();
    }

    // Loads the world's saved board the first time it is called with a world open. True when ready.
    public static bool EnsureLoaded()
    {
        if (_loaded) return true;
        var znet = ZNet.instance;
        if (znet == null) return false;
        _loaded = true;
        _path = Path.Combine(BepInEx.Paths.ConfigPath, $"bountyboard.{SafeName(znet.GetWorldName())}.dat");
        try
        {
            // No file is a new board.
            if (!File.Exists(_path)) return true;
            // A file that does not read leaves the board empty; the next save replaces it.
            if (Service.Book.Load(File.ReadAllBytes(_path))) Log.Info($"Loaded {Service.Book.Count} bounties from {_path}.");
            else Log.Warning($"The saved board {_path} could not be read. The board starts empty.");
        }
        catch (Exception e)
        {
            Log.Warning($"The saved board {_path} could not be read ({e.Message}). The board starts empty.");
        }
        return true;
    }

    public static void MarkChanged(double now)
    {
        if (Pending) return;
        Pending = true;
        ChangedAt = now;
    }

    public static void Flush()
    {
        if (!Pending || !_loaded || _path == null) return;
        try
        {
            var data = Service.Book.Save();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, data);
            File.Move(temp, _path, true);
            Pending = false;
            Log.Debug($"Saved {Service.Book.Count} bounties to {_path}.");
        }
        catch (Exception e)
        {
            // The changes stay pending, and the next try waits for another delay.
            ChangedAt = Time.unscaledTime;
            Log.Error($"Could not save the board to {_path}: {e.Message}");
        }
    }

    public static BoardSettings Settings()
    {
        var cfg = Plugin.Cfg;
        return new BoardSettings
        {
            Enabled = cfg.BoardEnabled.Value,
            Active = cfg.ActiveBounties.Value,
            RotateDaily = cfg.RotateDaily.Value,
            MaxCoins = cfg.MaxCoinsPerBounty.Value,
            Share = cfg.Share.Value,
            Kills = KillPool.Get(cfg.KillPool.Value, ZNetScene.instance == null ? null : IsCreature),
            Delivers = DeliverPool.Get(cfg.DeliverPool.Value, ObjectDB.instance == null ? null : IsItem),
        };
    }

    private static bool IsCreature(string name)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        return prefab != null && prefab.GetComponent<Character>() != null;
    }

    private static bool IsItem(string name)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        return prefab != null && prefab.GetComponent<ItemDrop>() != null;
    }

    // The host's local player, then each validated peer with a name.
    public static IReadOnlyList<PlayerRef> Players()
    {
        var players = new List<PlayerRef>();
        if (Player.m_localPlayer != null) players.Add(new PlayerRef(ZDOMan.GetSessionID(), Player.m_localPlayer.GetPlayerName()));
        var znet = ZNet.instance;
        if (znet == null) return players;
        foreach (var peer in znet.GetPeers())
        {
            if (peer.m_rpc != null && VersionHandshake.IsValidated(peer.m_rpc) && !string.IsNullOrEmpty(peer.m_playerName))
                players.Add(new PlayerRef(peer.m_uid, peer.m_playerName));
        }
        return players;
    }

    // Replaces a character a file name cannot hold with _.
    private static string SafeName(string world)
    {
        var sb = new StringBuilder();
        foreach (var c in world ?? "")
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.Length == 0 ? "_" : sb.ToString();
    }

    // One pool setting, parsed and resolved once per text, so its warnings are logged once.
    private sealed class PoolCache
    {
        private readonly string _key;
        private readonly string _what;
        private string _text;
        private List<PoolEntry> _entries = new();

        public PoolCache(string key, string what)
        {
            _key = key;
            _what = what;
        }

        public void Clear() => _text = null;

        // Without the game's prefabs there is nothing to resolve against yet, so nothing is kept.
        public List<PoolEntry> Get(string text, Func<string, bool> exists)
        {
            if (exists == null) return new List<PoolEntry>();
            text ??= "";
            if (_text == text) return _entries;
            var parsed = PoolParser.Parse(text);
            foreach (var warning in parsed.Warnings) Log.Warning($"{_key}: {warning}");
            var missing = new List<string>();
            _entries = PoolParser.Resolve(parsed.Entries, exists, missing);
            if (missing.Count > 0) Log.Warning($"{_key}: skipped {string.Join(", ", missing)}: not {_what} in this game.");
            _text = text;
            return _entries;
        }
    }
}
