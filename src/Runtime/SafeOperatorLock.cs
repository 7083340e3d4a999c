/*
 * Freezes the local player's movement, mouse look and crouch while a safe attempt is active for
 * them and no cancellation is requested. A transpiler on PlayerControllerB.Update inserts a
 * FilterMovement call before each store to moveInputVector, so every stored vector passes through
 * the filter. Harmony prefixes skip PlayerLookInput and Crouch_performed under the same ShouldLock
 * test. All paths depend on the shared SafeRuntimeCapabilities.InputLock flag, which the
 * transpiler clears when it finds nothing to patch.
 */
using GameNetcodeStuff;
using HarmonyLib;
using IndustrialGoldSafe.Core;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace IndustrialGoldSafe.Runtime;

internal static class SafeOperatorLock
{
    /// <summary>
    /// Reference to the private walkForce field, so FilterMovement can write it directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, Vector3> WalkForce = AccessTools.FieldRefAccess<PlayerControllerB, Vector3>("walkForce");

    internal static bool ShouldLock(PlayerControllerB player)
    {
        if (!SafeRuntimeCapabilities.InputLock)
        {
            return false;
        }
        if (player == null || GameNetworkManager.Instance == null || player != GameNetworkManager.Instance.localPlayerController)
        {
            return false;
        }
        var active = SafeView.LocalActive(out SafeSnapshot snapshot);
        // The local-player check above has already passed, hence the literal true; cancellation is
        // only queried when an attempt is active.
        return Evaluate(true, player.isPlayerControlled, player.isPlayerDead, active, active && SafeQteUI.IsCancellationRequested(snapshot));
    }

    /// <summary>
    /// For example, an active attempt with cancellation requested yields false, which releases the
    /// lock.
    /// </summary>
    internal static bool Evaluate(bool localPlayer, bool controlled, bool dead, bool activeAttempt, bool cancellationRequested)
    {
        return localPlayer && controlled && !dead && activeAttempt && !cancellationRequested;
    }

    internal static Vector2 FilterMovement(Vector2 input, PlayerControllerB player)
    {
        if (!ShouldLock(player))
        {
            return input;
        }
        // Clears accumulated walking force as well, not just this frame's input.
        WalkForce(player) = Vector3.zero;
        return Vector2.zero;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "Update")]
internal static class SafeMovementInputPatch
{
    [HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo filter = AccessTools.Method(typeof(SafeOperatorLock), "FilterMovement");
        int replacements = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            // At a stfld the stack holds the instance then the value; pushing this and calling
            // FilterMovement(value, this) leaves the filtered vector for the original store.
            if (instruction.opcode == OpCodes.Stfld && instruction.operand is FieldInfo field && field.DeclaringType == typeof(PlayerControllerB) && field.Name == "moveInputVector")
            {
                var instance = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and exception blocks move to the inserted instruction so jumps that
                // targeted the store also run the filter.
                instance.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                instance.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                yield return instance;
                yield return new CodeInstruction(OpCodes.Call, filter);
                replacements++;
            }
            yield return instruction;
        }
        if (replacements == 0)
        {
            // Clearing the flag also turns off the look and crouch prefixes through ShouldLock.
            Disable("IndustrialGoldSafe could not locate a v81 PlayerControllerB.moveInputVector assignment; the QTE input lock is disabled for this session. Unlocking still works.");
        }
    }

    private static void Disable(string message)
    {
        // Guard makes Disable log at most once.
        if (!SafeRuntimeCapabilities.InputLock)
        {
            return;
        }
        SafeRuntimeCapabilities.InputLock = false;
        SafePlugin.Log.LogError(message);
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
internal static class SafeLookInputPatch
{
    /// <summary>
    /// Returning false skips the original method for that frame.
    /// </summary>
    private static bool Prefix(PlayerControllerB __instance) => !SafeOperatorLock.ShouldLock(__instance);
}

[HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
internal static class SafeCrouchInputPatch
{
    private static bool Prefix(PlayerControllerB __instance) => !SafeOperatorLock.ShouldLock(__instance);
}
