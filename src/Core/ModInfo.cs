namespace PeldeBex.Core;

// Who a plugin is. RPC names and Harmony ids start with the GUID, so they are unique to the plugin.
public sealed class ModInfo
{
    private readonly string _guid;

    public string Name { get; }
    public string Version { get; }

    public ModInfo(string guid, string name, string version)
    {
        _guid = guid;
        Name = name;
        Version = version;
    }

    public string RpcName(string suffix) => _guid + "." + suffix;

    public string HarmonyId(string group) => _guid + "." + group;
}
