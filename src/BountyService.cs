/*
 * Turns decoded client messages and server ticks into board changes and outgoing messages. The
 * caller passes in the time, the settings and the present players on every call, and sends
 * whatever comes back. Each handler rate-limits its sender, asks the BountyBook to change state,
 * and collects replies, payouts and notices in a ServiceResult whose Changed flag and Note report
 * the outcome. A completion, whether by kill or by confirmed delivery, always runs Complete before
 * Refill. Tick expires reservations and payouts, handles day changes and refills the board, and
 * TakeSync throttles the broadcast that follows a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldeBex.BountyBoard
{
    /// <summary>One effect of processing a message, for the owning mod to send.</summary>
    internal sealed class Outgoing
    {
        public long Target;
        public string Rpc;
        public byte[] Data;
    }

    internal sealed class ServiceResult
    {
        public List<Outgoing> Out = new List<Outgoing>();
        public string Note;
        public bool Changed;
    }

    /// <summary>Clock-free, connection-free guts of the bounty board. Single-threaded.</summary>
    internal sealed class BountyService
    {
        /// <summary>
        /// Each pair goes to its own RateLimiter. Kills, delivery requests and everything else
        /// (confirms, releases, acks) are limited separately, so heavy use of one kind does not use
        /// up the others.
        /// </summary>
        public const int KillBurst = 15;
        public const double KillPerSecond = 0.5;
        public const int RequestBurst = 8;
        public const double RequestPerSecond = 0.5;
        public const int OtherBurst = 30;
        public const double OtherPerSecond = 1.0;

        /// <summary>
        /// Caps _seenKills, so a repeated report is caught only while its key is among the last 512
        /// kills.
        /// </summary>
        public const int MaxRememberedKills = 512;

        /// <summary>
        /// A payout that gets no ack within this many seconds is dropped and counted as unacked.
        /// Example: one sent at 100 is dropped by the first tick with now at 220 or later.
        /// </summary>
        public const double PayoutOutstandingSeconds = 120;

        /// <summary>
        /// Minimum gap in seconds between two broadcasts from TakeSync.
        /// </summary>
        public const double SyncMinInterval = 0.5;

        public BountyBook Book { get; private set; }
        /// <summary>
        /// This is the service's only random source, and it is handed to BountyGenerator for every
        /// draft.
        /// </summary>
        private readonly System.Random _rng;
        private readonly RateLimiter _kills = new RateLimiter(KillBurst, KillPerSecond);
        private readonly RateLimiter _requests = new RateLimiter(RequestBurst, RequestPerSecond);
        private readonly RateLimiter _others = new RateLimiter(OtherBurst, OtherPerSecond);

        // Kills already counted, remembered to count each once.
        private readonly HashSet<KillKey> _seenKills = new HashSet<KillKey>();
        /// <summary>
        /// Holds the same keys as _seenKills in arrival order so the oldest can be evicted. The set
        /// and the queue must always change together.
        /// </summary>
        private readonly Queue<KillKey> _killOrder = new Queue<KillKey>();
        /// <summary>
        /// Starts at 0, so the first dirty sync is not held back.
        /// </summary>
        private double _nextSyncAt;

        public BountyService(System.Random rng)
        {
            // Rejecting null here means Refill never has to check the generator's random source.
            if (rng == null) throw new ArgumentNullException("rng");
            _rng = rng;
            Book = new BountyBook();
        }

        // ---- observability -------------------------------------------------

        public int OutstandingPayouts { get { return _outstanding.Count; } }
        public int PayoutsSent { get; private set; }
        public int PayoutsAcked { get; private set; }
        public int PayoutsUnacked { get; private set; }
        public int KillsCounted { get; private set; }

        // ---- messages from clients -----------------------------------------

        /// <summary>
        /// A (user, id) already counted is dropped; past the cap the oldest
        /// remembered kills are forgotten. Only reported players the server
        /// knows are credited.
        /// </summary>
        public ServiceResult HandleKill(long sender, KillReport report, double now,
            BoardSettings settings, IReadOnlyList<PlayerRef> players)
        {
            var result = new ServiceResult();
            // The order of checks matters. A malformed report is refused before anything else, and
            // the kill limiter is only charged for well-formed reports while the board is on.
            if (report == null || !BountyRules.ValidTarget(report.Creature)) return Drop(result, "malformed kill report");
            if (!settings.Enabled) return Drop(result, "board is off");
            if (!_kills.TryTake(sender, now)) return Drop(result, "kill reports from " + sender + " are over the rate limit");

            var key = new KillKey(report.KillUser, report.KillId);
            // HashSet.Add both detects a repeat and records a new key in one step. The same KillId
            // from a different KillUser counts as a different kill.
            if (!_seenKills.Add(key)) return Drop(result, "kill " + report.KillUser + ":" + report.KillId + " was already counted");
            // The key is queued right after it enters the set, and the trim that follows keeps
            // both at or below MaxRememberedKills.
            _killOrder.Enqueue(key);
            while (_killOrder.Count > MaxRememberedKills) _seenKills.Remove(_killOrder.Dequeue());

            // A credited name is cleaned, de-duplicated and must equal a present player's cleaned
            // name exactly. Example: the names "Ann", "Ann\n" and "Zed" with only Ann present give
            // ["Ann"], because "Ann\n" cleans to "Ann".
            var winners = new List<string>();
            foreach (var name in report.Players)
            {
                string clean = BountyRules.CleanPlayerName(name);
                if (clean.Length > 0 && !winners.Contains(clean)
                    && players.Any(p => p.Name == clean)) winners.Add(clean);
            }

            // AddKill is called even when winners is empty.
            var kill = Book.AddKill(report.Creature, winners);
            // Advanced of 0 means no bounty moved, so the result stays unchanged apart from the
            // note.
            if (kill.Advanced == 0) return Drop(result, "no active bounty for " + report.Creature);

            // Only reports that advanced a bounty are counted.
            KillsCounted += 1;
            result.Changed = true;
            // Every completion is paid before Refill runs. The completed bounties go to Refill so
            // that new drafts are first drawn as if those bounties were still on the board.
            if (kill.Completions.Count > 0)
            {
                foreach (var completion in kill.Completions)
                    Complete(completion, now, settings, players, result);
                Refill(settings, kill.Completions.Select(c => c.Bounty));
            }
            return result;
        }

        public ServiceResult HandleDeliver(long sender, DeliverRequest request, double now, BoardSettings settings)
        {
            var result = new ServiceResult();
            if (request == null) return Drop(result, "malformed delivery request");
            // Unlike the other handlers, the disabled and rate-limited cases still answer. Only a
            // null request gets no reply.
            if (!settings.Enabled) return Reply(result, sender, request, 0, DeliverReason.Disabled);
            if (!_requests.TryTake(sender, now)) return Reply(result, sender, request, 0, DeliverReason.RateLimited);

            // Granted and Repeated both answer with r.Accepted, and every refusal answers 0 with a
            // reason. This keeps Accepted above 0 exactly when Reason is None, which
            // TryDecodeReply requires.
            var r = Book.TryReserve(sender, request.RequestId, request.BountyId, request.Amount, now);
            switch (r.Status)
            {
                case ReserveStatus.Granted:
                case ReserveStatus.Repeated:
                    return Reply(result, sender, request, r.Accepted, DeliverReason.None);
                case ReserveStatus.NoBounty:
                    return Reply(result, sender, request, 0, DeliverReason.NoBounty);
                case ReserveStatus.WrongKind:
                    return Reply(result, sender, request, 0, DeliverReason.WrongKind);
                case ReserveStatus.Full:
                    return Reply(result, sender, request, 0, DeliverReason.Full);
                case ReserveStatus.TooMany:
                    return Reply(result, sender, request, 0, DeliverReason.TooMany);
                case ReserveStatus.Used:
                    return Reply(result, sender, request, 0, DeliverReason.Used);
                default:
                    // Any other status is reported as Invalid.
                    return Reply(result, sender, request, 0, DeliverReason.Invalid);
            }
        }

        public ServiceResult HandleConfirm(long sender, string senderName, DeliverConfirm confirm, double now,
            BoardSettings settings, IReadOnlyList<PlayerRef> players)
        {
            var result = new ServiceResult();
            if (confirm == null) return Drop(result, "malformed confirm");
            // Confirms share the _others limiter with releases and acks.
            if (!_others.TryTake(sender, now)) return Drop(result, "confirms from " + sender + " are over the rate limit");

            var r = Book.Confirm(sender, confirm.RequestId, confirm.Amount, senderName, now);
            // Every outcome except BadAmount answers with BountyDone: Applied for a fresh or
            // repeated confirm, Late for AppliedLate, and Unknown when nothing matched. A wrong
            // amount gets no answer, only a note.
            switch (r.Status)
            {
                case ConfirmStatus.Applied:
                case ConfirmStatus.AppliedLate:
                    result.Changed = true;
                    result.Out.Add(new Outgoing { Target = sender, Rpc = "BountyDone",
                        Data = BountyWire.EncodeDone(new DeliverDone { RequestId = confirm.RequestId,
                            Status = r.Status == ConfirmStatus.Applied ? DoneStatus.Applied : DoneStatus.Late }) });
                    // Completion is set when this delivery finished its bounty. It is then paid
                    // and replaced just like a kill completion.
                    if (r.Completion != null)
                    {
                        Complete(r.Completion, now, settings, players, result);
                        Refill(settings, new[] { r.Completion.Bounty });
                    }
                    break;
                case ConfirmStatus.AlreadyApplied:
                    result.Out.Add(new Outgoing { Target = sender, Rpc = "BountyDone",
                        Data = BountyWire.EncodeDone(new DeliverDone { RequestId = confirm.RequestId, Status = DoneStatus.Applied }) });
                    result.Note = "confirm " + confirm.RequestId + " from " + sender + " repeated";
                    break;
                case ConfirmStatus.BadAmount:
                    result.Note = "confirm " + confirm.RequestId + " from " + sender + " had the wrong amount";
                    break;
                default:
                    result.Out.Add(new Outgoing { Target = sender, Rpc = "BountyDone",
                        Data = BountyWire.EncodeDone(new DeliverDone { RequestId = confirm.RequestId, Status = DoneStatus.Unknown }) });
                    result.Note = "confirm " + confirm.RequestId + " from " + sender + " matched nothing (" + r.Status + ")";
                    break;
            }
            return result;
        }

        public ServiceResult HandleRelease(long sender, DeliverRelease release, double now)
        {
            var result = new ServiceResult();
            if (release == null) return Drop(result, "malformed release");
            if (!_others.TryTake(sender, now)) return Drop(result, "releases from " + sender + " are over the rate limit");
            // A failed release only sets a note; the sender is never answered.
            if (!Book.Release(sender, release.RequestId, now))
                result.Note = "release " + release.RequestId + " from " + sender + " matched no live reservation";
            return result;
        }

        public ServiceResult HandleAck(long sender, PayoutAck ack, double now)
        {
            var result = new ServiceResult();
            if (ack == null) return Drop(result, "malformed payout ack");
            if (!_others.TryTake(sender, now)) return Drop(result, "acks from " + sender + " are over the rate limit");
            Outstanding o;
            // An ack counts only while the payout is still outstanding and only when it comes from
            // the player who was paid. Acks for unknown, expired or other players' payouts are
            // ignored without a note.
            if (_outstanding.TryGetValue(ack.PayoutId, out o) && o.PlayerId == sender)
            {
                _outstanding.Remove(ack.PayoutId);
                PayoutsAcked += 1;
            }
            return result;
        }

        // ---- one server tick -----------------------------------------------

        public ServiceResult Tick(double now, int day, BoardSettings settings, IReadOnlyList<PlayerRef> players)
        {
            var result = new ServiceResult();
            // Both expiries run before the Enabled check, so reservations and payouts still time
            // out while the board is off.
            Book.Expire(now);
            ExpirePayouts(now, players);

            if (!settings.Enabled) return result;   // the board is off

            // A negative LastDay, or a day earlier than LastDay, just records the day and never
            // rotates. Example: LastDay 5 with day 3 sets 3, while LastDay 5 with day 6 may rotate
            // and then sets 6.
            if (Book.LastDay < 0 || day < Book.LastDay) Book.SetLastDay(day);
            else if (day > Book.LastDay)
            {
                if (DailyRotation.ShouldRotate(Book.LastDay, day, settings.RotateDaily))
                {
                    // Only a count above zero is written to the note.
                    int n = Book.RemoveUnreserved(now);
                    if (n > 0) result.Note = "A new day: replaced " + n + " bounties.";
                }
                Book.SetLastDay(day);
            }

            // Rotation first, then make the board as full as it may be.
            Book.TrimTo(BountyRules.ClampActive(settings.Active), now);
            Refill(settings, null);
            // Changed also reflects Book.SyncDirty, so changes from Expire, TrimTo or Refill are
            // reported even though their results are not used here.
            result.Changed = result.Changed || Book.SyncDirty;
            return result;
        }

        private void Refill(BoardSettings settings, IEnumerable<Bounty> avoid)
        {
            // At most 10 drafts are tried per call, so a pool that keeps failing cannot stall a
            // tick. A short board is topped up again on later ticks, because Tick calls Refill
            // whenever the board is on.
            int active = BountyRules.ClampActive(settings.Active);
            if (Book.Count >= active) return;
            // Held bounties only steer the first Generate call and are never added to the book.
            var held = avoid == null ? new List<Bounty>() : new List<Bounty>(avoid);
            for (int attempt = 0; attempt < 10 && Book.Count < active; attempt += 1)
            {
                var draft = BountyGenerator.Generate(_rng, settings.Kills, settings.Delivers,
                    Book.Active.Concat(held).ToList(), settings.MaxCoins);
                // When the held bounties cover every distinct entry, drop the
                // preference for them - a short board is worse than a repeat.
                if (draft == null) draft = BountyGenerator.Generate(_rng, settings.Kills, settings.Delivers, Book.Active, settings.MaxCoins);
                // A null from the unrestricted call as well ends this refill.
                if (draft == null) return;
                Book.Add(draft);
            }
        }

        // ---- outbound -------------------------------------------------------

        public Outgoing TakeSync(double now)
        {
            // Example: a change at 10.0 is sent at once and sets _nextSyncAt to 10.5. A change at
            // 10.2 leaves SyncDirty set and goes out on the first call at 10.5 or later, so a
            // burst of changes becomes one sync.
            if (!Book.SyncDirty || now < _nextSyncAt) return null;
            _nextSyncAt = now + SyncMinInterval;
            // The dirty flag is cleared only when a sync is actually returned.
            Book.ClearSyncDirty();
            return Snapshot(0L);
        }

        /// <summary>
        /// Builds the whole board for any target without touching SyncDirty or the throttle, so it
        /// can be sent on demand.
        /// </summary>
        public Outgoing Snapshot(long target)
        {
            var message = new SyncMessage { Bounties = Book.Views() };
            return new Outgoing { Target = target, Rpc = "BountySync", Data = BountyWire.EncodeSync(message) };
        }

        // ---- payouts --------------------------------------------------------

        private sealed class Outstanding
        {
            /// <summary>
            /// PlayerId lets HandleAck reject acks from other players, and SentAt drives the
            /// timeout in ExpirePayouts.
            /// </summary>
            public long PlayerId;
            public int Coins;
            public double SentAt;
        }

        /// <summary>
        /// Keyed by payout id. An entry leaves on a matching ack or in ExpirePayouts.
        /// </summary>
        private readonly Dictionary<long, Outstanding> _outstanding = new Dictionary<long, Outstanding>();

        private void Complete(Completion completion, double now, BoardSettings settings,
            IReadOnlyList<PlayerRef> players, ServiceResult result)
        {
            var plan = PayoutMath.Plan(completion, settings.Share, players,
                settings.MaxCoins, Book.TakePayoutId);
            // One view serves every payout line and the notice, so every recipient sees the same
            // bounty data.
            var view = completion.Bounty.ToView();

            foreach (var line in plan.Lines)
            {
                // The indexer replaces an entry with a repeated payout id instead of throwing.
                _outstanding[line.PayoutId] = new Outstanding { PlayerId = line.PlayerId, Coins = line.Coins, SentAt = now };
                PayoutsSent += 1;
                var message = new PayoutMessage { PayoutId = line.PayoutId, Coins = line.Coins, Total = plan.Total,
                    Recipients = plan.Recipients, Bounty = view };
                result.Out.Add(new Outgoing { Target = line.PlayerId, Rpc = "BountyPayout", Data = BountyWire.EncodePayout(message) });
            }

            var notice = new NoticeMessage { Bounty = view, Total = plan.Total, Share = plan.Share,
                Recipients = plan.Recipients, Unclaimed = plan.Unclaimed };
            // The notice is queued even when the plan has no lines, so every completion is
            // announced.
            result.Out.Add(new Outgoing { Target = 0L, Rpc = "BountyNotice", Data = BountyWire.EncodeNotice(notice) });
            result.Changed = true;
        }

        private void ExpirePayouts(double now, IReadOnlyList<PlayerRef> players)
        {
            if (_outstanding.Count == 0) return;
            // Ids are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            var dead = new List<long>();
            foreach (var pair in _outstanding)
            {
                // A payout is given up when its player has left the list or after
                // PayoutOutstandingSeconds, whichever comes first.
                bool here = players.Any(p => p.Id == pair.Value.PlayerId);
                if (!here || now - pair.Value.SentAt >= PayoutOutstandingSeconds) dead.Add(pair.Key);
            }
            foreach (var id in dead)
            {
                _outstanding.Remove(id);
                PayoutsUnacked += 1;
            }
        }

        // ---- helpers --------------------------------------------------------

        private static ServiceResult Drop(ServiceResult r, string why) { r.Note = "Dropped: " + why + "."; return r; }

        /// <summary>
        /// Always queues a BountyReply to the sender. Note is set only for refusals, so a granted
        /// request leaves it null.
        /// </summary>
        private static ServiceResult Reply(ServiceResult r, long sender, DeliverRequest request, int accepted, DeliverReason reason)
        {
            var reply = new DeliverReply { RequestId = request.RequestId, BountyId = request.BountyId, Accepted = accepted, Reason = reason };
            r.Out.Add(new Outgoing { Target = sender, Rpc = "BountyReply", Data = BountyWire.EncodeReply(reply) });
            if (accepted <= 0) r.Note = "delivery " + request.RequestId + " from " + sender + " refused: " + reason;
            return r;
        }

        /// <summary>
        /// Equal when both the user and the id match. The hash mixes the two so that equal ids from
        /// different users spread across buckets.
        /// </summary>
        private struct KillKey : IEquatable<KillKey>
        {
            public readonly long User;
            public readonly uint Id;
            public KillKey(long user, uint id) { User = user; Id = id; }
            public bool Equals(KillKey other) { return User == other.User && Id == other.Id; }
            public override bool Equals(object obj) { return obj is KillKey && Equals((KillKey)obj); }
            /// <summary>
            /// The unchecked keyword lets the multiply wrap instead of throwing in a checked build.
            /// </summary>
            public override int GetHashCode() { return unchecked(User.GetHashCode() * 397 ^ (int)Id); }
        }
    }
}
