/*
 * Turns pool text into entries in two steps. Parse splits on commas and then colons, checks the
 * name, count and coins, and skips repeated names. A bad entry adds a warning and is skipped
 * rather than throwing. Resolve then keeps only the entries whose names the caller's existence
 * check accepts, and adds the rest to a missing list.
 */
namespace PeldeBex.BountyBoard;

using System;
using System.Collections.Generic;
using System.Globalization;

// One thing bounties may be about.
internal sealed class PoolEntry
{
    public string Name { get; }
    public int Min { get; }
    public int Max { get; }
    public int Coins { get; }

    public PoolEntry(string name, int min, int max, int coins)
    {
        Name = name;
        Min = min;
        Max = max;
        Coins = coins;
    }
}

internal sealed class PoolParseResult
{
    public List<PoolEntry> Entries = new();
    public List<string> Warnings = new();
}

// The pool config entry: "Boar:3-6:40,Troll:1:120". Name:count:coins. Whether a name exists in the game is
// checked by Resolve, not here.
internal static class PoolParser
{
    public static PoolParseResult Parse(string text)
    {
        var result = new PoolParseResult();
        // Null, empty or whitespace-only text gives an empty result with no warning.
        if (string.IsNullOrWhiteSpace(text)) return result;
        if (text.Length > BountyRules.MaxPoolTextChars)
        {
            result.Warnings.Add("The pool is longer than 4096 characters and was ignored.");
            return result;
        }
        // Names are compared ignoring case, so "Boar" and later "boar" count as the same entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Split(','))
        {
            var entryText = raw.Trim();
            // Empty pieces, such as the one a trailing comma leaves, are skipped without a warning
            // and do not count toward the limit.
            if (entryText.Length == 0) continue;
            // Only accepted entries count, so the limit trips at the next non-empty piece after
            // the maximum is reached.
            if (result.Entries.Count >= BountyRules.MaxPoolEntries)
            {
                result.Warnings.Add("More than 64 entries. The rest were ignored.");
                break;
            }
            // "Boar:3-6:40" splits into "Boar", "3-6" and "40". Any extra or missing colon gives a
            // count other than three.
            var parts = entryText.Split(':');
            if (parts.Length != 3)
            {
                result.Warnings.Add($"Skipped '{Shorten(entryText)}': expected name:count:coins.");
                continue;
            }
            var name = parts[0].Trim();
            if (!BountyRules.ValidTarget(name))
            {
                result.Warnings.Add($"Skipped '{Shorten(entryText)}': the name must be a prefab name (letters, digits, _ and -).");
                continue;
            }
            if (!TryCount(parts[1].Trim(), out var min, out var max))
            {
                result.Warnings.Add($"Skipped '{Shorten(entryText)}': the count must be a number like 5 or a range like 3-8, from 1 to 1000.");
                continue;
            }
            // NumberStyles.None refuses signs, spaces inside the number and thousands separators,
            // so "+40" and "1,000" are both skipped.
            if (!int.TryParse(parts[2].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var coins)
                || coins < 1 || coins > BountyRules.HardMaxCoins)
            {
                result.Warnings.Add($"Skipped '{Shorten(entryText)}': the coins must be a number from 1 to 10000.");
                continue;
            }
            // The repeat check comes after validation, so an invalid first entry does not reserve
            // the name.
            if (!seen.Add(name))
            {
                result.Warnings.Add($"Skipped '{Shorten(entryText)}': {name} is already in the pool.");
                continue;
            }
            result.Entries.Add(new PoolEntry(name, min, max, coins));
        }
        return result;
    }

    private static bool TryCount(string text, out int min, out int max)
    {
        min = max = 0;
        if (text.Length == 0) return false;
        // The text splits at the first dash. "3-8" gives 3 and 8, "-3" fails because the left side
        // is empty, and "3-8-9" fails because "8-9" does not parse.
        var dash = text.IndexOf('-');
        if (dash < 0)
        {
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out min)) return false;
            // A plain number such as "5" is both the smallest and the largest count.
            max = min;
        }
        else
        {
            if (!int.TryParse(text.Substring(0, dash).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out min)) return false;
            if (!int.TryParse(text.Substring(dash + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out max)) return false;
        }
        // "8-3" fails because max is below min, and "0" fails because the count must be at least
        // 1.
        return min >= 1 && max >= min
            && max <= BountyRules.HardMaxCount;
    }

    private static string Shorten(string text) => text.Length <= 40 ? text : text.Substring(0, 40) + "...";

    // Keeps the entries the caller can resolve, and reports the names it cannot.
    public static List<PoolEntry> Resolve(IEnumerable<PoolEntry> entries, Func<string, bool> exists, List<string> missing)
    {
        var kept = new List<PoolEntry>();
        foreach (var entry in entries)
        {
            bool ok;
            // An exception thrown by the existence check counts as a missing name. The missing
            // list may be null, in which case names are dropped without being reported.
            try { ok = exists(entry.Name); } catch (Exception) { ok = false; }
            if (ok) kept.Add(entry);
            else missing?.Add(entry.Name);
        }
        return kept;
    }
}
