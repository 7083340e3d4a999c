/*
 * Before RoundManager.LoadNewLevel runs, passes its first integer argument to
 * SafeRuntimeHost.BeginLevel.
 */
using HarmonyLib;

namespace IndustrialGoldSafe.Runtime
{
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
    internal static class SafeLevelPatch
    {
        static void Prefix(int __0) { SafeRuntimeHost.BeginLevel(__0); }
    }
}
