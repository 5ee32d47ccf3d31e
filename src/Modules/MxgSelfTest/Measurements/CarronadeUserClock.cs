/*
 * Measures the user clock at eight frequencies from 100 kHz to 200 MHz and compares each averaged
 * reading, in MHz, with that test's limits. UserRun saves the listed baseband latches first. On
 * each pass it calls initBox to load and start a sine test waveform, creating it when absent, then
 * runs testUserClock for each frequency, then calls restoreBox to put back the arb state before
 * the footer. The latches are recalled once after the last pass. testUserClock picks a source
 * frequency and path code for each target and programs the source through setUserClock, whose
 * register words come from calculateCFM and doubleToRational; it then waits for lock and averages
 * counter samples.
 */
using System;
using System.ComponentModel;
using System.Globalization;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.UI;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// -----------------------------------------------------------------
    /// <CalTestAlgorithm
    ///     Score = "707"
    ///     MenuItemCaption = "User Clock Test"
    ///     IsFactorySelection = "FALSE">
    /// </CalTestAlgorithm>
    /// -----------------------------------------------------------------
    [CalTestAlgorithm(707, "User Clock Test")]
    [DesignerCategory("Code")]
    internal class CarronadeUserClock : MxgSelfTestBase
    {
        /// <summary>
        /// Every latch that setUserClock or testUserClock writes. latchValues holds one saved value
        /// per entry and is static, so all instances share it.
        /// </summary>
        static string[] latchList = new string[]    // Stores the initial latch values
		{
            "BB: FELD53_MTC",
            "BB: FELD54_FTC",
            "BB: FELD55_CTC",
            "BB: FELD56_RTC",
            "BB: FELD57_DTC",
            "BB: FELD58_CLOCK",
            "BB: FELD59_NOISE",
            "BB: AUX_IO_USER_CLK_DIVIDER",
            "BB: AUX_IO_USER_CLK_SEL",
            "BB: AUX_IO_USER_CLK_RESET",
            "BB: AUX_IO_CNTR_SAMPLE_TRGRS",
		};
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Runtime scale read by initBox before it forces the scale to 1; restoreBox writes it
        /// back.
        /// </summary>
        private double m_runtimeScale;
        /// <summary>
        /// Arb sample clock rate read by initBox and written back by restoreBox.
        /// </summary>
        private double m_arbClockRate;

        public CarronadeUserClock(IContainer container)
            : base(container)
        {
            return;
        }


        public CarronadeUserClock()
            : base()
        {
            return;
        }

		#region User Run

		/// <summary>
		/// Each test number is the index into testFrequency, so the limit table needs one entry per
		/// frequency in the same order. Once a repeat is requested, the remaining frequencies are
		/// skipped but still counted for progress, and the pass then starts again with initBox.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool testRepeat = false;
            bool redo = false;
            bool abortFlag = false;

            int opNum = base.OperationNumber;
            // Save initial latch values
            SelfTestUtils.saveLatches(latchList, latchValues);

            string testName;
            double measured;
            int testnum;
            bool sineWavePresent = false;
            PrimaryOutcome outcome;

			// measurement frequencies
            double[] testFrequency = new double[] { 100e3, 1.999e6, 10e6, 23.99e6, 34.99e6, 138.99e6, 170.99e6, 200e6 };

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;

                testRepeat = false;

                // Called on every pass, so each repeat checks again for the waveform and rereads
                // the settings that restoreBox writes back.
                sineWavePresent = initBox();

                base.SetProgressBarTotalSteps(testFrequency.Length);

                testnum = 0;
                for (; testnum < testFrequency.Length; testnum++)
                {
                    if (!testRepeat && !base.AbortRequested)
                    {
                        do
                        {
                            // {0:g} prints the value in MHz without trailing zeros; e.g. 1.999e6
                            // gives "User Clock at 1.999 MHz".
                            testName = String.Format("User Clock at {0:g} MHz", testFrequency[testnum] / 1e6);
                            measured = testUserClock(testFrequency[testnum]);
                            if (!compareDatumToLimits(testnum, measured, testName))
                                outcome = PrimaryOutcome.Fail;
                            checkFlagsAndPause(testnum, measured, testName, out redo, out testRepeat, out abortFlag);
                        } while (redo); // do while redo
                        addTestResult(testnum, measured, testName);
                    }
                    base.IncrementProgress();
                }

                if (base.AbortRequested) outcome = PrimaryOutcome.Aborted;

                //================================
                restoreBox(sineWavePresent);
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (testRepeat);

            // Recalled once after the last pass, not after each pass.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return outcome;

        }

        /// <summary>
        /// Returns false only when the memory-size query answers -1. In that case it generates the
        /// test waveform, and restoreBox later deletes it; a waveform that was already present is
        /// left in place.
        /// </summary>
        private bool initBox()
        {
            bool sineWavePresent = true;
            //Check for sin_wfm and create if it doesn't exist
            Dut.WriteDevice(":MEM:SIZE? \"WFM1:SINE_TEST_WFM\"");
            if (Convert.ToInt32(Dut.ReadDevice()) == -1)
            {
                Dut.WriteDevice(":RAD:ARB:GEN:TEST:WAV");
                sineWavePresent = false;
            }

            Dut.WriteDevice(":RAD:ARB:RSC?");
            // Parsed with the invariant culture so that a dot decimal separator is read the same
            // way under any PC locale.
            m_runtimeScale = Convert.ToDouble(Dut.ReadDevice(), CultureInfo.InvariantCulture);

            Dut.WriteDevice(":RAD:ARB:SCL:RATE?");
            m_arbClockRate = Convert.ToDouble(Dut.ReadDevice(), CultureInfo.InvariantCulture);
            // put box into known state.
            Dut.WriteDevice(":RAD:ARB:WAV \"WFM1:SINE_TEST_WFM\"");
            Dut.WriteDevice(":RAD:ARB:STAT ON");
            Dut.WriteDevice(":RAD:ARB:RSC 1");

            return sineWavePresent;
        }

        /// <summary>
        /// Turns the arb off, restores the scale and rate that initBox saved, and deletes the test
        /// waveform only if initBox created it. It reads fields set by initBox, so it must follow
        /// initBox on the same instance.
        /// </summary>
        private void restoreBox(bool sineWavePresent)
        {
            // restore to old state
            Dut.WriteDevice(":RAD:ARB:STAT OFF");
            // The runtime scale is written with two decimals, right-aligned in five characters, so
            // 0.7 becomes " 0.70"; the sample rate uses general format.
            string cmd = String.Format(CultureInfo.InvariantCulture, ":RAD:ARB:RSC {0,5:f2}", m_runtimeScale);
            Dut.WriteDevice(cmd);
            cmd = String.Format(CultureInfo.InvariantCulture, ":RAD:ARB:SCL:RATE {0:g}", m_arbClockRate);
            Dut.WriteDevice(cmd);

            if (!sineWavePresent)
            {
                Dut.WriteDevice(":MEM:DEL \"WFM1:SINE_TEST_WFM\"");
            }
        }

        /// <summary>
        /// Returns the average of ten counter readings in MHz. The target frequency decides what
        /// setUserClock receives and which path code n goes to the select latch: below 2 MHz the
        /// target is multiplied by a power of two, from 2 to 24 MHz it is used as is, and higher
        /// bands divide it by 2, 6, 7.2 or 9. The listed test frequencies therefore map to between
        /// 6.4 and 24 MHz.
        /// </summary>
        double testUserClock(double arbFreq)
        {
            double m = 0;
            int n = 0;
            double averageFreq = 0;
            double frequencyMeasured = 0;

            // m stays 0 outside the lowest band, so the divider latch receives 0 there; inside
            // that band it receives m/2, e.g. 32 for 100 kHz.
            if (arbFreq < 2e6)
                {
                    // m is the largest power of two for which arbFreq × m ≤ 10 MHz. For 100 kHz,
                    // log2(100) ≈ 6.64, so m = 64 and the source is set to 6.4 MHz; for 1.999 MHz,
                    // m = 4 and the source is 7.996 MHz.
                    m = System.Math.Pow(2, System.Math.Floor(System.Math.Log(10e6 / arbFreq) / System.Math.Log(2)));
                    setUserClock(arbFreq * m);
                    n = 1;
                }
                else if ((arbFreq >= 2e6) && (arbFreq < 24e6))
                {
                    setUserClock(arbFreq);
                    n = 0;
                }
                else if ((arbFreq >= 24e6) && (arbFreq < 35e6))
                {
                    setUserClock(arbFreq / 2);
                    n = 2;
                }
                else if ((arbFreq >= 35e6) && (arbFreq < 139e6))
                {
                    setUserClock(arbFreq / 6);
                    n = 3;
                }
                else if ((arbFreq >= 139e6) && (arbFreq < 171e6))
                {
                    setUserClock(arbFreq / 7.2);
                    n = 4;
                }
                else
                {
                    setUserClock(arbFreq / 9);
                    n = 5;
                }

            ((ISourceAdjustment)Dut).WriteLatch("BB: AUX_IO_USER_CLK_DIVIDER", (double)(m / 2));
            ((ISourceAdjustment)Dut).WriteLatch("BB: AUX_IO_USER_CLK_SEL", n);


            int lockError;
            int dcmError;

            /* enable user clock */
            if (n > 1)
            {
                ((ISourceAdjustment)Dut).WriteLatch("BB: AUX_IO_USER_CLK_RESET", 1.0);
                ((ISourceAdjustment)Dut).WriteLatch("BB: AUX_IO_USER_CLK_RESET", 0.0);

                // Paths 2 and 3 are checked on status bits 1 and 2, and paths 4 and 5 on bit 0.
                // Paths 0 and 1 skip the reset and the lock check entirely.
                if (n == 2)
                    dcmError = 1;
                else if (n == 3)
                    dcmError = 2;
                else
                    dcmError = 0;

                lockError = 0;

                int USER_CLK_DCM_LOCKED = ((int)((ISourceAdjustment)Dut).ReadLatch("BB: AUX_IO_USER_CLK_STATUS") >> dcmError) & 1;

                // The status is read once and then up to three more times, 100 ms apart. A failure
                // to lock is only logged; the measurement still runs, and its result alone decides
                // pass or fail.
                while ((USER_CLK_DCM_LOCKED != 1) && lockError < 3)
                {
                    lockError++;
                    MiscUtils.sleep(100);
                    USER_CLK_DCM_LOCKED = ((int)((ISourceAdjustment)Dut).ReadLatch("BB: AUX_IO_USER_CLK_STATUS") >> dcmError) & 1;
                }

                if (USER_CLK_DCM_LOCKED != 1)
                {
                    if (n == 2)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "Unable to lock user clock DCM on x2 multiplication path.");
                    }
                    else if (n == 3)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "Unable to lock user clock DCM on x5 multiplication path.");
                    }
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "Unable to lock user clock PLL.");
                    }
                }
            }

            MiscUtils.sleep(2000);/* Replication of Legacy Code */

            int count = 0;
            bool repeat;
            do
            {
			/* take average of 10 measurements */
                repeat = false;
                frequencyMeasured = 0;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                    string.Format("Averaging measured frequency for rate of {0}", arbFreq));
                // Each sample pulses the sample-trigger latch low then high before reading the
                // frequency latch.
                for (int i = 0; i < 10; i++)
                {
                    MiscUtils.sleep(1);
                    ((ISourceAdjustment)Dut).WriteLatch("BB: AUX_IO_CNTR_SAMPLE_TRGRS", 0.0);
                    ((ISourceAdjustment)Dut).WriteLatch("BB: AUX_IO_CNTR_SAMPLE_TRGRS", 1.0);
                    double freq = ((ISourceAdjustment)Dut).ReadLatch("BB: AUX_IO_INT_USER_CLK_FREQ");
                    frequencyMeasured += freq;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, string.Format("{0,-3:d}:   {1}", i, freq));
                }
                averageFreq = (frequencyMeasured / 10.0);
                // An average outside ±0.5 % of the target triggers another ten-sample average, at
                // most three times because count is post-incremented; at 10 MHz the window is 9.95
                // to 10.05 MHz. The last average is returned even if it is still outside.
                if (((averageFreq < (arbFreq - (arbFreq * 0.005))) ||
                    (averageFreq > (arbFreq + (arbFreq * 0.005)))) && (count++ < 3))
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                        string.Format("Measured frequency outside of range.  Will repeat frequency measurements (repeat count = {0})", count));
                    repeat = true;
                    MiscUtils.sleep(100);
                }
            } while (repeat);
            // arbFreq is in Hz, so dividing by 1e6 gives MHz.
            return averageFreq / 1e6;
        }

        /// <summary>
        /// The source is programmed from freq and two derived values. reference is the truncated
        /// 25e6/freq − 1. C is freq·(reference+1)·2/100e6 scaled by 4194304, and calculateCFM
        /// splits it into three words. CTC and CLOCK are first set to 1, then MTC, FTC, CTC, RTC,
        /// DTC, CLOCK and NOISE are written in that order.
        /// </summary>
        void setUserClock(double freq)
        {
            uint clockCtc, fracCtc, modCtc;

            // Truncation by the cast: 6.4 MHz gives 2.906, which becomes 2, and 23.99 MHz gives 0.
            // For 6.4 MHz, C = 6.4e6·3·2/100e6·4194304 = 0.384·4194304 ≈ 1610612.74.
            uint reference = (uint)(25.0e6 / freq - 1);
            double C = (freq * (reference + 1) * 2) / 100e6 * 4194304.0;

            calculateCFM(C, out clockCtc, out fracCtc, out modCtc);

            //1.	Wait for DDS Operation to Complete in case they are in use
            ((ISourceAdjustment)Dut).WriteLatch("BB: FELD55_CTC", 1);
            ((ISourceAdjustment)Dut).WriteLatch("BB: FELD58_CLOCK", 1);

            ((ISourceAdjustment)Dut).WriteLatch("BB: FELD53_MTC", modCtc);
            ((ISourceAdjustment)Dut).WriteLatch("BB: FELD54_FTC", fracCtc);
            ((ISourceAdjustment)Dut).WriteLatch("BB: FELD55_CTC", clockCtc);
            ((ISourceAdjustment)Dut).WriteLatch("BB: FELD56_RTC", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: FELD57_DTC", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: FELD58_CLOCK", reference);
            ((ISourceAdjustment)Dut).WriteLatch("BB: FELD59_NOISE", 0xA70);
        }

        /// <summary>
        /// Splits R into an integer part and a fraction whose denominator is at most 2^24. Ct is
        /// the integer part and Ft the numerator, both cut to 24 bits; Mt is 2^24 minus the
        /// denominator. When R is whole, Ft and Mt are 0. For R = 2.5: Whole is 2 and the fraction
        /// is 1/2, so Ct = 2, Ft = 1 and Mt = 16777214.
        /// </summary>
        private void calculateCFM(double R, out uint Ct, out uint Ft, out uint Mt)
        {
            int Whole;
            uint Numer;
            uint Denom;

            uint Dfix = 0x1000000;
            // Adding half of 1/2^24 before truncating makes a value less than half a step below an
            // integer count as that integer; e.g. 2.99999999 becomes 3 and takes the whole-number
            // branch.
            Whole = (int)(R + 0.5 / (double)Dfix);

            if (System.Math.Abs(R) > System.Math.Abs(Whole))
            {
                doubleToRational((R - Whole), Dfix, out Numer, out Denom);
                // The denominator is replaced by its distance from 2^24.
                Denom = Dfix - Denom;
                // The cast truncated toward zero, so for negative R Whole is lowered by one;
                // doubleToRational already returned the complementary fraction. For −2.5, Whole
                // becomes −3 and the fraction is 1/2.
                if (R < 0.0)
                {
                    Whole--;
                }
            }
            else
            {
                Numer = 0;
                Denom = 0;
            }

            // Masking keeps Ct in 24 bits, so a negative Whole wraps to its low 24 bits.
            Ct = (uint)(Whole & 0x00FFFFFF);	                // Keep only 24-bits of WHOLE.
            Ft = Numer & 0x00FFFFFF;              // Keep only 24-bits of NUMER.
            Mt = (uint)Denom;
        }

        /// <summary>
        /// Finds a fraction close to |number| by continued fractions, keeping the denominator at
        /// most dmax. a/n is the current convergent and np/dp the previous one. For negative input
        /// the numerator is returned as n − a, so −0.25 gives 3/4. Trace for 0.5: a starts at 0;
        /// 1/0.5 = 2 gives x = 2, so n = 2 and a = 1; the remainder is then 0 and the loop ends
        /// with 1/2.
        /// </summary>
        void doubleToRational(double number, uint dmax, out uint numerator, out uint denominator)
        {
            bool negative = (number < 0.0);

            if (negative)
            {
                number = -number;
            }
            double y1 = number;

            double x;
            double d;

            uint np = 1, dp = 0;   // n(-1), d(-1)
            // Starts from the integer part over 1; for the fractional input from calculateCFM that
            // part is 0.
            uint a = (uint)System.Math.Floor(y1), n = 1;  // a(0), n(0), d(1)

            y1 -= a;
            // Stops when the remainder is exactly 0, when a reciprocal's integer part is 0, or
            // when the denominator bound is reached.
            for (; y1 > 0.0; y1 -= x)
            {
                y1 = 1.0 / y1;
                x = System.Math.Floor(y1);
                if (x == 0.0) break;

                d = dp + x * n;
                if (d > dmax)
                {
                    // m is how many times the current denominator fits into the room left above
                    // dp; m = 0 means no intermediate fraction fits.
                    uint m = (dmax - dp) / n;
                    if (m == 0) break; // We have the best it can do.

                    uint dd = dp + m * n;
                    uint nn = np + m * a;
                    // The intermediate fraction (np + m·a)/(dp + m·n) replaces a/n only when it is
                    // strictly closer to number.
                    if (System.Math.Abs((double)nn / dd - number) < System.Math.Abs((double)a / (double)n - number))
                    {
                        a = nn;
                        n = dd;
                    }
                    break;
                }

                // The current convergent becomes the previous one, and the new one is x times the
                // current plus the previous, in both numerator and denominator.
                dp = n;
                n = (uint)d;
                uint nnn = np + (uint)x * a;
                np = a;
                a = nnn;
            }

            if (negative)
            {
                a = n - a;
            }

            numerator = a;
            denominator = n;
        }

        #endregion

    }
}
