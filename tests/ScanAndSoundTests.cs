/*
 * Checks scan colours and sound cues. Scan stands near a safe with a decoder spawned beside it and
 * reads the colour index for each scan header. Sounds opens a safe by dial and checks which cue
 * clips played, at what volume and sample rate, then mutes and expects silence. The bad-recording
 * case copies both bundles and rewrites the DLL so every embedded "WAVEfmt " marker is altered. It
 * then runs through Fresh.RunFrom and checks that the jam cue's header is refused in the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using IndustrialGoldSafe.Core;
using IndustrialGoldSafe.Runtime;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace IndustrialGoldSafe.Tests
{
    /// <summary>Scan colours and the sounds.</summary>
    public class ScanAndSoundTests
    {
        [Fact]
        public void SafesAndDecodersScanInTheSafeColourOtherNodesInTheirOwn() => Fresh.Run(typeof(ScanAndSoundTests), nameof(Scan));

        static void Scan()
        {
            NetworkObject safe = Fresh.Land("[5.破解器]", "TestSpawnDecoderBesideSafe = true")[0];
            Game.WalkTo(safe.transform.position + safe.transform.forward * 2);
            Dictionary<string, int> colours = Game.Scan();
            // Both the safe and the decoder scan in colour 2, while the main entrance keeps its
            // own colour 0.
            Assert.Equal(2, colours["Industrial safe"]);
            Assert.Equal(2, colours["Safe decoder"]);
            Assert.Equal(0, colours["Main entrance"]);
        }

        [Fact]
        public void CuesSoundAtTheSetVolumeFromRecordingsOrSynthesis() => Fresh.Run(typeof(ScanAndSoundTests), nameof(Sounds));

        static void Sounds()
        {
            NetworkObject safe = Fresh.Land("[2.开锁]", "JamChancePercent = 0", "[4.声音]", "AudioVolume = 0.5")[0];
            Assert.True(Game.Interact(safe));
            Assert.True(Game.OpenWithDial(safe.NetworkObjectId));
            Game.Steps(.5);
            List<string> played = AudioSource.played.Select(sound => sound.clip).ToList();
            // The four names are filtered by whether each played, keeping their listed order.
            // Equality therefore needs all four, but the order they played in is not checked.
            Assert.Equal(new[] { "Start", "Press", "Step", "Open" }, new[] { "Start", "Press", "Step", "Open" }.Where(cue => played.Contains("IndustrialGoldSafe." + cue)));
            // The open cue plays at the configured volume of 0.5.
            Assert.Equal(.5f, AudioSource.played.First(sound => sound.clip == "IndustrialGoldSafe.Open").volume, 3);
            // The test expects different sample rates for the open and start clips.
            Assert.Equal(48000, SafeAudio.GetClip(SafeSound.Open).frequency);
            Assert.Equal(24000, SafeAudio.GetClip(SafeSound.Start).frequency);
            // Muted, a new attempt sounds nothing.
            SafePlugin.Settings.AudioVolume.Value = 0;
            int before = AudioSource.played.Count;
            // The first safe is now Open, so the next attempt uses any safe still Locked.
            NetworkObject next = Game.Safes().First(other => Game.State(other.NetworkObjectId).Mode == SafeMode.Locked);
            Assert.True(Game.Interact(next));
            Game.PressDial(next.NetworkObjectId, false);
            // While muted, neither the interaction nor the miss may add a played sound.
            Assert.Equal(before, AudioSource.played.Count);
        }

        [Fact]
        public void ARecordingWithABadHeaderIsRefused()
        {
            // An install whose embedded recordings were damaged.
            string folder = Fresh.Folder();
            foreach (string file in new[] { "industrialgoldsafe_assets", "industrialgolddecoder_assets" }) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            byte[] plugin = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "IndustrialGoldSafe.dll"));
            byte[] wave = Encoding.ASCII.GetBytes("WAVEfmt ");
            for (int at = 0; at + wave.Length <= plugin.Length; at++)
                if (plugin.AsSpan(at, wave.Length).SequenceEqual(wave)) plugin[at + 3] = (byte)'X';
            File.WriteAllBytes(Path.Combine(folder, "IndustrialGoldSafe.dll"), plugin);
            Fresh.RunFrom(folder, typeof(ScanAndSoundTests), nameof(BadRecording));
        }

        static void BadRecording()
        {
            // A jam chance of 100 makes the miss jam, which plays the jam cue.
            NetworkObject safe = Fresh.Land("[2.开锁]", "JamChancePercent = 100")[0];
            Assert.True(Game.Interact(safe));
            Assert.True(Game.PressDial(safe.NetworkObjectId, false));
            // One frame is given for the cue to load and its error to be logged.
            Game.Step();
            Assert.True(Fresh.Logged("System.IO.InvalidDataException: Invalid safe recording RIFF/WAVE header: IndustrialGoldSafe.Audio.Jam.wav"));
        }
    }
}
