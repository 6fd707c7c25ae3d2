using System;
using System.IO;
using HarmonyLib;
using Host;
using Xunit;

// The plugin, the game's statics and Console are shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldeBex.BountyBoard.Tests
{
    // The stand-in host with its console captured: each action returns what the game showed.
    internal sealed class TestHost : IDisposable
    {
        private readonly World _world;
        private bool _quit;

        public string Dir { get; }
        public string Started { get; }

        public TestHost(bool headless = false, string dir = null)
        {
            Dir = dir ?? Directory.CreateTempSubdirectory("bountyboard").FullName;
            _world = new World(Dir, headless);
            Started = Capture(_world.Start);
        }

        public string Do(string action) => Capture(() => _quit = !_world.Run(action));

        public void Dispose()
        {
            if (!_quit) Capture(_world.Quit);
            // Patches stay with the process; the next host applies its own.
            new Harmony("tests").UnpatchAll();
            Plugin.Active = false;
            ClientView.Enabled = false;
        }

        private static string Capture(Action action)
        {
            var old = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(old); }
            return output.ToString();
        }
    }
}
