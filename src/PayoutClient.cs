namespace PeldeBex.BountyBoard;

using System;
using System.Collections.Generic;

// What a player does with a BountyPayout: apply it once, or queue it to try again later.
internal sealed class PayoutClient
{
    // Applied ids are remembered so a retried payout cannot pay twice. The oldest are forgotten first.
    public const int MaxRemembered = 512;
    // A payout the player could not take yet, kept so it can be taken later.
    public const int MaxQueued = 16;

    private readonly HashSet<long> _applied = new();
    private readonly Queue<long> _order = new();
    private readonly List<PayoutMessage> _queue = new();
    public int TotalCoins { get; private set; }
    public int QueuedCount => _queue.Count;
    public int AppliedCount => _applied.Count;

    public bool WasApplied(long payoutId) => _applied.Contains(payoutId);

    // apply puts the coins into the receiving player's purse and returns false when there is nowhere to put
    // them.
    public PayoutOutcome Receive(PayoutMessage message, Func<int, bool> apply)
    {
        // Coins outside 1..10000, or an id of 0 or less, is refused with no ack.
        if (message == null || message.PayoutId <= 0 || message.Coins < 1 || message.Coins > BountyRules.HardMaxCoins)
            return new PayoutOutcome { Rejected = true };
        // An already applied payout is acked again so the sender can stop resending, and nothing
        // is paid.
        if (_applied.Contains(message.PayoutId))
            return new PayoutOutcome { Duplicate = true, Ack = new PayoutAck { PayoutId = message.PayoutId } };
        // A payout that is already waiting is not queued twice and not acked, since it has not
        // been paid yet.
        foreach (var queued in _queue)
            if (queued.PayoutId == message.PayoutId) return new PayoutOutcome { Duplicate = true, Queued = true };
        if (TryApply(message, apply))
            return new PayoutOutcome { Applied = true, Ack = new PayoutAck { PayoutId = message.PayoutId } };
        // When 16 are waiting, the oldest is dropped to make room. It was never applied, so it is
        // not remembered either.
        if (_queue.Count >= MaxQueued) _queue.RemoveAt(0);
        _queue.Add(message);
        return new PayoutOutcome { Queued = true };
    }

    // Retries everything queued. Returns the messages that were applied, so the caller can acknowledge them.
    public List<PayoutMessage> Retry(Func<int, bool> apply)
    {
        var done = new List<PayoutMessage>();
        // A copy is walked because applied entries are removed from _queue inside the loop.
        foreach (var message in new List<PayoutMessage>(_queue))
        {
            if (!TryApply(message, apply)) continue;
            _queue.Remove(message);
            done.Add(message);
        }
        return done;
    }

    private bool TryApply(PayoutMessage message, Func<int, bool> apply)
    {
        bool ok;
        // An apply that throws counts as a failure, so the payout stays queued.
        try { ok = apply(message.Coins); } catch (Exception) { ok = false; }
        if (!ok) return false;
        _applied.Add(message.PayoutId);
        // Only the newest 512 ids are kept. The 513th applied id evicts the first, which would pay
        // again if resent after that.
        _order.Enqueue(message.PayoutId);
        while (_order.Count > MaxRemembered) _applied.Remove(_order.Dequeue());
        TotalCoins += message.Coins;
        return true;
    }

    public void Reset()
    {
        // Applied ids are forgotten too, so after a reset a resent payout pays again.
        _applied.Clear();
        _order.Clear();
        _queue.Clear();
        TotalCoins = 0;
    }
}
