/*
 * Checks what the player sees through the host. Each test builds a TestHost, changes settings with
 * set, runs frames so the plugin's Update can act, and asserts on the text that Do returns for the
 * action. That text holds the sign, hover, HUD, inventory and console lines. Hand-ins and payouts
 * appear only once frames have run, so most checks join an action's output with the output of the
 * frames that follow it.
 */
using Xunit;

namespace PeldeBex.BountyBoard.Tests
{
    // The client side through the host: the board sign (job 5), hand-ins (7), payouts (8) and the console
    // commands (11). The host's player is also the server's only player, so every payout is theirs.
    public class ClientTests
    {
        // One kill bounty and one delivery bounty, each the only entry of its pool.
        private static TestHost Board(string kill = "Boar:2:40", string deliver = "Wood:5:30")
        {
            var host = new TestHost();
            host.Do("set Board ActiveBounties 2");
            host.Do("set Board KillPool " + kill);
            host.Do("set Board DeliverPool " + deliver);
            // Two frames let the plugin take up the new settings and fill the board before any
            // test reads the sign.
            host.Do("frames 2");
            return host;
        }

        [Fact]
        public void TagSignShowsTheBoardWithDisplayNamesOtherSignsDoNot()
        {
            // Names go through localization: Greydwarf_Shaman prints as Greydwarf Shaman, and
            // LeatherScraps as Leather Scraps.
            using var host = Board("Greydwarf_Shaman:2:40", "LeatherScraps:5:30");
            string sign = host.Do("sign");
            Assert.Contains("[sign] Kill 2 Greydwarf Shaman (0/2): 40 coins", sign);
            Assert.Contains("[sign] Bring 5 Leather Scraps (0/5): 30 coins", sign);
            Assert.Contains("[hover] Bounty board", sign);
            Assert.Contains("[hover] Kill 2 Greydwarf Shaman (0/2): 40 coins", sign);
            Assert.Contains("[hover] Use an item on the sign to hand it in.", sign);

            // The coin cap applies to what the sign shows.
            host.Do("set Reward MaxCoinsPerBounty 25");
            Assert.Contains("Bring 5 Leather Scraps (0/5): 25 coins", host.Do("sign"));

            // With any text other than the tag, the sign acts as a plain sign. It shows and hovers
            // its text, and using an item on it does nothing.
            host.Do("text hello");
            sign = host.Do("sign");
            Assert.Contains("[sign] hello", sign);
            Assert.Contains("[hover] \"hello\"", sign);
            Assert.DoesNotContain("Shaman", sign);
            host.Do("give LeatherScraps 5");
            Assert.Contains("[world] Nothing happens.", host.Do("use LeatherScraps"));

            host.Do("text [bounty]");
            // Once the board is disabled and frames have run, the tag sign shows only its raw
            // text.
            host.Do("set Board Enabled false");
            sign = host.Do("frames 2") + host.Do("sign");
            Assert.Contains("[sign] [bounty]", sign);
            Assert.DoesNotContain("Shaman", sign);
        }

        [Fact]
        public void HandInTakesWhatTheBountyNeedsAndPaysWhenDone()
        {
            using var host = Board();
            Assert.Contains("Bring 5 Wood (0/5)", host.Do("sign"));
            host.Do("give Wood 3");
            string said = host.Do("use Wood") + host.Do("frames 2");
            Assert.Contains("[hud TopLeft] Handed in 3 Wood.", said);
            Assert.Contains("Bring 5 Wood (3/5)", host.Do("frames 2") + host.Do("sign"));

            // Only the 2 still needed leave the new stack of 5.
            host.Do("give Wood 5");
            said = host.Do("use Wood") + host.Do("frames 4");
            Assert.Contains("[hud TopLeft] Handed in 2 Wood.", said);
            Assert.Contains("[hud TopLeft] Bounty reward: 30 coins.", said);
            Assert.Contains("[hud TopLeft] Bounty done: Bring 5 Wood. 30 coins paid to 1 player.", said);
            // The first hand-in took all 3 wood, then 5 were given and 2 taken, which leaves 3
            // wood next to the 30 coins.
            Assert.Contains("[inv] Wood x3, Coins x30", host.Do("inv"));

            // An equipped stack is refused and stays in the inventory, still equipped.
            host.Do("equip Wood");
            Assert.Contains("[hud Center] Take Wood off first.", host.Do("use Wood") + host.Do("frames 2"));
            Assert.Contains("Wood x3 (equipped)", host.Do("inv"));
        }

        [Fact]
        public void HandInWithoutABountyIsRefusedAndKeepsTheItems()
        {
            using var host = Board();
            host.Do("give Stone 10");
            Assert.Contains("[hud Center] No bounty asks for Stone.", host.Do("use Stone") + host.Do("frames 2"));
            Assert.Contains("[inv] Stone x10", host.Do("inv"));
        }

        [Fact]
        public void KillBountyPaysAndDropsCoinsThatDoNotFit()
        {
            using var host = Board();
            // 32 stacks of 50 fill every slot.
            host.Do("give Stone 1600");
            // The first kill only counts toward the bounty. The second completes it, and the
            // 40-coin reward is dropped because no slot is free.
            host.Do("kill Boar");
            Assert.Contains("Kill 2 Boar (1/2)", host.Do("frames 2") + host.Do("sign"));
            string said = host.Do("kill Boar") + host.Do("frames 4");
            Assert.Contains("[hud TopLeft] Bounty reward: 40 coins.", said);
            Assert.Contains("[world] 40 Coins dropped", said);
            Assert.DoesNotContain("Coins", host.Do("inv"));
        }

        [Fact]
        public void ConsoleCommandsSayWhetherTheyWereSent()
        {
            using var host = Board();
            // bounty_kill counts as one kill of that creature, which moves the bounty to 1/2.
            Assert.Contains("[console] Sent.", host.Do("console bounty_kill Boar"));
            Assert.Contains("Kill 2 Boar (1/2)", host.Do("frames 2") + host.Do("sign"));

            host.Do("give Wood 8");
            string said = host.Do("console bounty_deliver Wood 2") + host.Do("frames 2");
            Assert.Contains("[console] Sent.", said);
            Assert.Contains("Handed in 2 Wood.", said);
            // The command reports Not sent for an item no bounty asks for. It prints Usage when
            // the amount is not a number or the creature is missing.
            Assert.Contains("[console] Not sent.", host.Do("console bounty_deliver Nothing 5"));
            Assert.Contains("[console] Usage: bounty_deliver [item] [amount]", host.Do("console bounty_deliver Wood many"));
            Assert.Contains("[console] Usage: bounty_kill [creature]", host.Do("console bounty_kill"));
        }
    }
}
