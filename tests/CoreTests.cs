/*
 * Tests the shared PeldeBex.Core layer: the version handshake with synced config, live debug
 * logging, and PatchGroup. The first two tests run through a TestHost. The others build ZNet
 * objects directly and drive their RPCs by handing packages to ZRpc. Handshake state such as
 * SessionActive is read from the static VersionHandshake, so each test destroys its ZNet before
 * the next one starts, and the finally block removes the Harmony patches and the temporary config
 * folder.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using PeldeBex.Core;
using UnityEngine;
using Xunit;

namespace PeldeBex.BountyBoard.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// The plugin's config RPC name, which a peer receives only after it passes the handshake.
        /// </summary>
        private const string ConfigRpc = "com.garletor.peldebex.bountyboard.Config";

        [Fact]
        public void ServerValidatesPluginPeersRefusesOthersAndSendsChanges()
        {
            using var host = new TestHost();
            host.Do("frames 1");
            // Bob runs the plugin, so he echoes the version message, receives the config RPC and
            // is announced as joined.
            var bob = host.Do("join Bob");
            Assert.Contains("-> Bob: " + ConfigRpc, bob);
            Assert.Contains("Bob joined", bob);
            // Eve only sends peer info, so the server disconnects her and never announces her.
            var eve = host.Do("join Eve vanilla");
            Assert.Contains("disconnected", eve);
            Assert.DoesNotContain("Eve joined", eve);
            // An idle frame resends no config.
            Assert.DoesNotContain(ConfigRpc, host.Do("frames 1"));
            host.Do("set Reward MaxCoinsPerBounty 300");
            // After a live change, the next frame sends the new values to Bob only.
            var frame = host.Do("frames 1");
            Assert.Contains("-> Bob: " + ConfigRpc, frame);
            Assert.DoesNotContain("-> Eve", frame);
        }

        [Fact]
        public void DebugLoggingSwitchesLive()
        {
            using var host = new TestHost();
            host.Do("frames 1");
            host.Do("set General DebugLogging true");
            // Debug lines appear only while DebugLogging is on, and switching it takes effect
            // without a restart.
            Assert.Contains("[debug]", host.Do("kill Boar"));
            host.Do("set General DebugLogging false");
            Assert.DoesNotContain("[debug]", host.Do("kill Boar"));
        }

        private static ZNet NewZNet(bool server)
        {
            var znet = new GameObject("ZNet").AddComponent<ZNet>();
            znet.m_isServer = server;
            znet.Awake();
            return znet;
        }

        // What one end sends, by RPC name.
        private static (ZRpc, Dictionary<string, ZPackage>) Connect(ZNet znet, bool toServer)
        {
            var sent = new Dictionary<string, ZPackage>();
            // Only the last package sent under each RPC name is kept, because a later send
            // overwrites it.
            var rpc = new ZRpc { m_send = (method, pkg) => sent[method] = pkg };
            znet.OnNewConnection(new ZNetPeer(rpc, 7, toServer));
            return (rpc, sent);
        }

        [Fact]
        public void ClientUsesServerValuesWhileItsZNetLasts()
        {
            var dir = Directory.CreateTempSubdirectory("coretests").FullName;
            var mod = new ModInfo("tests.core", "Core Test", "2.0.0");
            var file = new ConfigFile(Path.Combine(dir, "core.cfg"), true);
            var synced = new SyncedConfig(mod, file);
            var max = synced.Bind("Reward", "Max", 500, "d");
            VersionHandshake.Init(mod, synced);
            var group = PatchGroup.Apply(mod, "Handshake", VersionHandshake.PatchClasses);
            try
            {
                Assert.True(group.Applied);
                // A server whose value is 300 validates a peer and sends it its values.
                file["Reward", "Max"].SetSerializedValue("300");
                var server = NewZNet(true);
                var (fromClient, serverSent) = Connect(server, false);
                // The server sends its version first. Replaying that package from the client side
                // passes validation, and the server then sends its values.
                var version = serverSent[mod.RpcName("Version")];
                fromClient.HandlePackage(mod.RpcName("Version"), version);
                var values = serverSent[mod.RpcName("Config")];
                server.OnDestroy();
                // The file goes back to 500 before the client starts, so a later 300 can only have
                // come from the server.
                file["Reward", "Max"].SetSerializedValue("500");

                var client = NewZNet(false);
                var (fromServer, _) = Connect(client, true);
                var wrong = new ZPackage();
                wrong.Write("1.0.0");
                // A server version of 1.0.0 against the mod's 2.0.0 starts no session.
                fromServer.HandlePackage(mod.RpcName("Version"), wrong);
                Assert.False(VersionHandshake.SessionActive);
                fromServer.HandlePackage(mod.RpcName("Version"), version);
                fromServer.HandlePackage(mod.RpcName("Config"), values);
                Assert.True(VersionHandshake.SessionActive);
                Assert.Equal(300, max.Value);
                client.OnDestroy();
                // Destroying the client ZNet ends the session, and a fresh ZNet reads the local
                // 500 again.
                var next = NewZNet(false);
                Assert.False(VersionHandshake.SessionActive);
                Assert.Equal(500, max.Value);
                next.OnDestroy();
            }
            finally
            {
                // The handshake patches are removed even when an assertion fails, since Harmony
                // patches outlive this test.
                new Harmony("tests.core").UnpatchAll(mod.HarmonyId("Handshake"));
                Directory.Delete(dir, true);
            }
        }

        [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
        private static class GoodPatch
        {
            private static void Postfix(ref string __result) => __result = "patched";
        }

        /// <summary>
        /// Names a Sign method that the group cannot find.
        /// </summary>
        [HarmonyPatch(typeof(Sign), "NoSuchMethod")]
        private static class MissingPatch
        {
            private static void Postfix() { }
        }

        [Fact]
        public void GroupWithAMissingTargetLeavesNothingPatched()
        {
            var mod = new ModInfo("tests.core", "Core Test", "2.0.0");
            var group = PatchGroup.Apply(mod, "Broken", new[] { typeof(GoodPatch), typeof(MissingPatch) });
            // The group reports Applied as false, and GoodPatch, though its own target exists, is
            // not left patched.
            Assert.False(group.Applied);
            Assert.False(Harmony.HasAnyPatches(mod.HarmonyId("Broken")));
        }
    }
}
