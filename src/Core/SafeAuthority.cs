/*
 * Keeps the authoritative state of every registered safe, keyed by id, and moves each one between
 * Locked, Active, Decoding, Open and Jammed. After construction or Reset, callers Register safes,
 * Start an attempt, send one Hit per step with the matching attempt token and step index, and call
 * Tick to time out attempts or finish decoding. Each transition in these methods bumps the safe's
 * Revision, and readers only get copies through TryGetState and Snapshot. One counter numbers
 * every attempt and decode, and a set of used decoder ids stops one decoder being installed twice
 * until ReleaseConsumedDecoder clears it. A failure resets progress and may jam the safe on a
 * random roll.
 */
using System;
using System.Collections.Generic;

namespace IndustrialGoldSafe.Core {
    public sealed class SafeAuthority {
        readonly SafeNetworkOptions options;
        readonly Dictionary<ulong, SafeSnapshot> states;
        readonly HashSet<ulong> usedDecoders;
        readonly Random random;
        /// <summary>
        /// Source of [0,1) draws for jam decisions, kept apart from random so failures do not shift
        /// the sequence of target placements; the internal constructor lets a caller inject it.
        /// </summary>
        readonly Func<double> failureRoll;
        /// <summary>
        /// Last issued attempt token; it is pre-incremented, so 0 is never issued, and once it
        /// reaches ulong.MaxValue no new attempt or decode can start.
        /// </summary>
        ulong token;
        public ulong LevelNonce { get; private set; }
        /// <summary>
        /// Raised with the safe id, now minus the input time (positive when the input lies in the
        /// past), and the tolerance that was exceeded.
        /// </summary>
        public event Action<ulong, double, double> InputTimestampRejected;
        public double RoundTripSeconds {
            get { return options.CurrentRoundTripSeconds; }
            // Non-finite, zero or negative values are stored as 0.
            set { options.CurrentRoundTripSeconds = QteMath.IsFinite(value) && value > 0 ? value : 0; }
        }
        public SafeAuthority(SafeNetworkOptions options, ulong levelNonce, int seed) : this(options, levelNonce, seed, null) { }
        internal SafeAuthority(SafeNetworkOptions options, ulong levelNonce, int seed, Func<double> failureRoll) {
            states = new Dictionary<ulong, SafeSnapshot>();
            usedDecoders = new HashSet<ulong>();
            this.options = options.ValidatedCopy();
            random = new Random(seed);
            // Seeded from the same seed XORed with a fixed constant, so the jam rolls form a
            // separate stream that is still reproducible.
            Random failureRandom = new Random(seed ^ 1763413303);
            this.failureRoll = failureRoll ?? failureRandom.NextDouble;
            Reset(levelNonce);
        }
        public void Reset(ulong levelNonce) {
            // A zero nonce is rejected; otherwise every safe and every used decoder id is dropped,
            // so safes must be registered again.
            if (levelNonce == 0) throw new ArgumentOutOfRangeException("levelNonce");
            LevelNonce = levelNonce; states.Clear(); usedDecoders.Clear();
        }
        public bool Register(ulong id, int requiredSteps = 0) {
            // A duplicate id returns false and leaves the existing safe untouched.
            if (states.ContainsKey(id)) return false;
            // 0 selects the configured default; the 1 to 30 range check runs after the
            // substitution, so a bad default also throws.
            if (requiredSteps == 0) requiredSteps = options.RequiredSteps;
            if (requiredSteps < 1 || requiredSteps > 30) throw new ArgumentOutOfRangeException("requiredSteps");
            SafeSnapshot snapshot = new SafeSnapshot {
                SafeId = id,
                LevelNonce = LevelNonce,
                Mode = SafeMode.Locked,
                RequiredSteps = requiredSteps,
                JamChancePerFailure = options.JamChancePerFailure,
                EdgeToleranceSeconds = options.EdgeToleranceSeconds,
                Revision = 1
            };
            // Fills period, next period and target width for step 0 so a locked safe already
            // reports its first-step difficulty.
            SetDifficulty(snapshot);
            states.Add(id, snapshot);
            return true;
        }
        public bool TryGetState(ulong id, out SafeSnapshot state) {
            SafeSnapshot entry;
            if (states.TryGetValue(id, out entry)) { state = entry.Copy(); return true; }
            state = null; return false;
        }
        public SafeSnapshot[] Snapshot() {
            // Copies keep replication and tests independent of live authority state.
            List<SafeSnapshot> result = new List<SafeSnapshot>();
            foreach (SafeSnapshot state in states.Values) result.Add(state.Copy());
            return result.ToArray();
        }
        public bool Start(ulong id, ulong client, double now, bool eligible) {
            SafeSnapshot state;
            // Only a Locked safe can start; Jammed, Decoding, Open and already Active safes are
            // refused.
            if (!eligible || !QteMath.IsFinite(now) || !states.TryGetValue(id, out state) ||
                state.Mode != SafeMode.Locked) return false;
            // One client may operate only one active safe at a time.
            foreach (SafeSnapshot other in states.Values) {
                if (other.Mode == SafeMode.Active && other.OperatorClientId == client) return false;
            }
            if (token == ulong.MaxValue) throw new InvalidOperationException("Attempt tokens exhausted.");
            state.AttemptToken = ++token; state.OperatorClientId = client; state.Mode = SafeMode.Active;
            state.Step = 0; SetDifficulty(state); state.PhaseAtStart = 0;
            // The step window opens after the prepare delay, and the deadline counts from that
            // point: now 10, prepare 1.5 and timeout 3 give start 11.5 and deadline 14.5.
            state.StepStartTime = now + options.PrepareSeconds; state.Deadline = state.StepStartTime + options.StepTimeoutSeconds;
            ChooseTarget(state, state.StepStartTime); ++state.Revision; return true;
        }
        public bool Hit(ulong id, ulong client, ulong attempt, int step, double inputTime, double now, bool eligible) {
            SafeSnapshot s;
            // A stale id, client, attempt token or step index returns false with no change, so
            // repeated or late messages for an earlier step are ignored.
            if (!Matches(id, client, attempt, step, out s) || !QteMath.IsFinite(now)) return false;
            // An ineligible operator fails the attempt regardless of timing; true means the state
            // changed.
            if (!eligible) { Fail(s); return true; }
            if (!QteMath.IsFinite(inputTime)) return false;
            double tolerance = options.EffectiveTimestampTolerance;
            // Input outside now ± tolerance is rejected without failing: with now 20 and tolerance
            // 0.25, input at 19.6 is refused and reported with age 0.4.
            if (inputTime < now - tolerance || inputTime > now + tolerance) {
                NoteTimestampRejected(s.SafeId, now - inputTime, tolerance);
                return false;
            }
            // Input before the step window opens is ignored rather than counted as a miss.
            if (now < s.StepStartTime || inputTime < s.StepStartTime) return false;
            if (now > s.Deadline + tolerance || !QteMath.IsHit(inputTime, s)) { Fail(s); return true; }
            // The phase is taken before Step and the difficulty change, so it uses the period of
            // the step just completed.
            double completedPhase = QteMath.Pointer(inputTime, s);
            ++s.Step;
            // The last step opens the safe; ulong.MaxValue marks that no client is operating it.
            if (s.Step >= s.RequiredSteps) { s.Mode = SafeMode.Open; s.OperatorClientId = ulong.MaxValue; ++s.Revision; }
            else {
                // The next step starts from the phase and time of the accepted input, so the
                // pointer continues without a jump, while the new target is placed from the
                // pointer at server time now.
                s.PhaseAtStart = completedPhase; s.StepStartTime = inputTime;
                s.Deadline = inputTime + options.StepTimeoutSeconds; SetDifficulty(s); ChooseTarget(s, now); ++s.Revision;
            }
            return true;
        }
        public bool Cancel(ulong id, ulong client, ulong attempt, int step) {
            SafeSnapshot s;
            // Unlike Hit, any step up to the current one is accepted, so a cancel sent during an
            // earlier step still ends the attempt.
            if (!states.TryGetValue(id, out s) || s.Mode != SafeMode.Active || s.OperatorClientId != client ||
                s.AttemptToken != attempt || step < 0 || step > s.Step) return false;
            Fail(s); return true;
        }
        public bool CanStartDecoder(ulong id, ulong decoderObjectId, int expectedRevision) {
            SafeSnapshot s;
            // A decoder may go only onto a Locked or Jammed safe whose Revision matches the
            // caller's view, and each decoder id only once until it is released.
            return token != ulong.MaxValue && decoderObjectId != ulong.MaxValue && !usedDecoders.Contains(decoderObjectId) &&
                states.TryGetValue(id, out s) && s.Revision == expectedRevision &&
                (s.Mode == SafeMode.Locked || s.Mode == SafeMode.Jammed);
        }
        public bool StartDecoder(ulong id, ulong client, ulong decoderObjectId, int expectedRevision, double now) {
            if (!QteMath.IsFinite(now) || !CanStartDecoder(id, decoderObjectId, expectedRevision) || token == ulong.MaxValue) return false;
            // The decoder id is marked used before the safe enters Decoding, which keeps
            // CanStartDecoder false for that id.
            SafeSnapshot s = states[id]; usedDecoders.Add(decoderObjectId);
            s.AttemptToken = ++token; s.OperatorClientId = client; s.Mode = SafeMode.Decoding; s.Step = 0;
            s.DecoderObjectId = decoderObjectId; s.DecoderInstallerClientId = client;
            // Decoding ends in Tick once now reaches DecodeDeadline.
            s.DecodeStartedAt = now; s.DecodeDeadline = now + options.DecoderSeconds; ++s.Revision; return true;
        }
        /// <summary>Releases a consumed decoder item unless a safe is still decoding with it.</summary>
        public bool ReleaseConsumedDecoder(ulong decoderObjectId) {
            // An Open safe that finished with this decoder does not block release; only one still
            // decoding does.
            foreach (SafeSnapshot state in states.Values) {
                if (state.Mode == SafeMode.Decoding && state.DecoderObjectId == decoderObjectId) return false;
            }
            usedDecoders.Remove(decoderObjectId);
            return true;
        }
        public bool Tick(ulong id, double now, bool operatorEligible) {
            SafeSnapshot s;
            if (!QteMath.IsFinite(now) || !states.TryGetValue(id, out s)) return false;
            if (s.Mode == SafeMode.Decoding) {
                // Decoding completes at now >= DecodeDeadline and opens the safe without any
                // input.
                if (now < s.DecodeDeadline) return false;
                s.Mode = SafeMode.Open; s.OperatorClientId = ulong.MaxValue; ++s.Revision; return true;
            }
            if (s.Mode != SafeMode.Active) return false;
            // Applies the same tolerance grace past the deadline as Hit, so a Hit that Hit would
            // still accept is not failed early here.
            if (!operatorEligible || now > s.Deadline + options.EffectiveTimestampTolerance) { Fail(s); return true; }
            return false;
        }
        bool Matches(ulong id, ulong client, ulong attempt, int step, out SafeSnapshot s) {
            return states.TryGetValue(id, out s) && s.Mode == SafeMode.Active && s.OperatorClientId == client &&
                s.AttemptToken == attempt && s.Step == step;
        }
        // Isolates side effects: failure to deliver telemetry must not alter safe state.
        void NoteTimestampRejected(ulong safeId, double ageSeconds, double tolerance) {
            Action<ulong, double, double> handler = InputTimestampRejected;
            if (handler == null) return;
            // Each subscriber runs on its own and its exceptions are swallowed, so one failing
            // handler neither skips the others nor aborts Hit.
            foreach (Action<ulong, double, double> target in handler.GetInvocationList()) {
                try { target(safeId, ageSeconds, tolerance); } catch { }
            }
        }
        double PeriodAt(int step) {
            // Difficulty is smooth across standard five-step generations. Larger
            // safes stay at the final difficulty.
            double progress = DifficultyProgress(step);
            // Linear interpolation between start and end period by progress.
            return options.PeriodSeconds + (options.EndPeriodSeconds - options.PeriodSeconds) * progress;
        }
        /// <summary>
        /// The step is clamped to 0 to 4 and divided by 4: step 2 gives 0.5, and step 7 gives 1.
        /// </summary>
        static double DifficultyProgress(int step) { return Math.Min(4, Math.Max(0, step)) / 4.0; }
        void SetDifficulty(SafeSnapshot s) {
            double progress = DifficultyProgress(s.Step);
            // NextPeriodSeconds previews the period the following step will use.
            s.PeriodSeconds = PeriodAt(s.Step); s.NextPeriodSeconds = PeriodAt(s.Step + 1);
            s.TargetWidth = options.TargetWidth + (options.EndTargetWidth - options.TargetWidth) * progress;
        }
        void ChooseTarget(SafeSnapshot s, double now) {
            double pointer = QteMath.Pointer(now, s);
            // The pointer must be able to leave the target and approach it again.
            double minimumLead = Math.Min(options.MinimumTargetLeadSeconds, s.PeriodSeconds * (1.0 - s.TargetWidth)) / s.PeriodSeconds + s.TargetWidth / 2.0;
            // With the same numbers the maximum is min(0.78, 0.9) = 0.78, so the lead is drawn
            // from [0.35, 0.78); it never falls below the minimum.
            double maximumLead = Math.Max(minimumLead, Math.Min(0.78, 1.0 - s.TargetWidth / 2.0));
            double lead = minimumLead + random.NextDouble() * (maximumLead - minimumLead);
            s.TargetCenter = QteMath.WrapPhase(pointer + lead);
        }
        void Fail(SafeSnapshot s) {
            // A chance of 1 or more always jams and 0 or less never does, in both cases without a
            // draw; only fractional chances consume a roll.
            bool jams = options.JamChancePerFailure >= 1.0 || options.JamChancePerFailure > 0 && failureRoll() < options.JamChancePerFailure;
            // Saturates at Int32.MaxValue instead of wrapping.
            if (s.Failures < Int32.MaxValue) s.Failures++;
            // AttemptToken is left unchanged, yet later Hit calls for this attempt fail because
            // the mode is no longer Active.
            s.Step = 0; s.OperatorClientId = ulong.MaxValue; s.Mode = jams ? SafeMode.Jammed : SafeMode.Locked; ++s.Revision;
        }
    }
}
