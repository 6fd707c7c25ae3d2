using System;
using System.Collections.Generic;
using System.Text;

namespace PeldeBex.BountyBoard
{
    /// <summary>The words on the board sign and in the board's messages. Plain text, no markup.</summary>
    internal static class SignText
    {
        private const string Tag = "[bounty]";

        /// <summary>True when a sign's stored text is the board tag, whatever its case or blanks.</summary>
        public static bool IsTag(string stored)
        {
            return stored != null && string.Equals(stored.Trim(), Tag, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>One line a bounty, or the tag itself while there is none.</summary>
        public static string Render(string tag, IReadOnlyList<BountyView> views, Func<BountyKind, string, string> displayName, int maxCoins)
        {
            if (views == null || views.Count == 0) return tag;
            return Lines(views, displayName, maxCoins);
        }

        /// <summary>A heading, the bounties and how to hand in; the tag itself while there is none.</summary>
        public static string Hover(string tag, IReadOnlyList<BountyView> views, Func<BountyKind, string, string> displayName, int maxCoins)
        {
            if (views == null || views.Count == 0) return tag;
            return "Bounty board\n" + Lines(views, displayName, maxCoins) + "\nUse an item on the sign to hand it in.";
        }

        public static string PaidMessage(int coins)
        {
            return "Bounty reward: " + Coins(coins) + ".";
        }

        /// <summary>Shown to everyone: what was finished, and who got what or that nobody was paid.</summary>
        public static string CompleteMessage(BountyView bounty, int total, int share, int recipients, bool unclaimed, Func<BountyKind, string, string> displayName)
        {
            string done = "Bounty done: " + What(bounty, displayName) + ".";
            if (unclaimed) return done + " Nobody was paid.";
            if (recipients == 1) return done + " " + Coins(share) + " paid to 1 player.";
            return done + " " + Coins(total) + " shared by " + recipients + " players, " + share + " each.";
        }

        // Example: "Kill 2 Boar (0/2): 40 coins".
        private static string Lines(IReadOnlyList<BountyView> views, Func<BountyKind, string, string> displayName, int maxCoins)
        {
            var sb = new StringBuilder();
            foreach (BountyView view in views)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(What(view, displayName)).Append(" (").Append(view.Progress).Append('/').Append(view.Required)
                  .Append("): ").Append(Coins(PayoutMath.Cap(view.Coins, maxCoins)));
            }
            return sb.ToString();
        }

        private static string What(BountyView view, Func<BountyKind, string, string> displayName)
        {
            return (view.Kind == BountyKind.Kill ? "Kill " : "Bring ") + view.Required + " " + displayName(view.Kind, view.Target);
        }

        private static string Coins(int coins) { return coins + (coins == 1 ? " coin" : " coins"); }
    }
}
