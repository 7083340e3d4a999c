/*
 * Plays one scripted session through the Game helpers: it hosts, optionally lets a second player
 * join in a separate peer, lands on a fixed seed, lists the safes and then plays the host's part
 * in Play and UseDecoder. With --client, PlayAsClient runs afterwards inside the client's peer,
 * and the client leaves before everyone returns to the ship. All timing is game time advanced by
 * Game.Step, never wall-clock time. Because the safes only exist between Land and ReturnToShip,
 * every safe query sits inside that window.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using IndustrialGoldSafe.Core;
using IndustrialGoldSafe.Runtime;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    /// <summary>
    /// The start: loads the plug-in as the mod loader does, hosts a session, lands on a level and
    /// plays it through; with --client a second player joins and plays too.
    /// </summary>
    static class Program
    {
        // A risk level B moon whose seed gives three safes.
        const int Seed = 4600;
        const string RiskLevel = "B";

        static int Main(string[] args)
        {
            string config = Path.Combine(AppContext.BaseDirectory, "config");
            Game.Say("Config file: " + Path.Combine(config, "IndustrialGoldSafe.cfg"));
            Game.Start(config);
            // Stays null without --client, which skips the whole client block further down.
            Peer client = null;
            if (args.Contains("--client"))
            {
                // Subscribed on the host before the client joins, so the disconnect caused by
                // Leave is reported.
                NetworkManager.Singleton.OnClientDisconnectCallback += id => Game.Say($"Player {id} left the session.");
                client = Game.AddClient(Path.Combine(config, "client"));
                Game.Say("A second player joined.");
            }
            Game.Land(Seed, RiskLevel);
            // Waits up to 10 seconds of game time for spawned safes. If none appear, StepUntil
            // returns false and the Length check below skips Play.
            Game.StepUntil(() => Game.Safes().Length > 0, 10);
            Game.Steps(.5);
            foreach (NetworkObject safe in Game.Safes())
                Game.Say($"Safe #{safe.NetworkObjectId} at {safe.transform.position}, facing {safe.transform.rotation.eulerAngles.y:F0} degrees, {Game.State(safe.NetworkObjectId).RequiredSteps} steps.");
            if (Game.Safes().Length > 0) Play();
            if (client != null)
            {
                // Runs inside the client peer's load context, so Game.Local, Game.Safes and
                // Game.State there belong to the client. Its Game.Step also advances the host
                // through the frame delegate that was exchanged in Join.
                client.Call(typeof(Program).FullName, nameof(PlayAsClient));
                foreach (NetworkObject safe in Game.Safes()) Game.Say($"Safe #{safe.NetworkObjectId} on the host: {Game.State(safe.NetworkObjectId).Mode}.");
                Game.Say($"Level total on the host: ${RoundManager.Instance.totalScrapValueInLevel}.");
                // Shuts down the client's NetworkManager in its own context. The host then steps
                // 0.2 seconds so the disconnect callback can fire.
                client.Call(typeof(Game).FullName, nameof(Game.Leave));
                Game.Steps(.2);
            }
            Game.ReturnToShip();
            Game.Steps(.5);
            Game.Say($"Back on the ship: {Game.Safes().Length} safes left in the world.");
            // Groups every recorded playback by clip, then reports the count and the first
            // playback's volume.
            foreach (var sound in AudioSource.played.GroupBy(p => p.clip))
                Game.Say($"Sound {sound.Key}: played {sound.Count()} times, volume {sound.First().volume:F2}.");
            Game.End();
            return 0;
        }

        static void Play()
        {
            PlayerControllerB player = Game.Local;
            // Safes() orders by NetworkObjectId, so this is the safe with the lowest id.
            NetworkObject first = Game.Safes()[0];
            // The returned bool is ignored; the safe's mode is reported instead.
            Game.Interact(first);
            ulong id = first.NetworkObjectId;
            Game.Say($"Safe #{id}: {Game.State(id).Mode} by the local player.");
            // While the dial runs the player tries to walk, turn and crouch.
            Vector3 before = player.transform.position;
            float yaw = player.transform.rotation.eulerAngles.y;
            Keyboard.current.Hold("w", true);
            Keyboard.current.Hold("e", true);
            Keyboard.current.Press("c");
            Game.Steps(.4);
            Keyboard.current.Hold("w", false);
            Keyboard.current.Hold("e", false);
            Game.Say($"Tried to move, turn and crouch: moved {Vector3.Distance(before, player.transform.position):F2} m, turned {Math.Abs(player.transform.rotation.eulerAngles.y - yaw):F0} degrees, crouching {player.isCrouching}.");
            // With onTarget false, PressDial waits until the pointer is at least 0.35 away from
            // the target centre. It presses, then waits up to 1 second for a new revision.
            Game.PressDial(id, false);
            SafeSnapshot missed = Game.State(id);
            Game.Say($"Safe #{id}: pressed off the target: {missed.Mode}, failures {missed.Failures}{(missed.Mode == SafeMode.Jammed ? ", jammed" : "")}.");
            // Looks for another safe that is still Locked. If none is left, the rest of Play is
            // skipped.
            NetworkObject target = Game.Safes().FirstOrDefault(safe => Game.State(safe.NetworkObjectId).Mode == SafeMode.Locked);
            if (target == null) return;
            id = target.NetworkObjectId;
            Game.Interact(target);
            Game.Steps(.3);
            // Escape goes in after 0.3 seconds of the dial. Holding w afterwards measures whether
            // movement came back.
            Keyboard.current.Press("escape");
            Game.Step();
            Vector3 stood = player.transform.position;
            Keyboard.current.Hold("w", true);
            Game.Steps(.2);
            Keyboard.current.Hold("w", false);
            Game.Say($"Safe #{id}: Escape pressed: {Game.State(id).Mode}, failures {Game.State(id).Failures}; the player walks again, {Vector3.Distance(stood, player.transform.position):F2} m.");
            target = Game.Safes().FirstOrDefault(safe => Game.State(safe.NetworkObjectId).Mode == SafeMode.Locked);
            if (target == null) return;
            id = target.NetworkObjectId;
            Game.Interact(target);
            // Keeps hitting on target while the safe stays Active. The result is true only if it
            // ends Open.
            bool open = Game.OpenWithDial(id);
            Game.Say($"Safe #{id}: {Game.State(id).Mode}; jumped while pressing: {player.isJumping}.");
            Game.Steps(1.5);
            // Find returns null if this path is absent from the safe's hierarchy, and the next
            // line reads hinge without a check.
            Transform hinge = target.transform.Find("IndustrialSafeArt/SAFE_ROOT/Door_Hinge_Pivot");
            Game.Say($"Safe #{id}: door at {hinge.localRotation.eulerAngles.y:F0} degrees; level total ${RoundManager.Instance.totalScrapValueInLevel}.");
            foreach (var node in Game.Scan()) Game.Say($"Scan: '{node.Key}' in colour {node.Value}.");
            if (open) UseDecoder();
        }

        static void UseDecoder()
        {
            PhysicsProp decoder = Game.Decoder();
            if (decoder == null)
            {
                Game.Say("No decoder dropped this time.");
                return;
            }
            PlayerControllerB player = Game.Local;
            Game.PickUp(decoder);
            Game.Say($"Picked up decoder #{decoder.NetworkObject.NetworkObjectId}; carry weight {player.carryWeight:F3}.");
            // The sort key puts Jammed safes (0) ahead of Locked ones (1). The sort is stable, so
            // id order holds within each group. For example, modes Locked (#5) and Jammed (#7)
            // give #7; two Locked safes give the lower id.
            NetworkObject target = Game.Safes().Select(safe => safe).OrderBy(safe => Game.State(safe.NetworkObjectId).Mode == SafeMode.Jammed ? 0 : 1)
                .FirstOrDefault(safe => Game.State(safe.NetworkObjectId).Mode == SafeMode.Jammed || Game.State(safe.NetworkObjectId).Mode == SafeMode.Locked);
            if (target == null) return;
            ulong id = target.NetworkObjectId;
            Game.Say($"Safe #{id} is {Game.State(id).Mode}; installing the decoder.");
            Game.Interact(target);
            Game.Steps(.2);
            // Passing true also finds the trigger on an inactive child.
            InteractTrigger trigger = target.GetComponentInChildren<InteractTrigger>(true);
            Game.Say($"Safe #{id}: {Game.State(id).Mode}, '{trigger.disabledHoverTip}'; holding {(player.currentlyHeldObjectServer == null ? "nothing" : "the decoder")}, carry weight {player.carryWeight:F3}.");
            // Polls in 5-second chunks, so the reported tip text is sampled at most every 5
            // seconds.
            while (Game.State(id).Mode == SafeMode.Decoding)
            {
                Game.Steps(5);
                Game.Say($"Safe #{id}: {Game.State(id).Mode}, '{trigger.disabledHoverTip}'.");
            }
            Game.Steps(1.5);
            Game.Say($"Safe #{id}: {Game.State(id).Mode}; level total ${RoundManager.Instance.totalScrapValueInLevel}.");
            foreach (var node in Game.Scan()) Game.Say($"Scan: '{node.Key}' in colour {node.Value}.");
        }

        // The second player's part, run in its own peer.
        static void PlayAsClient()
        {
            // Subscribes in the client context's own SafeNetworking, so only rewards the client
            // receives are logged.
            SafeNetworking.OnRewardValue += (reward, value) => Game.Say($"Reward value received: #{reward} = ${value}.");
            // The ?. covers a safe whose state has not reached this peer yet.
            NetworkObject target = Game.Safes().FirstOrDefault(safe => Game.State(safe.NetworkObjectId)?.Mode == SafeMode.Locked);
            if (target == null)
            {
                Game.Say("No locked safe left for the second player.");
                return;
            }
            ulong id = target.NetworkObjectId;
            Game.Interact(target);
            // The interaction must go to the host and back, so this waits up to 1 second for the
            // Active mode.
            Game.StepUntil(() => Game.State(id).Mode == SafeMode.Active, 1);
            Game.OpenWithDial(id);
            Game.Say($"Safe #{id} on the client: {Game.State(id).Mode}.");
            Game.Steps(1.5);
            Game.Say($"Level total on the client: ${RoundManager.Instance.totalScrapValueInLevel}.");
        }
    }
}
