using System;
using System.IO;
using System.Linq;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The plug-in keeps process-wide state, so cases run one at a time, each in a game of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IndustrialGoldSafe.Tests
{
    /// <summary>
    /// Runs a case in a fresh peer: its own copies of the stand-in host, the plug-in, the example
    /// and these tests, so the case's body sees a newly started game.
    /// </summary>
    static class Fresh
    {
        // A risk level B moon whose seed gives three safes, as in the example.
        internal const int Seed = 4600;

        internal static void Run(Type type, string body, params object[] args) => Play(new Peer(type.Assembly), type, body, args);

        /// <summary>As Run, with the mod loader finding the plug-in in its own folder.</summary>
        internal static void RunFrom(string pluginFolder, Type type, string body) => Play(new Peer(pluginFolder, type.Assembly), type, body, new object[0]);

        static void Play(Peer peer, Type type, string body, object[] args)
        {
            try
            {
                peer.Call(type.FullName, body, args);
            }
            finally
            {
                // Quitting takes the case's patches off again.
                peer.Call(typeof(Game).FullName, nameof(Game.End));
            }
        }

        internal static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "IndustrialGoldSafe.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>In the peer: a config folder holding the given lines, then the game started on it.</summary>
        internal static string Start(params string[] config)
        {
            string folder = Folder();
            File.WriteAllLines(Path.Combine(folder, "IndustrialGoldSafe.cfg"), config);
            Game.Start(folder);
            return folder;
        }

        /// <summary>In the peer: the game started on the config, landed on the tests' moon; its safes, nearest first.</summary>
        internal static NetworkObject[] Land(params string[] config)
        {
            Start(config);
            Game.Land(Seed, "B");
            Assert.True(Game.StepUntil(() => Game.Safes().Length > 0, 10));
            Game.Steps(.2);
            return Game.Safes().OrderBy(safe => Vector3.Distance(safe.transform.position, Game.Local.transform.position)).ToArray();
        }

        internal static bool Patched(System.Reflection.MethodBase method) => HarmonyLib.Harmony.GetPatchInfo(method)?.Owners.Contains(Runtime.SafePlugin.Guid) == true;

        internal static bool Logged(string text) => Count(text) > 0;

        internal static int Count(string text) => BepInEx.Logging.Logger.Lines.Count(line => line.Contains(text));
    }
}
