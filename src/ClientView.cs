/*
 * Shows the bounty board on the client and routes server messages into three helpers: a mirror of
 * the bounty list, the delivery state machine and the payout handler. Sign and hover text are
 * rebuilt from the mirror only when its version or the coin cap changes. A hand-in picks the first
 * matching deliver bounty and sends a request. Items leave the inventory through TryRemove only
 * after the server accepts. Tick resends confirmations and retries queued payouts at most once per
 * second, and ApplyCoins pays in stack-sized chunks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.BountyBoard
{
    /// <summary>Everything about showing the board: renders the tag a player reads and works
    /// out the server's answers when they arrive.</summary>
    internal static class ClientView
    {
        public static readonly BountyMirror Mirror = new BountyMirror();
        public static readonly PayoutClient Payouts = new PayoutClient();
        /// <summary>
        /// TryRemove is the removal callback, and the first request id is random, from 1 to
        /// 16777215, because the upper bound of Next is exclusive.
        /// </summary>
        public static readonly DeliveryClient Delivery = new DeliveryClient(TryRemove, new System.Random().Next(1, 1 << 24));
        /// <summary>
        /// One of the four conditions BoardShown needs. Nothing in this class sets it.
        /// </summary>
        public static bool Enabled;

        /// <summary>
        /// Keys carry a "k:" or "i:" prefix, so a creature and an item with the same code get
        /// separate entries. Only successful lookups are stored.
        /// </summary>
        private static readonly Dictionary<string, string> NameCache = new Dictionary<string, string>();
        /// <summary>
        /// Compared with Mirror.Version in Refresh. Reset sets it back to -1 so the next Refresh
        /// renders again.
        /// </summary>
        private static int _renderedVersion = -1;
        private static int _renderedMax = -1;
        private static string _rendered;
        private static string _hover;
        /// <summary>
        /// Counter added to a fixed base in ReportKill, so each report from this client gets a
        /// different KillId.
        /// </summary>
        private static uint _testKillId;
        /// <summary>
        /// Keeps the missing-coin-item error to a single log line.
        /// </summary>
        private static bool _warnedCoins;
        /// <summary>
        /// Earliest Tick time for the next payout retry, in the same clock as Tick's argument.
        /// </summary>
        private static float _nextPayoutRetry;

        /// <summary>
        /// NameCache survives a reset, because names come from game data rather than from the
        /// server.
        /// </summary>
        public static void Reset() { Mirror.Clear(); Delivery.Reset(); Payouts.Reset(); _renderedVersion = -1; }

        public static bool BoardShown
        { get { return Plugin.Active && Enabled && VersionHandshake.SessionActive && Plugin.Cfg.BoardEnabled.Value; } }

        public static string RenderSign(string storedText)
        {
            // Returns null, not the stored text, when the text is not the board tag or the board
            // is hidden.
            if (!SignText.IsTag(storedText) || !BoardShown) return null;
            Refresh();
            return _rendered;
        }

        public static string HoverText(string storedText)
        {
            if (!SignText.IsTag(storedText) || !BoardShown) return null;
            Refresh();
            return _hover;
        }

        private static void Refresh()
        {
            int maxCoins = Plugin.Cfg.MaxCoinsPerBounty.Value;
            // A cap change alone forces a re-render. The null check makes the very first call
            // render even if the versions happen to match.
            if (_renderedVersion == Mirror.Version && _renderedMax == maxCoins && _rendered != null) return;
            // Sign and hover text are rebuilt together, so both always show the same mirror
            // version and cap.
            _rendered = SignText.Render("[bounty]", Mirror.All, DisplayName, maxCoins);
            _hover = SignText.Hover("[bounty]", Mirror.All, DisplayName, maxCoins);
            _renderedVersion = Mirror.Version;
            _renderedMax = maxCoins;
        }

        /// <summary>Turns an item or creature code into the name on its label. Falls back to the
        /// code itself. Never blank.</summary>
        public static string DisplayName(BountyKind kind, string prefab)
        {
            string key = (kind == BountyKind.Kill ? "k:" : "i:") + prefab;
            string cached;
            // A cache hit skips the scene and database lookups entirely.
            if (NameCache.TryGetValue(key, out cached)) return cached;

            string raw = null;
            try
            {
                if (kind == BountyKind.Kill)
                {
                    // Creatures resolve through the scene's prefab Character name, items through
                    // the shared item name. Both give a localization token that is translated
                    // further down.
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                    Character character = go != null ? go.GetComponent<Character>() : null;
                    if (character != null) raw = character.m_name;
                }
                else
                {
                    GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                    ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (item != null) raw = item.m_itemData.m_shared.m_name;
                }
            }
            catch (Exception ex) { Log.Debug("Could not look up the name of " + prefab + ": " + ex.Message); }

            // The fallback is not cached, so a lookup made before the scene or database exists is
            // tried again on a later call.
            if (string.IsNullOrEmpty(raw)) return prefab;
            string local = Localization.instance != null ? Localization.instance.Localize(raw) : raw;
            // A blank translation also falls back to the code and is not cached.
            if (string.IsNullOrWhiteSpace(local)) return prefab;
            NameCache[key] = local;
            return local;
        }

        // === bridge from the network handlers to the logic ===

        public static void OnSync(SyncMessage message) { Mirror.Apply(message.Bounties); }

        public static void OnReply(DeliverReply reply)
        {
            // unscaledTime keeps the delivery timeouts independent of the game's time scale.
            HandInStep step = Delivery.OnReply(reply, Time.unscaledTime);
            // Ignored covers unknown request ids, a mismatched bounty id, and a second reply for a
            // request that is already past AwaitReply.
            if (step.Ignored) { Log.Debug("Ignored a delivery reply for request " + reply.RequestId + "."); return; }

            if (step.Confirm != null)
            {
                // Confirm exists only after the items were already removed. It tells the server
                // how many to pay for.
                Net.TrySendToServer("BountyConfirm", BountyWire.EncodeConfirm(step.Confirm));
                BountyView view = Mirror.Get(reply.BountyId);
                // The bounty may have left the mirror since the request, so the message falls back
                // to "items".
                string what = view != null ? DisplayName(view.Kind, view.Target) : "items";
                Say("Handed in " + step.Removed + " " + what + ".", false);
            }
            else if (step.Release != null)
            {
                // Release means the server accepted but local removal failed. The server is told
                // to drop the request.
                Net.TrySendToServer("BountyRelease", BountyWire.EncodeRelease(step.Release));
                Say("Could not hand that in.", true);
            }
            else Say(ReasonText(step.Reason), true);
        }

        public static void OnDone(DeliverDone done)
        {
            // Only a request whose items were already removed can be finished. Anything else is
            // just logged.
            if (!Delivery.OnDone(done)) Log.Debug("Ignored a delivery result for request " + done.RequestId + ".");
        }

        public static void OnPayout(PayoutMessage message)
        {
            // ApplyCoins is passed in as the action that actually gives the coins.
            PayoutOutcome outcome = Payouts.Receive(message, ApplyCoins);
            // The ack is sent whenever the outcome carries one, whichever flag is set.
            if (outcome.Ack != null)
                Net.TrySendToServer("BountyPayoutAck", BountyWire.EncodePayoutAck(outcome.Ack));
            if (outcome.Applied) Say(SignText.PaidMessage(message.Coins), false);
            else if (outcome.Duplicate) Log.Debug("Ignored payout " + message.PayoutId + ", already applied.");
            else if (outcome.Queued) Log.Debug("Payout " + message.PayoutId + " is waiting for a player to give coins to.");
            else Log.Debug("Rejected payout " + message.PayoutId + ".");
        }

        public static void OnNotice(NoticeMessage message)
        { Say(SignText.CompleteMessage(message.Bounty, message.Total, message.Share, message.Recipients, message.Unclaimed, DisplayName), false); }

        // === ticking ===

        public static void Tick(float now)
        {
            // Delivery.Tick yields confirmations due for resending, every 2 seconds up to 60
            // seconds after removal. It also drops timed-out requests.
            foreach (DeliverConfirm c in Delivery.Tick(now))
            { Net.TrySendToServer("BountyConfirm", BountyWire.EncodeConfirm(c)); Log.Debug("Sent confirm " + c.RequestId + " again."); }

            // Throttled to one retry pass per second. Example: a pass at now = 10.3 blocks the
            // next until 11.3.
            if (Payouts.QueuedCount > 0 && now >= _nextPayoutRetry)
            {
                _nextPayoutRetry = now + 1f;
                foreach (PayoutMessage msg in Payouts.Retry(ApplyCoins))
                {
                    // Retried payouts build their ack from the payout id here rather than taking
                    // it from an outcome.
                    Net.TrySendToServer("BountyPayoutAck", BountyWire.EncodePayoutAck(new PayoutAck { PayoutId = msg.PayoutId }));
                    Say(SignText.PaidMessage(msg.Coins), false);
                }
            }
        }

        private static string ReasonText(DeliverReason reason)
        {
            switch (reason)
            {
                case DeliverReason.Full: return "That bounty already has enough on the way.";
                case DeliverReason.NoBounty: return "That bounty is gone.";
                case DeliverReason.RateLimited: return "Slow down.";
                case DeliverReason.Disabled: return "The bounty board is off.";
                case DeliverReason.TooMany: return "Too many hand-ins at once.";
                // Any reason not listed, including new enum values, gets the generic refusal.
                default: return "The board did not take that.";
            }
        }

        // === delivery ===

        /// <summary>Use on a bounty sign with an item. Returns true when the use is ours to close.</summary>
        public static bool UseOnSign(Humanoid user, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // Returns false for other users or no item, so the use is not handled here.
            if (player == null || user != player || item == null) return false;
            // int.MaxValue offers the whole stack, capped later. The use counts as handled even if
            // the hand-in is refused, because StartHandIn has already told the player why.
            StartHandIn(player, item, int.MaxValue, true);
            return true;
        }

        /// <summary>Tries to hand in [item], up to [maxAmount]. Asking for more than the stack
        /// holds must not fail. Optionally tells the player what happened.</summary>
        public static bool StartHandIn(Player player, ItemDrop.ItemData item, int maxAmount, bool tell)
        {
            try
            {
                // The whole body is wrapped so that any exception ends as a plain false.
                if (!BoardShown || player == null || item == null) return false;
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                string localized = item.m_shared != null ? Localize(item.m_shared.m_name) : prefab;
                if (string.IsNullOrEmpty(prefab)) { if (tell) Say("The board cannot take that.", true); return false; }
                // Equipped stacks are refused up front because TryRemove would reject them after
                // the server accepted.
                if (item.m_equipped) { if (tell) Say("Take " + localized + " off first.", true); return false; }

                BountyView bounty = null;
                // Takes the first open deliver bounty for this item, in Mirror.All order.
                foreach (BountyView view in Mirror.All)
                    if (view.Kind == BountyKind.Deliver && view.Remaining > 0 && BountyRules.SameTarget(view.Target, prefab)) { bounty = view; break; }
                if (bounty == null) { if (tell) Say("No bounty asks for " + localized + ".", true); return false; }
                // Only one hand-in at a time, because DeliveryClient.Begin also refuses while
                // busy.
                if (Delivery.Busy) { if (tell) Say("Still handing in. Wait a moment.", true); return false; }

                // Smallest of stack, requested amount, bounty remainder and per-delivery cap.
                // Example: stack 50, int.MaxValue asked, remainder 30 gives at most 30, or less if
                // the cap is lower.
                int offered = Math.Min(Math.Min(item.m_stack, maxAmount), Math.Min(bounty.Remaining, BountyRules.MaxDeliverAmount));
                if (offered < 1) return false;

                // The stack object itself is stored as the token that TryRemove later receives
                // back.
                DeliverRequest request = Delivery.Begin(bounty.Id, item, offered, Time.unscaledTime);
                if (request == null) return false;
                // A local send failure aborts the request, so Busy clears at once instead of after
                // the 10 second reply timeout.
                if (!Net.TrySendToServer("BountyDeliver", BountyWire.EncodeDeliver(request)))
                { Delivery.Abort(request.RequestId); if (tell) Say("The board cannot be reached.", true); return false; }

                Log.Debug("Asked to hand in " + offered + " " + prefab + " for bounty " + bounty.Id + ".");
                return true;
            }
            catch (Exception ex) { Log.Debug("Could not start a hand-in: " + ex.Message); return false; }
        }

        /// <summary>Finds the same stack object again and takes [amount] from it. Fails when the
        /// stack is gone, equipped or too small.</summary>
        private static bool TryRemove(object token, int amount)
        {
            // The token must be the same stack object that was offered. ContainsItem confirms it
            // is still in this inventory.
            ItemDrop.ItemData item = token as ItemDrop.ItemData;
            Player player = Player.m_localPlayer;
            if (item == null || player == null || amount < 1) return false;
            Inventory inventory = player.GetInventory();
            // Checked again because the stack may have been moved, equipped or split while the
            // reply was in transit.
            if (inventory == null || !inventory.ContainsItem(item) || item.m_equipped || item.m_stack < amount) return false;
            return inventory.RemoveItem(item, amount);
        }

        /// <summary>Starts a delivery of the first stack of [itemPrefab] in the inventory.</summary>
        public static bool Deliver(string itemPrefab, int amount)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(itemPrefab) || amount < 1) return false;
            // Only the first stack whose code matches, ignoring case, is tried. If StartHandIn
            // refuses it, no other stack is attempted.
            foreach (ItemDrop.ItemData candidate in player.GetInventory().GetAllItems())
                if (candidate.m_dropPrefab != null && string.Equals(candidate.m_dropPrefab.name, itemPrefab, StringComparison.OrdinalIgnoreCase))
                    return StartHandIn(player, candidate, amount, false);
            return false;
        }

        /// <summary>Reports a kill the way the server reads it.</summary>
        public static bool ReportKill(string creaturePrefab)
        {
            if (!BountyRules.ValidTarget(creaturePrefab)) return false;
            var report = new KillReport { KillUser = ZDOMan.GetSessionID(), KillId = 2130706432u + _testKillId++, Creature = creaturePrefab };
            // Only the local player's cleaned name is listed in the report.
            if (Player.m_localPlayer != null) report.Players.Add(BountyRules.CleanPlayerName(Player.m_localPlayer.GetPlayerName()));
            return Net.TrySendToServer("BountyKill", BountyWire.EncodeKill(report));
        }

        /// <summary>Hands out [coins] in full stacks. False only when there is no player or no
        /// coin item. A payout must not vanish, the overflow is dropped at the player's feet instead.</summary>
        private static bool ApplyCoins(int coins)
        {
            Player player = Player.m_localPlayer;
            // Zero or negative amounts return false, the same as having no player.
            if (player == null || coins < 1) return false;

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                if (!_warnedCoins) { _warnedCoins = true; Log.Error("This game has no item named Coins, so bounty rewards cannot be paid."); }
                return false;
            }

            Inventory inventory = player.GetInventory();
            // At least 1, so each loop pass takes a positive chunk and the loop ends.
            int stackSize = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int left = coins;
            while (left > 0)
            {
                // Example: 250 coins with stack size 100 give chunks of 100, 100 and 50.
                int chunk = Math.Min(left, stackSize);
                bool stored = false;
                // An exception counts as not stored, so that chunk is dropped instead of lost.
                try { stored = inventory.CanAddItem(prefab, chunk) && inventory.AddItem(prefab, chunk); }
                catch (Exception ex) { Log.Debug("Could not add coins to the inventory: " + ex.Message); }
                if (!stored) DropCoins(player, prefab, drop, chunk);
                left -= chunk;
            }
            // True even if some or all chunks were dropped rather than stored.
            return true;
        }

        private static void DropCoins(Player player, GameObject prefab, ItemDrop drop, int amount)
        {
            // The prefab's item data is set up on the result of Clone before dropping.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = amount;
            data.m_worldLevel = Game.m_worldLevel;
            Transform t = player.transform;
            // Dropped one unit ahead of the player and one unit up.
            ItemDrop.DropItem(data, amount, t.position + t.forward + Vector3.up, t.rotation);
        }

        private static string Localize(string token)
        {
            // Null or empty tokens give "", never null.
            if (string.IsNullOrEmpty(token)) return "";
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        private static void Say(string text, bool center)
        {
            try
            {
                // Failures use center messages and successes the top-left, across this class.
                if (MessageHud.instance == null || string.IsNullOrEmpty(text)) return;
                MessageHud.instance.ShowMessage(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
            }
            catch (Exception ex) { Log.Debug("Could not show a message: " + ex.Message); }
        }
    }
}
