/*
 * Keeps the board's bounties and turns kill reports and two-step deliveries into progress and
 * completions. A delivery first holds part of a bounty with TryReserve, then either Confirm
 * applies it or Release drops it. Every one of those entry points calls Expire first, so timed-out
 * holds move into the bounded _finished memory. That memory is what lets a repeated or late
 * request be answered without applying twice. Reaching the required count removes a bounty from
 * _active and returns a copy of its contributors, and the rotation methods never remove a bounty
 * that still has a live hold. Save and Load carry only bounties and counters, and _syncDirty marks
 * any board change until ClearSyncDirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PeldeBex.BountyBoard
{
    /// <summary>A bounty that reached its count and left the board.</summary>
    internal sealed class Completion
    {
        public Bounty Bounty;
        /// <summary>
        /// A copy taken in Complete, so later changes to the bounty's own contributor list do not
        /// reach it.
        /// </summary>
        public List<string> Contributors;
    }

    internal sealed class KillResult
    {
        /// <summary>
        /// Counts every kill bounty that matched, including the ones that completed on this kill.
        /// </summary>
        public int Advanced;
        public List<Completion> Completions = new List<Completion>();
    }

    internal enum ReserveStatus { Granted, Repeated, NoBounty, WrongKind, Full, TooMany, Used, Invalid }

    internal sealed class ReserveResult
    {
        public ReserveStatus Status;
        /// <summary>
        /// The amount now held, which may be less than asked when the bounty has less free room;
        /// for Repeated it is the existing hold's amount, and it is zero for every refusal.
        /// </summary>
        public int Accepted;
    }

    internal enum ConfirmStatus { Applied, AppliedLate, AlreadyApplied, BadAmount, Unknown }

    internal sealed class ConfirmResult
    {
        public ConfirmStatus Status;
        /// <summary>
        /// Null whenever nothing completed, including when the confirm applied nothing.
        /// </summary>
        public Completion Completion;
    }

    /// <summary>
    /// The board: its bounties, the delivery reservations on them, and the id counters.
    /// A reservation holds part of a delivery bounty for one (sender, request id) until it is
    /// confirmed, released or expires. Single-threaded.
    /// </summary>
    internal sealed class BountyBook
    {
        /// <summary>
        /// Counted over this sender's live holds only; finished request ids do not count.
        /// </summary>
        public const int MaxReservationsPerSender = 4;

        /// <summary>Outlives the client's reply timeout and its confirm resends.</summary>
        public const double ReservationSeconds = DeliveryClient.ReplyTimeoutSeconds + DeliveryClient.ConfirmGiveUpSeconds;

        // Finished and expired requests remembered; the oldest are forgotten first.
        private const int MaxRemembered = 512;

        /// <summary>
        /// First byte of a save; Load refuses any other value.
        /// </summary>
        private const byte SaveVersion = 1;
        /// <summary>
        /// Load refuses input above 131072 bytes before reading any of it.
        /// </summary>
        private const int MaxSaveBytes = 1 << 17;

        private enum Finish { Applied, Released, Expired }

        /// <summary>
        /// At is the now passed to TryReserve, compared on the same clock by Expire.
        /// </summary>
        private sealed class Reservation
        {
            public long BountyId;
            public int Amount;
            public double At;
        }

        /// <summary>
        /// The outcome of a request id that is no longer live: Applied and Released ids are spent,
        /// while Expired ones can still be confirmed late.
        /// </summary>
        private sealed class Finished
        {
            public Finish State;
            public long BountyId;
            public int Amount;
        }

        private readonly List<Bounty> _active = new List<Bounty>();
        /// <summary>
        /// Keyed by sender and the client's request id; one key never holds more than one
        /// reservation.
        /// </summary>
        private readonly Dictionary<(long Sender, int Id), Reservation> _live = new Dictionary<(long Sender, int Id), Reservation>();
        private readonly Dictionary<(long Sender, int Id), Finished> _finished = new Dictionary<(long Sender, int Id), Finished>();
        /// <summary>
        /// Each remembered key appears here once, in the order it was first remembered, so Remember
        /// can drop the oldest.
        /// </summary>
        private readonly Queue<(long Sender, int Id)> _finishedOrder = new Queue<(long Sender, int Id)>();
        private long _nextId = 1;
        private long _nextPayoutId = 1;
        /// <summary>
        /// -1 means no day recorded yet; Load accepts -1 as the lowest value.
        /// </summary>
        private int _lastDay = -1;
        private bool _syncDirty;

        public IReadOnlyList<Bounty> Active { get { return _active; } }
        public int Count { get { return _active.Count; } }
        public int LastDay { get { return _lastDay; } }
        public bool SyncDirty { get { return _syncDirty; } }

        public void SetLastDay(int day) { _lastDay = day; }

        public void ClearSyncDirty() { _syncDirty = false; }

        /// <summary>Puts b on the board under a new id.</summary>
        public void Add(Bounty b)
        {
            // Ids start at 1 and only grow, so a removed bounty's id is not handed out again while
            // the counter survives.
            b.Id = _nextId;
            _nextId += 1;
            _active.Add(b);
            _syncDirty = true;
        }

        public long TakePayoutId()
        {
            long id = _nextPayoutId;
            _nextPayoutId += 1;
            return id;
        }

        public List<BountyView> Views()
        {
            return _active.Select(b => b.ToView()).ToList();
        }

        // ---- kills ---------------------------------------------------------

        /// <summary>Every kill bounty for this creature advances by one and records the players.</summary>
        public KillResult AddKill(string creature, List<string> players)
        {
            var result = new KillResult();
            // Finished bounties are collected and completed after the loop, because Complete
            // removes from _active and changing the list inside the foreach would throw.
            var done = new List<Bounty>();
            foreach (var b in _active)
            {
                if (b.Kind != BountyKind.Kill || !BountyRules.SameTarget(b.Target, creature)) continue;
                b.Progress += 1;
                // A null player list advances the count without recording anyone.
                if (players != null) foreach (string name in players) b.AddContributor(name);
                result.Advanced += 1;
                if (b.Progress >= b.Required) done.Add(b);
            }
            if (result.Advanced > 0) _syncDirty = true;
            foreach (var b in done) result.Completions.Add(Complete(b));
            return result;
        }

        // ---- deliveries ----------------------------------------------------

        public ReserveResult TryReserve(long sender, int requestId, long bountyId, int amount, double now)
        {
            // Expiring first keeps timed-out holds from counting against free room or the sender's
            // limit.
            Expire(now);
            if (amount < 1 || amount > BountyRules.MaxDeliverAmount || bountyId <= 0) return Reserved(ReserveStatus.Invalid, 0);

            var key = (sender, requestId);
            Reservation live;
            // A resend of the same request on the same bounty gets the existing hold back as
            // Repeated, while the same id aimed at another bounty is refused rather than given a
            // second hold.
            if (_live.TryGetValue(key, out live))
                return live.BountyId == bountyId ? Reserved(ReserveStatus.Repeated, live.Amount) : Reserved(ReserveStatus.Invalid, 0);
            // An id that was applied, released or expired cannot reserve again until Remember
            // forgets it.
            if (_finished.ContainsKey(key)) return Reserved(ReserveStatus.Used, 0);

            Bounty b = Find(bountyId);
            if (b == null) return Reserved(ReserveStatus.NoBounty, 0);
            if (b.Kind != BountyKind.Deliver) return Reserved(ReserveStatus.WrongKind, 0);
            if (_live.Keys.Count(k => k.Sender == sender) >= MaxReservationsPerSender) return Reserved(ReserveStatus.TooMany, 0);

            // Example: Remaining 10 with 6 held by others and a request for 7 gives free 4, so 4
            // is accepted and the status is still Granted.
            int free = b.Remaining - HeldOn(b.Id);
            if (free <= 0) return Reserved(ReserveStatus.Full, 0);
            int accepted = Math.Min(amount, free);
            _live[key] = new Reservation { BountyId = b.Id, Amount = accepted, At = now };
            return Reserved(ReserveStatus.Granted, accepted);
        }

        /// <summary>
        /// Applies a reservation the client removed items for. A late confirm of an expired
        /// reservation applies what still fits.
        /// </summary>
        public ConfirmResult Confirm(long sender, int requestId, int amount, string name, double now)
        {
            Expire(now);
            var key = (sender, requestId);
            Reservation live;
            if (_live.TryGetValue(key, out live))
            {
                // The amount must match the hold exactly; on a mismatch the reservation stays live
                // and nothing is applied.
                if (amount != live.Amount) return Confirmed(ConfirmStatus.BadAmount, null);
                // The hold is removed before Apply, because Apply subtracts every live hold on the
                // bounty from its room and would otherwise subtract this one's own amount.
                _live.Remove(key);
                Remember(key, Finish.Applied, live.BountyId, live.Amount);
                return Confirmed(ConfirmStatus.Applied, Apply(live.BountyId, amount, name));
            }

            Finished old;
            // No record, or a released one, gives Unknown; a forgotten key looks the same.
            if (!_finished.TryGetValue(key, out old) || old.State == Finish.Released) return Confirmed(ConfirmStatus.Unknown, null);
            if (old.State == Finish.Applied) return Confirmed(ConfirmStatus.AlreadyApplied, null);
            if (amount != old.Amount) return Confirmed(ConfirmStatus.BadAmount, null);
            // Marking the record Applied before applying makes a repeated late confirm answer
            // AlreadyApplied. AppliedLate is returned even when Apply finds no room and adds
            // nothing.
            old.State = Finish.Applied;
            return Confirmed(ConfirmStatus.AppliedLate, Apply(old.BountyId, amount, name));
        }

        /// <summary>Drops a live reservation; its request id is used up.</summary>
        public bool Release(long sender, int requestId, double now)
        {
            // Because Expire runs first, an expired hold cannot be released; it returns false like
            // an unknown key.
            Expire(now);
            var key = (sender, requestId);
            Reservation live;
            if (!_live.TryGetValue(key, out live)) return false;
            _live.Remove(key);
            // The Released record makes a later Confirm answer Unknown and a later TryReserve
            // answer Used.
            Remember(key, Finish.Released, live.BountyId, live.Amount);
            return true;
        }

        /// <summary>Reservations older than ReservationSeconds expire, remembered for late confirms.</summary>
        public void Expire(double now)
        {
            if (_live.Count == 0) return;
            // The matches are copied with ToList before removal, since the dictionary cannot
            // change while it is enumerated; a hold exactly ReservationSeconds old counts as
            // expired.
            foreach (var pair in _live.Where(p => now - p.Value.At >= ReservationSeconds).ToList())
            {
                _live.Remove(pair.Key);
                Remember(pair.Key, Finish.Expired, pair.Value.BountyId, pair.Value.Amount);
            }
        }

        // ---- rotation ------------------------------------------------------

        /// <summary>Removes every bounty without a live reservation; returns how many.</summary>
        public int RemoveUnreserved(double now)
        {
            Expire(now);
            // Any live hold keeps its bounty on the board, even when the hold is small.
            int removed = _active.RemoveAll(b => !IsReserved(b.Id));
            if (removed > 0) _syncDirty = true;
            return removed;
        }

        /// <summary>Removes unreserved bounties, newest first, until at most active are left.</summary>
        public void TrimTo(int active, double now)
        {
            Expire(now);
            // Walks from the end and stops once the count is at most active. Reserved bounties are
            // skipped, so the board can stay above active. Example: with five bounties, active 3
            // and the last one reserved, indexes 3 and 2 are removed.
            for (int i = _active.Count - 1; i >= 0 && _active.Count > active; i -= 1)
            {
                if (IsReserved(_active[i].Id)) continue;
                _active.RemoveAt(i);
                _syncDirty = true;
            }
        }

        // ---- saving --------------------------------------------------------

        /// <summary>The bounties and counters. Reservations are not saved.</summary>
        public byte[] Save()
        {
            // The count is written below as a single byte, and Load refuses counts above
            // MaxStored.
            if (_active.Count > BountyRules.MaxStored) throw new InvalidOperationException("Too many bounties to save.");
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(SaveVersion);
                // Load reads the fields in this exact order and with these widths.
                w.Write(_nextId); w.Write(_nextPayoutId); w.Write(_lastDay);
                w.Write((byte)_active.Count);
                foreach (var b in _active)
                {
                    BountyWire.WriteView(w, b.ToView());
                    // Also a single byte; ReadBounty refuses counts above MaxContributors.
                    w.Write((byte)b.Contributors.Count);
                    foreach (string name in b.Contributors) BountyWire.WriteString(w, name);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>Replaces the book with saved data. False, and the book unchanged, unless all of it reads.</summary>
        public bool Load(byte[] data)
        {
            // Null, empty or oversized data is refused before any parsing.
            if (data == null || data.Length < 1 || data.Length > MaxSaveBytes) return false;
            long nextId, nextPayoutId;
            int lastDay;
            var bounties = new List<Bounty>();
            try
            {
                using (var ms = new MemoryStream(data, false))
                using (var r = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (r.ReadByte() != SaveVersion) return false;
                    nextId = r.ReadInt64();
                    nextPayoutId = r.ReadInt64();
                    lastDay = r.ReadInt32();
                    // The counters must still be usable: ids start at 1 and the day is at least
                    // -1.
                    if (nextId < 1 || nextPayoutId < 1 || lastDay < -1) return false;
                    int count = r.ReadByte();
                    if (count > BountyRules.MaxStored) return false;
                    for (int i = 0; i < count; i++)
                    {
                        // ReadBounty throws on bad fields, and the catch below turns that into
                        // false.
                        Bounty b = ReadBounty(r);
                        // Ids below the next id keep them from repeating.
                        if (b.Id >= nextId || bounties.Any(x => x.Id == b.Id)) return false;
                        bounties.Add(b);
                    }
                    // Trailing bytes after the last bounty make the whole save invalid.
                    if (ms.Position != ms.Length) return false;
                }
            }
            catch (Exception) { return false; }

            // The book is only touched after every read and check has passed, so a failed load
            // leaves it as it was.
            _active.Clear();
            _active.AddRange(bounties);
            _nextId = nextId;
            _nextPayoutId = nextPayoutId;
            _lastDay = lastDay;
            // Reservation memory is dropped, so a confirm for a hold made before the load answers
            // Unknown.
            _live.Clear();
            _finished.Clear();
            _finishedOrder.Clear();
            _syncDirty = true;
            return true;
        }

        // ---- helpers -------------------------------------------------------

        private Bounty Find(long id)
        {
            // A linear scan; ids are unique on the board, so the first match is the only one.
            foreach (var b in _active) if (b.Id == id) return b;
            return null;
        }

        private bool IsReserved(long bountyId)
        {
            foreach (var r in _live.Values) if (r.BountyId == bountyId) return true;
            return false;
        }

        // Held by live reservations on that bounty.
        private int HeldOn(long bountyId)
        {
            // Sums every live hold on the bounty, including the caller's own hold when it is still
            // live.
            int held = 0;
            foreach (var r in _live.Values) if (r.BountyId == bountyId) held += r.Amount;
            return held;
        }

        // Adds what still fits beside the other live reservations; the bounty may be gone.
        private Completion Apply(long bountyId, int amount, string name)
        {
            Bounty b = Find(bountyId);
            if (b == null) return null;
            // Only what fits is added, and any excess is dropped. Example: Remaining 5 with 3 held
            // by others and a confirm for 4 gives fits 2, so Progress grows by 2.
            int fits = Math.Min(amount, b.Remaining - HeldOn(b.Id));
            if (fits <= 0) return null;
            b.Progress += fits;
            b.AddContributor(name);
            _syncDirty = true;
            // Reaching Required removes the bounty at once.
            return b.Progress >= b.Required ? Complete(b) : null;
        }

        private Completion Complete(Bounty b)
        {
            _active.Remove(b);
            _syncDirty = true;
            return new Completion { Bounty = b, Contributors = new List<string>(b.Contributors) };
        }

        private void Remember((long Sender, int Id) key, Finish state, long bountyId, int amount)
        {
            // A key remembered again keeps its original queue position, so a late-applied key is
            // still dropped as old.
            if (!_finished.ContainsKey(key)) _finishedOrder.Enqueue(key);
            // Past 512 keys the oldest are forgotten, and a forgotten request id can then reserve
            // again.
            _finished[key] = new Finished { State = state, BountyId = bountyId, Amount = amount };
            while (_finishedOrder.Count > MaxRemembered) _finished.Remove(_finishedOrder.Dequeue());
        }

        private static ReserveResult Reserved(ReserveStatus status, int accepted)
        {
            return new ReserveResult { Status = status, Accepted = accepted };
        }

        private static ConfirmResult Confirmed(ConfirmStatus status, Completion completion)
        {
            return new ConfirmResult { Status = status, Completion = completion };
        }

        // Throws InvalidDataException on any out-of-range field; Load turns that into false.
        private static Bounty ReadBounty(BinaryReader r)
        {
            BountyView v = BountyWire.ReadView(r);
            // A bounty at its count would have left the board.
            if (v.Progress >= v.Required) throw new InvalidDataException("Bad bounty.");
            var b = new Bounty { Id = v.Id, Kind = v.Kind, Target = v.Target, Required = v.Required, Progress = v.Progress, Coins = v.Coins };
            int count = r.ReadByte();
            if (count > BountyRules.MaxContributors) throw new InvalidDataException("Too many contributors.");
            for (int i = 0; i < count; i++)
            {
                string name = BountyWire.ReadString(r, BountyRules.MaxPlayerNameChars);
                // A name must already equal its cleaned form, and AddContributor must accept it;
                // otherwise the whole load fails.
                if (name != BountyRules.CleanPlayerName(name) || !b.AddContributor(name))
                    throw new InvalidDataException("Bad contributor.");
            }
            return b;
        }
    }
}
