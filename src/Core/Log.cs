namespace PeldeBex.Core;

using System;
using BepInEx.Logging;

// The plugin's log. Nothing is written before Init.
public static class Log
{
    private static ManualLogSource _source;
    private static Func<bool> _debug;

    public static void Init(ManualLogSource source, Func<bool> debug)
    {
        _source = source;
        _debug = debug;
    }

    public static void Info(string text) => _source?.LogInfo(text);

    public static void Warning(string text) => _source?.LogWarning(text);

    public static void Error(string text) => _source?.LogError(text);

    // The delegate is asked on every call, so a changed setting applies at once. Debug lines go out at Info
    // level, which the loader's log shows.
    public static void Debug(string text)
    {
        if (DebugOn()) _source?.LogInfo("[debug] " + text);
    }

    // A throwing delegate counts as off.
    private static bool DebugOn()
    {
        try { return _debug != null && _debug(); }
        catch (Exception) { return false; }
    }
}
