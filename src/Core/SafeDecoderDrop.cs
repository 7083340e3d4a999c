/*
 * Decides per safe whether a decoder drops without any shared random state: the level seed and
 * safe id go through two rounds of 64-bit mixing into a uniform value in [0,1), which is compared
 * against the percentage.
 */
using System;

namespace IndustrialGoldSafe.Core {
    public static class SafeDecoderDrop {
        /// <summary>Returns a deterministic result per safe, the same on every peer.</summary>
        public static bool Roll(int levelSeed, ulong safeId, double chancePercent = 5) {
            if (!QteMath.IsFinite(chancePercent) || chancePercent < 0 || chancePercent > 100) throw new ArgumentOutOfRangeException("chancePercent");
            // The endpoints bypass the hash, so 0 and 100 are exact.
            if (chancePercent == 0) return false;
            if (chancePercent == 100) return true;
            return Sample(levelSeed, safeId) < chancePercent / 100.0;
        }
        internal static double Sample(int levelSeed, ulong safeId) {
            ulong hash = Mix(Mix((uint)levelSeed ^ 15224329903409748961UL) ^ safeId);
            // The top 53 bits are scaled by 2^-53, giving a double in [0,1).
            return (hash >> 11) * (1.0 / 9007199254740992.0);
        }
        static ulong Mix(ulong value) {
            value += 0x9E3779B97F4A7C15UL; value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
            value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL; return value ^ (value >> 31);
        }
    }
}
