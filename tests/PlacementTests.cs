/*
 * Checks where safes go when a level loads. On the tests' moon, the count is capped by MaxSafes
 * and the first safe lies far enough from the main entrance with a wall close behind it. Safes
 * keep their separation, and each safe's required steps match a reward plan recomputed from the
 * seed and its network id. A destination without a facility gets no safes, and returning to the
 * ship removes them. The entrance test option places a single safe near the entrance.
 */
using System.Linq;
using Example;
using IndustrialGoldSafe.Core;
using IndustrialGoldSafe.Runtime;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace IndustrialGoldSafe.Tests
{
    /// <summary>Safes placed when a level loads, and the entrance test placement.</summary>
    public class PlacementTests
    {
        /// <summary>
        /// Distances from the entrance are measured to this main entrance point.
        /// </summary>
        static Vector3 Entrance => RoundManager.FindMainEntranceScript(false).entrancePoint.position;

        [Fact]
        public void SafesArePlacedDeepWallBackedApartAndWithTheirPlans() => Fresh.Run(typeof(PlacementTests), nameof(Placement));

        static void Placement()
        {
            Fresh.Start("[1.刷新]", "MaxSafes = 3", "Risk_A_MaximumExtras = 10", "Risk_A_ExtraChancePercent = 100");
            Game.Land(Fresh.Seed, "A");
            Assert.True(Game.StepUntil(() => Game.Safes().Length > 0, 10));
            // Eleven rolls at 100 percent ask for eleven; MaxSafes keeps three.
            Assert.True(Fresh.Logged("requested=3"));
            NetworkObject[] safes = Game.Safes();
            Assert.Equal(3, safes.Length);
            SafeSettings settings = SafePlugin.Settings;
            Transform first = safes[0].transform;
            // This is a straight-line distance, so it only bounds how far the first safe lies from
            // the entrance.
            Assert.True(Vector3.Distance(Entrance, first.position) >= settings.MinPath.Value);
            // The ray starts 0.7 above the safe and runs backwards up to 1 unit against level
            // colliders, ignoring triggers.
            Assert.True(Physics.Raycast(first.position + Vector3.up * .7f, -first.forward, out RaycastHit wall, 1, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore));
            // The wall must be hit between 0.4 and 0.55 behind that point.
            Assert.InRange(wall.distance, .4f, .55f);
            foreach (NetworkObject safe in safes)
            {
                // Every pair must be at least MinSafeSeparation apart; each pair is checked from
                // both sides.
                Assert.All(safes.Where(other => other != safe), other => Assert.True(Vector3.Distance(other.transform.position, safe.transform.position) >= settings.MinSafeSeparation.Value));
                // The plan is rebuilt from the same seed, network id and settings, so a matching
                // RequiredSteps shows the plan depends only on these inputs.
                SafeRewardPlan plan = SafeRewardPlan.Create(Fresh.Seed, safe.NetworkObjectId, settings.MinGold.Value, settings.MaxGold.Value, settings.RewardCountWeights.Value,
                    settings.RewardLinkedQte.Value, settings.ExtraQteSteps.Value, settings.Steps.Value);
                Assert.Equal(plan.RequiredSteps, Game.State(safe.NetworkObjectId).RequiredSteps);
            }
        }

        [Fact]
        public void ADestinationWithoutAFacilityGetsNoneAndTheShipTakesThemAway() => Fresh.Run(typeof(PlacementTests), nameof(SkipAndDespawn));

        static void SkipAndDespawn()
        {
            Fresh.Start();
            Game.Land(Fresh.Seed, "B", facility: false);
            // Three seconds are allowed for safes to appear before asserting that none did.
            Game.Steps(3);
            Assert.Empty(Game.Safes());
            Assert.True(Fresh.Logged("Safe generation skipped: this destination has no explorable facility."));
            Game.ReturnToShip();
            Game.Land(Fresh.Seed, "B");
            // After returning to the ship, a normal landing on the same seed gives three safes
            // again.
            Assert.True(Game.StepUntil(() => Game.Safes().Length == 3, 10));
            Game.ReturnToShip();
            Assert.Empty(Game.Safes());
        }

        [Fact]
        public void TheEntranceTestPlacesOneSafeAShortWalkIn() => Fresh.Run(typeof(PlacementTests), nameof(EntranceTest));

        static void EntranceTest()
        {
            Fresh.Start("[1.刷新]", "TestSpawnNearEntrance = true");
            Game.Land(Fresh.Seed, "B");
            Assert.True(Game.StepUntil(() => Game.Safes().Length > 0, 10));
            // The extra three seconds give further safes time to appear, so Assert.Single shows
            // only one is placed.
            Game.Steps(3);
            NetworkObject safe = Assert.Single(Game.Safes());
            // The safe must lie between 2.5 and 13 units from the entrance.
            Assert.InRange(Vector3.Distance(Entrance, safe.transform.position), 2.5f, 13f);
        }
    }
}
