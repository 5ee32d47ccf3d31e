/*
 * Tests the internal reference oscillator tuning by writing its DAC and reading MUAT_TUNE_VOLT
 * after each write. A baseline is taken at the mid code, then readings at the low and high codes
 * are reported relative to it. A third result is the spread between the high and low readings.
 * Before the steps, UserRun saves latches and the reference NF value and masks the interrupt
 * enable latch. It also sets up the reference control and PLL gain, and on single-loop, non-uWave
 * units narrows the DAC window around a tuned midpoint. intOscCheck does the write, wait, read and
 * log for one DAC code. The mask, the saved NF value and the latches are restored afterwards.
 */
using System;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.MxgResourceInterface;
using Agilent.CalTest.Common.Resources;
using Agilent.CalTest.Common.Interfaces;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Resources;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using System.Windows.Forms;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.RackHw.Interfaces;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Steps 0 to 2 map to the low, high and delta limit entries.
    /// </summary>
    [CalTestAlgorithm(204, "Reference Oscillator Test", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.None)]
    [System.ComponentModel.DesignerCategory("Code")]
    class MoabReferenceIntOscCheck : MxgSelfTestBase
    {
        public MoabReferenceIntOscCheck(System.ComponentModel.IContainer container)
			: base(container)
		{

		}
        public MoabReferenceIntOscCheck()
        {

        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            //Initialize Instrument parameters & Log file Test
            initSelfTestUtils();

            // fail flag is set if limits are exceeded
            bool retry = false; // retries entire group of test results
            bool testRepeat = false;
            bool abortflag = false;
            int operationIndex;
            int operationNumber = this.OperationNumber;
            String testName;
            // Baseline reading at dacMid, taken once per pass and outside the retry loops, so a
            // step retry does not refresh it.
            double testDataset = 0;
            // Kept outside the loop because the delta step reuses it; if step 0 is skipped it
            // stays 0 or keeps an earlier pass's value.
            double testDatasetLow = 0;
            double testDatasetHigh = 0;
            double value;
            // By default the test spans the full 16-bit DAC range: 0, 32768 and 65535.
            int dacMid = 32768;
            int dacLow = 0;
            int dacHigh = 65535;
            // Used only in the single-loop, non-uWave branch, where it sets the window around the
            // tuned midpoint.
            int dacDelta = 8192;

            // Set Instr and save latches
            SelfTestUtils.saveLatches(latchList, latchValues);
            // Read before any setup so it can be restored after the repeat loop ends.
            double refNf = SelfTestUtils.getRefNf();

            /***************************
            * ** CAL  STEP  ******** */
            PrimaryOutcome testStatus;
            //Collecting-Comparing-Evaluating-Recording-Logging results approach
            //Acquire then Collect all data ... one time only !!!
            //Checking instrument errors structure
            do
            {
                //writing Cal test specific log file info: testname, time date
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // -- CAL STEP --
                testStatus = PrimaryOutcome.Pass;

                testRepeat = false;

                // Read each pass and written back after the steps of that pass, so the interrupt
                // mask is not left narrowed.
                int ier=(int)Dut.ReadLatch("RF: INT_ENABLE");
                Dut.WriteLatch("RF: INT_ENABLE", ier & 0x367); // Keep only bits 0, 1, 2, 5, 6, 8 and 9
                SelfTestUtils.initReference();
                // uWave single-loop units use REF_CTL 22; every other combination uses 7.
                if (Dut.IsuWave && Dut.IsSingleLoop)
                    Dut.WriteLatch("RF: REF_CTL", 22); 
                else
                    Dut.WriteLatch("RF: REF_CTL", 7);
                Dut.WriteLatch("RF: REF_PLL_GAIN_BW", 155);

                // zeroMuatTune updates dacMid through ref. The window is then dacMid ± 8192,
                // clamped to 0..65535. Example: dacMid 60000 gives dacLow 51808 and dacHigh 65535,
                // because 68192 is clamped.
                if (Dut.IsSingleLoop&&(!Dut.IsuWave))
                {
                    SelfTestUtils.zeroMuatTune(ref dacMid);
                    dacLow = ((dacMid - dacDelta) < 0) ? 0 : (dacMid - dacDelta);
                    dacHigh = ((dacMid + dacDelta) > 65535) ? 65535 : (dacMid + dacDelta);

                }

                // intOscCheck waits 2 seconds per call, so one pass takes at least 6 seconds of
                // settling.
                testDataset = intOscCheck(dacMid);

                // Failing Limit
                int operationStep = 0;
                if (!testRepeat && (!AbortRequested))
                {
                    do
                    {
                        testName = "Ref Oscillator DAC Low";
                        // A result below the baseline gives a negative value. For example, 1.0 at
                        // dacLow against a 2.5 baseline gives -1.5.
                        testDatasetLow = intOscCheck(dacLow) - testDataset;
                        value = testDatasetLow;
                        if (!compareDatumToLimits(operationStep, value, testName))
                            testStatus = PrimaryOutcome.Fail;

                        checkFlagsAndPause(operationStep, value, testName, out retry, out testRepeat, out abortflag);

                    }
                    while (retry);
                    addTestResult(operationStep, value, testName);
                }

                // Failing Limit
                operationStep = 1;
                if (!testRepeat && (!AbortRequested))
                {
                    do
                    {
                        testName = "Ref Oscillator DAC High";
                        // Relative to the same baseline as the low step, so the two steps share a
                        // reference.
                        testDatasetHigh = intOscCheck(dacHigh) - testDataset;
                        value = testDatasetHigh;

                        // Check test measurement against limits
                        if (!compareDatumToLimits(operationStep, value, testName))
                            testStatus = PrimaryOutcome.Fail;

                        checkFlagsAndPause(operationStep, value, testName, out retry, out testRepeat, out abortflag);

                    }
                    while (retry);
                    addTestResult(operationStep, value, testName);
                }

                // Failing Limit
                operationStep = 2;
                if (!testRepeat && (!AbortRequested))
                {
                    do
                    {
                        testName = "Ref Oscillator delta";
                        // Uses stored values only. With low -1.5 and high 1.2 the delta is 2.7,
                        // and a retry of this step computes the same number.
                        value = testDatasetHigh - testDatasetLow;
                        // Check test measurement against limits
                        if (!compareDatumToLimits(operationStep, value, testName))
                            testStatus = PrimaryOutcome.Fail;

                        checkFlagsAndPause(operationStep, value, testName, out retry, out testRepeat, out abortflag);

                    }
                    while (retry);
                    addTestResult(operationStep, value, testName);
                }

                if (AbortRequested)
                    testStatus = PrimaryOutcome.Abort;

                // Restore interrupt enable latch
                Dut.WriteLatch("RF: INT_ENABLE", ier);

                // Execute post-measurement subroutines
                MxgCalUtils.checkInstErrors(Dut);

                // Write test footer in log file.
                MxgCalUtils.writeLogfileFooter(this, testStatus);
            }
            while (testRepeat);
            // Restored after the loop, so a repeated pass does not reset it partway through.
            SelfTestUtils.setRefNf(refNf);
            SelfTestUtils.recallLatches(latchList, latchValues);
            // The status of the last pass is returned after the NF value and the latches are
            // restored.
            return testStatus;
        }

        /******************************
          *** TEST UTILITY METHODS ***
         ******************************/
        private double intOscCheck(int refOscDac)
        {
            // Holds the log text, which gives the DAC code and the reading.
            string operationName;
            // Writes the code under test; the tune voltage is read only after the wait below.
            Dut.WriteLatch("RF: REF_INT_REF_OSC_TUNE_DAC", refOscDac );
            MiscUtils.sleep(2000); // 2-sec time include the range step between synth/Wide 
                                    // + Pedestal/Narrow (if you are navigating these ranges).
            double MeasPin = Dut.ReadAbus("RF: MUAT_TUNE_VOLT", 128, 20, 1);
            // {0:d} prints the DAC code as a decimal integer, and {1:f} prints the voltage in
            // fixed-point form.
            operationName = string.Format("REF_INT_REF_OSC_TUNE_DAC at {0:d}:\nMeasured MUAT_TUNE_VOLT is {1:f}", refOscDac, MeasPin);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, operationName);
            // Returns the raw bus reading; callers subtract the baseline themselves.
            return MeasPin;
        }

        // Latches to saved/recalled
        static  string[] latchList =
        {
            "RF: ATTEN",  
            "RF: REF_DIVIDER",
            "RF: REF_CTL",
            "RF: REF_PLL_GAIN_BW",
            "RF: REF_INT_REF_OSC_TUNE_DAC"
    };
        /// <summary>
        /// Static buffer for the saved values of the five listed latches; INT_ENABLE is not in the
        /// list and is restored separately in UserRun.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
    }
}
