/*
 * Exercises SafeAuthority, which holds each registered safe's state and judges the requests sent
 * by clients. A safe is Registered, then moved by Start or StartDecoder, by Hit for each dial
 * press, by Cancel, and by Tick for deadlines. Each call returns whether it was accepted, and the
 * tests read the resulting snapshot through TryGetState. Hits carry the attempt token and step so
 * that stale presses are refused, and an injected failure roll decides whether a miss jams.
 * TimeAtPhase inverts the pointer formula so that presses can be aimed at exact phases.
 */
using System;
using System.Collections.Generic;
using IndustrialGoldSafe.Core;
using Xunit;

namespace IndustrialGoldSafe.Tests
{
    public class SafeAuthorityTests
    {
        private const ulong Client = 7;

        /// <summary>
        /// jamChance is passed as JamChancePerFailure, and failureRoll replaces the jam die; null
        /// is passed where the chance is 0 or 1 and no draw is made.
        /// </summary>
        private static SafeAuthority Create(double jamChance, Func<double> failureRoll)
        {
            return new SafeAuthority(new SafeNetworkOptions { JamChancePerFailure = jamChance }, 99, 1234, failureRoll);
        }

        /// <summary>
        /// Fails the test if the id was never registered.
        /// </summary>
        private static SafeSnapshot State(SafeAuthority authority, ulong id)
        {
            SafeSnapshot state;
            Assert.True(authority.TryGetState(id, out state));
            return state;
        }

        // Server time at which the pointer of the current step reaches the given phase.
        private static double TimeAtPhase(SafeSnapshot s, double phase)
        {
            // Example: start 10, period 2, PhaseAtStart 0.3, target 0.1 gives WrapPhase(-0.2) =
            // 0.8, so the time is 10 + 0.8 × 2 = 11.6.
            return s.StepStartTime + QteMath.WrapPhase(phase - s.PhaseAtStart) * s.PeriodSeconds;
        }

        [Fact]
        public void ClientMayOperateOnlyOneActiveSafe()
        {
            SafeAuthority authority = Create(0, null);
            authority.Register(1);
            authority.Register(2);
            authority.Register(3);
            // Decoding also records the client as operator, but only Active safes count.
            Assert.True(authority.StartDecoder(3, Client, 42, 1, 100));

            // Client 7 holds safe 1, so its Start on safe 2 is refused while client 8 may start
            // safe 2.
            Assert.True(authority.Start(1, Client, 100, true));
            Assert.False(authority.Start(2, Client, 100, true));
            Assert.True(authority.Start(2, 8, 100, true));
            // Once the first attempt ends the client is free again.
            Assert.True(authority.Cancel(1, Client, State(authority, 1).AttemptToken, 0));
            Assert.True(authority.Start(1, Client, 101, true));
        }

        [Fact]
        public void PressBeforeStepOpensIsIgnoredAndStartUsesValidatedOptions()
        {
            SafeNetworkOptions options = new SafeNetworkOptions();
            SafeAuthority authority = new SafeAuthority(options, 99, 1234);
            // Later edits to the caller's options must not reach the authority.
            options.PrepareSeconds = 3;
            authority.Register(1);
            Assert.True(authority.Start(1, Client, 100, true));
            SafeSnapshot s = State(authority, 1);
            Assert.Equal(100.8, s.StepStartTime, 9);
            Assert.Equal(110.8, s.Deadline, 9);

            // A press at 100.5 comes before the step opens at 100.8; it is ignored without a
            // failure or a new revision.
            Assert.False(authority.Hit(1, Client, s.AttemptToken, 0, 100.5, 100.5, true));
            SafeSnapshot after = State(authority, 1);
            Assert.Equal(SafeMode.Active, after.Mode);
            Assert.Equal(0, after.Failures);
            Assert.Equal(s.Revision, after.Revision);
        }

        [Fact]
        public void TimestampOutsideToleranceIsRejectedAndReported()
        {
            SafeAuthority authority = Create(0, null);
            List<double[]> reports = new List<double[]>();
            // A throwing subscriber must not stop the others or the check.
            authority.InputTimestampRejected += (id, age, tolerance) => { throw new InvalidOperationException(); };
            authority.InputTimestampRejected += (id, age, tolerance) => reports.Add(new[] { id, age, tolerance });
            authority.Register(5);
            authority.Start(5, Client, 100, true);
            SafeSnapshot s = State(authority, 5);
            double now = s.StepStartTime + 1;

            // The press is 0.2 s older than now, beyond the default 0.18 tolerance; the next one
            // claims a time 0.2 s in the future and is reported with age -0.2.
            Assert.False(authority.Hit(5, Client, s.AttemptToken, 0, now - 0.2, now, true));
            Assert.False(authority.Hit(5, Client, s.AttemptToken, 0, now + 0.2, now, true));
            Assert.Equal(2, reports.Count);
            Assert.Equal(5, reports[0][0]);
            Assert.Equal(0.2, reports[0][1], 9);
            Assert.Equal(0.18, reports[0][2], 9);
            Assert.Equal(-0.2, reports[1][1], 9);
            SafeSnapshot after = State(authority, 5);
            Assert.Equal(SafeMode.Active, after.Mode);
            Assert.Equal(0, after.Failures);

            // Half of a 0.2 s round trip widens the tolerance to 0.28, so the same press is judged.
            authority.RoundTripSeconds = 0.2;
            // true means the press is now judged, and no third report is made.
            Assert.True(authority.Hit(5, Client, s.AttemptToken, 0, now - 0.2, now, true));
            Assert.Equal(2, reports.Count);
        }

