using System;
using IndustrialGoldSafe.Core;
using Xunit;

namespace IndustrialGoldSafe.Tests
{
    public class QteMathTests
    {
        // Step opens at 10 s, 2 s per turn, target at phase 0 with 0.1 half width and 0.02 phase edge tolerance.
        private static SafeSnapshot Window()
        {
            return new SafeSnapshot
            {
                StepStartTime = 10,
                Deadline = 12,
                PhaseAtStart = 0,
                PeriodSeconds = 2,
                TargetCenter = 0,
                TargetWidth = 0.2,
                EdgeToleranceSeconds = 0.04
            };
        }

        [Fact]
        public void PointerWrapAndDistanceStayOnTheUnitCircle()
        {
            Assert.Equal(0.5, QteMath.Pointer(3.7, 1, 1.8), 9);
            // Before the start the pointer rests at zero instead of going negative.
            Assert.Equal(0, QteMath.Pointer(0.5, 1, 1.8));
            Assert.Equal(0.25, QteMath.WrapPhase(1.25), 12);
            Assert.Equal(0.75, QteMath.WrapPhase(-0.25), 12);
            // The short way round crosses the wrap, in either argument order.
            Assert.Equal(0.1, QteMath.CircleDistance(0.95, 0.05), 9);
            Assert.Equal(0.1, QteMath.CircleDistance(0.05, 0.95), 9);
            Assert.Equal(0.2, QteMath.CircleDistance(0.2, 0.4), 9);
        }

        [Fact]
        public void SnapshotPointerClampsToPhaseAtStartBeforeTheStepOpens()
        {
            SafeSnapshot s = Window();
            s.PhaseAtStart = 0.3;
            // Without the clamp 9 s would run backwards to 0.8.
            Assert.Equal(0.3, QteMath.Pointer(9, s), 9);
            Assert.Equal(0.8, QteMath.Pointer(11, s), 9);
            Assert.Equal(0.3, QteMath.Pointer(12, s), 9);
        }

        [Fact]
        public void HitWindowIncludesEdgeToleranceAndOnlyOpenStepTime()
        {
            SafeSnapshot s = Window();
            // Half width 0.1 plus 0.04 s / 2 s = 0.12 phase, i.e. 0.24 s either side of the target.
            Assert.True(QteMath.IsHit(10.23, s));
            Assert.False(QteMath.IsHit(10.25, s));
            // The same tolerance applies across the wrap, approaching the target from below.
            Assert.True(QteMath.IsHit(11.77, s));
            Assert.False(QteMath.IsHit(11.75, s));
            // On target by phase, but outside the step's time span.
            Assert.True(QteMath.IsHit(12, s));
            Assert.False(QteMath.IsHit(12.01, s));
            Assert.False(QteMath.IsHit(9.99, s));
        }
    }

    public class QteInputHistoryTests
    {
        private static SafeSnapshot Current()
        {
            return new SafeSnapshot
            {
                SafeId = 4,
                LevelNonce = 7,
                AttemptToken = 3,
                Revision = 2,
                Step = 1,
                Mode = SafeMode.Active,
                StepStartTime = 0,
                Deadline = 100
            };
        }

        [Fact]
        public void CaptureUsesLastFrameAtOrBeforeThePressAndRefusesStaleInput()
        {
            SafeSnapshot current = Current();
            QteInputHistory history = new QteInputHistory();
            history.Record(current, 50.00, 1.00);
            history.Record(current, 50.02, 1.02);
            history.Record(current, 50.04, 1.04);
            SafeSnapshot rendered;
            double serverTime;

            Assert.True(history.TryCapture(current, 1.03, 1.05, out rendered, out serverTime));
            Assert.Equal(50.02, serverTime);
            Assert.Equal(current.AttemptToken, rendered.AttemptToken);
            Assert.True(history.TryCapture(current, 1.04, 1.04, out rendered, out serverTime));
            Assert.Equal(50.04, serverTime);

            // Processed more than 0.1 s after the press.
            Assert.False(history.TryCapture(current, 1.03, 1.14, out rendered, out serverTime));
            // A press claimed from the future.
            Assert.False(history.TryCapture(current, 1.06, 1.04, out rendered, out serverTime));
            // The newest frame before the press is more than 0.1 s older than it.
            Assert.False(history.TryCapture(current, 1.20, 1.20, out rendered, out serverTime));
        }

        [Fact]
        public void NewestEligibleFrameFromAnotherAttemptRevisionOrStepRefusesCapture()
        {
            Action<SafeSnapshot>[] changes =
            {
                s => s.AttemptToken++,
                s => s.Revision++,
                s => s.Step++
            };
            foreach (Action<SafeSnapshot> change in changes)
            {
                SafeSnapshot current = Current();
                SafeSnapshot other = Current();
                change(other);
                QteInputHistory history = new QteInputHistory();
                history.Record(current, 50.00, 1.00);
                history.Record(other, 50.02, 1.02);
                SafeSnapshot rendered;
                double serverTime;

                // The matching older frame must not be used as a fallback.
                Assert.False(history.TryCapture(current, 1.03, 1.03, out rendered, out serverTime));
                Assert.True(history.TryCapture(current, 1.01, 1.01, out rendered, out serverTime));
                Assert.Equal(50.00, serverTime);
            }
        }

        [Fact]
        public void HistoryKeepsOnlyTheNewest64Frames()
        {
            SafeSnapshot current = Current();
            QteInputHistory history = new QteInputHistory();
            // 65 frames within 0.065 s, so only the capacity limit can drop one.
            for (int i = 0; i <= 64; i++)
            {
                history.Record(current, 100 + i, 1.0 + i * 0.001);
            }
            SafeSnapshot rendered;
            double serverTime;

            Assert.False(history.TryCapture(current, 1.0, 1.0, out rendered, out serverTime));
            Assert.True(history.TryCapture(current, 1.0 + 0.001, 1.0 + 0.001, out rendered, out serverTime));
            Assert.Equal(101, serverTime);
            Assert.True(history.TryCapture(current, 1.0 + 64 * 0.001, 1.0 + 64 * 0.001, out rendered, out serverTime));
            Assert.Equal(164, serverTime);
        }
    }
}
