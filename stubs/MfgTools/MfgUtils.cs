// Stand-in for the maker's manufacturing-tools library Agilent.Apa.MfgTools.MfgUtils:
// console logging, small math/sleep helpers, DAC settings written through the driver's latches,
// ABUS measurements read through the driver, and the two adjustment iterations the operations use
// (minimizeOffset: secant iteration of a setting until a reading hits a target; findMinMax: search
// of a setting for the minimum or maximum of a reading). Only the members the module calls.
using System;
using System.Threading;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>How much a log line matters; only handed to LoggingUtils. Names for the same level share a value.</summary>
    public enum LogVerbosityEnum
    {
        NoVerbosity = 0, VerboseOff = 0,
        Error = 1, Errors = 1, ErrorVerbosity = 1, VerbosityErrorLog = 1,
        Quiet = 2, HighestQuiet = 2, Minimal = 2, minimum = 2, VebosityMinimum = 2, LOW = 2, Basic = 2,
        Normal = 3, normal = 3, NORMAL = 3, Standard = 3, STANDARD = 3, Medium = 3, Coarse = 3,
        ActionsAndResults = 3, InformationalVerbosity = 3,
        Detail = 4, DETAIL = 4, Detailed = 4, High = 4, Verbose = 4, verbose = 4, ExtraVerbose = 4,
        LogMathSummaryVerbose = 4, REPORTVERBOSE = 4,
        Debug = 5, DebugOnly = 5, DebugPlus = 5, DebugLowVerbosity = 5, DebugHighVerbosity = 5, VerbosityDebug = 5,
        InDebugMode = 5, DeveloperDebugging = 5, DiagnosticVerbosity = 5, DIAGNOSTICS = 5, BitLink = 5,
        VerboseLevel8 = 6, MaxDetails = 6, All = 6, ALL = 6
    }

    public static class LoggingUtils
    {
        /// <summary>Writes the text to the console (no threshold is applied).</summary>
        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text)
        {
            Console.Out.WriteLine(text);
        }
    }

    public static class MiscUtils
    {
        public static void sleep(int ms)
        {
            Thread.Sleep(ms);
        }

        /// <summary>A divisor safe to divide by: the value, or +/-minMagnitude when it is smaller than that (0 gives +minMagnitude).</summary>
        public static double denom(double value, double minMagnitude)
        {
            if (Math.Abs(value) >= minMagnitude) return value;
            return value < 0 ? -minMagnitude : minMagnitude;
        }

        public static double maxValue(double a, double b)
        {
            return Math.Max(a, b);
        }
    }

    /// <summary>Something an iteration can set: a value kept within limits and on its step grid.</summary>
    public abstract class Setting
    {
        private readonly double mStep;

        protected Setting(double init, double min, double max, double step)
        {
            SettingValue = init;
            SettingLowerLimit = min;
            SettingUpperLimit = max;
            mStep = step;
        }

        public double SettingLowerLimit { get; set; }
        public double SettingUpperLimit { get; set; }
        public double SettingValue { get; private set; }

        /// <summary>Smallest change of the setting (the DAC step, or 1).</summary>
        internal double Resolution { get { return mStep > 0 ? mStep : 1; } }

        /// <summary>Clamps the value to the limits, rounds it to the step, writes it and keeps it as SettingValue.</summary>
        public void ApplySetting(double value)
        {
            double v = Math.Min(Math.Max(value, SettingLowerLimit), SettingUpperLimit);
            v = Math.Round(v / Resolution, MidpointRounding.AwayFromZero) * Resolution;
            v = Math.Min(Math.Max(v, SettingLowerLimit), SettingUpperLimit);
            Write(v);
            SettingValue = v;
        }

        protected abstract void Write(double value);
    }

    /// <summary>A DAC latch of the instrument, written through ISourceAdjustment.WriteLatch.</summary>
    public class DacSetting : Setting
    {
        private readonly ISourceAdjustment mDut;
        private readonly string mLatch;

        public DacSetting(ISourceAdjustment dut, string latch, double init, double min, double max, double step = 1)
            : base(init, min, max, step)
        {
            mDut = dut;
            mLatch = latch;
        }

        protected override void Write(double value)
        {
            mDut.WriteLatch(mLatch, value);
        }
    }

    /// <summary>A reading of an ABUS node: ReadAbus(node, averages, delay_ms, settle_ms).</summary>
    public class AbusMeas
    {
        private readonly ISourceAdjustment mDut;
        private readonly string mNode;
        private readonly int mSettle_ms;
        private readonly int mDelay_ms;
        private readonly int mAverages;

        /// <param name="init">the caller's current reading (unused until MakeMeas replaces it)</param>
        /// <param name="settle_ms">wait before reading, e.g. after a setting changed</param>
        /// <param name="delay_ms">delay between the averaged samples</param>
        /// <param name="averages">number of samples averaged</param>
        public AbusMeas(ISourceAdjustment dut, string node, double init, int settle_ms, int delay_ms, int averages)
        {
            mDut = dut;
            mNode = node;
            LastValue = init;
            mSettle_ms = settle_ms;
            mDelay_ms = delay_ms;
            mAverages = averages;
        }

        internal double LastValue { get; private set; }

        public double MakeMeas()
        {
            LastValue = mDut.ReadAbus(mNode, mAverages, mDelay_ms, mSettle_ms);
            return LastValue;
        }
    }

    /// <summary>
    /// State of a minimizeOffset run: move Setting until AbusMeas reads DesiredMeas within the accuracy.
    /// Slope is the estimated change of the reading per unit of setting (0 = unknown).
    /// </summary>
    public class MinimizeOffsetIteration
    {
        public MinimizeOffsetIteration(string name, Setting setting, AbusMeas meas, double initSetting, double initMeas,
            double desiredMeas, double accuracy, double slopeEstimate, int maxIterations)
        {
            IterationName = name;
            Setting = setting;
            Meas = meas;
            SettingValue = initSetting;
            MeasValue = initMeas;
            DesiredMeas = desiredMeas;
            Accuracy = Math.Abs(accuracy);   // a tolerance is a magnitude, whatever the sign of the target it came from
            Slope = slopeEstimate;
            MaxIterations = maxIterations;
            SettingLowerLimit = setting.SettingLowerLimit;
            SettingUpperLimit = setting.SettingUpperLimit;
        }

        public string IterationName { get; set; }
        /// <summary>Range the iteration may move the setting in (starts as the Setting's limits).</summary>
        public double SettingLowerLimit { get; set; }
        public double SettingUpperLimit { get; set; }
        public double SettingValue { get; private set; }
        public double MeasValue { get; set; }
        public double Slope { get; set; }
        public double DesiredMeas { get; set; }

        internal Setting Setting { get; private set; }
        internal AbusMeas Meas { get; private set; }
        internal double Accuracy { get; private set; }
        internal int MaxIterations { get; private set; }

        /// <summary>Applies the setting (kept within this iteration's limits), measures, and returns the reading.</summary>
        public double MeasureAtSetting(double setting)
        {
            Setting.ApplySetting(Math.Min(Math.Max(setting, SettingLowerLimit), SettingUpperLimit));
            SettingValue = Setting.SettingValue;
            MeasValue = Meas.MakeMeas();
            return MeasValue;
        }
    }

    /// <summary>
    /// State of a findMinMax run: move Setting to the extremum of the AbusMeas reading.
    /// zeroCrossingUp false seeks the minimum (as the module's caller, "such that ... is minimized"), true the maximum.
    /// </summary>
    public class FindMinMaxIteration
    {
        public FindMinMaxIteration(string name, Setting setting, AbusMeas meas, double initSetting, double initMeas,
            double accuracy, bool zeroCrossingUp, int maxIterations)
        {
            IterationName = name;
            Setting = setting;
            Meas = meas;
            SettingValue = initSetting;
            MeasValue = initMeas;
            Accuracy = accuracy;
            ZeroCrossingUp = zeroCrossingUp;
            MaxIterations = maxIterations;
        }

        internal string IterationName { get; private set; }
        internal Setting Setting { get; private set; }
        internal AbusMeas Meas { get; private set; }
        internal double SettingValue { get; private set; }
        internal double MeasValue { get; private set; }
        internal double Accuracy { get; private set; }
        internal bool ZeroCrossingUp { get; private set; }
        internal int MaxIterations { get; private set; }

        internal double MeasureAtSetting(double setting)
        {
            Setting.ApplySetting(setting);
            SettingValue = Setting.SettingValue;
            MeasValue = Meas.MakeMeas();
            return MeasValue;
        }
    }

    /// <summary>
    /// The iterations. Status codes (out int status): 0 done (returns true); 1 the iterations ran out;
    /// 2 the setting is stuck at its lower limit; 3 at its upper limit; 4 the reading never changed with the setting.
    /// Callers treat 2, 3 and 4 as hard failures and 1 as a near miss. On a failure of minimizeOffset the setting
    /// is left at the best one found.
    /// </summary>
    public static class IterationRoutines
    {
        private const int StatusDone = 0;
        private const int StatusMaxIterations = 1;
        private const int StatusLowerLimit = 2;
        private const int StatusUpperLimit = 3;
        private const int StatusNoResponse = 4;

        /// <summary>
        /// Secant iteration from the current setting (re-measured first): step by (desired - reading) / Slope, at least
        /// one setting step, re-estimating Slope from each pair of readings. While the slope is unknown (0) it probes
        /// with growing steps, turning back at a limit. Once readings on both sides of the desired value are seen,
        /// steps stay between them (bisecting when the secant leaves), and it stops (status 1) when they are adjacent
        /// settings. Returns true when the reading is within accuracy of DesiredMeas.
        /// </summary>
        public static bool minimizeOffset(MinimizeOffsetIteration iter, out int iterations, out int status)
        {
            double lower = Math.Max(iter.SettingLowerLimit, iter.Setting.SettingLowerLimit);
            double upper = Math.Min(iter.SettingUpperLimit, iter.Setting.SettingUpperLimit);
            double res = iter.Setting.Resolution;
            double probe = Math.Max(res, (upper - lower) / 100);
            int probeDir = 1;

            double s = iter.SettingValue;
            double m = iter.MeasureAtSetting(s);
            s = iter.SettingValue;
            double firstM = m, bestS = s, bestM = m;
            double below = double.NaN, above = double.NaN;   // settings read below / above the desired value
            bool responded = false;
            int count = 0;
            status = StatusMaxIterations;

            while (Math.Abs(m - iter.DesiredMeas) > iter.Accuracy)
            {
                if (m < iter.DesiredMeas) below = s;
                if (m > iter.DesiredMeas) above = s;
                bool bracketed = !double.IsNaN(below) && !double.IsNaN(above);
                double lo = Math.Min(below, above), hi = Math.Max(below, above);
                if (bracketed && hi - lo <= res) break;       // target between two adjacent settings
                if (count >= iter.MaxIterations) break;

                double slope = iter.Slope;
                bool haveSlope = slope != 0 && !double.IsNaN(slope) && !double.IsInfinity(slope);
                double next;
                if (haveSlope)
                {
                    next = s + (iter.DesiredMeas - m) / slope;
                    if (Math.Abs(next - s) < res) next = next >= s ? s + res : s - res;
                }
                else
                {
                    if ((probeDir > 0 && s >= upper) || (probeDir < 0 && s <= lower)) probeDir = -probeDir;
                    next = s + probeDir * probe;
                    probe = Math.Min(probe * 2, Math.Max(res, upper - lower));
                }

                if (bracketed)
                {
                    if (!(next > lo && next < hi)) next = (lo + hi) / 2;   // secant left the bracket: bisect
                }
                else if (haveSlope && next > upper)
                {
                    if (s >= upper) { status = StatusUpperLimit; break; }
                    next = upper;
                }
                else if (haveSlope && next < lower)
                {
                    if (s <= lower) { status = StatusLowerLimit; break; }
                    next = lower;
                }
                next = Math.Min(Math.Max(next, lower), upper);

                double m1 = iter.MeasureAtSetting(next);
                double s1 = iter.SettingValue;
                count++;
                if (s1 != s) iter.Slope = (m1 - m) / (s1 - s);
                if (m1 != firstM) responded = true;
                s = s1;
                m = m1;
                if (double.IsNaN(bestM) || Math.Abs(m - iter.DesiredMeas) < Math.Abs(bestM - iter.DesiredMeas))
                {
                    bestS = s;
                    bestM = m;
                }
            }

            iterations = count;
            if (Math.Abs(m - iter.DesiredMeas) <= iter.Accuracy)
            {
                status = StatusDone;
                return true;
            }
            if (status == StatusMaxIterations && !responded) status = StatusNoResponse;
            if (bestS != s) iter.MeasureAtSetting(bestS);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, string.Format(
                "{0}: failed (status {1}) after {2} iterations; setting {3}, reading {4}, desired {5}",
                iter.IterationName, status, count, iter.SettingValue, iter.MeasValue, iter.DesiredMeas));
            return false;
        }

        /// <summary>
        /// Finds the setting of the smallest reading (zeroCrossingUp false) or the largest (true): walks downhill with
        /// doubling steps until the extremum is bracketed, then steps to the zero crossing of the slope (secant between
        /// the slopes of the two bracket halves) until the bracket is one setting step wide or its readings are within
        /// accuracy of the best. Status 2/3 when the extremum lies at or beyond a limit of the setting.
        /// </summary>
        public static bool findMinMax(FindMinMaxIteration iter, out int iterations, out int status)
        {
            double lower = iter.Setting.SettingLowerLimit;
            double upper = iter.Setting.SettingUpperLimit;
            double res = iter.Setting.Resolution;
            double sign = iter.ZeroCrossingUp ? -1 : 1;      // minimise sign * reading
            double step = Math.Max(res, (upper - lower) / 32);
            int count = 0;
            bool responded = false;
            int st = StatusMaxIterations;

            double b = iter.SettingValue;
            double fb = sign * iter.MeasureAtSetting(b);
            b = iter.SettingValue;
            double f0 = fb;
            double a = double.NaN, fa = double.NaN, c = double.NaN, fc = double.NaN;

            Func<double, double> f = x =>
            {
                double v = sign * iter.MeasureAtSetting(x);
                count++;
                if (v != f0) responded = true;
                return v;
            };

            // 1. bracket the extremum: a < b < c with f(b) below f(a) and f(c)
            while (count < iter.MaxIterations)
            {
                double up = Math.Min(b + step, upper);
                double down = Math.Max(b - step, lower);
                if (up <= b && down >= b) break;
                double fUp = double.NaN, fDown = double.NaN;
                if (up > b) { fUp = f(up); up = iter.SettingValue; }
                if (!(fUp < fb) && down < b && count < iter.MaxIterations) { fDown = f(down); down = iter.SettingValue; }

                int dir = fUp < fb ? 1 : (fDown < fb ? -1 : 0);
                if (dir == 0)
                {
                    if (fUp > fb && fDown > fb) { a = down; fa = fDown; c = up; fc = fUp; break; }
                    if (fUp > fb && down >= b) { st = StatusLowerLimit; break; }
                    if (fDown > fb && up <= b) { st = StatusUpperLimit; break; }
                    step = Math.Min(step * 2, Math.Max(res, upper - lower));   // flat here: look further out
                    continue;
                }

                double prev = b, fprev = fb;
                b = dir > 0 ? up : down;
                fb = dir > 0 ? fUp : fDown;
                while (true)
                {
                    if (dir > 0 ? b >= upper : b <= lower) { st = dir > 0 ? StatusUpperLimit : StatusLowerLimit; break; }
                    if (count >= iter.MaxIterations) break;
                    step *= 2;
                    double n = Math.Min(Math.Max(b + dir * step, lower), upper);
                    double fn = f(n);
                    n = iter.SettingValue;
                    if (fn < fb) { prev = b; fprev = fb; b = n; fb = fn; continue; }
                    if (dir > 0) { a = prev; fa = fprev; c = n; fc = fn; }
                    else { a = n; fa = fn; c = prev; fc = fprev; }
                    break;
                }
                break;
            }

            // 2. close the bracket on the zero crossing of the slope
            while (!double.IsNaN(a) && st == StatusMaxIterations)
            {
                if (c - a <= 2 * res || (Math.Abs(fa - fb) <= iter.Accuracy && Math.Abs(fc - fb) <= iter.Accuracy))
                {
                    st = StatusDone;
                    break;
                }
                if (count >= iter.MaxIterations) break;

                double gLeft = (fb - fa) / (b - a);            // <= 0
                double gRight = (fc - fb) / (c - b);           // >= 0
                double mLeft = (a + b) / 2, mRight = (b + c) / 2;
                double x = gRight != gLeft ? mLeft - gLeft * (mRight - mLeft) / (gRight - gLeft) : b;
                x = Math.Round(x / res, MidpointRounding.AwayFromZero) * res;
                if (x <= a || x >= c || x == b)
                    x = Math.Round((b - a > c - b ? (a + b) / 2 : (b + c) / 2) / res, MidpointRounding.AwayFromZero) * res;
                if (x <= a || x >= c || x == b) { st = StatusDone; break; }

                double fx = f(x);
                x = iter.SettingValue;
                if (fx < fb)
                {
                    if (x < b) { c = b; fc = fb; } else { a = b; fa = fb; }
                    b = x;
                    fb = fx;
                }
                else if (x < b) { a = x; fa = fx; }
                else { c = x; fc = fx; }
            }

            if (st == StatusMaxIterations && !responded) st = StatusNoResponse;
            if (iter.SettingValue != b) iter.MeasureAtSetting(b);
            iterations = count;
            status = st;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, string.Format(
                "{0}: status {1} after {2} iterations; setting {3}, reading {4}",
                iter.IterationName, st, count, b, iter.MeasValue));
            return st == StatusDone;
        }
    }
}
