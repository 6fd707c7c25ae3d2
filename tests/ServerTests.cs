/*
 * Server behaviour is driven through TestHost commands: frames advances time, day changes the day,
 * set edits a config value, join adds a peer and quit shuts the host down. Results are read from
 * ServerState.Service.Book and from the host's printed output. The last test runs three hosts in
 * turn over one folder to check saving, loading and an unreadable save.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PeldeBex.BountyBoard.Tests
{
    // The server side through the host: posting (job 3), daily rotation (4) and saving (9).
    public class ServerTests
    {
        /// <summary>
        /// Lists the active bounty ids in order, so boards can be compared across a rotation or a
        /// restart.
        /// </summary>
        private static long[] Ids() => ServerState.Service.Book.Active.Select(b => b.Id).ToArray();

        /// <summary>
        /// Escaping the text makes the brackets in "[Warning" match literally.
        /// </summary>
        private static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

        [Fact]
        public void PostsBountiesFromThePoolsAndSyncsThem()
        {
            using var host = new TestHost();
            host.Do("frames 2");
            string sign = host.Do("sign");
            // Each bounty prints one sign line, Kill or Bring followed by a number, and there must
            // be exactly three.
            Assert.Equal(3, Regex.Matches(sign, @"\[sign\] (Kill|Bring) \d+ ").Count);

            // A joining peer is sent the whole board, though nothing changed.
            host.Do("join Bob");
            Assert.Contains("[net] -> Bob: com.garletor.peldebex.bountyboard.BountySync", host.Do("frames 1"));
            // The next two frames send nothing, because the board has not changed.
            Assert.DoesNotContain("BountySync", host.Do("frames 2"));
        }

        [Fact]
        public void BadAndUnknownPoolEntriesAreSkippedWithOneWarningEach()
        {
            using var host = new TestHost();
            host.Do("set Board KillPool Boar:2:40,Bad:x:1,Dragon:2:10");
            host.Do("set Board DeliverPool ");
            string said = host.Do("frames 2");
            // Bad has a count that is not a number and Dragon has no matching prefab, so each one
            // warns once and is left out.
            Assert.Equal(2, Count(said, "[Warning"));
            Assert.Contains("Bad:x:1", said);
            Assert.Contains("Dragon", said);
            Assert.Equal(new[] { "Boar" }, ServerState.Service.Book.Active.Select(b => b.Target));
            // Later frames do not warn about the same entries again.
            Assert.DoesNotContain("[Warning", host.Do("frames 3"));

            // A changed pool applies at once.
            host.Do("set Board KillPool Wolf:1:10");
            host.Do("frames 1");
            // The Boar bounty stays and a Wolf bounty is added after it.
            Assert.Equal(new[] { "Boar", "Wolf" }, ServerState.Service.Book.Active.Select(b => b.Target));
        }

        [Fact]
        public void ANewDayReplacesTheBountiesOnlyWhileRotateDailyIsOn()
        {
            using var host = new TestHost();
            host.Do("frames 2");
            var first = Ids();
            host.Do("day 2");
            host.Do("frames 1");
            var second = Ids();
            Assert.Equal(3, second.Length);
            // No id is shared, so the rotation posts new bounties with new ids.
            Assert.Empty(second.Intersect(first));

            host.Do("set Board RotateDaily false");
            host.Do("day 3");
            host.Do("frames 1");
            // With RotateDaily off, a new day keeps the same bounties.
            Assert.Equal(second, Ids());
        }

        [Fact]
        public void ARestartedWorldLoadsItsSavedBoard()
        {
            string dir, file;
            long[] ids;
            using (var host = new TestHost())
            {
                dir = host.Dir;
                // The save file is named after the world, Meadows, and kept in the config folder.
                file = Path.Combine(dir, "config", "bountyboard.Meadows.dat");
                host.Do("frames 2");
                // Saved a while after the change, not at once.
                Assert.False(File.Exists(file));
                host.Do("frames 20");
                Assert.True(File.Exists(file));
                // Rotated, so the ids differ from a new board's.
                host.Do("day 2");
                host.Do("frames 1");
                ids = Ids();
                host.Do("quit");
            }
            using (var host = new TestHost(dir: dir))
            {
                host.Do("frames 2");
                Assert.Equal(ids, Ids());
                host.Do("quit");
            }

            // A save that does not read leaves an empty board and a warning.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            using (var host = new TestHost(dir: dir))
            {
                host.Do("set Board Enabled false");
                Assert.Contains("[Warning:PeldeBex Bounty Board] The saved board", host.Do("frames 2"));
                Assert.Empty(Ids());
            }
        }
    }
}
