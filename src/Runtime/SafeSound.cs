/*
 * Lists seven internal sound cues, from attempt start to the decoder loop.
 */
namespace IndustrialGoldSafe.Runtime {
    internal enum SafeSound { Start, Press, Step, Fail, Jam, Open, DecoderLoop }
}
