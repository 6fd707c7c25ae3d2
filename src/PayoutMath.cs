namespace PeldeBex.BountyBoard;

using System;
using System.Collections.Generic;

// One who receives coins.
internal sealed class PayoutLine
{
    public long PayoutId;
    public long PlayerId;
    public string Name;
    public int Coins;
}

internal sealed class PayoutPlan
{
    public int Total;
    public int Share;
    public int Recipients;
    public int Remainder;
    // Nobody was paid: there was no recipient, or the total split between them is under one coin.
    public bool Unclaimed;
    public List<PayoutLine> Lines = new();
}

internal static class PayoutMath
{
    // Never below 0 and never above the clamped maximum.
    public static int Cap(int coins, int maxCoins)
    {
        // A negative total pays 0.
        var max = BountyRules.ClampMaxCoins(maxCoins);
        if (coins < 0) return 0;
        return coins <= max ? coins : max;
    }

    // Nothing is recorded here. Ids come from nextPayoutId.
    public static PayoutPlan Plan(Completion completion, RewardShare share,
        IReadOnlyList<PlayerRef> connected, int maxCoins, Func<long> nextPayoutId)
    {
        // The total is capped before it is split.
        var plan = new PayoutPlan { Total = Cap(completion.Bounty.Coins, maxCoins) };
        // Only connected players are paid, each id counted once.
        var recipients = new List<PlayerRef>();
        var seen = new HashSet<long>();
        // With Contributors, only the players the completion lists are paid, unless it lists none.
        var contributorsOnly = share == RewardShare.Contributors && completion.Contributors != null
            && completion.Contributors.Count > 0;
        // A null list counts as nobody connected.
        foreach (var player in connected ?? new List<PlayerRef>())
        {
            // Players are deduplicated by id but matched to contributors by name.
            if (player == null || !seen.Add(player.Id)) continue;
            if (contributorsOnly && !completion.Contributors.Contains(player.Name)) continue;
            recipients.Add(player);
        }
        plan.Recipients = recipients.Count;
        // Example: 2 coins between 3 players is 0 each, so nobody is paid and the plan is
        // unclaimed.
        if (recipients.Count == 0 || plan.Total / recipients.Count < 1)
        {
            plan.Unclaimed = true;
            return plan;
        }
        plan.Share = plan.Total / recipients.Count;
        // Example: 500 between 3 gives Share 166 and Remainder 2. The remainder is on no line.
        plan.Remainder = plan.Total - plan.Share * recipients.Count;
        // nextPayoutId is called once per line, in connected-list order, and never for an
        // unclaimed plan.
        foreach (var player in recipients)
        {
            plan.Lines.Add(new PayoutLine
            {
                PayoutId = nextPayoutId(),
                PlayerId = player.Id,
                Name = player.Name,
                Coins = plan.Share,
            });
        }
        return plan;
    }
}
