/*
 * Checks the pure rules that decide rewards, spawns and network timing, all without a running
 * game. GoldRewardCount turns a roll in [0, 1] into a count from 1 to 5 using five weights, and
 * SafeRewardPlan builds on it by seeding a Random from the level seed and safe id, drawing the
 * count, and deriving the number of dial steps. DecoderWeight decides whether an item's weight
 * still has to be taken off a carried total. SafeSpawnCount and SafeDecoderDrop turn risk letters,
 * rerolls and percent chances into spawn counts and drop decisions. SafeNetworkOptions validates
 * its timing and widens the timestamp tolerance with the round trip.
 */
using System;
using IndustrialGoldSafe.Core;
using Xunit;

namespace IndustrialGoldSafe.Tests
{
    public class GoldRewardCountTests
    {
        [Fact]
        public void DefaultWeightsSplitTheRollAtCumulativeShares()
        {
            string weights = GoldRewardCount.DefaultWeights;
            // 70/20/6/3/1 percent: the boundaries belong to the next count.
            Assert.Equal(1, GoldRewardCount.SelectRoll(0.69, 1, 5, weights));
            // 0.7 is exactly the first boundary, and the boundary belongs to count 2.
            Assert.Equal(2, GoldRewardCount.SelectRoll(0.7, 1, 5, weights));
            Assert.Equal(2, GoldRewardCount.SelectRoll(0.89, 1, 5, weights));
            // 70 + 20 = 90 percent, so 0.9 begins count 3.
            Assert.Equal(3, GoldRewardCount.SelectRoll(0.9, 1, 5, weights));
            // A roll of exactly 1.0 is accepted and lands on the last count; only rolls above 1
            // throw, as shown below.
            Assert.Equal(5, GoldRewardCount.SelectRoll(1.0, 1, 5, weights));
            // A sub-range is renormalised: 20 and 6 over 2..3 split at 20/26.
            Assert.Equal(2, GoldRewardCount.SelectRoll(0.76, 2, 3, weights));
            // 20 / 26 is about 0.7692, so 0.76 stays on 2 and 0.77 passes to 3.
            Assert.Equal(3, GoldRewardCount.SelectRoll(0.77, 2, 3, weights));
        }

        [Fact]
        public void RangeIsClampedToOneToFive()
        {
            string weights = GoldRewardCount.DefaultWeights;
            // The minimum -3 is raised to 1 and the maximum 9 is lowered to 5, so the whole
            // default table applies.
            Assert.Equal(1, GoldRewardCount.SelectRoll(0, -3, 9, weights));
            Assert.Equal(5, GoldRewardCount.SelectRoll(0.999, -3, 9, weights));
            // Both ends are clamped down to 5, which leaves a single possible count.
            Assert.Equal(5, GoldRewardCount.SelectRoll(0, 9, 9, weights));
            // A maximum below the minimum is raised to it.
            Assert.Equal(3, GoldRewardCount.SelectRoll(0, 3, 1, weights));
            // With min 3 and max 1 the range becomes 3..3, so every roll gives 3.
            Assert.Equal(3, GoldRewardCount.SelectRoll(0.99, 3, 1, weights));
            // A roll above 1.0 is refused instead of being clamped.
            Assert.Throws<ArgumentOutOfRangeException>(() => GoldRewardCount.SelectRoll(1.01, 1, 5, weights));
        }

        [Fact]
        public void MalformedWeightsFallBackToDefaults()
        {
            // Valid custom weights put everything on 5, so a roll of 0.5 would give 5 if accepted.
            Assert.Equal(5, GoldRewardCount.SelectRoll(0.5, 1, 5, "0,0,0,0,1"));
            // Zero weights are never chosen, even by the top roll.
            Assert.Equal(2, GoldRewardCount.SelectRoll(0, 1, 5, "0,1,1,0,0"));
            // Even the top roll of 1.0 stops at 3, the last count with a nonzero weight, rather
            // than running on to 5.
            Assert.Equal(3, GoldRewardCount.SelectRoll(1.0, 1, 5, "0,1,1,0,0"));
            // The malformed strings are: six entries, four entries, a negative weight, a value
            // that is not a number, all zeros, empty, and null.
            string[] malformed = { "0,0,0,0,1,1", "0,0,0,1", "0,0,0,-1,5", "0,0,x,0,1", "0,0,0,0,0", "", null };
            foreach (string weights in malformed)
            {
                // With the default weights, 0.5 lies under the 70 percent boundary, so falling
                // back gives 1, while the custom weights would have given 5.
                Assert.Equal(1, GoldRewardCount.SelectRoll(0.5, 1, 5, weights));
            }
            // Weights that are all zero inside the range use the defaults there: 20,6,3,1 over 2..5.
            Assert.Equal(4, GoldRewardCount.SelectRoll(0.9, 2, 5, "5,0,0,0,0"));
        }
    }

