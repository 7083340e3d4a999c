/*
 * Checks an opened safe's gold and the decoder item. Rewards opens a safe by dial and checks that
 * gold appears after about a second, in the planned count. Excluded items must be absent and
 * values scaled by both multipliers. Install jams a safe and installs a held decoder, which must
 * be consumed. Its id must not start another safe, and a holder beyond the operator distance must
 * be refused. Drop compares decoder drops with SafeDecoderDrop.Roll. Lying finds matching props
 * near a safe.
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
    /// <summary>The gold rewards, and the decoder from drop to install to opening.</summary>
    public class RewardAndDecoderTests
    {
        /// <summary>
        /// Finds props of the given kind that nobody holds, within 2.5 units of the safe.
        /// </summary>
        static PhysicsProp[] Lying(System.Func<Item, bool> kind, NetworkObject near) => UnityEngine.Object.FindObjectsOfType<PhysicsProp>()
            .Where(prop => kind(prop.itemProperties) && !prop.isHeld && Vector3.Distance(prop.transform.position, near.transform.position) < 2.5f).ToArray();

        /// <summary>
        /// Gold below means any scrap item, so the counts assume no other scrap lies within 2.5
        /// units of the safe.
        /// </summary>
        static bool Decoder(Item item) => item == LethalLib.Modules.Items.registered.Single();

        static bool Gold(Item item) => item.isScrap;

        [Fact]
        public void AnOpenedSafeGivesItsPlannedGoldASecondLater() => Fresh.Run(typeof(RewardAndDecoderTests), nameof(Rewards));

        static void Rewards()
        {
            // The exclusion "goldcoin" is in lower case, yet "GoldCoin" must be absent, so the
            // test expects exclusions to match regardless of case.
            NetworkObject safe = Fresh.Land("[2.开锁]", "JamChancePercent = 0", "[3.奖励]", "ExcludedGoldIDs = GoldBar, goldcoin", "RewardValueMultiplier = 3")[0];
            // With a reward multiplier of 3 and a level multiplier of 0.5, each value must fall in
            // the item's range times 1.5.
            RoundManager.Instance.scrapValueMultiplier = .5f;
            ulong id = safe.NetworkObjectId;
            Assert.True(Game.Interact(safe));
            Assert.True(Game.OpenWithDial(id));
            Game.Steps(.5);
            // At 0.5 seconds no gold lies there yet; it must appear by 1.2 seconds.
            Assert.Empty(Lying(Gold, safe));
            Game.Steps(.7);
            SafeSettings settings = SafePlugin.Settings;
            SafeRewardPlan plan = SafeRewardPlan.Create(Fresh.Seed, id, settings.MinGold.Value, settings.MaxGold.Value, settings.RewardCountWeights.Value,
                settings.RewardLinkedQte.Value, settings.ExtraQteSteps.Value, settings.Steps.Value);
            PhysicsProp[] gold = Lying(Gold, safe);
            Assert.Equal(plan.Count, gold.Length);
            foreach (PhysicsProp item in gold)
            {
                Assert.DoesNotContain(item.itemProperties.itemName, new[] { "GoldBar", "GoldCoin" });
                Assert.InRange(item.scrapValue, (int)(item.itemProperties.minValue * 1.5f), (int)(item.itemProperties.maxValue * 1.5f));
            }
            Game.Steps(1);
            // A second later the level's total scrap value must equal the sum of the reward
            // values.
            Assert.Equal(gold.Sum(item => item.scrapValue), RoundManager.Instance.totalScrapValueInLevel);
        }

        [Fact]
        public void AHeldDecoderOpensAJammedSafeAndIsConsumed() => Fresh.Run(typeof(RewardAndDecoderTests), nameof(Install));

        static void Install()
        {
            // A jam chance of 100 makes any miss jam. A decoder spawns beside each safe and
            // decoding lasts 2 seconds.
            NetworkObject[] safes = Fresh.Land("[2.开锁]", "JamChancePercent = 100", "[5.破解器]", "TestSpawnDecoderBesideSafe = true", "DecoderDurationSeconds = 2");
            // The nearest safe is jammed; the next one stays Locked to test reuse and distance
            // later.
            NetworkObject jammed = safes[0], locked = safes[1];
            ulong id = jammed.NetworkObjectId;
            Assert.True(Game.Interact(jammed));
            Assert.True(Game.PressDial(id, false));
            Assert.Equal(SafeMode.Jammed, Game.State(id).Mode);
            PhysicsProp decoder = Lying(Decoder, jammed).Single();
            ulong decoderId = decoder.NetworkObject.NetworkObjectId;
            Game.PickUp(decoder);
            // Holding the decoder raises carry weight above 1. After the install it must fall back
            // to 1, with every slot empty.
            Assert.True(Game.Local.carryWeight > 1);
            Assert.True(Game.Interact(jammed));
            Game.Step();
            Assert.Equal(SafeMode.Decoding, Game.State(id).Mode);
            // Unity's equality operator makes a destroyed decoder compare equal to null, so either
            // destruction or deactivation counts as consumed.
            Assert.True(decoder == null || decoder.deactivated);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ScanNodeProperties>(), node => node.transform.IsChildOf(decoder.transform));
            Assert.Null(Game.Local.currentlyHeldObjectServer);
            Assert.All(Game.Local.ItemSlots, slot => Assert.True(slot == null));
            Assert.Equal(1f, Game.Local.carryWeight, 4);
            // The consumed decoder's id starts nothing else.
            SafeNetworking.RequestDecoder(locked.NetworkObjectId, decoderId);
            Game.Step();
            Assert.Equal(SafeMode.Locked, Game.State(locked.NetworkObjectId).Mode);
            // After DecoderDurationSeconds the jammed safe is Open, and 1.2 seconds later gold
            // lies beside it.
            Game.Steps(2);
            Assert.Equal(SafeMode.Open, Game.State(id).Mode);
            Game.Steps(1.2);
            Assert.NotEmpty(Lying(Gold, jammed));
            // A holder beyond MaximumOperatorDistance is refused.
            PhysicsProp second = Lying(Decoder, locked).Single();
            Game.PickUp(second);
            // The holder stands 4.5 units in front of the safe and the trigger is invoked
            // directly. The safe must stay Locked, and the player must still hold the decoder.
            Game.WalkTo(locked.transform.position + locked.transform.forward * 4.5f);
            locked.GetComponentInChildren<InteractTrigger>(true).onInteract.Invoke(Game.Local);
            Game.Step();
            Assert.Equal(SafeMode.Locked, Game.State(locked.NetworkObjectId).Mode);
            Assert.True(Game.Local.currentlyHeldObjectServer == second);
        }

        [Fact]
        public void TheDecoderDropFollowsTheRollForTheLevelAndSafe() => Fresh.Run(typeof(RewardAndDecoderTests), nameof(Drop));

        static void Drop()
        {
            // A jam chance of 0 makes dial opens succeed; the decoder drop chance is 50 percent.
            NetworkObject[] safes = Fresh.Land("[2.开锁]", "JamChancePercent = 0", "[5.破解器]", "DecoderDropChancePercent = 50");
            foreach (NetworkObject safe in safes.Take(2))
            {
                Assert.True(Game.Interact(safe));
                Assert.True(Game.OpenWithDial(safe.NetworkObjectId));
                Game.Steps(1.2);
                // For each of the first two safes, Roll with the seed, id and 50 must agree with
                // whether exactly one decoder lies nearby.
                Assert.Equal(SafeDecoderDrop.Roll(Fresh.Seed, safe.NetworkObjectId, 50), Lying(Decoder, safe).Length == 1);
            }
        }
    }
}
