/*
 * Flags for how one payout was handled, plus an optional acknowledgement.
 */
namespace PeldeBex.BountyBoard
{
    internal sealed class PayoutOutcome
    {
        public bool Applied;
        public bool Duplicate;
        public bool Queued;
        public bool Rejected;
        public PayoutAck Ack;
    }
}