    public class DecoderWeightTests
    {
        [Theory]
        [InlineData(5f, 3.5f, 1.5f, DecoderWeightOutcome.AlreadyRemoved, 3.5f)]
        [InlineData(5f, 5f, 1.5f, DecoderWeightOutcome.Corrected, 4.5f)]
        [InlineData(2f, 2f, 5f, DecoderWeightOutcome.Corrected, 1f)]
        [InlineData(12f, 12f, 1.5f, DecoderWeightOutcome.Corrected, 10f)]
        [InlineData(5f, 5f, 1f, DecoderWeightOutcome.NotRequired, 5f)]
        [InlineData(5f, 6f, 2f, DecoderWeightOutcome.NotRequired, 6f)]
        [InlineData(1f, 1f, 3f, DecoderWeightOutcome.NotRequired, 1f)]
        [InlineData(float.NaN, 5f, 2f, DecoderWeightOutcome.NotRequired, 5f)]
        public void EvaluateDecidesWhetherTheItemWeightStillNeedsRemoving(float before, float after, float item, DecoderWeightOutcome outcome, float weight)
        {
            // When the total after equals the total before, the weight is corrected; when the
            // total after has dropped by the item weight, it counts as already removed and keeps
            // that value. An item weight of 1, a total that rose, a total already at 1, or a NaN
            // total before all need no change.
            DecoderWeightResult result = DecoderWeight.Evaluate(before, after, item);
            Assert.Equal(outcome, result.Outcome);
            Assert.Equal(weight, result.Weight, 4);
        }
    }

    public class SafeSpawnCountTests
    {
        [Fact]
        public void RiskIndexIgnoresCaseAndSpace()
        {
            // Risk letters map D, C, B, A, S, S+ and S++ to 0 through 6 after trimming and
            // ignoring case; anything else, including null, gives -1.
            Assert.Equal(0, SafeSpawnCount.RiskIndex("d"));
            Assert.Equal(1, SafeSpawnCount.RiskIndex("C"));
            Assert.Equal(2, SafeSpawnCount.RiskIndex("b"));
            Assert.Equal(3, SafeSpawnCount.RiskIndex(" A "));
            Assert.Equal(4, SafeSpawnCount.RiskIndex("s"));
            Assert.Equal(5, SafeSpawnCount.RiskIndex(" s+"));
            Assert.Equal(6, SafeSpawnCount.RiskIndex("S++\t"));
            Assert.Equal(-1, SafeSpawnCount.RiskIndex("S+++"));
            Assert.Equal(-1, SafeSpawnCount.RiskIndex(null));
        }

