/*
 * Checks how the plug-in starts. A normal load is checked for its safe prefab, the decoder item,
 * the written config file and the level-load patch. A load with the decoder bundle missing must
 * roll back. Config values must be clamped and turned into runtime options. Load and Settings run
 * through Fresh.Run on this assembly. The missing-bundle case builds its own install folder and
 * uses Fresh.RunFrom, so the mod loader sees only the files copied there.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using IndustrialGoldSafe.Core;
using IndustrialGoldSafe.Runtime;
using UnityEngine;
using Xunit;

namespace IndustrialGoldSafe.Tests
{
    /// <summary>The load and the settings.</summary>
    public class LoadTests
    {
        [Fact]
        public void LoadBuildsTheSafeTheDecoderAndTheConfig() => Fresh.Run(typeof(LoadTests), nameof(Load));

        static void Load()
        {
            string folder = Fresh.Start();
            GameObject prefab = SafePlugin.Prefab;
            // The prefab needs an interact trigger, a scan node with the safe header, and the
            // hinge pivot at the path the dial test rotates.
            Assert.NotNull(prefab.GetComponentInChildren<InteractTrigger>(true));
            Assert.Contains(prefab.GetComponentsInChildren<ScanNodeProperties>(true), node => node.headerText == "Industrial safe");
            Assert.NotNull(prefab.transform.Find("IndustrialSafeArt/SAFE_ROOT/Door_Hinge_Pivot"));
            // The decoder must be the only item registered.
            Assert.Equal("Safe decoder", Assert.Single(LethalLib.Modules.Items.registered).itemName);
            string[] lines = File.ReadAllLines(Path.Combine(folder, "IndustrialGoldSafe.cfg"));
            // Each setting is written as a "key = value" line, so 42 such lines means 42 settings.
            Assert.Equal(42, lines.Count(line => line.Contains(" = ")));
            Assert.Contains("# Acceptable value range: From 0 to 1", lines);
            // The plug-in's Harmony id must own a patch on LoadNewLevel.
            Assert.True(Fresh.Patched(typeof(RoundManager).GetMethod(nameof(RoundManager.LoadNewLevel))));
            Assert.True(Fresh.Logged("IndustrialGoldSafe 1.0.4 loaded"));
        }

        [Fact]
        public void AMissingBundleRollsBackAndDisablesThePlugIn()
        {
            // An install with the decoder's bundle missing beside the DLL.
            string folder = Fresh.Folder();
            // Only the DLL and the safe bundle are copied, so the decoder bundle is absent beside
            // the DLL.
            foreach (string file in new[] { "IndustrialGoldSafe.dll", "industrialgoldsafe_assets" }) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            Fresh.RunFrom(folder, typeof(LoadTests), nameof(MissingBundle));
        }

        static void MissingBundle()
        {
            Fresh.Start();
            Game.Steps(.1);
            // After 0.1 seconds the single plug-in component must be disabled and the error
            // logged. The player Update patch must be gone and no runtime instance left.
            Assert.False(UnityEngine.Object.FindObjectsOfType<SafePlugin>().Single().enabled);
            Assert.True(Fresh.Logged("IndustrialGoldSafe could not initialize: System.IO.FileNotFoundException: Missing industrialgolddecoder_assets"));
            Assert.False(Fresh.Patched(typeof(PlayerControllerB).GetMethod("Update", AccessTools.all)));
            Assert.Null(SafeRuntime.Instance);
        }

        [Fact]
        public void SettingsAreReadFromTheFileClampedAndAppliedLive() => Fresh.Run(typeof(LoadTests), nameof(Settings));

        static void Settings()
        {
            Fresh.Start("[1.刷新]", "Risk_B_ExtraChancePercent = 100",
                "[2.开锁]", "PointerPeriodSeconds = 2", "FinalPointerPeriodSeconds = 3", "TargetWidth = 0.2", "FinalTargetWidth = 0.5", "StepTimeoutSeconds = 1",
                "[4.声音]", "AudioVolume = 7");
            SafeSettings settings = SafePlugin.Settings;
            // 7 lies above the range 0..1.
            Assert.Equal(1f, settings.AudioVolume.Value);
            Assert.Equal(1f, SafeAudio.Volume);
            settings.AudioVolume.Value = .25f;
            Assert.Equal(.25f, SafeAudio.Volume);
            // The test expects the end period to be 2 although the final period is set to 3. It
            // expects the end width to be 0.2 against a set 0.5, and the step timeout to be 2
            // against a set 1.
            SafeNetworkOptions options = settings.NetworkOptions();
            Assert.Equal(2, options.EndPeriodSeconds, 5);
            Assert.Equal(.2, options.EndTargetWidth, 5);
            Assert.Equal(2, options.StepTimeoutSeconds, 5);
            // With risk B's extra chance at 100 percent, " b " must give 3, so spaces and case
            // must not stop the match. The unknown risk "Z" gives 1.
            Assert.Equal(3, settings.SelectSpawnCount(17, " b "));
            Assert.Equal(1, settings.SelectSpawnCount(17, "Z"));
        }
    }
}
