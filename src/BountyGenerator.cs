using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldeBex.BountyBoard
{
    internal static class BountyGenerator
    {
        /// <summary>
        /// A new bounty drawn uniformly from the pool entries of both kinds that are not in
        /// avoid yet, or null when there is none. The id is left 0; the book gives it.
        /// </summary>
        public static Bounty Generate(System.Random rng, IReadOnlyList<PoolEntry> kills,
            IReadOnlyList<PoolEntry> delivers, IEnumerable<Bounty> avoid, int maxCoins)
        {
            var taken = avoid.ToList();
            var candidates = new List<KeyValuePair<BountyKind, PoolEntry>>();
            AddCandidates(candidates, BountyKind.Kill, kills, taken);
            AddCandidates(candidates, BountyKind.Deliver, delivers, taken);
            if (candidates.Count == 0) return null;

            var pick = candidates[rng.Next(candidates.Count)];
            PoolEntry entry = pick.Value;
            int required = rng.Next(entry.Min, entry.Max + 1);
            // Coins in proportion to count / max count, at least 1.
            long coins = (long)entry.Coins * required / entry.Max;
            int capped = PayoutMath.Cap((int)Math.Max(1, coins), maxCoins);
            return new Bounty
            {
                Kind = pick.Key,
                Target = entry.Name,
                Required = required,
                Progress = 0,
                Coins = Math.Max(1, capped)
            };
        }

        private static void AddCandidates(List<KeyValuePair<BountyKind, PoolEntry>> candidates, BountyKind kind,
            IReadOnlyList<PoolEntry> pool, List<Bounty> taken)
        {
            foreach (var entry in pool)
            {
                if (taken.Any(b => b.Kind == kind && BountyRules.SameTarget(b.Target, entry.Name))) continue;
                candidates.Add(new KeyValuePair<BountyKind, PoolEntry>(kind, entry));
            }
        }
    }
}