        [Fact]
        public void SelectAddsOneSafePerSuccessfulRerollWithinBounds()
        {
            // With 0 rerolls the count is 1; 7 rerolls at 100 percent each add one safe, giving 8;
            // 10 rerolls at 0 percent add none.
            Assert.Equal(1, SafeSpawnCount.Select(17, 0, 100));
            Assert.Equal(8, SafeSpawnCount.Select(17, 7, 100));
            Assert.Equal(1, SafeSpawnCount.Select(17, 10, 0));
            // Rerolls must lie in 0..10 and the chance in 0..100 percent; NaN is refused as well.
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeSpawnCount.Select(17, -1, 50));
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeSpawnCount.Select(17, 11, 50));
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeSpawnCount.Select(17, 3, -0.1));
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeSpawnCount.Select(17, 3, 100.1));
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeSpawnCount.Select(17, 3, double.NaN));
        }
    }

    public class SafeDecoderDropTests
    {
        [Fact]
        public void RollIsADeterministicThresholdOnTheSample()
        {
            int hits = 0;
            for (ulong id = 1; id <= 200; id++)
            {
                // A 0 percent chance never drops and a 100 percent chance always does, for every
                // id.
                Assert.False(SafeDecoderDrop.Roll(31, id, 0));
                Assert.True(SafeDecoderDrop.Roll(31, id, 100));
                bool roll = SafeDecoderDrop.Roll(31, id, 30);
                // The same seed, id and chance give the same answer on every call.
                Assert.Equal(roll, SafeDecoderDrop.Roll(31, id, 30));
                // The chance is in percent, so 30 is compared as 0.3 against the sample.
                Assert.Equal(SafeDecoderDrop.Sample(31, id) < 0.3, roll);
                // The default chance is 5 percent.
                Assert.Equal(SafeDecoderDrop.Sample(31, id) < 0.05, SafeDecoderDrop.Roll(31, id));
                hits += roll ? 1 : 0;
            }
            // Both outcomes must occur, or the comparison above proves nothing.
            Assert.InRange(hits, 20, 120);
            // The seed feeds into the sample, so changing 31 to 32 changes the value for the same
            // id.
            Assert.NotEqual(SafeDecoderDrop.Sample(31, 5), SafeDecoderDrop.Sample(32, 5));
            // Chances below 0 or above 100, and NaN, throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeDecoderDrop.Roll(31, 1, -1));
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeDecoderDrop.Roll(31, 1, 100.5));
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeDecoderDrop.Roll(31, 1, double.NaN));
        }
    }

    public class SafeRewardPlanTests
    {
        [Fact]
        public void StepsFollowTheRewardCountOnlyWhenLinked()
        {
            // Arguments in order: level seed 123, safe id 456, count range 1..5, weights, whether
            // steps follow the count, 2 extra steps, and 7 fixed steps.
            SafeRewardPlan linked = SafeRewardPlan.Create(123, 456, 1, 5, GoldRewardCount.DefaultWeights, true, 2, 7);
            SafeRewardPlan fixedPlan = SafeRewardPlan.Create(123, 456, 1, 5, GoldRewardCount.DefaultWeights, false, 2, 7);
            // Peers derive the same seed and count from level seed and safe id alone.
            Assert.Equal(123 ^ 456 * 397, linked.Seed);
            // The count is the first draw from a Random built on that seed.
            Assert.Equal(GoldRewardCount.Select(new Random(linked.Seed), 1, 5, GoldRewardCount.DefaultWeights), linked.Count);
            // Linked plans need the count plus the 2 extra steps.
            Assert.Equal(linked.Count + 2, linked.RequiredSteps);
            Assert.Equal(linked.Count, fixedPlan.Count);
            // Unlinked plans use the fixed 7 steps and ignore the count, though the count itself
            // is the same.
            Assert.Equal(7, fixedPlan.RequiredSteps);
        }

        [Fact]
        public void RewardRandomContinuesAfterTheCountDie()
        {
            SafeRewardPlan plan = SafeRewardPlan.Create(9, 77, 1, 5, GoldRewardCount.DefaultWeights, true, 0, 1);
            Random expected = new Random(plan.Seed);
            // Skipping one value matches the single draw that chose the count, so reward rolls
            // never repeat it.
            expected.NextDouble();
            Random actual = plan.CreateRewardRandom();
            Assert.Equal(expected.NextDouble(), actual.NextDouble());
            Assert.Equal(expected.NextDouble(), actual.NextDouble());
        }

        [Fact]
        public void OutOfRangeStepSettingsThrow()
        {
            string weights = GoldRewardCount.DefaultWeights;
            // The extra steps must lie in 0..25 and the fixed steps in 1..30, whichever of the two
            // the plan uses.
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeRewardPlan.Create(1, 1, 1, 5, weights, true, -1, 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeRewardPlan.Create(1, 1, 1, 5, weights, true, 26, 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeRewardPlan.Create(1, 1, 1, 5, weights, false, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => SafeRewardPlan.Create(1, 1, 1, 5, weights, false, 0, 31));
            // The limits themselves are allowed.
            Assert.Equal(30, SafeRewardPlan.Create(1, 1, 1, 5, weights, false, 25, 30).RequiredSteps);
        }
    }

    public class SafeNetworkOptionsTests
    {
        [Fact]
        public void ValidatedCopyRefusesInconsistentTimingAndReturnsACopy()
        {
            // A longer end period and a shorter step timeout are each refused against the other
            // default timings.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SafeNetworkOptions { EndPeriodSeconds = 2.0 }.ValidatedCopy());
            Assert.Throws<ArgumentOutOfRangeException>(() => new SafeNetworkOptions { StepTimeoutSeconds = 1.5 }.ValidatedCopy());

            SafeNetworkOptions options = new SafeNetworkOptions();
            SafeNetworkOptions copy = options.ValidatedCopy();
            // The copy is a separate object, so later edits to the original leave its default
            // period of 1.85 unchanged.
            Assert.NotSame(options, copy);
            options.PeriodSeconds = 5;
            Assert.Equal(1.85, copy.PeriodSeconds);
        }

        [Fact]
        public void RoundTripWidensToleranceByHalfUpToTheCap()
        {
            // The tolerance is 0.18 plus half the round trip: 0.18 + 0.1 = 0.28; a 1.0 s round
            // trip would give 0.68 but is capped at 0.33; a negative round trip adds nothing.
            Assert.Equal(0.28, new SafeNetworkOptions { CurrentRoundTripSeconds = 0.2 }.EffectiveTimestampTolerance, 9);
            Assert.Equal(0.33, new SafeNetworkOptions { CurrentRoundTripSeconds = 1.0 }.EffectiveTimestampTolerance, 9);
            Assert.Equal(0.18, new SafeNetworkOptions { CurrentRoundTripSeconds = -1.0 }.EffectiveTimestampTolerance, 9);
        }
    }
}
