/*
 * These tests start the plugin in a TestHost, send it text commands through Do, and check what it
 * prints along with the static state ServerState.Service and ClientView expose. Each host is
 * disposed by using. A later host given an earlier host's Dir reads the same config folder again,
 * which is how a changed setting carries over to the next load.
 */
using System.IO;
using HarmonyLib;
using PeldeBex.Core;
using UnityEngine;
using Xunit;

namespace PeldeBex.BountyBoard.Tests
{
    // Loading (job 1), and the rules kill bounties (job 6) and payouts (job 8) rest on.
    public class PluginTests
    {
        [Fact]
        public void LoadBindsEveryKeyAndAppliesTheGroups()
        {
            using var host = new TestHost();
            Assert.Contains("PeldeBex Bounty Board 1.0.0 loaded.", host.Started);
            string cfg = File.ReadAllText(Path.Combine(host.Dir, "config", "com.garletor.peldebex.bountyboard.cfg"));
            // Each key must appear in the written config file as "Key = ", so loading binds every
            // setting and writes it out.
            foreach (var key in new[] { "Enabled", "DebugLogging", "ActiveBounties", "RotateDaily", "KillPool", "DeliverPool", "Share", "MaxCoinsPerBounty" })
                Assert.Contains(key + " = ", cfg);
            // A normal load, which is not headless, has to apply all four patch groups.
            Assert.True(Plugin.Handshake.Applied && Plugin.Network.Applied && Plugin.KillGroup.Applied && Plugin.SignGroup.Applied);
            // A mistyped number is refused and the world goes on.
            Assert.Contains("[host] frames needs a whole number.", host.Do("frames x"));
        }

        [Fact]
        public void HeadlessServerRunsTheBoardWithoutSignPatches()
        {
            using var host = new TestHost(headless: true);
            Assert.Contains("loaded (headless).", host.Started);
            host.Do("frames 2");
            // Two frames are enough for the headless server to post three bounties.
            Assert.Equal(3, ServerState.Service.Book.Count);
            Assert.False(ClientView.Enabled);
            // The sign patches stay off when headless, yet the sign command on the next line still
            // prints a bounty line.
            Assert.False(Harmony.HasAnyPatches(Plugin.Mod.HarmonyId("Signs")));
            Assert.Contains("[sign] [bounty]", host.Do("sign"));
        }

        [Fact]
        public void DisabledPluginAppliesNothing()
        {
            string dir;
            // The first host saves Enabled as false and is disposed, so the second host loads with
            // the plugin switched off.
            using (var host = new TestHost()) { dir = host.Dir; host.Do("set General Enabled false"); }
            using (var host = new TestHost(dir: dir))
            {
                Assert.Contains("Disabled in config.", host.Started);
                host.Do("frames 2");
                Assert.Equal(0, ServerState.Service.Book.Count);
                // A join gets no version handshake, because nothing was patched.
                Assert.DoesNotContain("Version", host.Do("join Bob"));
            }
        }

        /// <summary>
        /// Builds a clone of the prefab whose ZDO lists Astrid as an attacker, so its death counts
        /// as a kill by that player.
        /// </summary>
        private static Character Creature(string prefab)
        {
            var creature = new GameObject(prefab + "(Clone)").AddComponent<Character>();
            creature.m_nview = creature.gameObject.AddComponent<ZNetView>();
            creature.m_nview.m_zdo = new ZDO();
            creature.m_nview.m_zdo.Set(ZDOVars.s_attackers + "Astrid", true);
            return creature;
        }

        [Fact]
        public void OnlyFairKillsByConnectedPlayersCountOnce()
        {
            using var host = new TestHost();
            // The pool holds a single Boar entry and no deliveries, so Active[0] is the only Boar
            // bounty.
            host.Do("set Board KillPool Boar:5:40");
            host.Do("set Board DeliverPool ");
            host.Do("frames 2");
            // The tamed kill, Zed's kill, the kill flagged with CheatKey and the creature owned by
            // 42 are all refused, which leaves one as the progress.
            host.Do("kill Boar tamed");
            host.Do("kill Boar Zed");
            var cheated = Creature("Boar");
            cheated.m_nview.m_zdo.Set(CheatUtils.CheatKey, true);
            cheated.OnDeath();
            var notOurs = Creature("Boar");
            notOurs.m_nview.m_zdo.m_owner = 42;
            notOurs.OnDeath();
            // The same creature reported twice counts once.
            var fair = Creature("Boar");
            fair.OnDeath();
            fair.OnDeath();
            Assert.Equal(1, ServerState.Service.Book.Active[0].Progress);
        }

        [Fact]
        public void APayoutIsPaidOnce()
        {
            using var host = new TestHost();
            host.Do("frames 1");
            // The same PayoutId arrives twice, but the inventory shows 25 coins rather than 50.
            var payout = new PayoutMessage { PayoutId = 9, Coins = 25, Total = 25, Recipients = 1, Bounty = new BountyView(1, BountyKind.Kill, "Boar", 2, 2, 25) };
            ClientView.OnPayout(payout);
            ClientView.OnPayout(payout);
            Assert.Contains("[inv] Coins x25", host.Do("inv"));
            Assert.Equal(1, ClientView.Payouts.AppliedCount);
        }
    }
}
