namespace PeldeBex.Core;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;

// Config entries whose server values hold on every client. Values travel as their config-file text in one
// package: an int count, then section, key and text for each entry.
public sealed class SyncedConfig
{
    private readonly ModInfo _mod;
    private readonly ConfigFile _file;
    private readonly List<ConfigEntryBase> _entries = new();
    // The text each entry had when it was last sent, or when it was bound.
    private readonly Dictionary<ConfigEntryBase, string> _sent = new();
    // The server's values, good only while _receivedFor is ZNet.instance.
    private readonly Dictionary<ConfigEntryBase, object> _received = new();
    private ZNet _receivedFor;

    public SyncedConfig(ModInfo mod, ConfigFile file)
    {
        _mod = mod;
        _file = file;
    }

    public SyncedEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var entry = _file.Bind(section, key, defaultValue, description);
        _entries.Add(entry);
        _sent[entry] = entry.GetSerializedValue();
        return new SyncedEntry<T>(this, entry);
    }

    // On a server, sends the entries changed since they were last sent to every validated peer.
    public void Tick(float now)
    {
        var znet = ZNet.instance;
        if (znet == null || !znet.IsServer()) return;
        var changed = new List<ConfigEntryBase>();
        foreach (var entry in _entries)
        {
            var text = entry.GetSerializedValue();
            if (_sent[entry] == text) continue;
            _sent[entry] = text;
            changed.Add(entry);
        }
        if (changed.Count == 0) return;
        var pkg = Package(changed);
        foreach (var peer in znet.GetPeers())
            if (VersionHandshake.IsValidated(peer.m_rpc)) peer.m_rpc.Invoke(_mod.RpcName("Config"), pkg);
    }

    // A newly validated peer gets every value.
    internal void SendAll(ZRpc rpc) => rpc.Invoke(_mod.RpcName("Config"), Package(_entries));

    // On a client, keeps the server's values for this ZNet. Unknown keys and text that does not convert are
    // skipped.
    internal void Apply(ZNet znet, ZPackage pkg)
    {
        if (_receivedFor != znet)
        {
            _received.Clear();
            _receivedFor = znet;
        }
        var count = pkg.ReadInt();
        for (var i = 0; i < count; i++)
        {
            var section = pkg.ReadString();
            var key = pkg.ReadString();
            var text = pkg.ReadString();
            var entry = _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
            if (entry == null) continue;
            try { _received[entry] = TomlTypeConverter.ConvertToValue(text, entry.SettingType); }
            catch (Exception) { Log.Warning($"The server's value for {section}/{key} does not read: {text}"); }
        }
    }

    internal bool TryGetServerValue(ConfigEntryBase entry, out object value)
    {
        value = null;
        var znet = ZNet.instance;
        return znet != null && znet == _receivedFor && _received.TryGetValue(entry, out value);
    }

    private static ZPackage Package(List<ConfigEntryBase> entries)
    {
        var pkg = new ZPackage();
        pkg.Write(entries.Count);
        foreach (var entry in entries)
        {
            pkg.Write(entry.Definition.Section);
            pkg.Write(entry.Definition.Key);
            pkg.Write(entry.GetSerializedValue());
        }
        return pkg;
    }
}

// The local value on a server or outside a session; the server's value on a client that has received it.
public sealed class SyncedEntry<T>
{
    private readonly SyncedConfig _config;
    private readonly ConfigEntry<T> _entry;

    internal SyncedEntry(SyncedConfig config, ConfigEntry<T> entry)
    {
        _config = config;
        _entry = entry;
    }

    public T Value => _config.TryGetServerValue(_entry, out var value) ? (T)value : _entry.Value;
}
