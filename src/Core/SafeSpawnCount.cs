/*
 * Maps risk letters to indexes and rolls how many spawns a level gets. The count depends only on
 * the level seed, so every peer with the same seed gets the same result.
 */
using System;

namespace IndustrialGoldSafe.Core {
    public static class SafeSpawnCount {
        public static int RiskIndex(string riskLevel) {
            // Null counts as empty, and input is trimmed and case-insensitive: " s+ " gives 5, and
            // anything unknown gives -1.
            switch ((riskLevel ?? String.Empty).Trim().ToUpperInvariant()) {
                case "D": return 0; case "C": return 1; case "B": return 2; case "A": return 3;
                case "S": return 4; case "S+": return 5; case "S++": return 6; default: return -1;
            }
        }
        /// <summary>Deterministically returns 1 plus each independently successful reroll.</summary>
        public static int Select(int levelSeed, int maximumExtras, double extraChancePercent) {
            if (maximumExtras < 0 || maximumExtras > 10) throw new ArgumentOutOfRangeException("maximumExtras");
            if (!QteMath.IsFinite(extraChancePercent) || extraChancePercent < 0 || extraChancePercent > 100) throw new ArgumentOutOfRangeException("extraChancePercent");
            // XORing with a constant makes this sequence differ from a Random seeded with the bare
            // level seed.
            int count = 1; Random random = new Random(levelSeed ^ 835030823);
            // Each extra roll is independent: with 40 percent and draws 0.1, 0.5 and 0.3, the
            // first and third succeed and the count is 3, so the result lies between 1 and
            // maximumExtras + 1.
            for (int index = 0; index < maximumExtras; index++) if (random.NextDouble() * 100.0 < extraChancePercent) count++;
            return count;
        }
    }
}
