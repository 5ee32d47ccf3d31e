/*
 * Checks a DAC by writing five codes to the AM offset latch and reading an analog bus voltage
 * after each one. Each reading is compared to the limits for its step. UserRun saves three latches
 * first and restores them at the end. Before the five steps it sets the op-amp band to narrow and
 * zeroes the AM scale latch. Steps 0 to 4 each write a code, wait 100 ms and read the bus. The
 * header, footer and instrument-error checks wrap each pass, and a pass repeats when
 * checkFlagsAndPause requests it.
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
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.RackHw.Interfaces;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Five measurement steps, numbered 0 to 4, map to the five operationStep limit entries.
    /// </summary>
    [CalTestAlgorithm(501, "AM DAC Test", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.None)]
    [System.ComponentModel.DesignerCategory("Code")]
    class MoabAmDac : MxgSelfTestBase
    {
        public MoabAmDac(System.ComponentModel.IContainer container)
			: base(container)
		{
		}
        public MoabAmDac()
        {
        }

        /// <summary>
        /// Runs every step inside a repeat loop; the returned status comes from the final pass.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            //Initialize Instrument parameters & Log file Test
            initSelfTestUtils();

            // Set by checkFlagsAndPause. Because the latch write and bus read sit inside the retry
            // loop, a retry remeasures the step.
            bool retry = false; // retries entire group of test results
            // True after checkFlagsAndPause asks for a full repeat; the remaining steps are
            // skipped and the whole sequence reruns from the header.
            bool testRepeat = false;
            bool abortflag = false;
            int operationIndex = this.OperationNumber;

            // Save Instr latches
            SelfTestUtils.saveLatches(latchList, latchValues);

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
                // Instrument errors are checked before any latch is written, so errors left from
                // earlier tests are dealt with before this one measures.
                MxgCalUtils.checkInstErrors(Dut);

                // -- CAL STEP --
                testStatus = PrimaryOutcome.Pass;

                // Reset on each pass, so only a new request from checkFlagsAndPause causes another
                // repeat.
                testRepeat = false;
                // Set OPAMP band to narrow
                SelfTestUtils.opampBand(true);
               
                // Written once per pass, before all five steps, not per step; it is one of the
                // saved latches and is restored at the end.
                Dut.WriteLatch("RF: AM_CAL_SCALE", 0);

                // Test DAC QDAC=0
                int operationStep = 0;
                // Each step is skipped once a repeat has been requested or an abort is pending.
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58181;
                    double testLine58181;
                    do
                    {
                        {
                            String testName = "AM Dac at 0";
                            Dut.WriteLatch("RF: AM_CAL_OFFSET", 0);
                            // 100 ms settling time between the latch write and the bus read.
                            MiscUtils.sleep(100);
                            // The bus reading itself is the datum compared to the limits, with no
                            // scaling.
                            testLine58181 = Dut.ReadAbus("RF: OPAMP_BAND", 1024, 20, 10);
                            if (!compareDatumToLimits(operationStep, testLine58181, testName))
                                testStatus = PrimaryOutcome.Fail;
                            checkFlagsAndPause(operationStep, testLine58181, testName, out retry, out testRepeat, out abortflag);
                        }
                    }
                    while (retry);
                    // Recorded once per step with the last value read in the retry loop.
                    addTestResult(operationStep, testLine58181, tm58181 = "AM Dac at 0");
                }

                  // Test DAC QDAC = 16384 (1/2 max pos)
                operationStep = 1;
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58181;
                    double testLine58181;
                    do
                    {
                        {
                            String testName = "AM Dac at 1/2 +MAX";
                            // Per the code comments, this is 1/2 of the positive maximum 32767.
                            Dut.WriteLatch("RF: AM_CAL_OFFSET", 16384);
                            MiscUtils.sleep(100);
                            testLine58181 = Dut.ReadAbus("RF: OPAMP_BAND", 1024, 20, 10);
                            if (!compareDatumToLimits(operationStep, testLine58181, testName))
                                testStatus = PrimaryOutcome.Fail;
                            checkFlagsAndPause(operationStep, testLine58181, testName, out retry, out testRepeat, out abortflag);
                        }
                    }
                    while (retry);
                    addTestResult(operationStep, testLine58181, tm58181 = "AM Dac at 1/2 +MAX");
                }
                
                // Test DAC QDAC = 32767 (max pos)
                operationStep = 2;
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58181;
                    double testLine58181;
                    do
                    {
                        {
                            String testName = "AM Dac at +MAX";
                            // 32767 is the largest positive 16-bit two's-complement value.
                            Dut.WriteLatch("RF: AM_CAL_OFFSET", 32767);
                            MiscUtils.sleep(100);
                            testLine58181 = Dut.ReadAbus("RF: OPAMP_BAND", 1024, 20, 10);
                            if (!compareDatumToLimits(operationStep, testLine58181, testName))
                                testStatus = PrimaryOutcome.Fail;
                            checkFlagsAndPause(operationStep, testLine58181, testName, out retry, out testRepeat, out abortflag);
                        }
                    }
                    while (retry);
                    addTestResult(operationStep, testLine58181, tm58181 = "AM Dac at +MAX");
                }

                // Test DAC QDAC = 49152 (1/2 max neg)
                operationStep = 3;
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58181;
                    double testLine58181;
                    do
                    {
                        {
                            String testName = "AM Dac at 1/2 -MAX";
                            // Read as 16-bit two's complement, 49152 is -16384, half the negative
                            // maximum.
                            Dut.WriteLatch("RF: AM_CAL_OFFSET", 49152);
                            MiscUtils.sleep(100);
                            testLine58181 = Dut.ReadAbus("RF: OPAMP_BAND", 1024, 20, 10);
                            if (!compareDatumToLimits(operationStep, testLine58181, testName))
                                testStatus = PrimaryOutcome.Fail;
                            checkFlagsAndPause(operationStep, testLine58181, testName, out retry, out testRepeat, out abortflag);
                        }
                    }
                    while (retry);
                    addTestResult(operationStep, testLine58181, tm58181 = "AM Dac at 1/2 -MAX");
                }

                // Test DAC QDAC = 32768 (max neg)
                operationStep = 4;
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58181;
                    double testLine58181;
                    do
                    {
                        {
                            String testName = "AM Dac at -MAX";
                            // Read as 16-bit two's complement, 32768 is -32768; this step runs
                            // last even though it is the most negative code.
                            Dut.WriteLatch("RF: AM_CAL_OFFSET", 32768);
                            MiscUtils.sleep(100);
                            testLine58181 = Dut.ReadAbus("RF: OPAMP_BAND", 1024, 20, 10);
                            if (!compareDatumToLimits(operationStep, testLine58181, testName))
                                testStatus = PrimaryOutcome.Fail;
                            checkFlagsAndPause(operationStep, testLine58181, testName, out retry, out testRepeat, out abortflag);
                        }
                    }
                    while (retry);
                    addTestResult(operationStep, testLine58181, tm58181 = "AM Dac at -MAX");
                }

                // An abort overrides Pass or Fail for the reported status.
                if (AbortRequested)
                    testStatus = PrimaryOutcome.Abort;

                // Execute post-measurement subroutines
                MxgCalUtils.checkInstErrors(Dut);

                // Write test footer in log file.
                MxgCalUtils.writeLogfileFooter(this, testStatus);
            }
            while(testRepeat);

            // Restore resource driver
            SelfTestUtils.recallLatches(latchList, latchValues);
            // Latches are restored before returning, whatever the outcome.
            return testStatus;
        }

        /******************************
         *** TEST UTILITY METHODS ***
        ******************************/

        static  string[] latchList =
        {
          "RF: RF_BAND_SEL",
          "RF: AM_CAL_OFFSET",
          "RF: AM_CAL_SCALE",     
            };
        /// <summary>
        /// Static buffer for the saved values. It also holds RF_BAND_SEL, which is not written
        /// directly in this method, alongside the two AM latches it does write.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
    }
}
