/*
 * Checks five divider and filter paths by tuning just below each band's upper edge and reading the
 * RF detector voltage. For each datum, checkDividerPath sets the front panel frequency and clears
 * two interrupt enable bits. It then adjusts the offset and sum pretunes, closes the sum loop,
 * selects a divider word by index and reads the detector after 50 ms. UserRun wraps the five
 * datums in the shared retry and recovery loops. It saves six latches before the loops, puts the
 * entry frequency back afterward and then recalls the latches.
 */
using Agilent.Apa.MfgTools.MfgUtils;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Services;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(319, "Divider Path Test", OperationTypeEnum.Other, OperationRecoverTypeEnum.NoRecover)]
    [DesignerCategory("Code")]
    internal class MoabSynthesizerDividerPath : MxgSelfTestBase
    {
        public MoabSynthesizerDividerPath(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerDividerPath()
        {
        }

        /// <summary>
        /// The divider latch and the interrupt enable latch written by checkDividerPath are both
        /// here, so they return to their entry values. The other listed latches are saved and
        /// restored as well.
        /// </summary>
        static string[] latchList = new[]{"RF: INT_ENABLE", 
                                          "RF: SYNTH_SUM_OPEN_LOOP_L", 
                                          "RF: SYNTH_SUM_PRETUNE_DAC",
                                          "RF: SYNTH_MULT_FILTER",
                                          "RF: SYNTH_MULT_DIVIDER",
                                          "RF: SYNTH_MULT_ATTEN"};
        /// <summary>
        /// saveLatches fills this in the same order as latchList.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool recoverMeas = false, retryFail = false, bAbort = false;
            int operationNumber = OperationNumber;

            string desc;
            double measVal = 0.0;

            // The latches are saved once, before the loop, so a recovery pass cannot replace the
            // entry values with test settings.
            SelfTestUtils.saveLatches(latchList, latchValues);

            int datumIndex;
            PrimaryOutcome result;
            // The frequency is captured before any pass, because checkDividerPath changes it for
            // every datum.
            double entryFrequency = Dut.Frequency_MHz;
            do
            {
                // Logs test setup and current measurement condition
                MxgCalUtils.writeLogfileHeader(this);

                // Log the system errors, if any, from when the Command module is started.
                MxgCalUtils.checkInstErrors(Dut);
                // The result is reset on each pass, so only the last pass decides the outcome.
                result = PrimaryOutcome.Pass;
                recoverMeas = false;

                datumIndex = 0;
                // recoverMeas was cleared just above, so this first gate only checks for an abort.
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        // Check the 250 MHz to 375 MHz divider path.
                        desc = "250 to 375 MHz";
                        // 374.99999999 sits 1e-8 MHz below the 375 MHz edge named in desc, so the
                        // frequency falls inside the 250 to 375 MHz band. The other datums use the
                        // same offset below 600, 750, 950 and 1500 MHz. The second argument is the
                        // path index and matches datumIndex.
                        measVal = checkDividerPath(374.99999999, 0);

                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

                    // Only the value from the final attempt is recorded.
                    addTestResult(datumIndex, measVal, desc);
                }

                datumIndex = 1;
                // This datum is skipped when an abort is pending or the previous datum requested a
                // recovery. A recovery restarts from datum 0 on the next pass.
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        // Check the 375 MHz to 600 MHz divider path.
                        desc = "375 to 600 MHz";
                        measVal = checkDividerPath(599.99999999, 1);

                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

                    addTestResult(datumIndex, measVal, desc);
                }

                datumIndex = 2;
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        // Check the 600 MHz to 750 MHz divider path.
                        desc = "600 to 750 MHz";
                        measVal = checkDividerPath(749.99999999, 2);

                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

                    addTestResult(datumIndex, measVal, desc);
                }

                datumIndex = 3;
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        // Check the 750 MHz to 950 MHz divider path.
                        desc = "750 to 950 MHz";
                        measVal = checkDividerPath(949.99999999, 3);

                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

                    addTestResult(datumIndex, measVal, desc);
                }

                datumIndex = 4;
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        // Check the 950 MHz to 1500 MHz divider path.
                        desc = "950 to 1500 MHz";
                        measVal = checkDividerPath(1499.99999999, 4);

                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

                    addTestResult(datumIndex, measVal, desc);
                }

                // An abort overrides both Pass and Fail.
                if (AbortRequested)
                    result = PrimaryOutcome.UserStop;
                // Log the system errors, if any, for the Command being tested.
                MxgCalUtils.checkInstErrors(Dut);

                // Logs test startpoint and result
                MxgCalUtils.writeLogfileFooter(this, result);

            } while (recoverMeas == true);
            // The frequency is restored before the latch recall, so the recall is the last write
            // and its saved values stand.
            Dut.Frequency_MHz = entryFrequency;
            SelfTestUtils.recallLatches(latchList, latchValues);

            return result;
        }

        /// <summary>
        /// Returns the RF_DET reading in volts for one path. A dividerFilterSelect of 0 to 4 picks
        /// the divider word. Any other value writes no divider word and leaves that latch as it
        /// was.
        /// </summary>
        private double checkDividerPath(double freqMhz, int dividerFilterSelect)
        {
            // The frequency is set first in the method, and the pretune adjustments follow it.
            Dut.Frequency_MHz = freqMhz;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugLowVerbosity, "Setting front panel frequency to " + freqMhz + " MHz");

            // The mask 0xFFFFCF clears bits 4 and 5 and any bit above 23, and keeps the rest of
            // the value read.
            Dut.WriteLatch("RF: INT_ENABLE", (int)Dut.ReadLatch("RF: INT_ENABLE") & 0xFFFFCF); // disable integrator START and RF_LO_LOCK_DET ~START
            // The offset pretune is adjusted before the sum pretune, and both come before the sum
            // loop is closed.
            SelfTestUtils.adjustOfsPretuneForLock();
            SelfTestUtils.adjustSumPretuneForLock();
            Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);              // Sum Open Loop OFF
            Dut.WriteDevice("diag:fmwr:test 3103,0,0,''");               // SUM Loop Normal operation

            if (dividerFilterSelect == 0)
            {
                // The divider words by index are 0 for 0x12, 1 for 0x54, 2 for 0x34, 3 for 0x28
                // and 4 for 0x68. Each log line names the upper edge of that path's band.
                Dut.WriteLatch("RF: SYNTH_MULT_DIVIDER", 0x12); // Select the correct divider/filter path.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugLowVerbosity, "Setting divider path to 375 MHz.");
            }
            else if (dividerFilterSelect == 1)
            {
                Dut.WriteLatch("RF: SYNTH_MULT_DIVIDER", 0x54); // Select the correct divider/filter path.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugLowVerbosity, "Setting divider path to 600 MHz.");
            }
            else if (dividerFilterSelect == 2)
            {
                Dut.WriteLatch("RF: SYNTH_MULT_DIVIDER", 0x34); // Select the correct divider/filter path.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugLowVerbosity, "Setting divider path to 750 MHz.");
            }
            else if (dividerFilterSelect == 3)
            {
                Dut.WriteLatch("RF: SYNTH_MULT_DIVIDER", 0x28); // Select the correct divider/filter path.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugLowVerbosity, "Setting divider path to 950 MHz.");
            }
            else if (dividerFilterSelect == 4)
            {
                Dut.WriteLatch("RF: SYNTH_MULT_DIVIDER", 0x68); // Select the correct divider/filter path.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugLowVerbosity, "Setting divider path to 1500 MHz.");
            }
            // A 50 ms wait after the divider write comes before the detector read. This is shorter
            // than the 250 ms used in the offset tests.
            MiscUtils.sleep(50);

            // The read uses the same arguments as the kept readings in the other tests, and the
            // value is returned unchanged.
            double measVal = Dut.ReadAbus("RF: RF_DET", 1024, 20, 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugLowVerbosity, "RF_DET detector voltage is " + measVal + " V.");
            return measVal;
        }
    }
}
