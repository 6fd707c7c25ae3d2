/*
 * Plain data carriers for the board's messages, which BountyWire writes and reads field by field.
 * A delivery runs as a request and a reply, then either a release or a confirm that is answered
 * with a done message, and one RequestId ties those steps together. Payouts go to single players
 * and come back as acks keyed by PayoutId, notices announce a finished bounty, and a sync carries
 * the whole board.
 */
using System.Collections.Generic;

namespace PeldeBex.BountyBoard
{
    internal sealed class KillReport
    {
        public long KillUser;
        public uint KillId;
        public string Creature;
        /// <summary>
        /// Starts as an empty list, so TryDecodeKill can add names without a null check.
        /// </summary>
        public List<string> Players = new List<string>();
    }

    internal sealed class DeliverRequest
    {
        public int RequestId;
        public long BountyId;
        public int Amount;
    }

    internal sealed class DeliverReply
    {
        public int RequestId;
        public long BountyId;
        public int Accepted;
        public DeliverReason Reason;
    }

    internal sealed class DeliverConfirm
    {
        public int RequestId;
        public int Amount;
    }

    internal sealed class DeliverRelease
    {
        public int RequestId;
    }

    internal sealed class DeliverDone
    {
        public int RequestId;
        public DoneStatus Status;
    }

    internal sealed class PayoutMessage
    {
        public long PayoutId;
        public int Coins;
        public int Total;
        public int Recipients;
        public BountyView Bounty;
    }

    internal sealed class PayoutAck
    {
        public long PayoutId;
    }

    internal sealed class NoticeMessage
    {
        public BountyView Bounty;
        public int Total;
        public int Share;
        public int Recipients;
        public bool Unclaimed;
    }

    internal sealed class SyncMessage
    {
        public List<BountyView> Bounties = new List<BountyView>();
    }
}