        [Fact]
        public void HittingEveryTargetOpensTheSafeOnTheLastStep()
        {
            // Jam chance 1 shows that the path never reaches the jam roll, because every press
            // hits; Register(1, 3) gives the safe three steps.
            SafeAuthority authority = Create(1, null);
            authority.Register(1, 3);
            Assert.True(authority.Start(1, Client, 100, true));
            double lastTarget = 0;
            double lastTime = 0;
            for (int step = 0; step < 3; step++)
            {
                SafeSnapshot s = State(authority, 1);
                Assert.Equal(SafeMode.Active, s.Mode);
                Assert.Equal(step, s.Step);
                double t = TimeAtPhase(s, s.TargetCenter);
                if (step > 0)
                {
                    // The next step continues from the phase of the press without a jump.
                    Assert.Equal(0, QteMath.CircleDistance(QteMath.Pointer(lastTime, s), lastTarget), 9);
                    // A replayed press for the previous step must not advance the safe.
                    Assert.False(authority.Hit(1, Client, s.AttemptToken, step - 1, t, t, true));
                }
                // Aiming at the target centre hits, moving the safe to the next step or, on step
                // 2, opening it.
                Assert.True(authority.Hit(1, Client, s.AttemptToken, step, t, t, true));
                lastTarget = s.TargetCenter;
                lastTime = t;
            }
            SafeSnapshot open = State(authority, 1);
            Assert.Equal(SafeMode.Open, open.Mode);
            // ulong.MaxValue stands for no operator, so the client is released when the safe
            // opens.
            Assert.Equal(ulong.MaxValue, open.OperatorClientId);
            Assert.Equal(0, open.Failures);
        }

        [Theory]
        [InlineData(1.0, 0.99, SafeMode.Jammed)]
        [InlineData(0.0, 0.0, SafeMode.Locked)]
        [InlineData(0.25, 0.2, SafeMode.Jammed)]
        [InlineData(0.25, 0.25, SafeMode.Locked)]
        public void MissJamsAccordingToJamChance(double jamChance, double roll, SafeMode expected)
        {
            int rolls = 0;
            // A miss jams when the roll is below the chance: 0.2 < 0.25 jams, while 0.25 does not
            // and leaves the safe Locked.
            SafeAuthority authority = Create(jamChance, () => { rolls++; return roll; });
            authority.Register(1);
            authority.Start(1, Client, 100, true);
            SafeSnapshot s = State(authority, 1);
            // Half a turn away from the target is always a miss.
            double t = TimeAtPhase(s, s.TargetCenter + 0.5);

            // true means the miss was accepted and judged, not that it hit.
            Assert.True(authority.Hit(1, Client, s.AttemptToken, 0, t, t, true));
            SafeSnapshot after = State(authority, 1);
            Assert.Equal(expected, after.Mode);
            Assert.Equal(1, after.Failures);
            Assert.Equal(0, after.Step);
            // A miss ends the attempt and releases the operator whether the safe jams or locks.
            Assert.Equal(ulong.MaxValue, after.OperatorClientId);
            // Chances of 0 and 1 are decided without drawing from the failure stream.
            Assert.Equal(jamChance > 0 && jamChance < 1 ? 1 : 0, rolls);
        }

        [Fact]
        public void TickFailsOnlyAfterDeadlinePlusTolerance()
        {
            SafeAuthority authority = Create(0, null);
            authority.Register(1);
            authority.Start(1, Client, 100, true);
            double deadline = State(authority, 1).Deadline;

            // 0.17 past the deadline is still within the 0.18 tolerance; 0.19 is beyond it, so
            // with jam chance 0 the safe locks and counts one failure.
            Assert.False(authority.Tick(1, deadline + 0.17, true));
            Assert.Equal(SafeMode.Active, State(authority, 1).Mode);
            Assert.True(authority.Tick(1, deadline + 0.19, true));
            SafeSnapshot after = State(authority, 1);
            Assert.Equal(SafeMode.Locked, after.Mode);
            Assert.Equal(1, after.Failures);
        }

        [Fact]
        public void DecoderStartsOneSafeAndOpensItAtItsDeadline()
        {
            SafeAuthority authority = Create(0, null);
            authority.Register(1);
            authority.Register(2);

            // The value 42 cannot start a second safe, but 43 can, even for the same client.
            Assert.True(authority.StartDecoder(1, Client, 42, 1, 100));
            Assert.False(authority.StartDecoder(2, Client, 42, 1, 100));
            Assert.Equal(SafeMode.Locked, State(authority, 2).Mode);
            Assert.True(authority.StartDecoder(2, Client, 43, 1, 100));

            // DecoderSeconds is 15, so the safe opens at 115 and not a moment earlier.
            Assert.False(authority.Tick(1, 114.9999, true));
            Assert.Equal(SafeMode.Decoding, State(authority, 1).Mode);
            // Tick returns true when it changes the state, here at exactly 100 + 15.
            Assert.True(authority.Tick(1, 115, true));
            SafeSnapshot open = State(authority, 1);
            Assert.Equal(SafeMode.Open, open.Mode);
            // Opening by decoder also clears the operator.
            Assert.Equal(ulong.MaxValue, open.OperatorClientId);
        }
    }
}
