/*
 * Drives the server's BountyService directly, without the host. Each test builds a board from a
 * seeded Random and one Tick at time 0 on day 1. It then feeds kill reports, deliver requests,
 * confirms and releases with explicit times, and decodes the resulting messages with BountyWire.
 * Players holds Ann as 1 and Bob as 2, so shares split two ways when both are paid. Settings
 * objects are changed in place, so a test that flips Enabled or Share affects every later call on
 * the same service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PeldeBex.BountyBoard.Tests
{
    public class BookTests
    {
        private static readonly List<PlayerRef> Players = new List<PlayerRef> { new PlayerRef(1, "Ann"), new PlayerRef(2, "Bob") };

        /// <summary>
        /// Each pool holds one fixed entry, so what it yields is predictable: two boars for 40
        /// coins, or ten wood for 50. With active 2 and both pools on, the tests expect one bounty
        /// of each kind, and Id relies on that.
        /// </summary>
        private static BoardSettings Settings(int active, bool kill, bool deliver)
        {
            var s = new BoardSettings { Active = active };
            if (kill) s.Kills = new List<PoolEntry> { new PoolEntry("Boar", 2, 2, 40) };
            if (deliver) s.Delivers = new List<PoolEntry> { new PoolEntry("Wood", 10, 10, 50) };
            return s;
        }

        private static BountyService Board(BoardSettings s)
        {
            var svc = new BountyService(new Random(1));
            svc.Tick(0, 1, s, Players);
            return svc;
        }

        /// <summary>
        /// First throws if no active bounty of that kind exists, so a missing bounty fails the test
        /// during setup.
        /// </summary>
        private static long Id(BountyService svc, BountyKind kind) { return svc.Book.Active.First(b => b.Kind == kind).Id; }

        /// <summary>
        /// now defaults to 1, one step after the board's first tick at 0.
        /// </summary>
        private static ServiceResult Request(BountyService svc, BoardSettings s, long sender, int id, long bounty, int amount, double now = 1)
        {
            return svc.HandleDeliver(sender, new DeliverRequest { RequestId = id, BountyId = bounty, Amount = amount }, now, s);
        }

        /// <summary>
        /// Always confirms as sender 1, Ann, which matches the requests the tests make as sender 1.
        /// </summary>
        private static ServiceResult Confirm(BountyService svc, BoardSettings s, int id, int amount, double now)
        {
            return svc.HandleConfirm(1, "Ann", new DeliverConfirm { RequestId = id, Amount = amount }, now, s, Players);
        }

        /// <summary>
        /// Single fails the test if the result carries no message of that RPC, or more than one.
        /// </summary>
        private static byte[] Data(ServiceResult r, string rpc) { return r.Out.Single(o => o.Rpc == rpc).Data; }

        private static DeliverReply ReplyOf(ServiceResult r)
        {
            DeliverReply reply;
            Assert.True(BountyWire.TryDecodeReply(Data(r, "BountyReply"), out reply));
            return reply;
        }

        private static DoneStatus DoneOf(ServiceResult r)
        {
            DeliverDone done;
            Assert.True(BountyWire.TryDecodeDone(Data(r, "BountyDone"), out done));
            return done.Status;
        }

        [Fact]
        public void KillThatCompletesPaysItsContributors()
        {
            var s = Settings(1, true, false);
            s.Share = RewardShare.Contributors;
            var svc = Board(s);
            ServiceResult r = null;
            // Two kills at times 1 and 2 with distinct KillIds reach the boar count of two. The
            // creature is written in lower case, and it still completes the Boar bounty, so the
            // match ignores case.
            for (uint k = 1; k <= 2; k++)
                r = svc.HandleKill(1, new KillReport { KillUser = 1, KillId = k, Creature = "boar", Players = { "Ann" } }, k, s, Players);

            var payout = r.Out.Single(o => o.Rpc == "BountyPayout");
            PayoutMessage paid;
            Assert.True(BountyWire.TryDecodePayout(payout.Data, out paid));
            // Under Contributors only Ann, who is listed on both reports, is paid: one payout to
            // player 1 with the full 40.
            Assert.Equal(1L, payout.Target);
            Assert.Equal(40, paid.Coins);
            Assert.Equal(1, paid.Recipients);
            Assert.Single(r.Out, o => o.Rpc == "BountyNotice");
        }

        [Fact]
        public void DeliveryIsReservedConfirmedAndPaid()
        {
            var s = Settings(1, false, true);
            var svc = Board(s);
            // Asking for 20 against a need of 10 reserves only 10, and the reply carries no
            // refusal reason.
            var reply = ReplyOf(Request(svc, s, 1, 1, Id(svc, BountyKind.Deliver), 20));
            Assert.Equal(10, reply.Accepted);
            Assert.Equal(DeliverReason.None, reply.Reason);

            var r = Confirm(svc, s, 1, 10, 2);
            Assert.Equal(DoneStatus.Applied, DoneOf(r));
            // With Share at its default, both players are paid: one payout each, and the 50 coins
            // split as 25 apiece.
            Assert.Equal(2, r.Out.Count(o => o.Rpc == "BountyPayout"));
            NoticeMessage notice;
            Assert.True(BountyWire.TryDecodeNotice(Data(r, "BountyNotice"), out notice));
            Assert.Equal(25, notice.Share);
        }

        [Theory]
        [InlineData("NoBounty")]
        [InlineData("WrongKind")]
        [InlineData("Full")]
        [InlineData("TooMany")]
        [InlineData("Used")]
        [InlineData("Disabled")]
        [InlineData("RateLimited")]
        public void RefusalNamesItsReason(string name)
        {
            var reason = (DeliverReason)Enum.Parse(typeof(DeliverReason), name);
            var s = Settings(2, true, true);
            var svc = Board(s);
            long wood = Id(svc, BountyKind.Deliver);
            // NoBounty uses id 99, which the fresh board does not hold. WrongKind tries to deliver
            // to the kill bounty.
            long bounty = reason == DeliverReason.NoBounty ? 99 : reason == DeliverReason.WrongKind ? Id(svc, BountyKind.Kill) : wood;
            // Sender 2 reserves all ten wood first, so nothing is left for sender 1.
            if (reason == DeliverReason.Full) Request(svc, s, 2, 1, wood, 10);
            // TooMany and RateLimited first use up the per-sender reservation limit or the request
            // burst. They do this with one-item requests under fresh ids from 100 up, so the last
            // request hits exactly that limit.
            int before = reason == DeliverReason.TooMany ? BountyBook.MaxReservationsPerSender
                : reason == DeliverReason.RateLimited ? BountyService.RequestBurst : 0;
            for (int i = 0; i < before; i++) Request(svc, s, 1, 100 + i, wood, 1);
            // The last request reuses id 1 after it was released, and a released request id counts
            // as used.
            if (reason == DeliverReason.Used)
            {
                Request(svc, s, 1, 1, wood, 1);
                svc.HandleRelease(1, new DeliverRelease { RequestId = 1 }, 1);
            }
            if (reason == DeliverReason.Disabled) s.Enabled = false;

            var reply = ReplyOf(Request(svc, s, 1, 1, bounty, 1));
            Assert.Equal(0, reply.Accepted);
            Assert.Equal(reason, reply.Reason);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RepeatedOrLateConfirmAppliesOnce(bool late)
        {
            var s = Settings(1, false, true);
            var svc = Board(s);
            Request(svc, s, 1, 1, Id(svc, BountyKind.Deliver), 4);
            double now = 2;
            // The tick at 2 plus ReservationSeconds falls more than the reservation time after the
            // request at 1, so the reservation has lapsed before the only confirm arrives.
            if (late) svc.Tick(now = 2 + BountyBook.ReservationSeconds, 1, s, Players);
            else Confirm(svc, s, 1, 4, now);

            // Either way progress ends at 4. A repeated confirm reports Applied again without
            // adding more, and a lapsed confirm reports Late but still counts once.
            Assert.Equal(late ? DoneStatus.Late : DoneStatus.Applied, DoneOf(Confirm(svc, s, 1, 4, now + 1)));
            Assert.Equal(4, svc.Book.Active.Single().Progress);
        }

        [Fact]
        public void NewDayKeepsReservedBounty()
        {
            var s = Settings(2, true, true);
            var svc = Board(s);
            long wood = Id(svc, BountyKind.Deliver), boar = Id(svc, BountyKind.Kill);
            Request(svc, s, 1, 1, wood, 3);

            // Day 2 drops the untouched boar bounty and keeps wood, which holds a reservation,
            // then refills the board to two active bounties. Note is set for the day change.
            var r = svc.Tick(5, 2, s, Players);
            var ids = svc.Book.Active.Select(b => b.Id).ToList();
            Assert.Contains(wood, ids);
            Assert.DoesNotContain(boar, ids);
            Assert.Equal(2, ids.Count);
            Assert.NotNull(r.Note);
        }

        [Fact]
        public void SavedBookLoadsBackAndIdsGoOn()
        {
            var s = Settings(2, true, true);
            var a = Board(s);
            a.HandleKill(1, new KillReport { KillUser = 1, KillId = 1, Creature = "Boar", Players = { "Ann" } }, 1, s, Players);
            var b = new BountyService(new Random(2));
            Assert.True(b.Book.Load(a.Book.Save()));

            Assert.True(a.Book.Views().Zip(b.Book.Views(), (x, y) => x.Same(y)).All(same => same));
            Assert.Equal(a.Book.Count, b.Book.Count);
            Assert.Equal(new[] { "Ann" }, b.Book.Active.First(x => x.Kind == BountyKind.Kill).Contributors);
            Assert.Equal(a.Book.LastDay, b.Book.LastDay);
            // Taking the next payout id from both books and getting the same value shows the
            // counter was saved too.
            Assert.Equal(a.Book.TakePayoutId(), b.Book.TakePayoutId());

            var more = Settings(3, true, true);
            more.Kills = new List<PoolEntry> { new PoolEntry("Boar", 2, 2, 40), new PoolEntry("Troll", 1, 1, 90) };
            // It is still day 1 but now three are active, so exactly one new bounty is added. It
            // gets id 3, continuing after the two loaded bounties rather than starting over.
            b.Tick(2, 1, more, Players);
            Assert.Equal(3L, b.Book.Active.Max(x => x.Id));
        }

        [Fact]
        public void CorruptSaveIsRefusedAndChangesNothing()
        {
            var s = Settings(2, true, true);
            byte[] data = Board(s).Book.Save();
            var b = Board(Settings(1, true, false));
            var before = b.Book.Views();

            // Every truncation, from the empty array up to one byte short, must fail, and so must
            // one extra trailing byte and a changed first byte.
            for (int n = 0; n < data.Length; n++) Assert.False(b.Book.Load(data.Take(n).ToArray()));
            Assert.False(b.Book.Load(data.Concat(new byte[] { 0 }).ToArray()));
            var other = (byte[])data.Clone();
            other[0] = 99;
            Assert.False(b.Book.Load(other));
            // After all the failed loads, b still shows its single kill bounty exactly as before.
            Assert.True(before.Zip(b.Book.Views(), (x, y) => x.Same(y)).All(same => same) && b.Book.Count == 1);
        }
    }
}
