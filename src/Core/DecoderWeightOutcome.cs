/*
 * Declares three named outcomes: already removed, not required, or corrected.
 */
namespace IndustrialGoldSafe.Core {
    public enum DecoderWeightOutcome { AlreadyRemoved, NotRequired, Corrected }
}
