/*
 * Holds the shared data and pure calculations for a timed unlock game. A pointer sweeps a unit
 * phase circle and a press must land near a target before a deadline. Alongside the safe's mode,
 * snapshot and hit math, it provides a short history that matches an input press to the snapshot
 * current at that moment, a correction rule for decoder item weights, a weighted roll for a reward
 * count, and range-checked tuning options. QteMath and QteInputHistory both read SafeSnapshot
 * fields, and the history stores and returns only Copy results.
 */
using System;

namespace IndustrialGoldSafe.Core
{
    /// <summary>
    /// Failed and Expired take the implicit values 5 and 6.
    /// </summary>
    public enum SafeMode : byte { Locked=0, Active=1, Open=2, Jammed=3, Decoding=4, Failed, Expired }
    public static class QteMath
    {
        public static bool IsFinite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        /// <summary>
        /// Returns how far into the current cycle now lies, in [0,1); non-finite input, a
        /// non-positive period or a now before start gives 0. Example: now 3.7, start 1, period
        /// 1.85 gives 2.7/1.85 = 1.459, so 0.459.
        /// </summary>
        public static double Pointer(double now,double start,double period) { if(!IsFinite(now)||!IsFinite(start)||!IsFinite(period)||period<=0||now<start) return 0; var p=(now-start)/period; return p-Math.Floor(p); }
        public static double WrapPhase(double phase) { if(!IsFinite(phase)) return 0; return phase-Math.Floor(phase); }
        /// <summary>
        /// Starts from PhaseAtStart and advances one turn per PeriodSeconds; a now before
        /// StepStartTime counts as zero elapsed, so the pointer never runs backwards.
        /// </summary>
        public static double Pointer(double now,SafeSnapshot state)=>state==null||!IsFinite(now)||!IsFinite(state.StepStartTime)||!IsFinite(state.PhaseAtStart)||!IsFinite(state.PeriodSeconds)||state.PeriodSeconds<=0?0:WrapPhase(state.PhaseAtStart+Math.Max(0,now-state.StepStartTime)/state.PeriodSeconds);
        /// <summary>
        /// Shortest way round the circle, in [0,0.5]. Example: 0.95 and 0.05 give wrap(1.4) = 0.4,
        /// then |0.4-0.5| = 0.1 instead of 0.9.
        /// </summary>
        public static double CircleDistance(double a,double b)=>Math.Abs(WrapPhase(a-b+.5)-.5);
        /// <summary>
        /// A press hits only inside [StepStartTime, Deadline] and within half the target width plus
        /// the edge tolerance turned from seconds into phase. With the defaults that is 0.09 +
        /// 0.03/1.85 = 0.1062 of a turn either side of TargetCenter; 1e-12 absorbs rounding at the
        /// edge. state must not be null.
        /// </summary>
        public static bool IsHit(double time,SafeSnapshot state)=>time>=state.StepStartTime&&time<=state.Deadline&&CircleDistance(Pointer(time,state),state.TargetCenter)<=state.TargetWidth*.5+state.EdgeToleranceSeconds/state.PeriodSeconds+1e-12;
    }
    public sealed class SafeSnapshot
    {
        /// <summary>
        /// Every field is a value type, so the memberwise Copy is fully independent. ulong.MaxValue
        /// in the client and decoder ids marks none, and SafeView treats any other DecoderObjectId
        /// as a mounted decoder.
        /// </summary>
        public ulong SafeId,LevelNonce,AttemptToken;public int Revision,Step,Failures,RequiredSteps;public SafeMode Mode;public ulong OperatorClientId=ulong.MaxValue;public double StepStartTime,Deadline,TargetCenter,PeriodSeconds,TargetWidth,JamChancePerFailure,PhaseAtStart,EdgeToleranceSeconds,NextPeriodSeconds,DecodeStartedAt,DecodeDeadline;public ulong DecoderObjectId=ulong.MaxValue,DecoderInstallerClientId=ulong.MaxValue;public SafeSnapshot Copy()=>(SafeSnapshot)MemberwiseClone();
    }
    public sealed class QteInputHistory
    {
        public const double MaximumInputAgeSeconds=.1;
        private const double RetainedSeconds=.2;
        private const int Capacity=64;
        private readonly Frame[] frames=new Frame[Capacity];
        private int first;
        private int count;
        public void Record(SafeSnapshot snapshot,double serverTime,double realtime)
        {
            if(!Usable(snapshot)||!QteMath.IsFinite(serverTime)||!QteMath.IsFinite(realtime))return;
            // Frames must arrive in non-decreasing realtime so the newest-first search stays
            // ordered; frames more than 0.2 s older than the new one are pruned first.
            if(count>0&&realtime<At(count-1).Realtime)return;
            while(count>0&&realtime-At(0).Realtime>RetainedSeconds)DropFirst();
            if(count==Capacity)DropFirst();
            frames[(first+count)%Capacity]=new Frame{State=snapshot.Copy(),ServerTime=serverTime,Realtime=realtime};count++;
        }
        public bool TryCapture(SafeSnapshot current,double pressRealtime,double processingRealtime,out SafeSnapshot rendered,out double inputServerTime)
        {
            rendered=null;inputServerTime=0;
            if(!Usable(current)||!QteMath.IsFinite(pressRealtime)||!QteMath.IsFinite(processingRealtime)
                ||pressRealtime>processingRealtime+.005+1e-9
                ||processingRealtime-pressRealtime>MaximumInputAgeSeconds+1e-9)return false;
            // A frame recorded after the press was not yet shown when it happened; the min also
            // covers a press stamped up to 5 ms after processing.
            var deadline=Math.Min(pressRealtime,processingRealtime);
            // The first frame at or before the press decides the outcome. It is returned only if
            // it is at most 0.1 s older than the press, comes from the same safe, level, attempt,
            // revision and step, and has a server time inside the step. Otherwise the capture
            // fails without trying older frames. Example: frames at 10.00, 10.03 and 10.06 with
            // press 10.045 pick 10.03.
            for(var offset=count-1;offset>=0;offset--)
            {
                var frame=At(offset);
                if(frame.Realtime>deadline)continue;
                var state=frame.State;
                if(pressRealtime-frame.Realtime>MaximumInputAgeSeconds+1e-9||state.SafeId!=current.SafeId
                    ||state.LevelNonce!=current.LevelNonce||state.AttemptToken!=current.AttemptToken
                    ||state.Revision!=current.Revision||state.Step!=current.Step
                    ||frame.ServerTime<state.StepStartTime)return false;
                rendered=state.Copy();inputServerTime=frame.ServerTime;return true;
            }
            return false;
        }
        public void Clear(){Array.Clear(frames,0,frames.Length);first=count=0;}
        private static bool Usable(SafeSnapshot state)=>state!=null&&state.Mode==SafeMode.Active&&QteMath.IsFinite(state.StepStartTime)&&QteMath.IsFinite(state.Deadline);
        private Frame At(int offset)=>frames[(first+offset)%Capacity];
        /// <summary>
        /// Clearing the slot drops the reference to the evicted snapshot.
        /// </summary>
        private void DropFirst(){frames[first]=default;first=(first+1)%Capacity;count--;}
        private struct Frame{public SafeSnapshot State;public double ServerTime,Realtime;}
    }
    public readonly struct DecoderWeightResult
    {
        public readonly DecoderWeightOutcome Outcome;
        public readonly float Weight;
        internal DecoderWeightResult(DecoderWeightOutcome outcome,float weight){Outcome=outcome;Weight=weight;}
        public bool HasCorrection=>Outcome==DecoderWeightOutcome.Corrected;
    }
    public static class DecoderWeight
    {
        public const float MinimumWeight=1f;
        public const float MaximumWeight=10f;
        public const float Epsilon=.0001f;
        /// <summary>
        /// A drop beyond Epsilon means the weight is already gone, and a rise or a non-finite input
        /// needs nothing. When the weight stayed the same, the item's weight above 1 is subtracted
        /// from before and the result is clamped to [1,10]. Corrected is returned only if that
        /// result is lower than after. Example: before 2.5, after 2.5, itemWeight 1.3 gives 2.2.
        /// </summary>
        public static DecoderWeightResult Evaluate(float before,float after,float itemWeight)
        {
            if(!Finite(before)||!Finite(after)||!Finite(itemWeight))return new DecoderWeightResult(DecoderWeightOutcome.NotRequired,after);
            if(after<before-Epsilon)return new DecoderWeightResult(DecoderWeightOutcome.AlreadyRemoved,after);
            if(after>before+Epsilon)return new DecoderWeightResult(DecoderWeightOutcome.NotRequired,after);
            float extra=Math.Max(0,itemWeight-1);
            if(extra<=0)return new DecoderWeightResult(DecoderWeightOutcome.NotRequired,after);
            float corrected=Math.Min(MaximumWeight,Math.Max(MinimumWeight,before-extra));
            return corrected>=after-Epsilon?new DecoderWeightResult(DecoderWeightOutcome.NotRequired,after):new DecoderWeightResult(DecoderWeightOutcome.Corrected,corrected);
        }
        private static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
    }
    public static class GoldRewardCount
    {
        public const string DefaultWeights="70,20,6,3,1";
        public static int Select(Random random,int minimum,int maximum,string weights)
        {
            if(random==null)throw new ArgumentNullException(nameof(random));
            return SelectRoll(random.NextDouble(),minimum,maximum,weights);
        }
        /// <summary>
        /// Minimum and maximum are clamped to 1..5, with maximum at least minimum, and count i uses
        /// weight slot i-1. Defaults over 1..5: total 100, so roll 0.85 passes 0.70 and stops below
        /// 0.90, giving 2. Over 2..3 the weights 20 and 6 make roll 0.8 exceed 20/26 and give 3.
        /// </summary>
        public static int SelectRoll(double roll,int minimum,int maximum,string weights)
        {
            if(!Finite(roll)||roll<0||roll>1)throw new ArgumentOutOfRangeException(nameof(roll));
            minimum=Math.Max(1,Math.Min(5,minimum));maximum=Math.Max(minimum,Math.Max(1,Math.Min(5,maximum)));
            var parsed=Parse(weights) ?? Fallback;
            double maximumWeight=0;
            for(int i=minimum-1;i<maximum;i++)maximumWeight=Math.Max(maximumWeight,parsed[i]);
            // All-zero weights in range switch to the fallback table, whose entries are all
            // positive.
            if(maximumWeight==0){parsed=Fallback;maximumWeight=Fallback[minimum-1];}
            double total=0;
            for(int i=minimum-1;i<maximum;i++)total+=parsed[i];
            // If the sum overflows to infinity or the largest weight is below 1e-200, every weight
            // is divided by the largest so the sum becomes finite and usable.
            var scale=!Finite(total)||maximumWeight<1e-200?maximumWeight:1d;
            if(scale!=1){total=0;for(int i=minimum-1;i<maximum;i++)total+=parsed[i]/scale;}
            double cumulative=0;int last=minimum;
            for(int i=minimum-1;i<maximum;i++)
            {
                // Zero weights can never be chosen; last keeps the highest weighted count,
                // returned when roll is 1 or rounding leaves the final ratio just under it.
                if(parsed[i]==0)continue;last=i+1;cumulative+=parsed[i]/scale;
                if(roll<cumulative/total)return i+1;
            }
            return last;
        }
        /// <summary>
        /// Needs exactly five comma-separated invariant-culture numbers, all finite and
        /// non-negative with one positive; anything else yields null and the default table.
        /// </summary>
        private static double[] Parse(string text)
        {
            if(string.IsNullOrWhiteSpace(text))return null;
            var parts=text.Split(',');if(parts.Length!=5)return null;
            var values=new double[5];var hasPositive=false;
            for(int i=0;i<values.Length;i++)
            {
                if(!double.TryParse(parts[i],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out values[i])||!Finite(values[i])||values[i]<0)return null;
                hasPositive|=values[i]>0;
            }
            return hasPositive?values:null;
        }
        private static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
        private static readonly double[] Fallback={70,20,6,3,1};
    }
    public sealed class SafeNetworkOptions
    {
        public int RequiredSteps=5;
        public double JamChancePerFailure=.25;
        public double PeriodSeconds=1.85;
        public double EndPeriodSeconds=1.25;
        public double TargetWidth=.18;
        public double EndTargetWidth=.10;
        public double EdgeToleranceSeconds=.03;
        public double MinimumTargetLeadSeconds=.35;
        public double StepTimeoutSeconds=10;
        public double PrepareSeconds=.8;
        public double InteractionDistance=3.0;
        public double TimestampToleranceSeconds=.18;
        public double MaximumRoundTripCompensationSeconds=.15;
        public double DecoderSeconds=15;
        /// <summary>
        /// Adds half the round trip, capped, to the base tolerance; a negative or non-finite round
        /// trip counts as 0. Example: 0.18 + min(0.2*0.5, 0.15) = 0.28.
        /// </summary>
        public double EffectiveTimestampTolerance=>TimestampToleranceSeconds+Math.Min(Math.Max(0,QteMath.IsFinite(CurrentRoundTripSeconds)?CurrentRoundTripSeconds:0)*.5,MaximumRoundTripCompensationSeconds);
        public double CurrentRoundTripSeconds;
        public SafeNetworkOptions ValidatedCopy()
        {
            // End period and end width may not exceed their starting values, and a step timeout
            // must last at least one period.
            if(RequiredSteps<1||RequiredSteps>30||!Within(JamChancePerFailure,0,1)||!Within(PeriodSeconds,.5,20)||!Within(EndPeriodSeconds,.5,20)||EndPeriodSeconds>PeriodSeconds||!Within(TargetWidth,.05,.8)||!Within(EndTargetWidth,.05,.8)||EndTargetWidth>TargetWidth||!Within(EdgeToleranceSeconds,0,.1)||!Within(MinimumTargetLeadSeconds,0,5)||!Within(StepTimeoutSeconds,1,120)||!Within(PrepareSeconds,.1,5)||!Within(InteractionDistance,1,10)||!Within(TimestampToleranceSeconds,0,.3)||!Within(MaximumRoundTripCompensationSeconds,0,.5)||!Within(DecoderSeconds,1,300)||StepTimeoutSeconds<PeriodSeconds)throw new ArgumentOutOfRangeException("options","Invalid safe timing or jam probability.");
            return (SafeNetworkOptions)MemberwiseClone();
        }
        static bool Within(double n,double lo,double hi)=>QteMath.IsFinite(n)&&n>=lo&&n<=hi;
    }
}
