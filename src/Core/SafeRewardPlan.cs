/*
 * Derives a reward count and a step count for one safe from the level seed and safe id. The
 * combined seed is kept, so CreateRewardRandom rebuilds the same Random that the count selection
 * used.
 */
using System;

namespace IndustrialGoldSafe.Core {
    public sealed class SafeRewardPlan {
        public int Count { get; private set; }
        public int RequiredSteps { get; private set; }
        public int Seed { get; private set; }
        SafeRewardPlan(int count, int requiredSteps, int seed) { Count = count; RequiredSteps = requiredSteps; Seed = seed; }
        public static SafeRewardPlan Create(int levelSeed, ulong safeId, int minimum, int maximum, string weights,
            bool linkSteps, int extraSteps, int fixedSteps) {
            if (extraSteps < 0 || extraSteps > 25) throw new ArgumentOutOfRangeException("extraSteps");
            if (fixedSteps < 1 || fixedSteps > 30) throw new ArgumentOutOfRangeException("fixedSteps");
            // Precedence gives levelSeed ^ ((int)safeId * 397); the cast keeps the low 32 bits of
            // the id, and the product wraps in an unchecked context.
            int seed = levelSeed ^ (int)safeId * 397;
            int count = GoldRewardCount.Select(new Random(seed), minimum, maximum, weights);
            // Linked steps equal the reward count plus the extra steps; otherwise fixedSteps is
            // used.
            return new SafeRewardPlan(count, linkSteps ? count + extraSteps : fixedSteps, seed);
        }
        /// <summary>Consumes the same selection die as the preview, then leaves the rest independent.</summary>
        public Random CreateRewardRandom() {
            Random random = new Random(Seed); random.NextDouble(); return random;
        }
    }
}
