/*
 * Binary encoding for every board message, built on BinaryWriter and BinaryReader with UTF-8
 * strings. Each Encode method hands its body to Build, which writes the version byte first. Each
 * TryDecode method hands its body to TryRead, which checks size and version, runs the body and
 * then requires every byte to be used. Strings are a ushort byte count followed by UTF-8 bytes,
 * and bounties share the WriteView/ReadView layout. Decoders range-check every field and turn any
 * failure into false with a null result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PeldeBex.BountyBoard
{
    /// <summary>
    /// Every message starts with the Version byte. Decoders reject a wrong version, anything over
    /// MaxMessageBytes, and any bytes left unread after the body.
    /// </summary>
    internal static class BountyWire
    {
        /// <summary>
        /// A receiver rejects any message whose first byte differs from this value.
        /// </summary>
        public const byte Version = 1;
        /// <summary>
        /// Sync is the largest message: 2 header bytes plus at most 16 views of up to 223 bytes
        /// each (8 id, 1 kind, 2+200 target, 12 for three ints) gives 3570, which fits under this
        /// cap.
        /// </summary>
        public const int MaxMessageBytes = 4096;
        /// <summary>
        /// Applies on both sides: WriteString throws above this size and ReadString rejects it.
        /// </summary>
        public const int MaxStringBytes = 200;
        public const int MaxReportPlayers = 8;

        /// <summary>
        /// Throws ArgumentException for more than MaxReportPlayers names. The single count byte
        /// relies on that cap.
        /// </summary>
        public static byte[] EncodeKill(KillReport r)
        {
            return Build(w =>
            {
                // The check runs inside the body, after the version byte has been written. The
                // half-built buffer is disposed with the stream and never returned.
                if (r.Players.Count > MaxReportPlayers) throw new ArgumentException("Too many players for one report.");
                w.Write(r.KillUser); w.Write(r.KillId); WriteString(w, r.Creature);
                w.Write((byte)r.Players.Count);
                foreach (string p in r.Players) WriteString(w, p);
            });
        }
        public static byte[] EncodeDeliver(DeliverRequest r)
        { return Build(w => { w.Write(r.RequestId); w.Write(r.BountyId); w.Write(r.Amount); }); }
        /// <summary>
        /// Layout is RequestId, BountyId, Accepted, then Reason as one byte, the order
        /// TryDecodeReply reads.
        /// </summary>
        public static byte[] EncodeReply(DeliverReply r)
        { return Build(w => { w.Write(r.RequestId); w.Write(r.BountyId); w.Write(r.Accepted); w.Write((byte)r.Reason); }); }
        public static byte[] EncodeConfirm(DeliverConfirm r)
        { return Build(w => { w.Write(r.RequestId); w.Write(r.Amount); }); }
        public static byte[] EncodeRelease(DeliverRelease r)
        { return Build(w => w.Write(r.RequestId)); }
        public static byte[] EncodeDone(DeliverDone r)
        { return Build(w => { w.Write(r.RequestId); w.Write((byte)r.Status); }); }
        /// <summary>
        /// Layout is id, coins, total, recipients, then the view, the order TryDecodePayout reads.
        /// </summary>
        public static byte[] EncodePayout(PayoutMessage m)
        { return Build(w => { w.Write(m.PayoutId); w.Write(m.Coins); w.Write(m.Total); w.Write(m.Recipients); WriteView(w, m.Bounty); }); }
        public static byte[] EncodePayoutAck(PayoutAck m)
        { return Build(w => w.Write(m.PayoutId)); }
        /// <summary>
        /// Unclaimed goes as one byte through BinaryWriter.Write(bool).
        /// </summary>
        public static byte[] EncodeNotice(NoticeMessage m)
        { return Build(w => { w.Write(m.Total); w.Write(m.Share); w.Write(m.Recipients); w.Write(m.Unclaimed); WriteView(w, m.Bounty); }); }
        /// <summary>
        /// The limit of 16 matches the check in TryDecodeSync, so an encoded sync always decodes.
        /// </summary>
        public static byte[] EncodeSync(SyncMessage m)
        {
            return Build(w =>
            {
                if (m.Bounties.Count > 16) throw new ArgumentException("Too many bounties for one message.");
                w.Write((byte)m.Bounties.Count);
                foreach (BountyView v in m.Bounties) WriteView(w, v);
            });
        }

        public static bool TryDecodeKill(byte[] data, out KillReport result)
        {
            KillReport r = null;
            bool ok = TryRead(data, rd =>
            {
                // Initializer reads run left to right, in the same order EncodeKill writes the
                // fields.
                r = new KillReport { KillUser = rd.ReadInt64(), KillId = rd.ReadUInt32() };
                // The target is checked as it is read, so a report naming a target that
                // ValidTarget refuses fails to decode and never reaches HandleKill.
                r.Creature = ReadString(rd, BountyRules.MaxTargetChars);
                if (!BountyRules.ValidTarget(r.Creature)) return false;
                // The count is capped before the loop, so at most 8 names are read.
                int count = rd.ReadByte();
                if (count > MaxReportPlayers) return false;
                // Names are passed through CleanPlayerName as they are read, so callers only see
                // cleaned names.
                for (int i = 0; i < count; i++) r.Players.Add(BountyRules.CleanPlayerName(ReadString(rd, BountyRules.MaxPlayerNameChars)));
                return true;
            });
            result = ok ? r : null;
            return ok;
        }
        public static bool TryDecodeDeliver(byte[] data, out DeliverRequest result)
        {
            DeliverRequest r = null;
            bool ok = TryRead(data, rd =>
            {
                // All three fields are read before any check. BountyId must be positive.
                r = new DeliverRequest { RequestId = rd.ReadInt32(), BountyId = rd.ReadInt64(), Amount = rd.ReadInt32() };
                // 1000 is the same cap that Begin and StartHandIn apply to the offered amount.
                return r.BountyId > 0 && r.Amount >= 1 && r.Amount <= BountyRules.MaxDeliverAmount;
            });
            result = ok ? r : null;
            return ok;
        }
        public static bool TryDecodeReply(byte[] data, out DeliverReply result)
        {
            DeliverReply r = null;
            bool ok = TryRead(data, rd =>
            {
                r = new DeliverReply { RequestId = rd.ReadInt32(), BountyId = rd.ReadInt64(), Accepted = rd.ReadInt32() };
                byte reason = rd.ReadByte();
                // The range is checked before the cast, so Reason never holds a value outside
                // 0..8.
                if (reason > 8) return false;
                r.Reason = (DeliverReason)reason;
                // Accepted has the same 0 to 1000 range as a delivery amount.
                if (r.Accepted < 0 || r.Accepted > BountyRules.MaxDeliverAmount) return false;
                // Accepted is above 0 exactly when Reason is None. A refusal with a count, or an
                // acceptance with a reason, is rejected.
                return r.Accepted > 0 == (r.Reason == DeliverReason.None);
            });
            result = ok ? r : null;
            return ok;
        }
        public static bool TryDecodeConfirm(byte[] data, out DeliverConfirm result)
        {
            DeliverConfirm r = null;
            bool ok = TryRead(data, rd =>
            {
                // RequestId is not range-checked, so any int passes.
                r = new DeliverConfirm { RequestId = rd.ReadInt32(), Amount = rd.ReadInt32() };
                return r.Amount >= 1 && r.Amount <= BountyRules.MaxDeliverAmount;
            });
            result = ok ? r : null;
            return ok;
        }
        public static bool TryDecodeRelease(byte[] data, out DeliverRelease result)
        {
            DeliverRelease r = null;
            // A release carries only the request id, so any 5-byte message with the right version
            // decodes.
            bool ok = TryRead(data, rd => { r = new DeliverRelease { RequestId = rd.ReadInt32() }; return true; });
            result = ok ? r : null;
            return ok;
        }
        public static bool TryDecodeDone(byte[] data, out DeliverDone result)
        {
            DeliverDone r = null;
            bool ok = TryRead(data, rd =>
            {
                r = new DeliverDone { RequestId = rd.ReadInt32() };
                byte s = rd.ReadByte();
                // Only DoneStatus values 0 to 2 are accepted, and the check runs before the cast.
                if (s > 2) return false;
                r.Status = (DoneStatus)s;
                return true;
            });
            result = ok ? r : null;
            return ok;
        }
        public static bool TryDecodePayout(byte[] data, out PayoutMessage result)
        {
            PayoutMessage m = null;
            bool ok = TryRead(data, rd =>
            {
                // Example: Coins 40, Total 120 and Recipients 3 pass; Coins 0 or Recipients 0
                // fail.
                m = new PayoutMessage { PayoutId = rd.ReadInt64(), Coins = rd.ReadInt32(), Total = rd.ReadInt32(), Recipients = rd.ReadInt32() };
                m.Bounty = ReadView(rd);
                // Total must cover Coins. For example, Coins 40 with Total 30 is rejected.
                return m.PayoutId > 0 && m.Coins >= 1 && m.Coins <= BountyRules.HardMaxCoins &&
                       m.Total >= m.Coins && m.Total <= BountyRules.HardMaxCoins &&
                       m.Recipients >= 1 && m.Recipients <= 1000;
            });
            result = ok ? m : null;
            return ok;
        }
        public static bool TryDecodePayoutAck(byte[] data, out PayoutAck result)
        {
            PayoutAck m = null;
            // A zero or negative payout id fails to decode.
            bool ok = TryRead(data, rd => { m = new PayoutAck { PayoutId = rd.ReadInt64() }; return m.PayoutId > 0; });
            result = ok ? m : null;
            return ok;
        }
        public static bool TryDecodeNotice(byte[] data, out NoticeMessage result)
        {
            NoticeMessage m = null;
            bool ok = TryRead(data, rd =>
            {
                m = new NoticeMessage { Total = rd.ReadInt32(), Share = rd.ReadInt32(), Recipients = rd.ReadInt32(), Unclaimed = rd.ReadBoolean() };
                m.Bounty = ReadView(rd);
                // Zero is allowed here, unlike in a payout. Share may not exceed Total.
                return m.Total >= 0 && m.Total <= BountyRules.HardMaxCoins &&
                       m.Share >= 0 && m.Share <= m.Total && m.Recipients >= 0 && m.Recipients <= 1000;
            });
            result = ok ? m : null;
            return ok;
        }
        public static bool TryDecodeSync(byte[] data, out SyncMessage result)
        {
            SyncMessage m = null;
            bool ok = TryRead(data, rd =>
            {
                m = new SyncMessage();
                // The count is capped before any view is read, so at most 16 views are parsed.
                int count = rd.ReadByte();
                if (count > 16) return false;
                var seen = new HashSet<long>();
                for (int i = 0; i < count; i++)
                {
                    BountyView v = ReadView(rd);
                    // A repeated bounty id rejects the whole sync, not just the duplicate.
                    if (!seen.Add(v.Id)) return false;
                    m.Bounties.Add(v);
                }
                return true;
            });
            result = ok ? m : null;
            return ok;
        }

        internal static void WriteView(BinaryWriter w, BountyView v)
        {
            // Kind goes as one byte and the three ints follow the target, the order ReadView
            // reads.
            w.Write(v.Id); w.Write((byte)v.Kind); WriteString(w, v.Target);
            w.Write(v.Required); w.Write(v.Progress); w.Write(v.Coins);
        }
        /// <summary>
        /// Throws InvalidDataException on any out-of-range field. TryRead turns that into false.
        /// </summary>
        internal static BountyView ReadView(BinaryReader rd)
        {
            // Example: Required 10 with Progress 10 is accepted, while Progress 11, Coins 0 or a
            // kind of 2 throws.
            long id = rd.ReadInt64();
            byte kind = rd.ReadByte();
            string target = ReadString(rd, BountyRules.MaxTargetChars);
            int required = rd.ReadInt32(), progress = rd.ReadInt32(), coins = rd.ReadInt32();
            // Progress may equal Required but not exceed it.
            if (id <= 0 || kind > 1 || !BountyRules.ValidTarget(target) ||
                required < 1 || required > BountyRules.HardMaxCount ||
                progress < 0 || progress > required || coins < 1 || coins > BountyRules.HardMaxCoins)
                throw new InvalidDataException("Bad bounty.");
            return new BountyView(id, (BountyKind)kind, target, required, progress, coins);
        }

        private static byte[] Build(Action<BinaryWriter> body)
        {
            // The writer's UTF-8 setting matches WriteString, and ToArray copies the bytes out
            // before both usings dispose the stream.
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // The version byte comes first, before the body can throw, and TryRead checks it
                // first.
                w.Write(Version);
                body(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns false for null, empty or oversized data, any exception while reading, a body
        /// that says no, or trailing bytes.
        /// </summary>
        private static bool TryRead(byte[] data, Func<BinaryReader, bool> body)
        {
            // Size is checked before any reading, so an oversized buffer is refused without
            // parsing.
            if (data == null || data.Length < 1 || data.Length > MaxMessageBytes) return false;
            try
            {
                // The stream reads the given array without making it writable, and a short read
                // throws, which the catch below turns into false.
                using (var ms = new MemoryStream(data, false))
                using (var rd = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (rd.ReadByte() != Version) return false;
                    if (!body(rd)) return false;
                    // Trailing bytes fail the message even when every field was valid.
                    return ms.Position == ms.Length;
                }
            }
            catch (Exception) { return false; }
        }

        internal static void WriteString(BinaryWriter w, string value)
        {
            // A null value is written as zero bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            // The ushort prefix can hold this, because MaxStringBytes is far below 65535.
            if (bytes.Length > MaxStringBytes) throw new ArgumentException("String too long for the wire.");
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }
        internal static string ReadString(BinaryReader r, int maxChars)
        {
            // Example: a prefix of 300 fails at once, and a prefix of 50 with only 20 bytes left
            // also fails.
            int len = r.ReadUInt16();
            // Checked against the bytes left before reading, because ReadBytes would otherwise
            // return a short array without failing.
            if (len > MaxStringBytes || len > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("Bad string length.");
            // Invalid UTF-8 does not throw here, because Encoding.UTF8 replaces bad sequences. A
            // target containing such a replacement is then refused by ValidTarget.
            string s = Encoding.UTF8.GetString(r.ReadBytes(len));
            // maxChars counts decoded characters, not bytes.
            if (s.Length > maxChars) throw new InvalidDataException("String too long.");
            return s;
        }
    }
}
