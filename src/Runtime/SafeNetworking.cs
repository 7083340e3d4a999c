/*
 * Keeps safe state in step between a host that owns a SafeAuthority and its connected clients,
 * using three named custom messages. It also relays per-object reward values and a running
 * statistics total. Public requests become commands that the host runs in Execute, either directly
 * or after receiving them through CommandName; each change then goes out through Publish as a
 * state event to every handshaken peer. A client sends a hello nonce every two seconds until the
 * host acknowledges it, and the host's Tick then sends the ack followed by a full resync. Every
 * message carries the client's hello nonce, the host session nonce and the level epoch, so replies
 * from an old session or level are rejected. All state is static and bound to one NetworkManager:
 * EnsureBound binds or rebinds it, and Shutdown clears it and advances a generation counter that
 * makes old handlers inert.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using IndustrialGoldSafe.Core;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace IndustrialGoldSafe.Runtime
{
    /// <summary>
    /// All state is static, so only one binding exists per process. Most public entry points run
    /// inside Guard, so their failures are logged instead of reaching the caller.
    /// </summary>
    public static class SafeNetworking
    {
        /// <summary>
        /// Raised only from Publish, which runs on the host, with the safe id when a change moves a
        /// safe into Open from another mode. Each subscriber is invoked separately, so one throwing
        /// subscriber does not stop the rest.
        /// </summary>
        public static event Action<ulong> OnOpened;
        /// <summary>
        /// Raised from FlushRewards with an object id and a value, at most once per spawned
        /// instance of that object, on host and clients alike.
        /// </summary>
        public static event Action<ulong, int> OnRewardValue;
        /// <summary>
        /// Receives the growth of the statistics total in int-sized chunks, and only while
        /// initialStatisticsReady holds, so the deltas raised add up to statisticsTotal.
        /// </summary>
        public static event Action<int> OnStatisticsDelta;

        /// <summary>
        /// Every receive handler rejects a payload whose first byte differs from Protocol.
        /// </summary>
        private const string HelloName = "Evrovia.IndustrialGoldSafe.Hello.4";
        private const string CommandName = "Evrovia.IndustrialGoldSafe.Command.4";
        private const string EventName = "Evrovia.IndustrialGoldSafe.Event.4";
        private const byte Protocol = 4;
        /// <summary>
        /// Cap on the statistics total, enforced both when the host adds to it and when a client
        /// accepts a total from the host.
        /// </summary>
        private const long MaximumStatisticsTotal = 8796093018112L;
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("IndustrialGoldSafe.Network");
        /// <summary>
        /// Replaced by a validated copy in Initialize. It is handed to each new SafeAuthority in
        /// EnsureBound and read by Eligible on every call.
        /// </summary>
        private static SafeNetworkOptions options = new();
        /// <summary>
        /// Maps each log key to the realtime until which AllowsLog suppresses that key again.
        /// </summary>
        private static readonly Dictionary<string, float> loggedOnce = new();
        /// <summary>
        /// Host side: maps each client id to the hello nonce that client last sent. Only clients
        /// listed here receive events, and Header echoes this nonce back to them.
        /// </summary>
        private static readonly Dictionary<ulong, ulong> peers = new();
        /// <summary>
        /// Host side: clients owed an ack and a full resync on the next Tick. A failed send
        /// anywhere puts the client back here.
        /// </summary>
        private static readonly HashSet<ulong> pendingHello = new();
        /// <summary>
        /// Host side: per client, the earliest server time at which another start command is
        /// accepted.
        /// </summary>
        private static readonly Dictionary<ulong, double> nextStart = new();
        /// <summary>
        /// On the host this holds the copies stored by Publish. On a client it holds the latest
        /// valid state received for each safe, which TryGetState serves.
        /// </summary>
        private static readonly Dictionary<ulong, SafeSnapshot> states = new();
        /// <summary>
        /// Host-recorded reward values, paired with the NetworkObject instance each was recorded
        /// for. PruneRewards drops a pair once that id maps to a different instance or to none.
        /// </summary>
        private static readonly Dictionary<ulong, int> rewards = new();
        private static readonly Dictionary<ulong, NetworkObject> rewardObjects = new();
        /// <summary>
        /// Rewards waiting for FlushRewards. Each entry holds the instance seen when it was queued
        /// (null if the object was not yet spawned) and an expiry 15 seconds ahead on
        /// realtimeSinceStartup.
        /// </summary>
        private static readonly Dictionary<ulong, int> pendingRewards = new();
        private static readonly Dictionary<ulong, NetworkObject> pendingObjects = new();
        private static readonly Dictionary<ulong, float> pendingExpires = new();
        /// <summary>
        /// Ids whose reward has already been raised locally, tied to the instance, so a repeat
        /// reward for the same instance is ignored.
        /// </summary>
        private static readonly Dictionary<ulong, NetworkObject> appliedRewards = new();
        /// <summary>
        /// Host side: instances already counted into statisticsTotal, so a second report for the
        /// same spawned object adds nothing.
        /// </summary>
        private static readonly Dictionary<ulong, NetworkObject> statisticsRecorded = new();
        /// <summary>
        /// These are the optional callbacks from Initialize. Tick's resync reads current reward
        /// values through the first, and falls back to ReadLiveReward when it is null. Execute uses
        /// mountDecoder for decoder claims, and MeasureRoundTrip wraps the round-trip reader.
        /// </summary>
        private static Func<ulong, int?> currentRewardValue;
        private static Func<ulong, ulong, ulong, bool> mountDecoder;
        private static Func<ulong, double> roundTripSeconds;
        /// <summary>
        /// Set while mountDecoder runs, so any Execute reached during that callback returns without
        /// acting.
        /// </summary>
        private static bool claimingDecoder;
        private static NetworkManager manager;
        private static CustomMessagingManager messages;
        private static SafeAuthority authority;
        /// <summary>
        /// Advanced by Shutdown. Handlers built in EnsureBound capture the current value and ignore
        /// traffic once it changes.
        /// </summary>
        private static ulong generation;
        /// <summary>
        /// A zero in serverNonce or levelNonce means a client has not yet learned the host's
        /// session or level. The host sets both when binding and advances levelNonce in ResetLevel.
        /// </summary>
        private static ulong localNonce;
        private static ulong serverNonce;
        private static ulong levelNonce;
        /// <summary>
        /// Client only. It becomes true once an ack echoing localNonce is accepted, and commands,
        /// non-ack events and statistics flushes wait for it.
        /// </summary>
        private static bool acknowledged;
        private static float nextHello;
        private static float nextWarning;
        /// <summary>
        /// statisticsTotal is the total known so far, and statisticsApplied is the part already
        /// raised through OnStatisticsDelta.
        /// </summary>
        private static long statisticsTotal;
        private static long statisticsApplied;
        private static bool initialStatisticsReady;
        /// <summary>
        /// The exact delegate instances are kept so Shutdown can unsubscribe them from the manager
        /// they were added to.
        /// </summary>
        private static Action<ulong> disconnect;
        private static Action<bool> stopped;

        public static void Initialize(
            SafeNetworkOptions settings,
            Func<ulong, int?> readCurrentRewardValue = null,
            Func<ulong, ulong, ulong, bool> validateAndMountDecoder = null,
            Func<ulong, double> readRoundTripSeconds = null)
        {
            // A null argument throws straight to the caller, because Initialize is not wrapped in
            // Guard.
            options = (settings ?? throw new ArgumentNullException(nameof(settings))).ValidatedCopy();
            currentRewardValue = readCurrentRewardValue;
            mountDecoder = validateAndMountDecoder;
            roundTripSeconds = readRoundTripSeconds;
        }

        /// <summary>
        /// Clients answer from the last state ReceiveEvent accepted, so the result may lag the
        /// host. False means no state for that id has arrived since the last rebind or level
        /// change.
        /// </summary>
        public static bool TryGetState(ulong id, out SafeSnapshot state)
        {
            // On the host, the authority is the source of truth rather than the states cache.
            if (authority != null && manager != null && manager.IsServer)
            {
                return authority.TryGetState(id, out state);
            }
            if (states.TryGetValue(id, out var presentation))
            {
                state = presentation.Copy();
                return true;
            }
            state = null;
            return false;
        }

        /// <summary>
        /// Host only. Returns false when not bound, not the host, the object is not spawned, or the
        /// authority refuses the id. Publish runs with mayOpen false, so registering a safe never
        /// raises OnOpened.
        /// </summary>
        public static bool RegisterHostSafe(ulong id, int requiredSteps = 0)
        {
            bool registered = false;
            Guard(() =>
            {
                if (!EnsureBound() || !manager.IsServer || !ObjectExists(id))
                {
                    return;
                }
                if (!authority.Register(id, requiredSteps))
                {
                    return;
                }
                registered = true;
                Publish(id, false);
            });
            return registered;
        }

        /// <summary>
        /// Host only. Advances the level epoch, clears per-level caches and re-queues every
        /// handshaken client. For example, levelNonce 3 becomes 4: clients accept the level-4 ack
        /// as newer and drop their cached states, and commands still stamped 3 are rejected as
        /// command-level.
        /// </summary>
        public static void ResetLevel()
        {
            Guard(() =>
            {
                if (!EnsureBound() || !manager.IsServer)
                {
                    return;
                }
                // Zero is reserved for an unknown epoch, so the counter stops instead of wrapping;
                // Guard logs the exception and nothing else changes.
                if (levelNonce == ulong.MaxValue)
                {
                    throw new InvalidOperationException("Level epochs exhausted.");
                }
                authority.Reset(levelNonce = checked(levelNonce + 1UL));
                states.Clear();
                nextStart.Clear();
                statisticsRecorded.Clear();
                statisticsTotal = statisticsApplied = 0L;
                initialStatisticsReady = false;
                PruneRewards();
                // Each client is handled on its own, so one failed ack does not stop the others.
                // The client stays in pendingHello, and Tick retries it with the full resync.
                foreach (ulong client in new List<ulong>(peers.Keys))
                {
                    pendingHello.Add(client);
                    try
                    {
                        SendAck(client);
                    }
                    catch (Exception exception)
                    {
                        Warn(exception);
                    }
                }
            });
        }

        /// <summary>
        /// Request puts state.Revision in the step field for kind 0. Execute accepts the start only
        /// if that still equals the safe's revision, so a start built from stale state does
        /// nothing.
        /// </summary>
        public static void RequestStart(ulong id)
        {
            Request(0, id);
        }

        /// <summary>
        /// Sends a hit with the current attempt and step, stamped with the current server time as
        /// the input time.
        /// </summary>
        public static void RequestHit(ulong id) => Request(1, id);

        /// <summary>
        /// Checks locally that this client is the operator and that the attempt and step still
        /// match before sending. The authority judges the timing of inputTime.
        /// </summary>
        public static void RequestHit(ulong id, ulong attempt, int step, double inputTime)
        {
            Guard(() =>
            {
                if (!EnsureBound() || (!manager.IsServer && !acknowledged)
                    || !QteMath.IsFinite(inputTime))
                {
                    return;
                }
                if (!TryGetState(id, out SafeSnapshot state)
                    || state.Mode != SafeMode.Active
                    || state.OperatorClientId != manager.LocalClientId
                    || state.AttemptToken != attempt
                    || state.Step != step)
                {
                    return;
                }
                SendRequest(1, id, attempt, step, inputTime);
            });
        }

        /// <summary>
        /// Sends a cancel carrying the current attempt token and step, which the authority checks
        /// against the safe.
        /// </summary>
        public static void Cancel(ulong id) => Request(2, id);

        /// <summary>
        /// Allowed only while the safe is Locked or Jammed. The decoder id travels in the attempt
        /// field and the revision in the step field. ulong.MaxValue is refused because state
        /// snapshots use it to mean that no decoder is present.
        /// </summary>
        public static void RequestDecoder(ulong id, ulong decoderObjectId)
        {
            Guard(() =>
            {
                if (!EnsureBound() || (!manager.IsServer && !acknowledged)
                    || decoderObjectId == ulong.MaxValue)
                {
                    return;
                }
                if (!TryGetState(id, out SafeSnapshot state)
                    || (state.Mode != SafeMode.Locked && state.Mode != SafeMode.Jammed))
                {
                    return;
                }
                SendRequest(3, id, decoderObjectId,
                    state.Revision, manager.ServerTime.Time);
            });
        }

        /// <summary>
        /// Host only, and only once the decoder object is no longer spawned locally; otherwise it
        /// returns false without asking the authority.
        /// </summary>
        public static bool ReleaseConsumedDecoder(ulong decoderObjectId)
        {
            bool released = false;
            Guard(() =>
            {
                if (!EnsureBound() || !manager.IsServer || CurrentObject(decoderObjectId) != null)
                {
                    return;
                }
                released = authority.ReleaseConsumedDecoder(decoderObjectId);
            });
            return released;
        }

        /// <summary>
        /// Stops delta delivery and restarts the applied count. A client also takes a new nonce and
        /// drops its ack, so the next Tick sends a hello straight away. Replies addressed to the
        /// old nonce then fail event-nonce until the fresh ack arrives.
        /// </summary>
        public static void ResetInitialStatisticsReady()
        {
            Guard(() =>
            {
                if (!EnsureBound())
                {
                    return;
                }
                initialStatisticsReady = false;
                statisticsApplied = 0L;
                if (!manager.IsServer)
                {
                    localNonce = NewNonce();
                    acknowledged = false;
                    nextHello = 0f;
                }
            });
        }

        /// <summary>
        /// Resetting statisticsApplied makes FlushStatistics replay the whole current total, so
        /// with a total of 500 each subscriber gets one delta of 500. The host then pushes the
        /// total to clients.
        /// </summary>
        public static void MarkInitialStatisticsReady()
        {
            Guard(() =>
            {
                if (!EnsureBound())
                {
                    return;
                }
                initialStatisticsReady = true;
                statisticsApplied = 0L;
                FlushStatistics();
                if (manager.IsServer)
                {
                    BroadcastStatistics();
                }
            });
        }

        /// <summary>
        /// Host only. Negative values, unspawned objects and repeat reports for the same instance
        /// are ignored. Before MarkInitialStatisticsReady, the total grows silently and is
        /// delivered later as one delta.
        /// </summary>
        public static void RecordStatisticsAdded(ulong objectId, int value)
        {
            Guard(() =>
            {
                if (!EnsureBound() || !manager.IsServer || value < 0 || !ObjectExists(objectId))
                {
                    return;
                }
                NetworkObject current = CurrentObject(objectId);
                if (statisticsRecorded.TryGetValue(objectId, out NetworkObject owner)
                    && ReferenceEquals(owner, current))
                {
                    return;
                }
                // Overflow or going past the cap throws before any state is written, so Guard logs
                // the error and the total stays as it was.
                long nextTotal = checked(statisticsTotal + value);
                if (nextTotal > MaximumStatisticsTotal)
                {
                    throw new InvalidOperationException("Safe reward statistics exceed the protocol limit.");
                }
                statisticsRecorded[objectId] = current;
                statisticsTotal = nextTotal;
                FlushStatistics();
                if (initialStatisticsReady)
                {
                    BroadcastStatistics();
                }
            });
        }

        /// <summary>
        /// Shared by start, hit and cancel. A client must be acknowledged first so the nonces it
        /// sends are valid, and an unknown safe id sends nothing.
        /// </summary>
        private static void Request(byte kind, ulong id)
        {
            Guard(() =>
            {
                if (!EnsureBound() || (!manager.IsServer && !acknowledged))
                {
                    return;
                }
                ulong attempt = 0UL;
                int step = 0;
                if (TryGetState(id, out SafeSnapshot state))
                {
                    attempt = state.AttemptToken;
                    step = kind == 0 ? state.Revision : state.Step;
                }
                else
                {
                    return;
                }
                SendRequest(kind, id, attempt, step, manager.ServerTime.Time);
            });
        }

        /// <summary>
        /// The host runs the command directly under its own client id. A client writes 54 bytes:
        /// protocol and kind bytes, five ulongs, an int step and a double time. This order must
        /// match ReceiveCommand.
        /// </summary>
        private static void SendRequest(byte kind, ulong id, ulong attempt, int step,
            double inputTime)
        {
            if (manager.IsServer)
            {
                Execute(kind, manager.LocalClientId, id, attempt, step, inputTime);
                return;
            }
            using var writer = new FastBufferWriter(64, Allocator.Temp);
            writer.WriteValueSafe(Protocol);
            writer.WriteValueSafe(kind);
            writer.WriteValueSafe(localNonce);
            writer.WriteValueSafe(serverNonce);
            writer.WriteValueSafe(levelNonce);
            writer.WriteValueSafe(id);
            writer.WriteValueSafe(attempt);
            writer.WriteValueSafe(step);
            writer.WriteValueSafe(inputTime);
            messages.SendNamedMessage(CommandName, NetworkManager.ServerClientId, writer,
                NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Host only. The first value recorded for a spawned instance wins. It is raised locally
        /// through the pending queue and sent to each handshaken client, and a failed send
        /// re-queues that client for resync.
        /// </summary>
        public static void RecordReward(ulong id, int value)
        {
            Guard(() =>
            {
                if (!EnsureBound() || !manager.IsServer || value < 0 || !ObjectExists(id))
                {
                    return;
                }
                // Pruning first frees an id whose object has been replaced, so the new instance
                // can be recorded.
                PruneRewards();
                if (rewards.ContainsKey(id))
                {
                    return;
                }
                rewards.Add(id, value);
                rewardObjects[id] = CurrentObject(id);
                QueueReward(id, value);
                FlushRewards();
                foreach (ulong client in new List<ulong>(peers.Keys))
                {
                    try
                    {
                        SendReward(client, id, value);
                    }
                    catch (Exception exception)
                    {
                        pendingHello.Add(client);
                        Warn(exception);
                    }
                }
            });
        }

        /// <summary>
        /// Must be called regularly. On the host it advances each safe's timers, publishes changes
        /// and resyncs queued clients. On a client it resends the hello until acknowledged. Both
        /// sides then flush queued rewards and statistics.
        /// </summary>
        public static void Tick() => Guard(() =>
        {
            if (!EnsureBound())
            {
                return;
            }
            PruneRewards();
            if (manager.IsServer)
            {
                double now = manager.ServerTime.Time;
                foreach (SafeSnapshot state in authority.Snapshot())
                {
                    // Set before each authority.Tick, so the authority sees the round-trip time of
                    // that safe's own operator.
                    authority.RoundTripSeconds = MeasureRoundTrip(state.OperatorClientId);
                    if (authority.Tick(state.SafeId, now, Eligible(state.OperatorClientId, state.SafeId)))
                    {
                        // Mode comes from the snapshot taken before the tick, so OnOpened fires
                        // only on a move into Open.
                        Publish(state.SafeId, state.Mode != SafeMode.Open);
                    }
                }
                // The ack goes first so the client adopts the nonces before states, rewards and
                // statistics arrive; ReliableSequenced keeps that order. The client leaves
                // pendingHello only after every send succeeds, so an exception leaves it for the
                // next Tick.
                foreach (ulong client in new List<ulong>(pendingHello))
                {
                    if (!Connected(client) || !peers.ContainsKey(client))
                    {
                        pendingHello.Remove(client);
                        continue;
                    }
                    try
                    {
                        SendAck(client);
                        foreach (SafeSnapshot state in authority.Snapshot())
                        {
                            SendState(client, state);
                        }
                        foreach (KeyValuePair<ulong, int> reward in new List<KeyValuePair<ulong, int>>(rewards))
                        {
                            if (!ObjectExists(reward.Key))
                            {
                                continue;
                            }
                            // The resync sends the object's current value, not the stored one, and
                            // skips null or negative readings.
                            int? value = currentRewardValue != null
                                ? currentRewardValue(reward.Key)
                                : ReadLiveReward(reward.Key);
                            if (value.HasValue && value.Value >= 0)
                            {
                                SendReward(client, reward.Key, value.Value);
                            }
                        }
                        if (initialStatisticsReady)
                        {
                            SendStatistics(client);
                        }
                        pendingHello.Remove(client);
                    }
                    catch (Exception exception)
                    {
                        Warn(exception);
                    }
                }
            }
            else if (!acknowledged && Time.realtimeSinceStartup >= nextHello)
            {
                // Hello is 9 bytes, a protocol byte and the local nonce, and it repeats every 2
                // seconds until an ack is accepted.
                nextHello = Time.realtimeSinceStartup + 2f;
                using var writer = new FastBufferWriter(9, Allocator.Temp);
                writer.WriteValueSafe(Protocol);
                writer.WriteValueSafe(localNonce);
                messages.SendNamedMessage(HelloName, NetworkManager.ServerClientId, writer,
                    NetworkDelivery.ReliableSequenced);
            }
            // Flushing every frame delivers rewards whose objects spawn later and statistics
            // queued before the gate opened.
            FlushRewards();
            FlushStatistics();
        });

        /// <summary>
        /// Returns false and tears down when no manager is usable: none, not listening, neither
        /// host nor connected client, or no messaging manager. Rebinds when the manager or its
        /// messaging manager has changed, and otherwise returns true with no work.
        /// </summary>
        private static bool EnsureBound()
        {
            NetworkManager current = NetworkManager.Singleton;
            if (current == null || !current.IsListening
                || (!current.IsServer && !current.IsConnectedClient)
                || current.CustomMessagingManager == null)
            {
                if (manager != null)
                {
                    Shutdown();
                }
                return false;
            }
            if (ReferenceEquals(current, manager) && ReferenceEquals(messages, current.CustomMessagingManager))
            {
                return true;
            }

            Shutdown();
            manager = current;
            messages = current.CustomMessagingManager;
            localNonce = NewNonce();
            // The host makes its own nonzero session nonce and starts at level 1. A client starts
            // at zero for both and learns them from the first ack.
            serverNonce = current.IsServer ? NewNonce() : 0UL;
            levelNonce = current.IsServer ? 1UL : 0UL;
            authority = current.IsServer
                ? new SafeAuthority(options, levelNonce, (int)serverNonce) : null;
            if (authority != null)
            {
                authority.InputTimestampRejected += OnInputTimestampRejected;
            }
            // Every handler and callback below checks this captured generation, so after Shutdown
            // or a rebind, late messages for the old binding are ignored.
            ulong captured = generation;
            try
            {
                messages.RegisterNamedMessageHandler(HelloName, (sender, reader) =>
                {
                    if (IsCurrent(current, captured))
                    {
                        Guard(() => ReceiveHello(sender, reader));
                    }
                });
                messages.RegisterNamedMessageHandler(CommandName, (sender, reader) =>
                {
                    if (IsCurrent(current, captured))
                    {
                        Guard(() => ReceiveCommand(sender, reader));
                    }
                });
                messages.RegisterNamedMessageHandler(EventName, (sender, reader) =>
                {
                    if (IsCurrent(current, captured))
                    {
                        Guard(() => ReceiveEvent(sender, reader));
                    }
                });
                // Forgets per-client host state for the departing id. The binding shuts down when
                // the local client leaves, or on a client when the server connection goes.
                disconnect = id =>
                {
                    if (!IsCurrent(current, captured))
                    {
                        return;
                    }
                    peers.Remove(id);
                    pendingHello.Remove(id);
                    nextStart.Remove(id);
                    if (id == current.LocalClientId || (!current.IsServer && id == NetworkManager.ServerClientId))
                    {
                        Shutdown();
                    }
                };
                stopped = _ =>
                {
                    if (ReferenceEquals(manager, current) && generation == captured)
                    {
                        Shutdown();
                    }
                };
                current.OnClientDisconnectCallback += disconnect;
                current.OnServerStopped += stopped;
                current.OnClientStopped += stopped;
                Log.LogInfo("Safe messaging bound; authority=" + current.IsServer);
            }
            catch
            {
                Shutdown();
                throw;
            }
            return true;
        }

        /// <summary>
        /// Advancing generation first makes any callback still in flight see a mismatch. Afterwards
        /// every cache, nonce and gate is back to its unbound value, while the options and
        /// callbacks from Initialize are kept.
        /// </summary>
        public static void Shutdown()
        {
            unchecked { generation++; }
            if (messages != null)
            {
                foreach (string name in new[] { HelloName, CommandName, EventName })
                {
                    try { messages.UnregisterNamedMessageHandler(name); }
                    catch (Exception exception) { Warn(exception); }
                }
            }
            if (manager != null)
            {
                if (disconnect != null) manager.OnClientDisconnectCallback -= disconnect;
                if (stopped != null)
                {
                    manager.OnServerStopped -= stopped;
                    manager.OnClientStopped -= stopped;
                }
            }
            if (authority != null)
            {
                authority.InputTimestampRejected -= OnInputTimestampRejected;
            }
            manager = null;
            messages = null;
            authority = null;
            disconnect = null;
            stopped = null;
            loggedOnce.Clear();
            peers.Clear();
            pendingHello.Clear();
            nextStart.Clear();
            states.Clear();
            rewards.Clear();
            rewardObjects.Clear();
            pendingRewards.Clear();
            pendingObjects.Clear();
            pendingExpires.Clear();
            appliedRewards.Clear();
            statisticsRecorded.Clear();
            statisticsTotal = statisticsApplied = 0L;
            initialStatisticsReady = false;
            levelNonce = serverNonce = localNonce = 0UL;
            acknowledged = false;
            nextHello = 0f;
        }

        /// <summary>
        /// A message is handled only while its manager is still bound, the binding has not been
        /// renewed and the manager is still listening.
        /// </summary>
        private static bool IsCurrent(NetworkManager source, ulong captured)
            => ReferenceEquals(manager, source) && generation == captured && source.IsListening;

        /// <summary>
        /// Takes 64 bits from a new Guid. Zero becomes 1 because zero marks a missing nonce: hellos
        /// with 0 are rejected, and so are events whose session or level is 0.
        /// </summary>
        private static ulong NewNonce()
        {
            ulong value = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
            return value == 0UL ? 1UL : value;
        }

        private static bool Connected(ulong id)
        {
            if (manager == null)
            {
                return false;
            }
            foreach (ulong connected in manager.ConnectedClientsIds)
            {
                if (connected == id) return true;
            }
            return false;
        }

        private static bool ObjectExists(ulong id)
        {
            // True only when the id is in the spawn table and that instance reports itself
            // spawned.
            return manager != null && manager.SpawnManager != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject instance)
                && instance != null && instance.IsSpawned;
        }

        private static NetworkObject CurrentObject(ulong id)
        {
            // The instance returned is used for identity checks: if an id is respawned, the new
            // instance is not ReferenceEquals to the one stored earlier.
            return ObjectExists(id) ? manager.SpawnManager.SpawnedObjects[id] : null;
        }

        /// <summary>
        /// The client needs a controlled, living player inside the factory within
        /// InteractionDistance of the safe. Squared distances are compared, so with
        /// InteractionDistance 2 a player 2.5 units away gives 6.25 &gt; 4 and is refused. The
        /// first matching player decides.
        /// </summary>
        private static bool Eligible(ulong client, ulong id)
        {
            if (!Connected(client) || !ObjectExists(id) || StartOfRound.Instance == null
                || StartOfRound.Instance.allPlayerScripts == null)
            {
                return false;
            }
            NetworkObject instance = manager.SpawnManager.SpawnedObjects[id];
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player.actualClientId != client || !player.isPlayerControlled
                    || player.isPlayerDead || !player.isInsideFactory)
                {
                    continue;
                }
                return (player.transform.position - instance.transform.position).sqrMagnitude
                    <= options.InteractionDistance * options.InteractionDistance;
            }
            return false;
        }

        private static int? ReadLiveReward(ulong id)
        {
            if (!ObjectExists(id))
            {
                return null;
            }
            // Null when the object has no GrabbableObject, which the resync then skips.
            GrabbableObject item = manager.SpawnManager.SpawnedObjects[id].GetComponent<GrabbableObject>();
            return item == null ? (int?)null : item.scrapValue;
        }

        /// <summary>
        /// Host only. It refuses its own id, unconnected senders, any length but 9, a wrong
        /// protocol and nonce 0. Even a repeated nonce queues a full resync, but only a new nonce
        /// is logged.
        /// </summary>
        private static void ReceiveHello(ulong sender, FastBufferReader reader)
        {
            int received = reader.Length - reader.Position;
            if (!manager.IsServer) { Reject("hello-role", sender, received, 9); return; }
            if (sender == manager.LocalClientId || !Connected(sender)) { Reject("hello-sender", sender, received, 9); return; }
            if (received != 9 || !reader.TryBeginRead(9)) { Reject("hello-length", sender, received, 9); return; }
            reader.ReadValueSafe(out byte protocol);
            reader.ReadValueSafe(out ulong hello);
            if (protocol != Protocol) { Reject("hello-protocol", sender, received, 9); return; }
            if (hello == 0UL) { Reject("hello-nonce", sender, received, 9); return; }
            bool newer = !peers.TryGetValue(sender, out ulong previous) || previous != hello;
            peers[sender] = hello;
            pendingHello.Add(sender);
            if (newer) Log.LogInfo("Safe client handshake accepted; client=" + sender + ".");
        }

        /// <summary>
        /// Host only, and the sender must have sent a hello first. The payload must be exactly 54
        /// bytes; all fields are read, then checked against the sender's hello, the session and the
        /// level before Execute runs.
        /// </summary>
        private static void ReceiveCommand(ulong sender, FastBufferReader reader)
        {
            int received = reader.Length - reader.Position;
            if (!manager.IsServer) { Reject("command-role", sender, received, 54); return; }
            if (!Connected(sender)) { Reject("command-sender", sender, received, 54); return; }
            if (!peers.TryGetValue(sender, out ulong expectedHello)) { Reject("command-handshake", sender, received, 54); return; }
            if (received != 54 || !reader.TryBeginRead(54)) { Reject("command-length", sender, received, 54); return; }
            reader.ReadValueSafe(out byte protocol);
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out ulong hello);
            reader.ReadValueSafe(out ulong expectedServer);
            reader.ReadValueSafe(out ulong expectedLevel);
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out ulong attempt);
            reader.ReadValueSafe(out int step);
            reader.ReadValueSafe(out double inputTime);
            if (protocol != Protocol) { Reject("command-protocol", sender, received, 54); return; }
            if (kind > 3) { Reject("command-kind", sender, received, 54); return; }
            if (hello != expectedHello) { Reject("command-nonce", sender, received, 54); return; }
            if (expectedServer != serverNonce) { Reject("command-session", sender, received, 54); return; }
            if (expectedLevel != levelNonce) { Reject("command-level", sender, received, 54); return; }
            Execute(kind, sender, id, attempt, step, inputTime);
        }

        /// <summary>
        /// The mode, token and revision are read before any change and decide whether the command
        /// is allowed. The same snapshot later decides whether OnOpened may fire.
        /// </summary>
        private static void Execute(byte kind, ulong sender, ulong id, ulong token, int step, double time)
        {
            if (claimingDecoder)
            {
                return;
            }
            if (!authority.TryGetState(id, out SafeSnapshot before))
            {
                return;
            }
            authority.RoundTripSeconds = MeasureRoundTrip(sender);
            double now = manager.ServerTime.Time;
            bool changed = false;
            // For a start, step carries the revision, so only a Locked safe whose revision and
            // attempt token still match can start.
            if (kind == 0)
            {
                if (before.Mode != SafeMode.Locked || token != before.AttemptToken
                    || step != before.Revision)
                {
                    return;
                }
                if (nextStart.TryGetValue(sender, out double earliest) && now < earliest)
                {
                    return;
                }
                // The throttle is set before the authority decides, so even a refused start holds
                // the sender off: a start at 10.00 makes the next one acceptable at 10.25.
                nextStart[sender] = now + 0.25d;
                changed = authority.Start(id, sender, now, Eligible(sender, id));
            }
            else if (kind == 1)
            {
                changed = authority.Hit(id, sender, token, step, time, now, Eligible(sender, id));
            }
            else if (kind == 2)
            {
                changed = authority.Cancel(id, sender, token, step);
            }
            else if (kind == 3)
            {
                // For a decoder claim, token is the decoder object id and step is the revision.
                // Only after the authority agrees does mountDecoder run; if the mount succeeds,
                // the commit must succeed too, or the throw is logged through Guard.
                if (!QteMath.IsFinite(now) || !Eligible(sender, id) || mountDecoder == null
                    || !authority.CanStartDecoder(id, token, step))
                {
                    return;
                }
                claimingDecoder = true;
                try
                {
                    if (!mountDecoder(sender, id, token))
                    {
                        return;
                    }
                    changed = authority.StartDecoder(id, sender, token, step, now);
                    if (!changed)
                    {
                        throw new InvalidOperationException("A validated decoder claim could not commit.");
                    }
                }
                finally
                {
                    claimingDecoder = false;
                }
            }
            if (changed && kind == 0)
            {
                Log.LogInfo("Safe QTE started; client=" + sender + ", safe=" + id + ".");
            }
            if (changed)
            {
                // A safe that was already Open before the command never raises OnOpened again.
                Publish(id, before.Mode != SafeMode.Open);
            }
        }

        /// <summary>
        /// Sends the authority's current state to every handshaken peer. A failed send queues that
        /// peer for resync instead of aborting the loop.
        /// </summary>
        private static void Publish(ulong id, bool mayOpen)
        {
            if (!authority.TryGetState(id, out SafeSnapshot state))
            {
                return;
            }
            states[id] = state;
            foreach (ulong client in new List<ulong>(peers.Keys))
            {
                try { SendState(client, state); }
                catch (Exception exception) { pendingHello.Add(client); Warn(exception); }
            }
            if (mayOpen && state.Mode == SafeMode.Open && OnOpened != null)
            {
                foreach (Action<ulong> subscriber in OnOpened.GetInvocationList())
                {
                    try { subscriber(id); }
                    catch (Exception exception) { Warn(exception); }
                }
            }
        }

        /// <summary>
        /// Writes the 26-byte header: protocol, kind, the peer's own hello nonce, serverNonce and
        /// levelNonce. The peer must be in peers, which every sender checks first.
        /// </summary>
        private static void Header(FastBufferWriter writer, byte kind, ulong peer)
        {
            writer.WriteValueSafe(Protocol);
            writer.WriteValueSafe(kind);
            writer.WriteValueSafe(peers[peer]);
            writer.WriteValueSafe(serverNonce);
            writer.WriteValueSafe(levelNonce);
        }

        /// <summary>
        /// An ack is a kind 0 event made of the header alone.
        /// </summary>
        private static void SendAck(ulong peer)
        {
            if (!Connected(peer) || !peers.ContainsKey(peer)) return;
            using var writer = new FastBufferWriter(26, Allocator.Temp);
            Header(writer, 0, peer);
            messages.SendNamedMessage(EventName, peer, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Writes a kind 1 event: the 26-byte header plus a 145-byte body, 171 bytes in all. The
        /// field order must match ReceiveEvent.
        /// </summary>
        private static void SendState(ulong peer, SafeSnapshot s)
        {
            if (!Connected(peer) || !peers.ContainsKey(peer)) return;
            using var writer = new FastBufferWriter(176, Allocator.Temp);
            Header(writer, 1, peer);
            writer.WriteValueSafe(s.SafeId);
            writer.WriteValueSafe(s.Revision);
            writer.WriteValueSafe((byte)s.Mode);
            writer.WriteValueSafe(s.OperatorClientId);
            writer.WriteValueSafe(s.AttemptToken);
            writer.WriteValueSafe(s.Step);
            writer.WriteValueSafe(s.Failures);
            writer.WriteValueSafe(s.RequiredSteps);
            writer.WriteValueSafe(s.JamChancePerFailure);
            writer.WriteValueSafe(s.StepStartTime);
            writer.WriteValueSafe(s.Deadline);
            writer.WriteValueSafe(s.TargetCenter);
            writer.WriteValueSafe(s.PeriodSeconds);
            writer.WriteValueSafe(s.TargetWidth);
            writer.WriteValueSafe(s.PhaseAtStart);
            writer.WriteValueSafe(s.EdgeToleranceSeconds);
            writer.WriteValueSafe(s.NextPeriodSeconds);
            writer.WriteValueSafe(s.DecoderObjectId);
            writer.WriteValueSafe(s.DecoderInstallerClientId);
            writer.WriteValueSafe(s.DecodeStartedAt);
            writer.WriteValueSafe(s.DecodeDeadline);
            messages.SendNamedMessage(EventName, peer, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Writes a kind 2 event: header, object id and value, 38 bytes in all.
        /// </summary>
        private static void SendReward(ulong peer, ulong id, int value)
        {
            if (!Connected(peer) || !peers.ContainsKey(peer)) return;
            using var writer = new FastBufferWriter(38, Allocator.Temp);
            Header(writer, 2, peer);
            writer.WriteValueSafe(id);
            writer.WriteValueSafe(value);
            messages.SendNamedMessage(EventName, peer, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Writes a kind 3 event: header plus the long total, 34 bytes in all. Nothing is sent
        /// until the host has marked its statistics ready.
        /// </summary>
        private static void SendStatistics(ulong peer)
        {
            if (!initialStatisticsReady || !Connected(peer) || !peers.ContainsKey(peer))
            {
                return;
            }
            using var writer = new FastBufferWriter(34, Allocator.Temp);
            Header(writer, 3, peer);
            writer.WriteValueSafe(statisticsTotal);
            messages.SendNamedMessage(EventName, peer, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void BroadcastStatistics()
        {
            foreach (ulong client in new List<ulong>(peers.Keys))
            {
                try
                {
                    SendStatistics(client);
                }
                catch (Exception exception)
                {
                    pendingHello.Add(client);
                    Warn(exception);
                }
            }
        }

        /// <summary>
        /// Client only, and only from the server. Every event is 26 to 176 bytes and carries this
        /// client's nonce and nonzero epochs, and then the kind decides the rest.
        /// </summary>
        private static void ReceiveEvent(ulong sender, FastBufferReader reader)
        {
            int received = reader.Length - reader.Position;
            if (manager.IsServer) { Reject("event-role", sender, received, 26); return; }
            if (sender != NetworkManager.ServerClientId) { Reject("event-sender", sender, received, 26); return; }
            if (received < 26 || received > 176 || !reader.TryBeginRead(26)) { Reject("event-length", sender, received, 26); return; }
            reader.ReadValueSafe(out byte protocol);
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out ulong hello);
            reader.ReadValueSafe(out ulong server);
            reader.ReadValueSafe(out ulong level);
            if (protocol != Protocol) { Reject("event-protocol", sender, received, 26); return; }
            if (hello != localNonce) { Reject("event-nonce", sender, received, 26); return; }
            if (server == 0UL || level == 0UL) { Reject("event-epoch", sender, received, 26); return; }
            if (kind == 0)
            {
                if (reader.Position != reader.Length) { Reject("event-ack-trailing", sender, received, 26); return; }
                // An ack is accepted when no session is known yet or it names the same session,
                // and its level is not older. && binds tighter than ||, so the two clauses are
                // tested separately.
                if (serverNonce != 0UL && server != serverNonce
                    || levelNonce != 0UL && level < levelNonce)
                {
                    Reject("event-ack-epoch", sender, received, 26);
                    return;
                }
                bool newLink = !acknowledged || level != levelNonce;
                // A new level restarts the statistics count. A first ack or a new level drops
                // cached states and pending rewards before the host's resync arrives.
                if (level != levelNonce)
                {
                    statisticsTotal = statisticsApplied = 0L;
                }
                if (!acknowledged || level != levelNonce)
                {
                    states.Clear();
                    pendingRewards.Clear();
                    pendingObjects.Clear();
                    pendingExpires.Clear();
                    PruneRewards();
                }
                serverNonce = server;
                levelNonce = level;
                acknowledged = true;
                if (newLink) Log.LogInfo("Safe server handshake accepted; level=" + level + ".");
                return;
            }
            // Every event other than an ack needs a prior ack and must name exactly the current
            // session and level.
            if (!acknowledged) { Reject("event-before-ack", sender, received, 26); return; }
            if (server != serverNonce) { Reject("event-session", sender, received, 26); return; }
            if (level != levelNonce) { Reject("event-level", sender, received, 26); return; }
            if (kind > 3) { Reject("event-kind", sender, received, 26); return; }
            // Each kind has one exact length: 171 for state, 38 for reward, 34 for statistics.
            int expectedLength = kind == 1 ? 171 : kind == 2 ? 38 : 34;
            if (kind == 1 && received != expectedLength || kind == 2 && received != expectedLength
                || kind == 3 && received != expectedLength)
            { Reject("event-payload", sender, received, expectedLength); return; }
            if (kind == 1)
            {
                // The level is not in the body, so it is taken from the header.
                var state = new SafeSnapshot { LevelNonce = level };
                reader.ReadValueSafe(out state.SafeId);
                reader.ReadValueSafe(out state.Revision);
                reader.ReadValueSafe(out byte mode);
                state.Mode = (SafeMode)mode;
                reader.ReadValueSafe(out state.OperatorClientId);
                reader.ReadValueSafe(out state.AttemptToken);
                reader.ReadValueSafe(out state.Step);
                reader.ReadValueSafe(out state.Failures);
                reader.ReadValueSafe(out state.RequiredSteps);
                reader.ReadValueSafe(out state.JamChancePerFailure);
                reader.ReadValueSafe(out state.StepStartTime);
                reader.ReadValueSafe(out state.Deadline);
                reader.ReadValueSafe(out state.TargetCenter);
                reader.ReadValueSafe(out state.PeriodSeconds);
                reader.ReadValueSafe(out state.TargetWidth);
                reader.ReadValueSafe(out state.PhaseAtStart);
                reader.ReadValueSafe(out state.EdgeToleranceSeconds);
                reader.ReadValueSafe(out state.NextPeriodSeconds);
                reader.ReadValueSafe(out state.DecoderObjectId);
                reader.ReadValueSafe(out state.DecoderInstallerClientId);
                reader.ReadValueSafe(out state.DecodeStartedAt);
                reader.ReadValueSafe(out state.DecodeDeadline);
                if (reader.Position != reader.Length) { Reject("state-trailing", sender, received, 171); return; }
                if (!Valid(state)) { Reject("state-invalid", sender, received, 171); return; }
                // A safe's revision must strictly increase: with 7 cached, 7 or 5 is rejected and
                // 8 is accepted. The cache is cleared on a level change, so numbering may start
                // again there.
                if (states.TryGetValue(state.SafeId, out SafeSnapshot previous)
                    && state.Revision <= previous.Revision)
                { Reject("state-stale", sender, received, 171); return; }
                states[state.SafeId] = state;
                return;
            }
            if (kind == 2)
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out int value);
                if (reader.Position != reader.Length) { Reject("reward-trailing", sender, received, 38); return; }
                if (value < 0) { Reject("reward-value", sender, received, 38); return; }
                PruneRewards();
                // A reward already raised for the current instance is ignored. Otherwise it waits
                // in the queue until the object spawns and FlushRewards runs.
                if (appliedRewards.ContainsKey(id))
                {
                    return;
                }
                QueueReward(id, value);
                return;
            }
            reader.ReadValueSafe(out long total);
            if (reader.Position != reader.Length) { Reject("statistics-trailing", sender, received, 34); return; }
            // The total may not shrink within a level: with 300 held, 250 is rejected. The ack for
            // a new level has already reset it to zero.
            if (total < 0L || total > MaximumStatisticsTotal || total < statisticsTotal)
            {
                Reject("statistics-value", sender, received, 34);
                return;
            }
            statisticsTotal = total;
            FlushStatistics();
        }

        /// <summary>
        /// Rejects any state outside the ranges the host is expected to send, and non-finite times.
        /// </summary>
        private static bool Valid(SafeSnapshot s)
        {
            if (s.Mode > SafeMode.Decoding) return false;
            if (s.Revision <= 0) return false;
            if (s.RequiredSteps < 1 || s.RequiredSteps > 30) return false;
            if (s.Step < 0 || s.Step > s.RequiredSteps) return false;
            if (s.Failures < 0) return false;
            if (!QteMath.IsFinite(s.JamChancePerFailure) || s.JamChancePerFailure < 0 || s.JamChancePerFailure > 1) return false;
            if (!QteMath.IsFinite(s.StepStartTime) || !QteMath.IsFinite(s.Deadline) || !QteMath.IsFinite(s.TargetCenter)
                || !QteMath.IsFinite(s.PeriodSeconds) || !QteMath.IsFinite(s.TargetWidth)
                || !QteMath.IsFinite(s.PhaseAtStart) || !QteMath.IsFinite(s.EdgeToleranceSeconds)
                || !QteMath.IsFinite(s.NextPeriodSeconds)) return false;
            if (s.TargetCenter < 0 || s.TargetCenter > 1) return false;
            if (s.PeriodSeconds < 0.5d || s.PeriodSeconds > 20d) return false;
            if (s.TargetWidth < 0.05d || s.TargetWidth > 0.8d) return false;
            if (s.PhaseAtStart < 0 || s.PhaseAtStart >= 1) return false;
            if (s.EdgeToleranceSeconds < 0 || s.EdgeToleranceSeconds > 0.1d) return false;
            if (s.NextPeriodSeconds < 0.5d || s.NextPeriodSeconds > 20d) return false;
            if (s.Deadline < s.StepStartTime) return false;
            if (!QteMath.IsFinite(s.DecodeStartedAt) || !QteMath.IsFinite(s.DecodeDeadline)) return false;
            // ulong.MaxValue marks no decoder. Without one there must be no decoding mode, no
            // decode times and no installer. With one, the safe must be Decoding or Open, with an
            // installer and a decode window of 1 to 300 seconds.
            bool hasDecoder = s.DecoderObjectId != ulong.MaxValue;
            bool hasDecoding = s.Mode == SafeMode.Decoding || s.DecodeStartedAt != 0d
                || s.DecodeDeadline != 0d;
            if (!hasDecoder)
            {
                return !hasDecoding && s.DecoderInstallerClientId == ulong.MaxValue;
            }
            return (s.Mode == SafeMode.Decoding || s.Mode == SafeMode.Open)
                && s.DecoderInstallerClientId != ulong.MaxValue
                && s.DecodeDeadline > s.DecodeStartedAt
                && s.DecodeDeadline - s.DecodeStartedAt >= 1d
                && s.DecodeDeadline - s.DecodeStartedAt <= 300d;
        }

        /// <summary>
        /// Does nothing without subscribers, so rewards stay queued until one appears or they
        /// expire. An entry also waits while its object is not spawned.
        /// </summary>
        private static void FlushRewards()
        {
            if (OnRewardValue == null) return;
            foreach (KeyValuePair<ulong, int> item in new List<KeyValuePair<ulong, int>>(pendingRewards))
            {
                NetworkObject current = CurrentObject(item.Key);
                if (current == null || appliedRewards.ContainsKey(item.Key))
                {
                    continue;
                }
                // If the object was spawned when queued and has since been replaced, the reward
                // belonged to the old instance and is dropped.
                if (pendingObjects.TryGetValue(item.Key, out NetworkObject owner)
                    && owner != null && !ReferenceEquals(owner, current))
                {
                    RemovePending(item.Key);
                    continue;
                }
                appliedRewards[item.Key] = current;
                RemovePending(item.Key);
                foreach (Action<ulong, int> subscriber in OnRewardValue.GetInvocationList())
                {
                    try { subscriber(item.Key, item.Value); }
                    catch (Exception exception) { Warn(exception); }
                }
            }
        }

        private static void QueueReward(ulong id, int value)
        {
            // A second reward for the same id replaces the pending value and restarts its
            // 15-second expiry.
            pendingRewards[id] = value;
            pendingObjects[id] = CurrentObject(id);
            pendingExpires[id] = Time.realtimeSinceStartup + 15f;
        }

        private static void RemovePending(ulong id)
        {
            pendingRewards.Remove(id);
            pendingObjects.Remove(id);
            pendingExpires.Remove(id);
        }

        /// <summary>
        /// Drops recorded, applied and pending entries whose id no longer maps to the stored
        /// instance. A pending entry queued before its object spawned stays until it expires.
        /// </summary>
        private static void PruneRewards()
        {
            foreach (KeyValuePair<ulong, NetworkObject> recorded
                in new List<KeyValuePair<ulong, NetworkObject>>(rewardObjects))
            {
                if (!ReferenceEquals(CurrentObject(recorded.Key), recorded.Value))
                {
                    rewardObjects.Remove(recorded.Key);
                    rewards.Remove(recorded.Key);
                }
            }
            foreach (KeyValuePair<ulong, NetworkObject> applied
                in new List<KeyValuePair<ulong, NetworkObject>>(appliedRewards))
            {
                if (!ReferenceEquals(CurrentObject(applied.Key), applied.Value))
                {
                    appliedRewards.Remove(applied.Key);
                }
            }
            bool retryUnresolved = false;
            foreach (KeyValuePair<ulong, NetworkObject> pending
                in new List<KeyValuePair<ulong, NetworkObject>>(pendingObjects))
            {
                NetworkObject current = CurrentObject(pending.Key);
                if (pending.Value != null && !ReferenceEquals(current, pending.Value))
                {
                    RemovePending(pending.Key);
                    continue;
                }
                if (pendingExpires.TryGetValue(pending.Key, out float expires)
                    && Time.realtimeSinceStartup > expires)
                {
                    RemovePending(pending.Key);
                    retryUnresolved = true;
                }
            }
            // On a client, an expired reward causes a new handshake, and the host's resync then
            // resends the rewards it still holds.
            if (retryUnresolved && manager != null && !manager.IsServer)
            {
                acknowledged = false;
                nextHello = 0f;
            }
        }

        /// <summary>
        /// Delivers in chunks of at most int.MaxValue: with a total of 5,000,000,000 and none
        /// applied, subscribers get 2147483647, 2147483647 and then 705032706.
        /// </summary>
        private static void FlushStatistics()
        {
            if (!initialStatisticsReady || manager == null || (!manager.IsServer && !acknowledged)
                || OnStatisticsDelta == null)
            {
                return;
            }
            while (statisticsApplied < statisticsTotal)
            {
                int step = (int)Math.Min(int.MaxValue, statisticsTotal - statisticsApplied);
                statisticsApplied += step;
                foreach (Action<int> subscriber in OnStatisticsDelta.GetInvocationList())
                {
                    try { subscriber(step); }
                    catch (Exception exception) { Warn(exception); }
                }
            }
        }

        /// <summary>
        /// Turns any exception from the action into a throttled log entry, so public calls and
        /// message handlers never throw.
        /// </summary>
        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception exception) { Warn(exception); }
        }

        /// <summary>
        /// Returns 0 when there is no callback, when the client id is ulong.MaxValue, or when the
        /// callback throws.
        /// </summary>
        private static double MeasureRoundTrip(ulong client)
        {
            if (roundTripSeconds == null || client == ulong.MaxValue)
            {
                return 0d;
            }
            try { return roundTripSeconds(client); }
            catch (Exception exception) { Warn(exception); return 0d; }
        }

        /// <summary>
        /// Logged at most once per 5 seconds, with times in milliseconds and the round-trip time
        /// the authority currently holds.
        /// </summary>
        private static void OnInputTimestampRejected(ulong safeId, double ageSeconds,
            double toleranceSeconds)
        {
            if (!AllowsLog("timestamp-window"))
            {
                return;
            }
            Log.LogWarning("Safe input timestamp outside the acceptance window: safe=" + safeId
                + ", ageMs=" + Math.Round(ageSeconds * 1000d)
                + ", toleranceMs=" + Math.Round(toleranceSeconds * 1000d)
                + ", rttMs=" + Math.Round((authority?.RoundTripSeconds ?? 0d) * 1000d) + ".");
        }

        /// <summary>
        /// Throttled per reason. It logs received and expected payload sizes to help diagnose peers
        /// that do not match.
        /// </summary>
        private static void Reject(string reason, ulong sender, int received, int expected)
        {
            if (!AllowsLog("reject:" + reason)) return;
            Log.LogWarning("Safe protocol rejected: reason=" + reason + ", protocol=" + Protocol
                + ", sender=" + sender + ", payload=" + received + ", expected=" + expected + ".");
        }

        /// <summary>
        /// A key logged at t=10 stays silent until t=15, and any call at or after 15 logs again and
        /// starts a new window.
        /// </summary>
        private static bool AllowsLog(string key)
        {
            float now = Time.realtimeSinceStartup;
            if (loggedOnce.TryGetValue(key, out float until) && now < until) return false;
            loggedOnce[key] = now + 5f;
            return true;
        }

        /// <summary>
        /// One throttle covers every exception, so any other failure within the same 5 seconds goes
        /// unlogged.
        /// </summary>
        private static void Warn(Exception ex)
        {
            if (Time.realtimeSinceStartup < nextWarning) return;
            nextWarning = Time.realtimeSinceStartup + 5f;
            Log.LogError("Safe networking failure: " + ex);
        }
    }
}
