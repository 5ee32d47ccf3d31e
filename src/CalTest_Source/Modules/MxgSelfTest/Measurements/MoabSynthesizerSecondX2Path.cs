/*
 * Checks the synthesizer's second x2 multiplier filter path at seven front-panel frequencies, each
 * paired with a first and a second filter selection, and reads the RF_DET detector voltage for
 * each through checkFilter. Each label frequency is eight times the setting (425 MHz gives 3.4
 * GHz), and the label names the second-filter band chosen, so some steps place the signal inside
 * the selected band and others outside it. The listed synthesizer latches and the original
 * frequency are saved before the repeat loop and restored after it, because checkFilter rewrites
 * them on every step. Each step re-measures while paused, and a repeat request skips the rest and
 * reruns all seven.
 */
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.SystemModel;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using System.Windows.Forms;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(318, "Second X2 Path Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.RetryAll)]
    [System.ComponentModel.DesignerCategory("Code")]
    class MoabSynthesizerSecondX2Path : MxgSelfTestBase
    {
        #region Module variables
        // initial mode values
        static string[] latchList = new string[]
	        {
                "RF: INT_ENABLE",
                "RF: SYNTH_SUM_OPEN_LOOP_L",
                "RF: SYNTH_SUM_PRETUNE_DAC",
                "RF: SYNTH_MULT_FILTER",
                "RF: SYNTH_MULT_DIVIDER",
                "RF: SYNTH_MULT_ATTEN",
	        };
        /// <summary>
        /// Static, so the saved values belong to the class and hold whatever the most recent
        /// saveLatches call stored.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        #endregion Module variables
        #region Initialization
        public MoabSynthesizerSecondX2Path(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerSecondX2Path(): base() { }
        #endregion Initialization

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool repeat = false;
            bool pause = false;
            bool abortOp = false;
            int opNum = OperationNumber;

            // Intermediate max/min values and unit wrappers
            string limitUnitString;
            double temp = 0;

            // Saved before the first checkFilter call, so the restore returns the pre-test
            // multiplier and synthesizer settings.
            SelfTestUtils.saveLatches(latchList, latchValues);

            int selftestIndex;
            PrimaryOutcome outcome;

            // Captured once, outside the repeat loop, because every checkFilter call changes the
            // frequency.
            double originalFreq_MHz = Dut.Frequency_MHz;

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                outcome = PrimaryOutcome.Pass;

                repeat = false;

                selftestIndex = 0;
                // repeat was just cleared, so only an abort request skips this first step; later
                // steps are also skipped once any step sets repeat.
                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        limitUnitString = "3.4 GHz in 3.0-3.8 GHz band";

                        // Perform measurement
                        temp = checkFilter(425, 0, 0);

                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);

                    addTestResult(selftestIndex, temp, limitUnitString);
                }

                selftestIndex = 1;
                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        limitUnitString = "4.8 GHz in 3.0 to 3.8 GHz band";

                        // Perform measurement
                        temp = checkFilter(600, 1, 0);

                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);

                    addTestResult(selftestIndex, temp, limitUnitString);
                }

                selftestIndex = 2;
                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        limitUnitString = "3.0 GHz in 3.8-4.8 GHz band";

                        // Perform measurement
                        temp = checkFilter(375, 0, 1);

                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);

                    addTestResult(selftestIndex, temp, limitUnitString);
                }

                selftestIndex = 3;
                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        limitUnitString = "4.3 GHz in 3.8-4.8 GHz band";

                        // Perform measurement
                        temp = checkFilter(537.5, 1, 1);

                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);

                    addTestResult(selftestIndex, temp, limitUnitString);
                }

                selftestIndex = 4;
                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        limitUnitString = "6.0 GHz in 3.8-4.8 GHz band";

                        // Perform measurement
                        temp = checkFilter(749.99999999, 2, 1);

                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);

                    addTestResult(selftestIndex, temp, limitUnitString);
                }

                selftestIndex = 5;
                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        limitUnitString = "3.8 GHz in 4.8-6.0 GHz band";

                        // Perform measurement
                        temp = checkFilter(475, 1, 2);

                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);

                    addTestResult(selftestIndex, temp, limitUnitString);
                }

                selftestIndex = 6;
                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        limitUnitString = "5.4 GHz in 4.8-6.0 GHz band";

                        // Perform measurement
                        temp = checkFilter(675, 2, 2);

                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);

                    addTestResult(selftestIndex, temp, limitUnitString);
                }

                if (AbortRequested)
                {
                    outcome = PrimaryOutcome.Incomplete;
                }

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);

            } while (repeat);

            // Set-Up Front Panel to state required at the end of the test
            Dut.Frequency_MHz = originalFreq_MHz;

            // Restore saved latch values
            SelfTestUtils.recallLatches(latchList, latchValues);

            return outcome;
        }

        /// <summary>
        /// Sets the front-panel frequency, clears two INT_ENABLE bits, re-pretunes for lock and
        /// configures the multiplier filter latch for the two selections. It then waits 50 ms and
        /// returns the RF_DET reading in volts. Every latch change is a read-modify-write of the
        /// current value, so bits kept by each mask carry over from the previous step or setup.
        /// </summary>
        private double checkFilter(double freqMhz, int firstFilterSelect, int secondFilterSelect)
        {
            // Set Dut to desired frequency state
            Dut.Frequency_MHz = freqMhz;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Setting front panel frequency to " + freqMhz.ToString() + " MHz");

            // Clear Pre-Tune and Pre-Mix Attenuator control bits.
            Dut.WriteLatch("RF: INT_ENABLE", (int)Dut.ReadLatch("RF: INT_ENABLE") & 0xFFFFCF);

            // Create Pre-Tune
            SelfTestUtils.adjustOfsPretuneForLock();

            SelfTestUtils.adjustSumPretuneForLock();

            // Make Sure OSP is not conditioning the synthesizers
            Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);

            // Configure Multiplier Filters
            Dut.WriteDevice("diag:fmwr:test 3103,0,0,''");
            // 0x9F keeps bits 0–4 and 7, and clears bits 5 and 6 along with everything above bit
            // 7.
            Dut.WriteLatch("RF: SYNTH_MULT_FILTER", (int)Dut.ReadLatch("RF: SYNTH_MULT_FILTER") & 0x9F);   // Clear X2 Bypass selects
            Dut.WriteLatch("RF: SYNTH_MULT_DIVIDER", 0x08);  // Attenuate the X3 and X6 paths by setting to divide by 8

            // Configure first x2 filter.
            if (firstFilterSelect == 0)
            {
                // First filter uses bits 1 and 2. Select 0 clears both (mask 0xF9), select 1 sets
                // bit 2 and clears bit 1, and select 2 sets bit 1 and clears bit 2. Any other
                // value leaves these bits as the 0x9F write left them.
                Dut.WriteLatch("RF: SYNTH_MULT_FILTER", (int)Dut.ReadLatch("RF: SYNTH_MULT_FILTER") & 0xF9);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Setting first x2 filter to 1500 - 1900 MHz.");
            }
            else if (firstFilterSelect == 1)
            {
                Dut.WriteLatch("RF: SYNTH_MULT_FILTER", ((int)Dut.ReadLatch("RF: SYNTH_MULT_FILTER") & 0xFD) | 0x04);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Setting first x2 filter to 1900 - 2400 MHz.");
            }
            else if (firstFilterSelect == 2)
            {
                Dut.WriteLatch("RF: SYNTH_MULT_FILTER", ((int)Dut.ReadLatch("RF: SYNTH_MULT_FILTER") & 0xFB) | 0x02);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Setting first x2 filter to 2400 - 3000 MHz.");
            }

            // Configure second x2 filter
            if (secondFilterSelect == 0)
            {
                // Second filter uses bits 3 and 4. Select 0 sets bit 3 and clears bit 4, select 1
                // sets bit 4 and clears bit 3, and select 2 clears both. Other values leave these
                // bits unchanged.
                Dut.WriteLatch("RF: SYNTH_MULT_FILTER", ((int)Dut.ReadLatch("RF: SYNTH_MULT_FILTER") & 0xEF) | 0x08);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Setting second x2 filter to 3000 - 3800 MHz.");
            }
            else if (secondFilterSelect == 1)
            {
                Dut.WriteLatch("RF: SYNTH_MULT_FILTER", ((int)Dut.ReadLatch("RF: SYNTH_MULT_FILTER") & 0xF7) | 0x10);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Setting second x2 filter to 3800 - 4800 MHz.");
            }
            else if (secondFilterSelect == 2)
            {
                Dut.WriteLatch("RF: SYNTH_MULT_FILTER", (int)Dut.ReadLatch("RF: SYNTH_MULT_FILTER") & 0xE7);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Setting second x2 filter to 4800 - 6000 MHz.");
            }

            MiscUtils.sleep(50);
            // This reading is both logged and returned; it is the datum the caller judges against
            // the limits for the current selftestIndex.
            double currentReadback = Dut.ReadAbus("RF: RF_DET", 0x0400, 20.0, 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "RF_DET detector voltage is " + currentReadback + " V.");
            return currentReadback;
        }
    }
}
