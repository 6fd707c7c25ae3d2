using System;
using System.Collections.Generic;

namespace PeldeBex.BountyBoard
{
    /// <summary>One step of a hand-in the caller should act on: remove items, send a message,
    /// or say no. Null fields mean nothing to do.</summary>
    internal sealed class HandInStep
    {
        public DeliverConfirm Confirm;
        public DeliverRelease Release;
        /// <summary>
        /// Removed may be less than offered, because the server decides Accepted.
        /// </summary>
        public int Removed;
        public DeliverReason Reason;
        public bool RemovalFailed;
        public bool Ignored;
    }

    /// <summary>
    /// Client side of handing items to a bounty board.
    ///
    /// The order is deliberate and must not be reversed: the item is removed from the player's
    /// inventory first, and the server is only told how much to pay for afterwards. Crediting
    /// first would let a dropped, blocked or lost reply turn into free coins.
    ///
    /// Everything here is a pure decision over small objects so it can be tested without the
    /// game. The action the inventory removal needs is injected.
    /// </summary>
    internal sealed class DeliveryClient
    {
        /// <summary>How long to wait for the server before assuming the request was lost.</summary>
        public const double ReplyTimeoutSeconds = 10;
        /// <summary>How often to ask again for a confirmation that has not been acknowledged.</summary>
        public const double ConfirmResendSeconds = 2;
        /// <summary>How long to keep asking. After that the item stays removed.</summary>
        public const double ConfirmGiveUpSeconds = 60;

        private enum State { AwaitReply, Removed }

        private sealed class Pending
        {
            public int RequestId;
            public long BountyId;
            public object Item;
            public State State;
            public double SentAt;
            public int Amount;
            public double RemovedAt;
            public double NextResend;
        }

        public int PendingCount { get { return _pending.Count; } }
        /// <summary>True while a hand-in needs resolving. One at a time, because the outcome
        /// decides the item count, and overlapping outcomes would be ambiguous to report.</summary>
        public bool Busy { get { return _pending.Count > 0; } }
        /// <summary>
        /// Counts only removals that succeeded.
        /// </summary>
        public int TotalRemoved { get; private set; }

        private readonly Func<object, int, bool> _tryRemove;
        private int _nextRequestId;
        private readonly Dictionary<int, Pending> _pending = new Dictionary<int, Pending>();

        /// <param name="tryRemove">Removes [amount] from the stack [item] refers to. Returns
        /// false, without throwing, if that was not possible.</param>
        /// <param name="firstRequestId">The first request id; values below 1 start at 1.</param>
        public DeliveryClient(Func<object, int, bool> tryRemove, int firstRequestId)
        {
            if (tryRemove == null) throw new ArgumentNullException("tryRemove");
            _tryRemove = tryRemove;
            _nextRequestId = firstRequestId < 1 ? 1 : firstRequestId;
        }

        /// <summary>Starts a hand-in the caller already validated: the stack is in the
        /// inventory, unequipped, and the bounty asks for this item.</summary>
        public DeliverRequest Begin(long bountyId, object item, int offered, double now)
        {
            if (Busy || item == null || offered < 1 || offered > BountyRules.MaxDeliverAmount) return null;

            int id = _nextRequestId;
            // Ids wrap from int.MaxValue to 1, skipping 0 and negative values.
            _nextRequestId = id == int.MaxValue ? 1 : id + 1;
            _pending[id] = new Pending { RequestId = id, BountyId = bountyId, Item = item, State = State.AwaitReply, SentAt = now };
            return new DeliverRequest { RequestId = id, BountyId = bountyId, Amount = offered };
        }

        /// <summary>Gives up on a request that never reached the server at all. Only valid
        /// before the server could have received it, i.e. the send failed locally.</summary>
        public void Abort(int requestId)
        { _pending.Remove(requestId); }

        /// <summary>Handles the server's verdict. On acceptance the item is removed first, and
        /// only a successful removal leads to a confirmation.</summary>
        public HandInStep OnReply(DeliverReply reply, double now)
        {
            Pending p;
            // A reply must match a pending id, still be awaiting a reply, and name the same
            // bounty. Anything else, including a late duplicate, changes nothing.
            if (reply == null || !_pending.TryGetValue(reply.RequestId, out p) || p.State != State.AwaitReply || reply.BountyId != p.BountyId)
                return new HandInStep { Ignored = true };

            if (reply.Accepted <= 0)
            { _pending.Remove(p.RequestId); return new HandInStep { Reason = reply.Reason }; }

            bool removed;
            // A throwing removal counts as a failed one, so the caller gets a Release rather than
            // an exception.
            try { removed = _tryRemove(p.Item, reply.Accepted); }
            catch (Exception) { removed = false; }

            if (!removed)
            { _pending.Remove(p.RequestId); return new HandInStep { Release = new DeliverRelease { RequestId = p.RequestId }, RemovalFailed = true }; }

            // Kept after removal so the confirmation can be resent until OnDone or the give-up
            // time.
            p.State = State.Removed;
            p.Amount = reply.Accepted;
            p.RemovedAt = now;
            p.NextResend = now + ConfirmResendSeconds;
            TotalRemoved += reply.Accepted;
            return new HandInStep { Confirm = new DeliverConfirm { RequestId = p.RequestId, Amount = p.Amount }, Removed = p.Amount };
        }

        /// <summary>
        /// Only accepted after removal. A result for a request still awaiting its reply is ignored.
        /// </summary>
        public bool OnDone(DeliverDone done)
        {
            Pending p;
            if (done == null || !_pending.TryGetValue(done.RequestId, out p) || p.State != State.Removed) return false;
            return _pending.Remove(done.RequestId);
        }

        /// <summary>
        /// Shared empty result. Callers must not add to the list Tick returns.
        /// </summary>
        private static readonly List<DeliverConfirm> NoConfirms = new List<DeliverConfirm>();

        /// <summary>Confirmations that should be sent now. Also drops requests that timed out
        /// or were given up on.</summary>
        public List<DeliverConfirm> Tick(double now)
        {
            if (_pending.Count == 0) return NoConfirms;
            var resend = new List<DeliverConfirm>();
            List<int> dead = null;
            foreach (Pending p in _pending.Values)
            {
                if (p.State == State.AwaitReply)
                {
                    // A request with no reply within 10 s is dropped with nothing removed.
                    if (now - p.SentAt >= ReplyTimeoutSeconds)
                    { (dead ?? (dead = new List<int>())).Add(p.RequestId); }
                    continue;
                }

                // Give-up is checked before resend. Removed at 0, confirms go out at 2, 4 … 58,
                // and the entry is dropped at 60.
                if (now - p.RemovedAt >= ConfirmGiveUpSeconds)
                { (dead ?? (dead = new List<int>())).Add(p.RequestId); continue; }

                if (now >= p.NextResend)
                {
                    p.NextResend = now + ConfirmResendSeconds;
                    resend.Add(new DeliverConfirm { RequestId = p.RequestId, Amount = p.Amount });
                }
            }

            // Removed after the loop, because changing a Dictionary while enumerating it throws.
            if (dead != null) foreach (int id in dead) _pending.Remove(id);
            return resend;
        }

        /// <summary>Everything in flight is dropped after a reconnect.</summary>
        public void Reset()
        { _pending.Clear(); }
    }
}
