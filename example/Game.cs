using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DunGen;
using GameNetcodeStuff;
using IndustrialGoldSafe.Core;
using IndustrialGoldSafe.Runtime;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace Example
{
    /// <summary>
    /// The game's part around the plug-in: its scene, players, levels with a small facility, and
    /// the local player acting through the keyboard as a person would.
    /// </summary>
    public static class Game
    {
        public const ulong HostId = 0, ClientId = 1;
        const string PlayerSyncName = "Example.PlayerSync";
        static readonly Vector3 Ship = new Vector3(0, 0, -40);
        // The other peer's frame, stepped on this peer's clock.
        static Action<double> other;

        public static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;
        public static PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;

        /// <summary>The game starts: the loader loads the plug-ins, the scene comes up and a session is hosted.</summary>
        public static void Start(string configFolder)
        {
            Loader.Load(configFolder);
            BuildScene(HostId);
            NetworkManager.Singleton.StartHost();
            BindPlayerSync();
            Step();
        }

        /// <summary>On the host: a second player joins from a peer of its own, with its own config folder.</summary>
        public static Peer AddClient(string configFolder, params Assembly[] alsoOwn)
        {
            Peer peer = new Peer(alsoOwn);
            Func<Action<byte[]>, Action<byte[]>> accept = NetworkManager.Singleton.AcceptClient;
            other = (Action<double>)peer.Call(typeof(Game).FullName, nameof(Join), configFolder, accept, (Action<double>)Frame, Engine.Now);
            Players[ClientId].isPlayerControlled = true;
            Steps(2.5);
            return peer;
        }

        /// <summary>In the joining peer: takes the host's clock, loads, builds the scene and connects.</summary>
        static Action<double> Join(string configFolder, Func<Action<byte[]>, Action<byte[]>> connect, Action<double> hostFrame, double now)
        {
            BepInEx.Logging.Logger.Peer = "client | ";
            Engine.Step(now);
            Loader.Load(configFolder);
            BuildScene(ClientId);
            Players[HostId].isPlayerControlled = true;
            other = hostFrame;
            NetworkManager.Singleton.StartClient(connect);
            BindPlayerSync();
            return Frame;
        }

        /// <summary>The client leaves the session.</summary>
        public static void Leave()
        {
            NetworkManager.Singleton.Shutdown();
            Step();
        }

        /// <summary>The game ends: the session is shut down and the application quits.</summary>
        public static void End()
        {
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown();
            Step();
            Engine.Quit();
        }

        static void Frame(double time) => Engine.Step(time);

        public static void Step()
        {
            double time = Engine.Now + Engine.FrameSeconds;
            Frame(time);
            other?.Invoke(time);
        }

        public static void Steps(double seconds)
        {
            for (double end = Engine.Now + seconds; Engine.Now < end - 1e-9;) Step();
        }

        public static bool StepUntil(Func<bool> done, double seconds)
        {
            for (double end = Engine.Now + seconds; !done(); Step()) if (Engine.Now >= end) return false;
            return true;
        }

        public static void Say(string text) => Console.WriteLine(BepInEx.Logging.Logger.Peer + "[Game   ] " + text);

        static void BuildScene(ulong localId)
        {
            new GameObject("NetworkManager").AddComponent<NetworkManager>();
            GameObject systems = new GameObject("Systems");
            systems.AddComponent<GameNetworkManager>();
            systems.AddComponent<HUDManager>();
            StartOfRound start = systems.AddComponent<StartOfRound>();
            RoundManager round = systems.AddComponent<RoundManager>();
            round.spawnedScrapContainer = new GameObject("Scrap").transform;
            round.dungeonGenerator = new GameObject("Dungeon").AddComponent<RuntimeDungeon>();
            round.GeneratingLevel += Generate;
            start.allPlayerScripts = new[] { MakePlayer(HostId), MakePlayer(ClientId) };
            GameNetworkManager.Instance.localPlayerController = Players[localId];
            Local.isPlayerControlled = true;
            systems.AddComponent<PlayerSync>();
            Engine.LoadScene();
        }

        static PlayerControllerB MakePlayer(ulong id)
        {
            GameObject body = new GameObject("Player #" + id);
            body.transform.position = Ship + new Vector3(id, 0, 0);
            body.AddComponent<NetworkObject>().ChangeOwnership(id);
            PlayerControllerB player = body.AddComponent<PlayerControllerB>();
            player.actualClientId = id;
            player.grabItemIcon = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false, true), new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 100);
            return player;
        }

        /// <summary>On the host: the ship lands on a level; every peer generates its facility.</summary>
        public static void Land(int seed, string riskLevel, bool facility = true)
        {
            SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.riskLevel = riskLevel;
            level.spawnEnemiesAndScrap = facility;
            RoundManager.Instance.LoadNewLevel(seed, level);
            // This facility holds no scrap of its own, so the level's total starts at nothing.
            RoundManager.Instance.SyncScrapValuesClientRpc(new int[0]);
        }

        /// <summary>On the host: everyone goes back to the ship, which ends the level.</summary>
        public static void ReturnToShip()
        {
            StartOfRound.Instance.inShipPhase = true;
            Local.transform.position = Ship;
            Local.isInsideFactory = false;
            Step();
        }

        static void Generate(int seed)
        {
            RuntimeDungeon dungeon = RoundManager.Instance.dungeonGenerator;
            if (dungeon.Generator.Root != null) UnityEngine.Object.Destroy(dungeon.Generator.Root);
            NavMesh.RemoveAllNavMeshData();
            dungeon.Generator.Root = Facility.Build(RoundManager.Instance);
            StartOfRound.Instance.inShipPhase = false;
            // The local player walks in through the main entrance.
            Local.transform.position = Facility.Entrance + new Vector3(0, 0, 1);
            Local.transform.rotation = Quaternion.identity;
            Local.isInsideFactory = true;
        }

        public static NetworkObject[] Safes()
        {
            return UnityEngine.Object.FindObjectsOfType<SafeView>().Select(view => view.GetComponent<NetworkObject>())
                .Where(network => network.IsSpawned).OrderBy(network => network.NetworkObjectId).ToArray();
        }

        public static NetworkObject Safe(ulong id) => Safes().FirstOrDefault(network => network.NetworkObjectId == id);

        public static SafeSnapshot State(ulong id) => SafeNetworking.TryGetState(id, out SafeSnapshot state) ? state : null;

        public static void WalkTo(Vector3 target)
        {
            // Turns towards the target and holds forward until there, as far as movement is allowed.
            for (int frame = 0; frame < 1800; frame++)
            {
                Vector3 way = target - Local.transform.position;
                way.y = 0;
                if (way.sqrMagnitude < .04f) break;
                Local.transform.rotation = Quaternion.LookRotation(way);
                Keyboard.current.Hold("w", true);
                Step();
            }
            Keyboard.current.Hold("w", false);
            Steps(.1);
        }

        /// <summary>Walks to the safe's front, faces it and uses it; false when it would not take the interaction.</summary>
        public static bool Interact(NetworkObject safe)
        {
            WalkTo(safe.transform.position + safe.transform.forward * 1.2f);
            Local.transform.rotation = Quaternion.LookRotation(-safe.transform.forward);
            InteractTrigger trigger = safe.GetComponentInChildren<InteractTrigger>(true);
            if (!trigger.interactable) return false;
            trigger.onInteract.Invoke(Local);
            Step();
            return true;
        }

        /// <summary>
        /// Once the step is open, taps space when the pointer, as the dial draws it this frame, is on
        /// the target (or well away from it), then waits for the safe's answer.
        /// </summary>
        public static bool PressDial(ulong id, bool onTarget)
        {
            for (int frame = 0; frame < 720; frame++, Step())
            {
                SafeSnapshot state = State(id);
                if (state == null || state.Mode != SafeMode.Active) return false;
                double now = NetworkManager.Singleton.ServerTime.Time;
                double gap = QteMath.CircleDistance(QteMath.Pointer(now, state), state.TargetCenter);
                if (now < state.StepStartTime + .05 || (onTarget ? gap > state.TargetWidth * .25 : gap < .35)) continue;
                Keyboard.current.Press("space");
                StepUntil(() => State(id) == null || State(id).Revision != state.Revision, 1);
                return true;
            }
            return false;
        }

        /// <summary>Hits every step on target; true when the safe opened.</summary>
        public static bool OpenWithDial(ulong id)
        {
            while (State(id)?.Mode == SafeMode.Active && PressDial(id, true))
            {
                SafeSnapshot state = State(id);
                Say($"Safe #{id}: step {state.Step}/{state.RequiredSteps} hit, mode {state.Mode}.");
            }
            return State(id)?.Mode == SafeMode.Open;
        }

        /// <summary>What the HUD colours each scanned node: its header and colour number.</summary>
        public static Dictionary<string, int> Scan()
        {
            HUDManager.Instance.UpdateScanNodes(Local);
            Dictionary<string, int> colours = new Dictionary<string, int>();
            foreach (KeyValuePair<ScanNodeProperties, Animator> node in HUDManager.Instance.scanNodes) colours[node.Key.headerText] = node.Value.GetInteger("colorNumber");
            return colours;
        }

        /// <summary>A decoder lying in the facility, if one is there.</summary>
        public static PhysicsProp Decoder()
        {
            Item decoder = LethalLib.Modules.Items.registered.LastOrDefault();
            return UnityEngine.Object.FindObjectsOfType<PhysicsProp>().FirstOrDefault(prop => prop.itemProperties == decoder && prop.NetworkObject.IsSpawned && !prop.isHeld && !prop.deactivated);
        }

        public static void PickUp(GrabbableObject item)
        {
            WalkTo(item.transform.position);
            Local.GrabItem(item);
            Step();
        }

        static void BindPlayerSync()
        {
            NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler(PlayerSyncName, (sender, reader) =>
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out float x);
                reader.ReadValueSafe(out float y);
                reader.ReadValueSafe(out float z);
                reader.ReadValueSafe(out float yaw);
                reader.ReadValueSafe(out byte inside);
                PlayerControllerB player = Players.First(p => p.actualClientId == id);
                player.transform.position = new Vector3(x, y, z);
                player.transform.rotation = Quaternion.Euler(0, yaw, 0);
                player.isInsideFactory = inside != 0;
            });
        }

        /// <summary>Keeps every player in step on every peer, as the game's own player sync does.</summary>
        sealed class PlayerSync : MonoBehaviour
        {
            void Update()
            {
                NetworkManager manager = NetworkManager.Singleton;
                if (manager == null || !manager.IsListening || !manager.IsConnectedClient) return;
                using FastBufferWriter writer = new FastBufferWriter(25, Allocator.Temp);
                Vector3 position = Local.transform.position;
                writer.WriteValueSafe(Local.actualClientId);
                writer.WriteValueSafe(position.x);
                writer.WriteValueSafe(position.y);
                writer.WriteValueSafe(position.z);
                writer.WriteValueSafe(Local.transform.rotation.eulerAngles.y);
                writer.WriteValueSafe((byte)(Local.isInsideFactory ? 1 : 0));
                if (!manager.IsServer) manager.CustomMessagingManager.SendNamedMessage(PlayerSyncName, NetworkManager.ServerClientId, writer);
                else foreach (ulong client in manager.ConnectedClientsIds) if (client != manager.LocalClientId) manager.CustomMessagingManager.SendNamedMessage(PlayerSyncName, client, writer);
            }
        }
    }

    /// <summary>
    /// The level's facility, built under the dungeon root: an entrance corridor into a large hall,
    /// floors and walls as boxes, a navmesh over the floors, AI nodes, the main entrance and a fire exit.
    /// </summary>
    static class Facility
    {
        internal static readonly Vector3 Entrance = new Vector3(0, 0, 1);
        const int RoomLayer = 8;

        internal static GameObject Build(RoundManager round)
        {
            GameObject root = new GameObject("Level");
            // Corridor x -2..2, z 0..12, then the hall x -20..20, z 12..44, walls 3 m high.
            Box(root, new Vector3(0, -.1f, 6), new Vector3(4, .2f, 12));
            Box(root, new Vector3(0, -.1f, 28), new Vector3(40, .2f, 32));
            Box(root, new Vector3(-2.15f, 1.5f, 6), new Vector3(.3f, 3, 12));
            Box(root, new Vector3(2.15f, 1.5f, 6), new Vector3(.3f, 3, 12));
            Box(root, new Vector3(0, 1.5f, -.15f), new Vector3(4.6f, 3, .3f));
            Box(root, new Vector3(-11.15f, 1.5f, 11.85f), new Vector3(18.3f, 3, .3f));
            Box(root, new Vector3(11.15f, 1.5f, 11.85f), new Vector3(18.3f, 3, .3f));
            Box(root, new Vector3(0, 1.5f, 44.15f), new Vector3(40.6f, 3, .3f));
            Box(root, new Vector3(-20.15f, 1.5f, 28), new Vector3(.3f, 3, 32.6f));
            Box(root, new Vector3(20.15f, 1.5f, 28), new Vector3(.3f, 3, 32.6f));
            Walkable(-2, 0, 2, 12);
            Walkable(-20, 12, 20, 44);
            List<GameObject> nodes = new List<GameObject> { Node(root, new Vector3(0, 0, 6)) };
            for (int x = -16; x <= 16; x += 8)
                for (int z = 16; z <= 40; z += 8) nodes.Add(Node(root, new Vector3(x, 0, z)));
            round.insideAINodes = nodes.ToArray();
            Entry(root, "MainEntrance", 0, false, Entrance, 0);
            Entry(root, "MainEntranceOutside", 0, true, new Vector3(0, 0, -30), 180);
            Entry(root, "FireExit", 1, false, new Vector3(19, 0, 43), 225);
            GameObject sign = new GameObject("EntranceSign") { layer = LayerMask.NameToLayer("ScanNode") };
            sign.transform.SetParent(root.transform, false);
            sign.transform.localPosition = Entrance + new Vector3(0, 1.5f, 0);
            sign.AddComponent<BoxCollider>();
            ScanNodeProperties info = sign.AddComponent<ScanNodeProperties>();
            info.headerText = "Main entrance";
            info.maxRange = 30;
            return root;
        }

        static void Box(GameObject root, Vector3 center, Vector3 size)
        {
            GameObject box = new GameObject("Box") { layer = RoomLayer };
            box.transform.SetParent(root.transform, false);
            box.transform.localPosition = center;
            box.AddComponent<BoxCollider>().size = size;
        }

        // Floor in 2 m cells of two triangles each, as a baked navmesh tiles it.
        static void Walkable(int x0, int z0, int x1, int z1)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> indices = new List<int>();
            for (int x = x0; x < x1; x += 2)
                for (int z = z0; z < z1; z += 2)
                {
                    int first = vertices.Count;
                    vertices.AddRange(new[] { new Vector3(x, 0, z), new Vector3(x + 2, 0, z), new Vector3(x + 2, 0, z + 2), new Vector3(x, 0, z + 2) });
                    indices.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
                }
            NavMesh.AddTriangles(vertices.ToArray(), indices.ToArray());
        }

        static GameObject Node(GameObject root, Vector3 position)
        {
            GameObject node = new GameObject("AINode");
            node.transform.SetParent(root.transform, false);
            node.transform.localPosition = position;
            return node;
        }

        static void Entry(GameObject root, string name, int id, bool outside, Vector3 position, float yaw)
        {
            GameObject door = new GameObject(name);
            door.transform.SetParent(root.transform, false);
            door.transform.position = position;
            door.transform.rotation = Quaternion.Euler(0, yaw, 0);
            EntranceTeleport entrance = door.AddComponent<EntranceTeleport>();
            entrance.entranceId = id;
            entrance.isEntranceToBuilding = outside;
            entrance.entrancePoint = door.transform;
        }
    }
}
