using System;
using System.IO;
using HarmonyLib;
using TheGreatestMap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheGreatestMap.Tests
{
    // Starts the plug-in the way the example does: a fresh scene, the plug-in loaded through the
    // BepInEx stand-in with its own config folder, a game started and the local player spawned.
    internal static class Boot
    {
        internal static string ConfigRoot;
        internal static StringWriter Output;

        internal static Player Game(string configRoot = null, string cfgText = null, bool server = true)
        {
            // Each boot applies the patches afresh, so the previous boot's are taken off first.
            new Harmony(TheGreatestMapMod.Guid).UnpatchAll(TheGreatestMapMod.Guid);
            EngineHost.Reset();
            Output = new StringWriter();
            System.Console.SetOut(Output);

            ConfigRoot = configRoot ?? Path.Combine(Path.GetTempPath(), "tgm-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigRoot);
            if (cfgText != null) File.WriteAllText(Path.Combine(ConfigRoot, TheGreatestMapMod.Guid + ".cfg"), cfgText);
            BepInEx.Bootstrap.Chainloader.LoadPlugins(ConfigRoot, typeof(TheGreatestMapMod).Assembly);

            GameHost.StartGame("World", server);
            EngineHost.Frame();
            Player player = GameHost.SpawnPlayer("Tester", Vector3.zero);
            Frames(5);
            return player;
        }

        internal static void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++) EngineHost.Frame();
        }

        internal static string CfgPath => Path.Combine(ConfigRoot, TheGreatestMapMod.Guid + ".cfg");
    }
}
