namespace PeldeBex.Core;

// The cheat mark other plugins of the maker set on a ZDO.
public static class CheatUtils
{
    public const string CheatKey = "peldebex.cheated";

    public static bool IsCheated(ZDO zdo) => zdo.GetBool(CheatKey);
}
