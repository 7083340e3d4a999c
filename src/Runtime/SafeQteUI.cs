/*
 * Runs the client side of the safe-cracking timing game, plus the Harmony patches it depends on.
 * Two RPC patches read NetworkBehaviour's private RPC stage so they act only while a ClientRpc is
 * being received: level generation clears SafeNetworking's initial-statistics flag and the
 * scrap-value sync sets it again. SafeQteUI queues space presses from an Input System callback and
 * drains them in Update against snapshot history that OnGUI records on each repaint. It sends at
 * most one hit request per pending window and draws a locally predicted dial meanwhile. The static
 * Operating flag lets the jump patch block the local player's jump while a safe is worked.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using IndustrialGoldSafe.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace IndustrialGoldSafe.Runtime
{
    internal static class SafeRpcExecution
    {
        // NetworkBehaviour.__rpc_exec_stage is private, but this access is only read by the local
        // instance invoked inside its ClientRpc. The value 2 is the Client stage that ClientRpc
        // receive handlers set.
        static readonly System.Reflection.FieldInfo Stage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
        /// <summary>
        /// True only when the field was found and holds the receive stage; if reflection finds no
        /// field, every caller here treats the call as not receiving.
        /// </summary>
        internal static bool IsReceiving(NetworkBehaviour instance)
        {
            return Stage != null && Convert.ToInt32(Stage.GetValue(instance)) == 2;
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewLevelClientRpc))]
    internal static class SafeLocalGenerationPatch
    {
        /// <summary>
        /// Acts only on the client-side receipt of the generation RPC, not when the method is
        /// called to send it, clearing the ready flag before the new level is built.
        /// </summary>
        static void Prefix(RoundManager __instance)
        {
            if (SafeRpcExecution.IsReceiving(__instance)) SafeNetworking.ResetInitialStatisticsReady();
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc))]
    internal static class SafeInitialStatisticsPatch
    {
        /// <summary>
        /// The stage is read before the original body runs and handed to the postfix through
        /// __state, so only a received RPC marks statistics ready.
        /// </summary>
        static void Prefix(RoundManager __instance, out bool __state)
        {
            __state = SafeRpcExecution.IsReceiving(__instance);
        }
        /// <summary>
        /// Lowest priority places this postfix after other postfixes on the same method, so the
        /// flag is raised once they have run.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(bool __state)
        {
            if (__state) SafeNetworking.MarkInitialStatisticsReady();
        }
    }

    public sealed class SafeQteUI : MonoBehaviour
    {
        /// <summary>
        /// Press times on the Time.realtimeSinceStartupAsDouble clock, filled by CapturePress and
        /// emptied by Update; capped at 8 entries.
        /// </summary>
        readonly Queue<double> presses = new Queue<double>();
        /// <summary>
        /// Snapshot history recorded in OnGUI and searched in SubmitPress to find the dial state at
        /// a press; cleared whenever the attempt, step or revision changes so stale frames are not
        /// matched.
        /// </summary>
        readonly QteInputHistory frames = new QteInputHistory();
        /// <summary>
        /// active is the latest local snapshot, predicted a one-step-ahead copy shown after a local
        /// hit until the server answers, and result a jammed or expired snapshot kept on screen
        /// briefly after the attempt ends.
        /// </summary>
        SafeSnapshot active, predicted, result;
        InputAction hitAction;
        Texture2D dial;
        /// <summary>
        /// pending marks a hit request awaiting the server, sent for pendingStep at realtime
        /// pendingSince; resultUntil is the realtime at which result stops being drawn.
        /// </summary>
        double pendingSince, resultUntil;
        bool pending, cancelled;
        int pendingStep;
        static SafeQteUI instance;
        /// <summary>
        /// Frame number of the last press taken for a safe, keeping Operating true for the rest of
        /// that frame; -1 matches no frame.
        /// </summary>
        static int consumedInputFrame = -1;

        /// <summary>
        /// Read by the jump patch; true while the local player has an active safe snapshot or in
        /// the frame a press was taken.
        /// </summary>
        internal static bool Operating
        {
            get
            {
                SafeSnapshot state;
                return consumedInputFrame == Time.frameCount || SafeView.LocalActive(out state);
            }
        }

        /// <summary>
        /// Only a cancel made during the same safe, level nonce and attempt token counts, so an
        /// Escape from an earlier attempt does not cancel a new one.
        /// </summary>
        internal static bool IsCancellationRequested(SafeSnapshot state)
        {
            return instance != null && instance.cancelled && SameAttempt(instance.active, state);
        }

        /// <summary>
        /// Hides the dial once the safe is open or the prediction reaches the required count, e.g.
        /// RequiredSteps 5 and predicted Step 5 hides it while the server confirms.
        /// </summary>
        internal static bool ShouldShowDial(SafeSnapshot state, SafeSnapshot prediction)
        {
            return state != null && state.Mode != SafeMode.Open && (prediction == null || prediction.Step < prediction.RequiredSteps);
        }

        void OnEnable()
        {
            instance = this;
            // New Input System path; does not read legacy Input.GetKeyDown or InputManager.
            hitAction = new InputAction("IndustrialSafeHit", InputActionType.Button, "<Keyboard>/space", "Press(behavior=0)");
            hitAction.performed += CapturePress;
            hitAction.Enable();
        }

        void OnDisable()
        {
            // Clears the static reference only if it still points here, leaving a newer enabled
            // instance in place.
            if (instance == this) instance = null;
            if (hitAction != null)
            {
                hitAction.performed -= CapturePress;
                hitAction.Disable();
                hitAction.Dispose();
                hitAction = null;
            }
            presses.Clear();
            frames.Clear();
            predicted = active = result = null;
            pending = false;
        }

        /// <summary>
        /// The dial texture is created lazily in OnGUI and owned by this component.
        /// </summary>
        void OnDestroy() { if (dial != null) Destroy(dial); }

        void CapturePress(InputAction.CallbackContext context)
        {
            SafeSnapshot state;
            if (!SafeView.LocalActive(out state)) return;
            // Age of the event on the input system clock; subtracting it below moves the press
            // back to when the key went down, e.g. realtime 100.00 and age 0.02 give 99.98.
            double age = InputState.currentTime - context.time;
            // Rejects non-finite ages, events stamped more than 5 ms in the future and events
            // older than the history's limit.
            if (!QteMath.IsFinite(age) || age < -.005 || age > QteInputHistory.MaximumInputAgeSeconds) return;
            consumedInputFrame = Time.frameCount;
            // Negative ages within the 5 ms allowance count as zero; presses beyond 8 queued are
            // dropped.
            if (presses.Count < 8) presses.Enqueue(Time.realtimeSinceStartupAsDouble - Math.Max(0, age));
        }

        static bool SameAttempt(SafeSnapshot a, SafeSnapshot b)
        {
            return a != null && b != null && a.SafeId == b.SafeId && a.LevelNonce == b.LevelNonce
                   && a.AttemptToken == b.AttemptToken;
        }

        void Update()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            SafeSnapshot local;
            if (!SafeView.LocalActive(out local))
            {
                SafeSnapshot authoritative;
                // When operation ends, an uncancelled attempt whose server state for the same
                // attempt is Jammed or Expired is kept as result for 0.7 s so its final dial can
                // still be drawn.
                if (active != null && !cancelled && SafeNetworking.TryGetState(active.SafeId, out authoritative) && SameAttempt(active, authoritative))
                {
                    if (authoritative.Mode == SafeMode.Jammed || authoritative.Mode == SafeMode.Expired)
                    {
                        result = authoritative; resultUntil = now + .7;
                        if (authoritative.Mode == SafeMode.Expired) SafeAudio.Local(SafeSound.Fail, 1);
                    }
                }
                active = predicted = null;
                pending = false;
                cancelled = false;
                frames.Clear();
                presses.Clear();
                if (now >= resultUntil) result = null;
                return;
            }

            // A different safe, level or attempt token starts fresh, since history, queued presses
            // and prediction belong to the previous attempt.
            if (!SameAttempt(active, local))
            {
                frames.Clear();
                presses.Clear();
                pending = false;
                predicted = null;
                cancelled = false;
                SafeAudio.Local(SafeSound.Start, 1);
            }
            else if (active.Revision != local.Revision || active.Step != local.Step)
            {
                // A new revision or step means recorded frames describe a dial that no longer
                // exists; a higher step also plays the step sound.
                frames.Clear();
                if (local.Step > active.Step) SafeAudio.Local(SafeSound.Step, 1);
            }
            active = local;
            result = null;
            // A pending request ends when the server step differs from the one it was sent for or
            // 0.75 s pass; the soft fail sound plays only on timeout with no step change.
            if (pending && (active.Step != pendingStep || now - pendingSince > .75))
            {
                if (now - pendingSince > .75 && active.Step == pendingStep) SafeAudio.Local(SafeSound.Fail, .35f);
                pending = false;
                predicted = null;
            }

            Keyboard keyboard = Keyboard.current;
            // Escape cancels locally and tells the server; queued presses are discarded and the
            // drain is skipped for this frame.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                cancelled = true;
                presses.Clear();
                frames.Clear();
                pending = false;
                predicted = null;
                SafeNetworking.Cancel(active.SafeId);
                return;
            }
            while (presses.Count != 0) SubmitPress(presses.Dequeue(), now);
        }

        /// <summary>
        /// Update drains every queued press through here, but the first accepted press sets
        /// pending, so later presses in the same window are dequeued and ignored.
        /// </summary>
        void SubmitPress(double pressTime, double processingTime)
        {
            SafeSnapshot frame;
            double inputTime;
            // TryCapture picks the recorded frame for the press and gives the input time on that
            // frame's timeline; a failed lookup drops the press.
            if (cancelled || pending || active == null || !frames.TryCapture(active, pressTime, processingTime, out frame, out inputTime))
            {
                return;
            }
            consumedInputFrame = Time.frameCount;
            SafeAudio.Local(SafeSound.Press, .55f);
            pending = true;
            pendingStep = active.Step;
            pendingSince = processingTime;
            // On a local hit the prediction continues the dial from the pointer's position at the
            // press with the next period and step, so the display does not wait for the server.
            if (QteMath.IsHit(inputTime, frame))
            {
                predicted = frame.Copy();
                predicted.PhaseAtStart = QteMath.Pointer(inputTime, frame);
                predicted.StepStartTime = inputTime;
                predicted.PeriodSeconds = frame.NextPeriodSeconds;
                predicted.Step = Math.Min(frame.RequiredSteps, frame.Step + 1);
                // Keeps the step's time budget: StepStartTime 10, Deadline 20 and inputTime 13
                // give a predicted deadline of 23.
                predicted.Deadline = inputTime + frame.Deadline - frame.StepStartTime;
            }
            // The request goes out for hits and misses alike; with history cleared and recording
            // paused while pending, the next press is matched only against frames drawn after the
            // reply.
            frames.Clear();
            SafeNetworking.RequestHit(frame.SafeId, frame.AttemptToken, frame.Step, inputTime);
        }

        void OnGUI()
        {
            // OnGUI runs for several events per frame; painting and recording only on Repaint does
            // this once per frame.
            if (Event.current.type != EventType.Repaint || cancelled) return;
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) return;
            SafeSnapshot view = active ?? result;
            if (!ShouldShowDial(view, predicted)) return;
            // Without an active attempt, a lingering result is drawn only until resultUntil.
            if (active == null && Time.realtimeSinceStartupAsDouble >= resultUntil) return;
            double now = manager.ServerTime.Time;
            SafeSnapshot display = predicted ?? view;

            if (dial == null) dial = SafeDialRaster.CreateTexture();
            SafeDialRaster.Paint(dial, display, now, pending);
            // Scales from a 1280x720 reference, doubled: 1920x1080 gives min(1.5, 1.5) * 2 = 3.
            float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 720f) * 2;
            Rect r = new Rect(Screen.width * .5f - 64 * scale, Screen.height * .65f - 60 * scale, SafeDialRaster.LogicalWidth * scale, SafeDialRaster.LogicalHeight * scale);
            Color oldColor = GUI.color;
            // A white tint draws the texture in its own colours; the previous colour is restored
            // for other GUI code.
            GUI.color = Color.white;
            GUI.DrawTexture(r, dial);
            GUI.color = oldColor;
            // Each recorded frame pairs the snapshot with the server time it was painted at and
            // the local realtime, the two clocks TryCapture is later given.
            if (active != null && !pending) frames.Record(active, now, Time.realtimeSinceStartupAsDouble);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    internal static class SafeJumpPatch
    {
        /// <summary>
        /// Returning false skips the original jump handler; only the local player's jump is
        /// blocked, and only while Operating is true.
        /// </summary>
        static bool Prefix(PlayerControllerB __instance)
        {
            return GameNetworkManager.Instance == null || __instance != GameNetworkManager.Instance.localPlayerController || !SafeQteUI.Operating;
        }
    }
}
