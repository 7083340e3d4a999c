/*
 * Loads the plugin's settings and asset bundle, builds the safe prefab and wires networking,
 * rewards, decoders and Harmony patches, rolling all of it back if any step throws.
 * SafeRuntimeHost keeps one persistent runtime object alive and recreates it on scene loads and
 * before rendering until shutdown. On the host, SafeRuntime schedules safe placement for each
 * level, retries up to three times, records opened safes and delivers each reward one second
 * later. Its state is static, so it outlives a recreated runtime object. It is cleared when the
 * ship phase returns or the network session ends, and a Harmony prefix on NetworkManager.Shutdown
 * ends the session before the manager stops.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using IndustrialGoldSafe.Core;
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;

namespace IndustrialGoldSafe.Runtime {
    [BepInPlugin(Guid, "Industrial Gold Safe", Version)]
    [BepInDependency("LCGoldScrapMod", "2.2.7.2")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class SafePlugin : BaseUnityPlugin {
        public const string Guid = "Evrovia.IndustrialGoldSafe";
        public const string Version = "1.0.4";
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static SafeSettings Settings; 
        internal static GameObject Prefab;
        /// <summary>
        /// Earliest realtime at which another round-trip warning may be logged, so a failing
        /// transport logs at most once every 30 seconds.
        /// </summary>
        static float nextRoundTripWarning;

        /// <summary>
        /// Settings are created before SafeNetworking.Initialize because the network options and
        /// audio volume are read from them. The host is initialized last, after the bundle, prefab
        /// and patches it takes over exist.
        /// </summary>
        void Awake() {
            Log = Logger;
            Harmony harmony = null; AssetBundle assets = null;
            try {
                // Passing true makes BepInEx write the config file on creation, so missing entries
                // appear with their defaults.
                Settings = new SafeSettings(new ConfigFile(Path.Combine(Paths.ConfigPath, "IndustrialGoldSafe.cfg"), true));
                SafeAudio.Volume = Settings.AudioVolume.Value;
                // Applies volume changes made while the game runs, not only the value read at
                // startup.
                Settings.AudioVolume.SettingChanged += (_, __) => SafeAudio.Volume = Settings.AudioVolume.Value;
                assets = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "industrialgoldsafe_assets"));
                // Unity's bool conversion on the bundle catches a failed load, which returns null
                // instead of throwing.
                if (!assets) throw new FileNotFoundException("Missing industrialgoldsafe_assets next to IndustrialGoldSafe.dll.");
                Prefab = SafeView.BuildPrefab(assets);
                DecoderItems.Initialize(Path.GetDirectoryName(Info.Location));
                SafeNetworking.Initialize(Settings.NetworkOptions(), GoldRewards.ReadCurrentValue, DecoderItems.ValidateAndMount, ReadRoundTrip);
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(SafePlugin).Assembly);
                // From here the host owns the bundle and the Harmony instance, and its Shutdown
                // unpatches and unloads them.
                SafeRuntimeHost.Initialize(assets, harmony);
                Log.LogInfo($"IndustrialGoldSafe {Version} loaded. Entrance test mode: {Settings.EntranceTest.Value}.");
            } catch (Exception e) {
                // Shutdown sets the host's quitting flag, so after a failed load Ensure never
                // creates a runtime object.
                try { SafeRuntimeHost.Shutdown(); } catch (Exception rollback) { Log.LogError("Safe runtime rollback failed: " + rollback); }
                try { harmony?.UnpatchSelf(); } catch (Exception rollback) { Log.LogError("Harmony rollback failed: " + rollback); }
                // The runtime host unloads the bundle only once it holds it.
                if (assets) assets.Unload(false);
                SafeRuntimeCapabilities.Reset();
                Log.LogError("IndustrialGoldSafe could not initialize: " + e);
                // Disabling the plugin component leaves the game running without the safe feature.
                enabled = false;
            }
        }
        /// <summary>
        /// Returns the host's round-trip time to a client in seconds, with 0 meaning no extra
        /// tolerance. The transport reports milliseconds, so 120 becomes 0.12. Non-servers and a
        /// missing config or transport also give 0.
        /// </summary>
        private static double ReadRoundTrip(ulong client) {
            try {
                var manager = NetworkManager.Singleton;
                if (manager == null || !manager.IsServer) return 0;
                var transport = manager.NetworkConfig == null ? null : manager.NetworkConfig.NetworkTransport;
                return transport == null ? 0 : transport.GetCurrentRtt(client) / 1000.0;
            } catch (Exception e) {
                // Throttles the warning: after one is logged at realtime 100, the next can only
                // appear at 130 or later, while every failed call still returns 0.
                if (Time.realtimeSinceStartup >= nextRoundTripWarning) {
                    nextRoundTripWarning = Time.realtimeSinceStartup + 30;
                    Log.LogWarning($"Safe round-trip measurement unavailable; using the base input tolerance: {e.Message}");
                }
                return 0;
            }
        }
    }

    /// <summary>
    /// Owns the plugin's global subscriptions and the persistent GameObject carrying SafeRuntime
    /// and SafeQteUI, rebuilding that object whenever it is gone.
    /// </summary>
    internal static class SafeRuntimeHost {
        static AssetBundle bundle; static Harmony harmony; static bool initialized; static bool quitting;
        internal static void Initialize(AssetBundle assets, Harmony patches) {
            // Repeat calls are ignored, so events are never subscribed twice.
            if (initialized) return;
            initialized = true; bundle = assets; harmony = patches;
            SafeNetworking.OnOpened += Opened;
            SafeNetworking.OnRewardValue += GoldRewards.ApplyValue;
            SafeNetworking.OnStatisticsDelta += GoldRewards.AddStatistics;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
            // Running Ensure before every render recreates the runtime within a frame if its
            // object was destroyed.
            Application.onBeforeRender += Ensure;
            Application.quitting += Shutdown;
            Ensure();
        }
        static void SceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode) { SafeRuntime.ObserveSession(); Ensure(); }
        internal static void Ensure() {
            // Nothing is created before Initialize, during or after shutdown, or while an instance
            // still exists.
            if (!initialized || quitting || SafeRuntime.Instance != null) return;
            var host = new GameObject("IndustrialGoldSafe.Runtime");
            // Keeps the runtime and its QTE UI alive across scene loads. Scene changes are tracked
            // through sceneLoaded instead.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<SafeRuntime>().Initialize();
            host.AddComponent<SafeQteUI>();
            SafePlugin.Log.LogInfo("Independent safe runtime created/recovered.");
        }
        internal static void BeginLevel(int seed) { Ensure(); if (SafeRuntime.Instance != null) SafeRuntime.Instance.BeginLevel(seed); }
        static void Opened(ulong id) { Ensure(); if (SafeRuntime.Instance != null) SafeRuntime.Instance.HandleOpened(id); }
        /// <summary>
        /// Sets quitting first so onBeforeRender cannot rebuild the runtime mid-teardown. World
        /// objects are cleared before services shut down, and the bundle is unloaded last with
        /// false, leaving already loaded assets intact.
        /// </summary>
        internal static void Shutdown() {
            quitting = true;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
            Application.onBeforeRender -= Ensure;
            Application.quitting -= Shutdown;
            SafeRuntime.ShutdownWorld();
            SafeNetworking.OnOpened -= Opened;
            SafeNetworking.OnRewardValue -= GoldRewards.ApplyValue;
            SafeNetworking.OnStatisticsDelta -= GoldRewards.AddStatistics;
            SafeNetworking.Shutdown(); SafeAudio.Shutdown(); DecoderItems.Shutdown();
            harmony?.UnpatchSelf();
            if (bundle) bundle.Unload(false);
        }
    }

    /// <summary>
    /// Host-side driver for safe placement and reward delivery. Clients only tick networking and
    /// decoders and discard host state.
    /// </summary>
    public sealed class SafeRuntime : MonoBehaviour {
        internal static SafeRuntime Instance;
        /// <summary>
        /// Safes spawned this level; DespawnSafes empties the list before retiring them.
        /// </summary>
        static readonly List<NetworkObject> safes = new List<NetworkObject>();
        static readonly HashSet<ulong> opened = new HashSet<ulong>();
        /// <summary>
        /// Opened safe id mapped to the Time.time at which its reward is delivered.
        /// </summary>
        static readonly Dictionary<ulong, float> rewardDue = new Dictionary<ulong, float>();
        /// <summary>
        /// Reward plan fixed at spawn. It is removed on delivery so a safe can never pay out twice
        /// or be rerolled.
        /// </summary>
        static readonly Dictionary<ulong, SafeRewardPlan> rewardPlans = new Dictionary<ulong, SafeRewardPlan>();
        static readonly HashSet<ulong> decoderDrops = new HashSet<ulong>();
        static bool pendingLevel, activeLevel, reportedUpdate;
        static float readyDeadline, nextPlacementAttempt;
        static int placementAttempts, requestedSafeCount;
        /// <summary>
        /// Bounds placement retries per level. With a two-second gap, a level stops trying about
        /// four seconds after its first attempt.
        /// </summary>
        const int MaximumPlacementAttempts = 3;
        static int levelSeed;
        static NetworkManager sessionManager;
        static bool sessionWasServer;
        static Action<ulong> sessionDisconnected;
        static Action<bool> sessionStopped;
        static BepInEx.Logging.ManualLogSource Log { get { return SafePlugin.Log; } }
        static SafeSettings Settings { get { return SafePlugin.Settings; } }
        static GameObject Prefab { get { return SafePlugin.Prefab; } }
        internal void Initialize() { Instance = this; }

        /// <summary>
        /// Only the host resets state and schedules placement. Update places safes once the dungeon
        /// and the gold scrap mod are ready, or gives up after 240 real seconds.
        /// </summary>
        internal void BeginLevel(int seed) {
            ObserveSession();
            if (!IsHost) return;
            rewardDue.Clear(); rewardPlans.Clear(); decoderDrops.Clear();
            DespawnSafes(); opened.Clear(); SafeNetworking.ResetLevel();
            levelSeed = seed; pendingLevel = true; activeLevel = false;
            readyDeadline = Time.realtimeSinceStartup + 240;
            nextPlacementAttempt = 0;
            placementAttempts = 0;
            requestedSafeCount = 0;
            Log.LogInfo($"Safe generation scheduled for seed {seed}; entrance test={Settings.EntranceTest.Value}, guaranteed minimum=1, maximum={Settings.MaxSafes.Value}.");
        }

        /// <summary>
        /// Requires a listening NetworkManager in the server role, which covers the host.
        /// </summary>
        static bool IsHost { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && NetworkManager.Singleton.IsServer; } }

        void Update() {
            if (!reportedUpdate) { reportedUpdate = true; Log.LogInfo("Independent safe runtime update is active."); }
            // False means no active session; ObserveSession has then already ended any previous
            // session and cleared its world.
            if (!ObserveSession()) return;
            SafeNetworking.Tick(); DecoderItems.Tick();
            if (!IsHost) {
                // A client keeps no placement or reward state, so host data left from a role
                // change cannot be delivered.
                pendingLevel = activeLevel = false; rewardDue.Clear(); rewardPlans.Clear(); decoderDrops.Clear(); return;
            }
            var round = RoundManager.Instance; var start = StartOfRound.Instance;
            if (pendingLevel && round != null && start != null) {
                // Landing on a level that spawns no enemies or scrap cancels placement at once,
                // without waiting for the deadline.
                if (!start.inShipPhase && round.currentLevel != null && !round.currentLevel.spawnEnemiesAndScrap) {
                    pendingLevel = false; Log.LogInfo("Safe generation skipped: this destination has no explorable facility.");
                } else if (Time.realtimeSinceStartup > readyDeadline) {
                    pendingLevel = false; Log.LogWarning("Safe placement skipped: dungeon/GoldScrapLite readiness timed out.");
                } else if (Time.realtimeSinceStartup >= nextPlacementAttempt && !start.inShipPhase && round.dungeonFinishedGeneratingForAllPlayers
                    && GoldScrapPlugin.allGoldGrabbableObjects != null && GoldScrapPlugin.appliedHostConfigs) {
                    // The safe count is chosen once per level, so retries place the same number of
                    // safes.
                    if (requestedSafeCount == 0) {
                        var risk = round.currentLevel == null ? null : round.currentLevel.riskLevel;
                        requestedSafeCount = Settings.SelectSpawnCount(levelSeed, risk);
                        Log.LogInfo($"Safe quantity reserved: Risk Level '{risk ?? "unknown"}', requested={requestedSafeCount}, guaranteed minimum=1. Retries retain this count.");
                    }
                    placementAttempts++; nextPlacementAttempt = Time.realtimeSinceStartup + 2;
                    try {
                        // Each retry changes the placement seed: attempt 1 uses seed ^ 0, attempt
                        // 2 seed ^ 1342001, attempt 3 seed ^ 2684002.
                        var poses = SafePlacement.Select(round, Settings, levelSeed ^ (Math.Max(0, placementAttempts - 1) * 1342001), requestedSafeCount);
                        foreach (var pose in poses) {
                            var instance = GameObject.Instantiate(Prefab, pose.position, pose.rotation);
                            instance.SetActive(true);
                            var network = instance.GetComponent<NetworkObject>();
                            var registered = false;
                            try {
                                network.Spawn(true);
                                var plan = SafeRewardPlan.Create(levelSeed, network.NetworkObjectId, Settings.MinGold.Value, Settings.MaxGold.Value,
                                    Settings.RewardCountWeights.Value, Settings.RewardLinkedQte.Value, Settings.ExtraQteSteps.Value, Settings.Steps.Value);
                                // registered tells the catch block that a plan was stored and must
                                // be removed again.
                                rewardPlans.Add(network.NetworkObjectId, plan); registered = true;
                                if (!SafeNetworking.RegisterHostSafe(network.NetworkObjectId, plan.RequiredSteps))
                                    throw new InvalidOperationException("The safe could not register its fixed reward/QTE plan.");
                                safes.Add(network);
                                Log.LogInfo($"Safe spawned #{network.NetworkObjectId} at {pose.position}.");
                            } catch {
                                // Retires a safe that spawned but failed registration. The rethrow
                                // stops the remaining poses of this attempt, while safes already
                                // placed in it stay.
                                if (network != null) { if (registered) rewardPlans.Remove(network.NetworkObjectId); safes.Remove(network); SafeView.RetireObject(network); }
                                else UnityEngine.Object.Destroy(instance);
                                throw;
                            }
                            // Outside the spawn try block, so a failed test decoder never retires
                            // its safe.
                            SpawnTestDecoder(instance.transform);
                        }
                    } catch (Exception e) { Log.LogError("Safe placement failed: " + e); }
                    // With no safe placed, pendingLevel stays true while attempts are below three.
                    // Update then retries after two seconds. The third empty attempt ends
                    // placement for the level.
                    activeLevel = safes.Count > 0;
                    pendingLevel = !activeLevel && placementAttempts < MaximumPlacementAttempts;
                    if (!activeLevel && !pendingLevel) Log.LogError("Guaranteed safe generation failed after three bounded attempts. See preceding placement/spawn diagnostics; no wall/door overlap was forced.");
                    else if (pendingLevel) Log.LogWarning($"Safe placement attempt {placementAttempts} produced no safe; retrying after two seconds without rerolling the round.");
                }
            }
            // Returning to the ship removes all safes and drops any undelivered rewards.
            if (activeLevel && start != null && start.inShipPhase) {
                activeLevel = false; rewardDue.Clear(); rewardPlans.Clear(); decoderDrops.Clear();
                DespawnSafes(); opened.Clear(); SafeNetworking.ResetLevel();
            }
            // Iterates over a copy because due entries are removed inside the loop.
            foreach (var entry in new List<KeyValuePair<ulong, float>>(rewardDue)) {
                if (Time.time < entry.Value) continue;
                rewardDue.Remove(entry.Key);
                SafeRewardPlan deliveryPlan;
                // Without a plan the entry is dropped, and no new reward is rolled.
                if (!rewardPlans.TryGetValue(entry.Key, out deliveryPlan)) { Log.LogError("Safe reward plan is missing; refusing to reroll rewards."); continue; }
                rewardPlans.Remove(entry.Key);
                bool dropDecoder = decoderDrops.Remove(entry.Key);
                SafeView view;
                // The plan and decoder flag are already removed. Delivery in the ship phase or for
                // a vanished view loses that reward rather than retrying it.
                if (start != null && !start.inShipPhase && SafeView.Find(entry.Key, out view)) {
                    try { GoldRewards.Spawn(view.transform, Settings, deliveryPlan); } catch (Exception e) { Log.LogError("Safe gold delivery failed without reroll: " + e); }
                    if (dropDecoder) {
                        try { DecoderItems.Spawn(view.transform, false); } catch (Exception e) { Log.LogError("Safe decoder delivery failed without retry: " + e); }
                    }
                }
            }
        }

        /// <summary>
        /// Only the host acts. A repeated open of the same id is ignored, and an id without a
        /// stored plan gets no reward.
        /// </summary>
        internal void HandleOpened(ulong id) {
            if (!IsHost || opened.Contains(id)) return;
            if (!rewardPlans.ContainsKey(id)) { Log.LogError("An opened safe has no reserved reward plan; no replacement roll is permitted."); return; }
            opened.Add(id);
            if (SafeDecoderDrop.Roll(levelSeed, id, Settings.DecoderChance.Value)) decoderDrops.Add(id);
            // Delivery waits one second of scaled game time. Update compares it against Time.time.
            rewardDue[id] = Time.time + 1f;
        }

        /// <summary>
        /// Puts one decoder beside each new safe when the test setting is on. Its failure is logged
        /// and does not affect the safe.
        /// </summary>
        static void SpawnTestDecoder(Transform safe) {
            if (!IsHost || !Settings.TestSpawnDecoderBesideSafe.Value) return;
            try { DecoderItems.Spawn(safe, true); Log.LogInfo("Decoder test mode: attempted one guaranteed decoder in front of the safe."); }
            catch (Exception e) { Log.LogError("Test decoder spawn failed; safe kept intact: " + e); }
        }
        /// <summary>
        /// The list is copied and emptied before retiring, so it stays empty even if RetireObject
        /// throws partway.
        /// </summary>
        static void DespawnSafes() {
            var items = safes.ToArray(); safes.Clear();
            foreach (var item in items) SafeView.RetireObject(item);
        }
        internal static void ShutdownWorld() { ClearWorld(null); }
        /// <summary>
        /// Resets every level and placement field. previousManager tells SafeView which ended
        /// session's objects to retire; null is passed on full shutdown.
        /// </summary>
        static void ClearWorld(NetworkManager previousManager) {
            rewardDue.Clear(); rewardPlans.Clear(); decoderDrops.Clear(); DecoderItems.ClearWorld();
            DespawnSafes(); SafeView.RetireWorldObjects(previousManager);
            opened.Clear(); pendingLevel = activeLevel = false; placementAttempts = requestedSafeCount = 0; nextPlacementAttempt = 0;
        }
        /// <summary>
        /// Tracks the active NetworkManager and ends the stored session when the manager changes,
        /// stops listening or switches between server and client. Callbacks are attached once for
        /// each new manager.
        /// </summary>
        internal static bool ObserveSession() {
            SafeView.FlushRetirements();
            var manager = NetworkManager.Singleton;
            var active = manager != null && manager.IsListening && !manager.ShutdownInProgress && (manager.IsServer || manager.IsConnectedClient);
            // ReferenceEquals compares the real reference, bypassing Unity's null check on
            // destroyed objects, so a destroyed previous manager still gets its session ended.
            if (!ReferenceEquals(sessionManager, null) && (!ReferenceEquals(sessionManager, manager) || !active || sessionWasServer != manager.IsServer))
                EndSession(sessionManager);
            if (!active) return false;
            if (ReferenceEquals(sessionManager, manager)) return true;
            sessionManager = manager; sessionWasServer = manager.IsServer;
            var captured = manager;
            sessionDisconnected = client => {
                if (!ReferenceEquals(sessionManager, captured)) return;
                // Ends the session when the local client disconnects, or when a client sees the
                // server's id disconnect.
                if (client == captured.LocalClientId || (!captured.IsServer && client == NetworkManager.ServerClientId)) EndSession(captured);
            };
            sessionStopped = _ => { if (ReferenceEquals(sessionManager, captured)) EndSession(captured); };
            manager.OnClientDisconnectCallback += sessionDisconnected;
            manager.OnServerStopped += sessionStopped;
            manager.OnClientStopped += sessionStopped;
            return true;
        }
        /// <summary>
        /// Reached from the Shutdown prefix, so callbacks are removed and the world is cleared
        /// while the manager can still despawn objects.
        /// </summary>
        internal static void BeforeNetworkShutdown(NetworkManager source) { if (ReferenceEquals(sessionManager, source)) EndSession(source); }
        /// <summary>
        /// The reference guard makes repeated calls from the disconnect, stop and shutdown paths
        /// run only once per session.
        /// </summary>
        static void EndSession(NetworkManager previousManager) {
            if (!ReferenceEquals(sessionManager, previousManager)) return;
            sessionManager = null;
            if (previousManager != null) {
                if (sessionDisconnected != null) previousManager.OnClientDisconnectCallback -= sessionDisconnected;
                if (sessionStopped != null) { previousManager.OnServerStopped -= sessionStopped; previousManager.OnClientStopped -= sessionStopped; }
            }
            sessionDisconnected = null; sessionStopped = null;
            ClearWorld(previousManager); SafeNetworking.Shutdown();
            Log?.LogInfo("Safe session ended; world objects, views and pending rewards cleared.");
        }
        /// <summary>
        /// A stale runtime being destroyed cannot clear a newer Instance. Resetting reportedUpdate
        /// lets the replacement log that its update is active.
        /// </summary>
        void OnDestroy() { if (Instance != this) return; Instance = null; reportedUpdate = false; }
    }

    /// <summary>
    /// Prefix runs before NetworkManager.Shutdown for any manager; BeforeNetworkShutdown ignores
    /// managers other than the tracked one.
    /// </summary>
    [HarmonyPatch(typeof(NetworkManager), "Shutdown")]
    static class SafeSessionShutdownPatch {
        static void Prefix(NetworkManager __instance) { SafeRuntime.BeforeNetworkShutdown(__instance); }
    }
}
