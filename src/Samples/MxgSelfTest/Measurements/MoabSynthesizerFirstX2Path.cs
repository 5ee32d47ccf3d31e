/*
 * Runs a fixed sequence of eight detector checks on the RF board's synthesizer multiplier path and
 * reports one pass, fail or aborted outcome. UserRun saves four latches and the front-panel
 * frequency, then runs tests 0 to 7 in order. Each test produces one datum that is compared with
 * limits by its operation number and then logged. testVcoFilter returns the change in RF_DET
 * voltage when a filter bit is toggled. checkFilter tunes to a frequency, selects one of three
 * filter bands and returns the raw RF_DET voltage, using band bits that depend on mIsMoabProto,
 * which UserRun sets from the board serial number before any test runs.
 */
using System;
using System.Diagnostics;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// First X2 Path Test module applicable to both the MOAB 39G and Synthesizer 20G.
    /// </summary>
    [DesignerCategoryAttribute("Code"), CalTestAlgorithmAttribute(317, "First X2 Path Test")]
    internal class MoabSynthesizerFirstX2Path : MxgSelfTestBase
    {
        /// <summary>
        /// Chooses which pair of SYNTH_MULT_FILTER bits checkFilter drives. It is set once per
        /// UserRun call, before the tests, and keeps its earlier value when the serial number
        /// cannot be read or parsed.
        /// </summary>
        private bool mIsMoabProto = false;

        /// <summary>
        /// Latches saved before the tests and written back at the end of UserRun; latches outside
        /// this list that the tests write, such as SYNTH_MULT_DIVIDER, are not restored by this
        /// class.
        /// </summary>
        static string[] latchList = { "RF: INT_ENABLE", "RF: SYNTH_SUM_OPEN_LOOP_L", "RF: SYNTH_SUM_PRETUNE_DAC", "RF: SYNTH_MULT_FILTER"
                                    };
        /// <summary>
        /// Static and sized from latchList when the type initializes, so a single buffer is shared
        /// by every instance and is handed, together with latchList, to both the save and the
        /// recall call.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        #region constructors
        public MoabSynthesizerFirstX2Path(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerFirstX2Path()
            : base()
        { }
        #endregion

        #region UserRun
        /// <summary>
        /// User Run procedure of the module.
        /// </summary>
        /// <param name="passParameters"></param>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Set up and initialize the solution
            initSelfTestUtils();

            // retest repeats the current measurement, and retry restarts the whole sequence from
            // test 0; checkFlagsAndPause sets both after each measurement.
            bool retest = false;
            bool retry = false;
            bool abortFlag = false;

            int saveOpNumber = this.OperationNumber;

            string testName;
            double testResult = 0;

            // Must run before any test writes latches, because the values saved here are what
            // recallLatches writes back after the last pass.
            SelfTestUtils.saveLatches(latchList, latchValues); /**** Save Latch Values ****/

            int opNum;
            PrimaryOutcome outcome;

            // Read before testing, because every test changes the front-panel frequency and this
            // value is written back after the retry loop.
            double saveFreq_MHz = ((ISourceAdjustment)Dut).Frequency_MHz;

            // A short or non-numeric serial string throws inside this block and the exception is
            // swallowed, so the tests still run with mIsMoabProto unchanged.
            try
            {
                int serialNum;
                serialNum = Convert.ToInt32(Apa.MfgTools.MxgUtils.MxgUtilities.getBoardSerialNumber(Dut, "RF").Substring(2, 4));
                // Boards whose parsed number is below 1131 take the prototype bit layout in
                // checkFilter; for example, characters "1042" at positions 2 to 5 give true, while
                // "1131" gives false.
                mIsMoabProto = serialNum < 1131 ? true : false;
            }
            catch
            { }

            // Each pass writes a log header and footer and runs the tests in order. The loop
            // repeats when a test's final checkFlagsAndPause call sets retry, which also skips the
            // remaining tests of that pass.
            do /**** Start Procedure Soft Retest Loop ****/
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // Reset on each pass so that a failure from a pass abandoned for a retry does not
                // carry into the next pass; a failed comparison sets Fail, and an abort later
                // overrides both.
                outcome = PrimaryOutcome.Pass;

                /***** Start Test 0 *****/
                retry = false;
                // opNum is the index handed to compareDatumToLimits, checkFlagsAndPause and
                // addTestResult, so each test's number must match the entry those calls expect.
                opNum = 0;

                // The retry check always passes for test 0, since retry was just cleared; for
                // later tests it skips the rest of the pass once a retry is requested, and
                // AbortRequested skips them after a stop.
                if (!retry && !AbortRequested)
                {
                    do
                    {
                        testName = "VCO Filter";
                        testResult = testVcoFilter();

                        // A failed comparison marks the whole run Fail but does not end the loop;
                        // only checkFlagsAndPause decides whether the measurement repeats.
                        if (!compareDatumToLimits(opNum, testResult, testName))
                            outcome = PrimaryOutcome.Fail;

                        // The datum left when this loop ends is logged whether or not it met its
                        // limits, and it is logged even when this call requested a retry.
                        checkFlagsAndPause(opNum, testResult, testName, out retest, out retry, out abortFlag);
                    } while (retest);

                    //-- Datum passed so log it.
                    addTestResult(opNum, testResult, testName);
                } /**** End Test 0 ****/
                /***** Start Test 1 *****/
                opNum = 1;

                if (!retry && !AbortRequested)
                {
                    do
                    {
                        testName = "1.7 GHz in 1.5-1.9 GHz band";
                        // Band argument 0 selects the 1500 to 1900 MHz filter bits in checkFilter;
                        // tests 1 and 2 use band 0, tests 3 to 5 use band 1, and tests 6 and 7 use
                        // band 2.
                        testResult = checkFilter(425, 0);

                        if (!compareDatumToLimits(opNum, testResult, testName))
                            outcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(opNum, testResult, testName, out retest, out retry, out abortFlag);
                    } while (retest);

                    //-- Datum passed so log it.
                    addTestResult(opNum, testResult, testName);
                } /**** End Test 1 ****/
                /***** Start Test 2 *****/
                opNum = 2;

                if (!retry && !AbortRequested)
                {
                    do
                    {
                        testName = "2.4 GHz in 1.5-1.9 GHz band";
                        testResult = checkFilter(600, 0);

                        if (!compareDatumToLimits(opNum, testResult, testName))
                            outcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(opNum, testResult, testName, out retest, out retry, out abortFlag);
                    } while (retest);

                    //-- Datum passed so log it.
                    addTestResult(opNum, testResult, testName);
                } /**** End Test 2 ****/
                /***** Start Test 3 *****/
                opNum = 3;

                if (!retry && !AbortRequested)
                {
                    do
                    {
                        testName = "1.5 GHz in 1.9-2.4 GHz band";
                        testResult = checkFilter(375, 1);

                        if (!compareDatumToLimits(opNum, testResult, testName))
                            outcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(opNum, testResult, testName, out retest, out retry, out abortFlag);
                    } while (retest);

                    //-- Datum passed so log it.
                    addTestResult(opNum, testResult, testName);

                } /**** End Test 3 ****/
                /***** Start Test 4 *****/
                opNum = 4;

                if (!retry && !AbortRequested)
                {
                    do
                    {
                        testName = "2.15 GHz in 1.9-2.4 GHz band";
                        testResult = checkFilter(537.5, 1);

                        if (!compareDatumToLimits(opNum, testResult, testName))
                            outcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(opNum, testResult, testName, out retest, out retry, out abortFlag);
                    } while (retest);

                    //-- Datum passed so log it.
                    addTestResult(opNum, testResult, testName);
                } /**** End Test 4 ****/

                /***** Start Test 5 *****/
                opNum = 5;

                if (!retry && !AbortRequested)
                {
                    do
                    {
                        testName = "3.0 GHz in 1.9-2.4 GHz band";
                        testResult = checkFilter(749.99999999, 1);

                        if (!compareDatumToLimits(opNum, testResult, testName))
                            outcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(opNum, testResult, testName, out retest, out retry, out abortFlag);
                    } while (retest);

                    //-- Datum passed so log it.
                    addTestResult(opNum, testResult, testName);

                } /**** End Test 5 ****/
                /***** Start Test 6 *****/
                opNum = 6;

                if (!retry && !AbortRequested)
                {
                    do
                    {
                        testName = "1.9 GHz in 2.4-3.0 GHz band";
                        testResult = checkFilter(475, 2);

                        if (!compareDatumToLimits(opNum, testResult, testName))
                            outcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(opNum, testResult, testName, out retest, out retry, out abortFlag);
                    } while (retest);

                    //-- Datum passed so log it.
                    addTestResult(opNum, testResult, testName);

                } /**** End Test 6 ****/
                /***** Start Test 7 *****/
                opNum = 7;

                if (!retry && !AbortRequested)
                {
                    do
                    {
                        testName = "2.7 GHz in 2.4-3.0 GHz band";
                        testResult = checkFilter(675, 2);

                        if (!compareDatumToLimits(opNum, testResult, testName))
                            outcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(opNum, testResult, testName, out retest, out retry, out abortFlag);
                    } while (retest);

                    //-- Datum passed so log it.
                    addTestResult(opNum, testResult, testName);

                } /**** End Test 7 ****/

                //-- Check if the user pressed the Stop Test button.
                if (AbortRequested)
                    outcome = PrimaryOutcome.Aborted;

                MxgCalUtils.checkInstErrors(Dut);
                // The footer records the outcome of this pass only, so a pass that ends in a retry
                // is logged with its own result before the next pass starts.
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (retry); /* End Retry Loop */

            ((ISourceAdjustment)Dut).Frequency_MHz = saveFreq_MHz;

            // Restores the latch values saved before the first pass; this step and the frequency
            // restore run once, after the last pass, and only when the loop returns normally.
            SelfTestUtils.recallLatches(latchList, latchValues);

            // Returns the outcome of the final pass; passes abandoned for a retry affect only
            // their own log footers and logged results.
            return outcome;
        } /**** end UserRun ****/
        #endregion

        #region local/private functions
        /// <summary>
        /// Returns the RF_DET voltage with the VCO filter bit set minus the voltage with it
        /// cleared, both read with the same synthesizer setup; for example, 0.82 V high and 0.31 V
        /// low give 0.51.
        /// </summary>
        private double testVcoFilter()
        {
            // Write 1500 MHz frequency to front panel
            ((ISourceAdjustment)Dut).Frequency_MHz = 749.99999999;

            // The INT_ENABLE write that follows keeps only the low 24 bits of the latch with bits
            // 4 and 5 cleared; for example, 0x00FFFF becomes 0x00FFCF.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "Sum VCO Frequency set to 1500MHz.");
            // clear INT_ENABLE bits
            ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", (double)((uint)((ISourceAdjustment)Dut).ReadLatch("RF: INT_ENABLE") & 0xffffcf));

            // adjust OFTune and Sum tune
            SelfTestUtils.adjustOfsPretuneForLock();
            // The value 0x63 written to SYNTH_MULT_FILTER below has bit 0 set, and the later write
            // reads the latch back and clears only bit 0 of its low byte, so 0x63 becomes 0x62.
            SelfTestUtils.adjustSumPretuneForLock();

            // write SUM_OLL = 0, keeping Sum LO close to frequency
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);

            // Set test_control to state 5
            Dut.WriteDevice("diag:fmwr:test 3103,0,0,''");

            // write SYNTH_MULT_FILTER to set Vcofilt high
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_FILTER", 0x63);
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_DIVIDER", 104);
            // A fixed pause after the filter and divider writes, before the detector is read;
            // every filter change in this class uses the same 50.
            MiscUtils.sleep(50);
            // check RF_DET detector
            double rfVcoHigh = ((ISourceAdjustment)Dut).ReadAbus("RF: RF_DET", 1024, 20, 1.0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "With VCO_FILT high, RF: RF_DET = " + rfVcoHigh + " V");
            // In Debug mode the first reading is shown in a message before the filter bit is
            // changed.
            if (mInteractiveFlag == Agilent.CalTest.Common.CommonTypes.DiagnosticFlagsEnum.Debug)
            {
                string errorMessage = String.Format("Test is paused...\n\n" + "Synth freq set to 1500 MHz.\n\n" + "VCO_FILT is set high\n(Fc = 1500 MHz).\n\nRF_DET = {0}", rfVcoHigh);
                displayMessage(errorMessage);
            }
            // clear SYNTH_MULT_FILTER bit 0 to set Vcofilt low
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_FILTER", (double)((uint)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_MULT_FILTER") & 0xfe));
            // Same pause as above, now after bit 0 is cleared, before the second detector read.
            MiscUtils.sleep(50);
            // check RF_DET detector
            double rfVcoLow = ((ISourceAdjustment)Dut).ReadAbus("RF: RF_DET", 1024, 20, 1.0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "With VCO_FILT low, RF: RF_DET = " + rfVcoLow + " V");
            if (mInteractiveFlag == Agilent.CalTest.Common.CommonTypes.DiagnosticFlagsEnum.Debug)
            {
                string errorMessage = String.Format("Test is paused...\n\n" + "Synth freq set to 1500 MHz.\n\n" + "VCO_FILT is set low\n(Fc = 950 MHz).\n\nRF_DET = {0}", rfVcoLow);
                displayMessage(errorMessage);
            }
            // A positive result means the detector read higher with bit 0 set; the limits for
            // operation 0 apply to this difference, not to either raw voltage.
            return (rfVcoHigh - rfVcoLow);
        }

        /// <summary>
        /// Tunes to freqMhz, repeats the lock setup that testVcoFilter uses, sets the divider to 8,
        /// writes the band bits chosen by filterSelect and returns one RF_DET reading. The first
        /// SYNTH_MULT_FILTER write clears bit 6 and keeps only the low byte, so 0x63 becomes 0x23,
        /// and every later read-modify-write keeps the other bits as the previous test left them.
        /// </summary>
        private double checkFilter(double freqMhz, int filterSelect)
        {
            //Write front panel-desired frequency
            ((ISourceAdjustment)Dut).Frequency_MHz = freqMhz;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "Setting front panel frequency to " + freqMhz + " MHz");

            // clear INT_ENABLE bits
            ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", (double)((uint)((ISourceAdjustment)Dut).ReadLatch("RF: INT_ENABLE") & 0xffffcf));

            // adjust OFTune and Sum tune
            SelfTestUtils.adjustOfsPretuneForLock();
            SelfTestUtils.adjustSumPretuneForLock();
            // write SUM_OLL = 0, keeping Sum LO close to frequency
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
            // Set test_control to state 5
            Dut.WriteDevice("diag:fmwr:test 3103,0,0,''");

            // Set VCO divider to 8-oscillator divided by 8
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_FILTER", (double)((uint)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_MULT_FILTER") & 0xbf));
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_DIVIDER", 8);

            // Prototype boards use bits 1 and 2 for the band: 0 clears both, 1 sets only bit 2,
            // and 2 sets only bit 1; for example, 0x23 with filterSelect 1 becomes 0x21 and then
            // 0x25.
            if (mIsMoabProto)
            {
                // A filterSelect other than 0, 1 or 2 matches no branch in either layout, so the
                // band bits keep their earlier state and no band is logged.
                if (filterSelect == 0)
                {
                    //write 1500-1900MHz filter
                    ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_FILTER", (double)((uint)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_MULT_FILTER") & 0xf9));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "Setting first x2 filter to 1500 - 1900 MHz.");
                }
                else if (filterSelect == 1)
                {
                    //write 1900-2400MHz filter
                    ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_FILTER", (double)(((uint)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_MULT_FILTER") & 0xfd) | 0x4));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "Setting first x2 filter to 1900 - 2400 MHz.");
                }
                else if (filterSelect == 2)
                {
                    //write 2400-3000MHz filter
                    ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_FILTER", (double)(((uint)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_MULT_FILTER") & 0xfb) | 0x2));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "Setting first x2 filter to 2400 - 3000 MHz.");
                }
            }
            else
            {
                // Other boards use bits 3 and 4 instead: 0 sets only bit 3, 1 sets only bit 4, and
                // 2 clears both; for example, 0x23 with filterSelect 0 becomes 0x2B.
                if (filterSelect == 0)
                {
                    //write 1500-1900MHz filter
                    ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_FILTER", (double)(((uint)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_MULT_FILTER") & 0xef) | 0x8));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "Setting first x2 filter to 1500 - 1900 MHz.");
                }
                else if (filterSelect == 1)
                {
                    //write 1900-2400MHz filter
                    ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_FILTER", (double)(((uint)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_MULT_FILTER") & 0xf7) | 0x10));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "Setting first x2 filter to 1900 - 2400 MHz.");
                }
                else if (filterSelect == 2)
                {
                    //write 2400-3000MHz filter
                    ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_FILTER", (double)((uint)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_MULT_FILTER") & 0xe7));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "Setting first x2 filter to 2400 - 3000 MHz.");
                }
            }

            // Same pause between the band write and the detector read as in testVcoFilter.
            MiscUtils.sleep(50);

            // check RF_DET detector
            double rfDetector = ((ISourceAdjustment)Dut).ReadAbus("RF: RF_DET", 1024, 20, 1.0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "RF_DET detector voltage is " + rfDetector + " V.");
            // The raw detector voltage is the datum itself; UserRun compares it with the limits
            // for the calling test's operation number.
            return rfDetector;
        }
        #endregion
    }
}
