/*
 * Holds the fixed bounds the board, the service and the wire format share, with clamps for the two
 * settings a user may set. It also checks target names and cleans player names. PlayerRef,
 * AddContributor, HandleKill and TryDecodeKill all clean names with CleanPlayerName, so names are
 * always compared in their cleaned form.
 */
using System;
using System.Text;

namespace PeldeBex.BountyBoard
{
    /// <summary>
    /// Bounds for bounty data, plus the rules for target and player names.
    /// </summary>
    internal static class BountyRules
    {
        public const int MinActive = 1;
        public const int MaxActive = 5;
        public const int DefaultActive = 3;

        public const int DefaultMaxCoins = 500;
        public const int HardMaxCoins = 10000;

        public const int HardMaxCount = 1000;

        public const int MaxTargetChars = 64;
        public const int MaxPlayerNameChars = 40;

        /// <summary>
        /// Most contributors one bounty records.
        /// </summary>
        public const int MaxContributors = 32;

        public const int MaxPoolEntries = 64;

        public const int MaxPoolTextChars = 4096;

        public const int MaxDeliverAmount = 1000;

        public const int MaxStored = 16;

        /// <summary>
        /// Example: 0 becomes 1, 9 becomes 5 and 3 stays 3.
        /// </summary>
        public static int ClampActive(int value)
        {
            return value < MinActive ? MinActive : value > MaxActive ? MaxActive : value;
        }

        /// <summary>
        /// Example: 0 becomes 1 and 20000 becomes 10000, so a payout cap is never zero or negative.
        /// </summary>
        public static int ClampMaxCoins(int value)
        {
            return value < 1 ? 1 : value > HardMaxCoins ? HardMaxCoins : value;
        }

        /// <summary>
        /// Prefab names are ASCII alphanumerics and underscores in practice;
        /// a dash is allowed because some mods use one.
        /// </summary>
        public static bool ValidTarget(string name)
        {
            // Null, empty and over-long names fail before the character loop, so the loop never
            // sees a null string.
            if (string.IsNullOrEmpty(name) || name.Length > MaxTargetChars) return false;
            foreach (char c in name)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>Target names compare case-insensitively.</summary>
        public static bool SameTarget(string a, string b)
        {
            // Null equals null here, and "Troll" equals "troll".
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Controls, newlines and lone surrogates become blanks, so a
        /// name cannot rewrite the log lines or the chat notice built from it.
        /// </summary>
        public static string CleanPlayerName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // The capacity is only a starting size; the builder still grows for longer input,
            // which is cut down below.
            var sb = new StringBuilder(Math.Min(name.Length, MaxPlayerNameChars + 2));
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // A valid surrogate pair is copied as one unit, and the index skips its second
                // half so the pair is never blanked.
                if (char.IsHighSurrogate(c) && i + 1 < name.Length && char.IsLowSurrogate(name[i + 1]))
                {
                    sb.Append(c).Append(name[i + 1]);
                    i++;
                    continue;
                }
                // Lone surrogates would become invalid UTF-8 instead of one visible blank.
                sb.Append(char.IsSurrogate(c) || char.IsControl(c) ? ' ' : c);
            }
            // Trimming runs before the length cut, so leading blanks do not use up the 40 allowed
            // characters. Example: "  Ann\nBee " becomes "Ann Bee".
            string clean = sb.ToString().Trim();
            if (clean.Length > MaxPlayerNameChars)
            {
                clean = clean.Substring(0, MaxPlayerNameChars);
                // A cut that lands inside a surrogate pair would leave a lone high surrogate at
                // the end, so that char is dropped too.
                if (char.IsHighSurrogate(clean[clean.Length - 1])) clean = clean.Substring(0, clean.Length - 1);
                clean = clean.TrimEnd();
            }
            return clean;
        }
    }
}
