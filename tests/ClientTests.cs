/*
 * Drives a host and one joined client through whole levels to check the safe protocol from end to
 * end. JoinAndLand prepares a fresh game with jamming off, adds the client, lands on a level and
 * waits for three safes. Helpers passed to client.Call run on the client side, so the static
 * raised and lastState fields hold what the client received. Joined opens a safe from the client,
 * compares its state and the scrap total with the host, then lands again to check for a new
 * handshake and that no reward was raised twice. Rejects alters a captured client command on the
 * host and replays a state event on the client, checking the logged reason for each refusal.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using IndustrialGoldSafe.Core;
using IndustrialGoldSafe.Runtime;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace IndustrialGoldSafe.Tests
{
    /// <summary>A joined client, its commands, what the host sends it, and the messages it refuses.</summary>
    public class ClientTests
    {
        // Client side: how often each reward value was raised, and the last state event received.
        static readonly Dictionary<ulong, int> raised = new Dictionary<ulong, int>();
        static KeyValuePair<string, byte[]> lastState;

        static Peer JoinAndLand()
        {
            // JamChancePercent = 0 turns jamming off, so a miss cannot make the outcome depend on
            // the jam roll.
            Fresh.Start("[2.开锁]", "JamChancePercent = 0");
            Peer client = Game.AddClient(Fresh.Folder(), typeof(ClientTests).Assembly);
            Game.Land(Fresh.Seed, "B");
            // Three safes must exist within the wait limit of 10 before any test uses them; the
            // extra half step gives the join and the landing more time to run first.
            Assert.True(Game.StepUntil(() => Game.Safes().Length == 3, 10));
            Game.Steps(.5);
            return client;
        }

        [Fact]
        public void AClientOpensASafeAndGetsItsRewardsOnce() => Fresh.Run(typeof(ClientTests), nameof(Joined));

        static void Joined()
        {
            Peer client = JoinAndLand();
            // The id returned from the client is the safe it opened, and the host's own state for
            // that id must already read Open.
            ulong id = (ulong)client.Call(typeof(ClientTests).FullName, nameof(OpenAsClient));
            Assert.Equal(SafeMode.Open, Game.State(id).Mode);
            // After the rewards arrive, the client's scrap total for the level must equal the
            // host's.
            Assert.Equal(RoundManager.Instance.totalScrapValueInLevel, (float)client.Call(typeof(ClientTests).FullName, nameof(Total)));
            // The handshake count is read before landing again, so the later check sees exactly
            // one new accepted handshake for client 1.
            int handshakes = Fresh.Count("Safe client handshake accepted; client=1.");
            Game.ReturnToShip();
            Game.Land(Fresh.Seed + 1, "B");
            Game.Steps(3);
            Assert.Equal(handshakes + 1, Fresh.Count("Safe client handshake accepted; client=1."));
            // On the new level the client no longer holds any state for the old safe id.
            Assert.False((bool)client.Call(typeof(ClientTests).FullName, nameof(Knows), id));
            // The host sent the rewards again with the new level; none was raised twice.
            Assert.All((int[])client.Call(typeof(ClientTests).FullName, nameof(Raised)), count => Assert.Equal(1, count));
        }

        static ulong OpenAsClient()
        {
            // Counts how often each reward id is raised; because raised is static, a reward
            // delivered again for the same reward would push its count above 1.
            SafeNetworking.OnRewardValue += (reward, value) => raised[reward] = raised.GetValueOrDefault(reward) + 1;
            NetworkObject safe = StartAsClient();
            Assert.True(Game.OpenWithDial(safe.NetworkObjectId));
            Game.Steps(1.5);
            Assert.NotEmpty(raised);
            return safe.NetworkObjectId;
        }

        static NetworkObject StartAsClient()
        {
            NetworkManager.Singleton.CustomMessagingManager.NamedMessageReceived += (name, sender, payload) =>
            {
                // Only messages of this one payload length are kept, and the last one kept is what
                // ReplayState sends again.
                if (payload.Length == 171) lastState = new KeyValuePair<string, byte[]>(name, payload);
            };
            // Takes the safe nearest to the local player, so that Interact has the best chance of
            // reaching it.
            NetworkObject safe = Game.Safes().OrderBy(s => Vector3.Distance(s.transform.position, Game.Local.transform.position)).First();
            Assert.True(Game.Interact(safe));
            Assert.True(Game.StepUntil(() => Game.State(safe.NetworkObjectId).Mode == SafeMode.Active, 1));
            return safe;
        }

        static float Total() => RoundManager.Instance.totalScrapValueInLevel;
        static bool Knows(ulong id) => Game.State(id) != null;
        static int[] Raised() => raised.Values.ToArray();

        [Fact]
        public void MalformedOrStaleMessagesAreRefusedWithTheirReasons() => Fresh.Run(typeof(ClientTests), nameof(Rejects));

        static void Rejects()
        {
            Peer client = JoinAndLand();
            CustomMessagingManager messages = NetworkManager.Singleton.CustomMessagingManager;
            List<KeyValuePair<string, byte[]>> commands = new List<KeyValuePair<string, byte[]>>();
            // On the host, client commands are picked out by their 54-byte length, the same value
            // the command-length log later reports as expected.
            messages.NamedMessageReceived += (name, sender, payload) => { if (payload.Length == 54) commands.Add(new KeyValuePair<string, byte[]>(name, payload)); };
            client.Call(typeof(ClientTests).FullName, nameof(StartAsClient));
            KeyValuePair<string, byte[]> command = commands.Last();
            byte[] wrongNonce = (byte[])command.Value.Clone();
            // Flipping every bit of byte 2 changes the command but keeps its length, and the host
            // must refuse it with reason command-nonce.
            wrongNonce[2] ^= 0xFF;
            messages.ReceiveNamedMessage(command.Key, Game.ClientId, wrongNonce);
            Assert.True(Fresh.Logged("reason=command-nonce"));
            // Dropping the last byte leaves 53 bytes, and the logged reason must name both that
            // size and the expected 54.
            messages.ReceiveNamedMessage(command.Key, Game.ClientId, command.Value.Take(53).ToArray());
            Assert.True(Fresh.Logged("reason=command-length, protocol=4, sender=1, payload=53, expected=54"));
            // The stale-state check runs on the client, so the replay has to be made there.
            Assert.True((bool)client.Call(typeof(ClientTests).FullName, nameof(ReplayState)));
        }

        // A state event delivered a second time carries a revision already seen.
        static bool ReplayState()
        {
            // The stored event is fed back under the server's client id, as if the host had sent
            // it a second time.
            NetworkManager.Singleton.CustomMessagingManager.ReceiveNamedMessage(lastState.Key, NetworkManager.ServerClientId, lastState.Value);
            return Fresh.Logged("reason=state-stale");
        }
    }
}
