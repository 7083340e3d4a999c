/*
 * Each test runs its body in a newly started game through Fresh.Run. The body lands, starts a dial
 * attempt at the nearest safe, then drives keys, presses and simulated time, checking the safe's
 * state, the drawn dial and whether the player can move. StartAttempt is the shared setup. Walk
 * measures movement, so a distance of zero shows the attempt is holding the player in place.
 */
using System;
using System.Linq;
using Example;
using IndustrialGoldSafe.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace IndustrialGoldSafe.Tests
{
    /// <summary>Unlocking with the dial and the operator's lock, and cancelling with Escape.</summary>
    public class DialTests
    {
        // In the peer: the local player at the nearest safe, its dial running.
        static ulong StartAttempt(params string[] config)
        {
            // The config lines are written before the game starts; index 0 is the nearest safe,
            // because Land sorts its safes by distance from the local player.
            NetworkObject safe = Fresh.Land(config)[0];
            Assert.True(Game.Interact(safe));
            // Later dial calls only make sense on a safe already in Active mode, so setup fails
            // here if the interaction did not start an attempt.
            Assert.Equal(SafeMode.Active, Game.State(safe.NetworkObjectId).Mode);
            return safe.NetworkObjectId;
        }

        /// <summary>
        /// Holds W for the given simulated seconds and returns the straight-line distance covered.
        /// The key is released before measuring, so later steps do not keep the player walking.
        /// </summary>
        static float Walk(double seconds)
        {
            Vector3 from = Game.Local.transform.position;
            Keyboard.current.Hold("w", true);
            Game.Steps(seconds);
            Keyboard.current.Hold("w", false);
            return Vector3.Distance(from, Game.Local.transform.position);
        }

        [Fact]
        public void OnTargetPressesOpenTheSafeWhileTheOperatorIsHeld() => Fresh.Run(typeof(DialTests), nameof(Open));

        static void Open()
        {
            ulong id = StartAttempt();
            // While the attempt runs, 0.3 seconds of walking must cover no distance, to three
            // decimal places.
            Assert.Equal(0, Walk(.3), 3);
            // Exactly one texture is drawn during the attempt, and the dial texture must contain a
            // pixel of exactly this colour.
            Texture2D dial = (Texture2D)Assert.Single(GUI.drawn);
            Assert.Contains(dial.GetPixels32(), pixel => pixel.r == 246 && pixel.g == 158 && pixel.b == 58);
            Assert.True(Game.OpenWithDial(id));
            // An open by dial leaves Step equal to RequiredSteps.
            Assert.Equal(Game.State(id).RequiredSteps, Game.State(id).Step);
            Game.Steps(1);
            Transform hinge = Game.Safe(id).transform.Find("IndustrialSafeArt/SAFE_ROOT/Door_Hinge_Pivot");
            // One second after opening, the door hinge is expected at 105 degrees about y, to
            // within one degree.
            Assert.Equal(105, hinge.localRotation.eulerAngles.y, 1);
            // After the open, the same 0.3 second walk must cover more than half a unit.
            Assert.True(Walk(.3) > .5f);
        }

        [Theory]
        [InlineData("0", "Locked")]
        [InlineData("100", "Jammed")]
        public void AnOffTargetPressFailsAndMayJam(string jamChance, string mode) => Fresh.Run(typeof(DialTests), nameof(Miss), jamChance, mode);

        static void Miss(string jamChance, string mode)
        {
            // A jam chance of 0 or 100 decides the outcome: the miss leaves the safe Locked or
            // Jammed. Either way it counts one failure and resets Step to 0.
            ulong id = StartAttempt("[2.开锁]", "JamChancePercent = " + jamChance);
            Assert.True(Game.PressDial(id, false));
            Assert.Equal(mode, Game.State(id).Mode.ToString());
            Assert.Equal(1, Game.State(id).Failures);
            Assert.Equal(0, Game.State(id).Step);
        }

        [Fact]
        public void EscapeCancelsAndReleasesThePlayerInThatFrame() => Fresh.Run(typeof(DialTests), nameof(Cancel));

        static void Cancel()
        {
            ulong id = StartAttempt("[2.开锁]", "JamChancePercent = 0");
            Game.Steps(.2);
            Keyboard.current.Press("escape");
            // A single frame of walking already moves the player, so Escape releases the player in
            // the frame it is pressed. The attempt ends Locked, with one failure counted.
            Assert.True(Walk(Engine.FrameSeconds) > 0);
            Assert.Equal(SafeMode.Locked, Game.State(id).Mode);
            Assert.Equal(1, Game.State(id).Failures);
        }
    }
}
