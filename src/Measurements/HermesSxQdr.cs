/*
 * Runs a diagnostic on three QDR memory banks and records one pass/fail datum per bank. UserRun
 * saves the diagnostic latch, then loads two FPGA images and calls testSxQdr, making up to three
 * attempts. testSxQdr runs two phases through that latch and stores each bank's error counter in
 * mErrorCountRamp and mErrorCountRandom. UserRun then turns those stored counts into 1 or 0
 * results for QDR1 to QDR3. The saved latch value is restored before returning, so testSxQdr must
 * finish filling both arrays before the result steps read them.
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

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    // NOTE - If this test is run in the middle of a range of tests the output rf must be disabled and the 
    // CCAL request line must be precharged or the Dut will lock up. And after running it the CCAL request 
    // line must be precharged again or it will again be disengaged. This test is not supported in MXG,
    // UXG, or EXG.
    [CalTestAlgorithm(1505, "Apps FPGA - QDR Memory Test", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.None)]
    [System.ComponentModel.DesignerCategory("Code")]
    class HermesSxQdr : MxgSelfTestBase
    {
        // FPGA name
        private string mFxFpgaFilename = "v4_fx_stream_even_mta.bit";
        /// <summary>
        /// Image loaded into FPGA 2; both images are reprogrammed before every QDR attempt, not
        /// once per run.
        /// </summary>
        private string mSxFpgaFilename = "turnon_sx1.bit";
        /// <summary>
        /// Error counts from the first phase (logged as RAMP), indexed 0 to 2 for QDR1 to QDR3;
        /// written by testSxQdr and read by the result steps in UserRun.
        /// </summary>
        private int[] mErrorCountRamp = new int[3];
        /// <summary>
        /// Error counts from the second phase (logged as RANDOM), same indexing; a bank passes only
        /// if both arrays hold 0 at its index.
        /// </summary>
        private int[] mErrorCountRandom = new int[3];

        /// <summary>
        /// testSxQdr writes this latch, so it is saved before the test and restored after it.
        /// </summary>
        static string[] hermesLatchList =
        {
            "BB1: DIAG_SRAM_TEST"
        };
        /// <summary>
        /// Static buffer sized to the latch list that receives the saved values; being static, it
        /// is shared by every instance of the class.
        /// </summary>
        static uint[] hermesLatchValues = new uint[hermesLatchList.Length];

        public HermesSxQdr(System.ComponentModel.IContainer container)
            : base(container)
        {

        }
        public HermesSxQdr()
        {

        }

        /// <summary>
        /// Runs the outer repeat loop, with the FPGA-program-and-test retry loop inside it, then
        /// the three per-bank result steps; returns the status of the last outer pass.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {

            initSelfTestUtils();
            // fail flag is set if limits are exceeded
            bool retry = false; // retries entire group of test results
            // Set by checkFlagsAndPause; true skips the remaining result steps and reruns the
            // whole pass, including FPGA programming and the memory test.
            bool testRepeat = false;
            // Also used as the abort output of testSxQdr, so its value changes between the memory
            // test and the result steps.
            bool abortTest = false;
            bool initFpga = false;
            int operationIndex = this.OperationNumber;
            //Save latches
            SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);
            // Declared outside the loop so the status of the final pass can be returned after the
            // latches are restored.
            PrimaryOutcome testStatus;

            do
            {
                //writing Cal test specific log file info: testname, time date
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                testStatus = PrimaryOutcome.Pass;
                testRepeat = false;

                // Counts attempts within one outer pass; it restarts at 0 on each testRepeat pass,
                // so each pass gets three attempts.
                int testRun = 0;
                bool qdrPassed;
                bool loopTest;

                do
                {
                    testRun++;
                    loopTest = false;
                    
                    // The ternary keeps initFpga true once any programming call has returned true,
                    // even if a later call returns false.
                    initFpga = SelfTestUtils.programHermesFpga(1, mFxFpgaFilename, true) ? true : initFpga;
                    initFpga = SelfTestUtils.programHermesFpga(2, mSxFpgaFilename, true) ? true : initFpga;
                 
                    // Fills both error-count arrays; it returns false on any nonzero count or on
                    // an abort during its waits.
                    qdrPassed = testSxQdr(out abortTest);
                    // An abort ends the attempts at once. The result steps below check
                    // AbortRequested and testRepeat, not abortTest.
                    if (abortTest)
                    {
                        break;
                    }

                    // Example: attempt 1 fails and repeats, attempt 2 fails and repeats, attempt 3
                    // fails and logs the final failure, and the loop ends because testRun is no
                    // longer below 3.
                    if (!qdrPassed && testRun < 3)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard
                            , String.Format("   QDR testing has failed....Will repeat (repeat count = {0}).", testRun));
                        loopTest = true;
                    }
                    else if (!qdrPassed)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard
                            , String.Format("   QDR testing has failed after {0} tries.", testRun));
                    }
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard
                            , "   QDR testing has passed.");
                    }
                }
                while (loopTest);

                // Test QDR1
                int operationStep = 0;
                // QDR1 result uses index 0 of both arrays. For example, a ramp count of 0 with a
                // random count of 5 gives 0, which is a failing datum.
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58191;
                    double testLine58191;
                    // A retry re-evaluates the stored counts; it does not rerun the memory test.
                    do
                    {
                        string testName = "Apps FPGA - QDR1";
                        if (((mErrorCountRamp[0] == 0) && (mErrorCountRandom[0] == 0)))
                            testLine58191 = 1;
                        else
                            testLine58191 = 0;
                        if (!compareDatumToLimits(operationStep, testLine58191, testName))
                            testStatus = PrimaryOutcome.Fail;
                        checkFlagsAndPause(operationStep, testLine58191, testName, out retry, out testRepeat, out abortTest);
                    }
                    while (retry);
                    // Recorded once, after the retry loop, with the last evaluated value.
                    addTestResult(operationStep, testLine58191, tm58191 = "Apps FPGA - QDR1");
                }

                // Test QDR2
                operationStep = 1;
                // QDR2 uses index 1 of both count arrays.
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58181;
                    double testLine58181;
                    do
                    {
                        string testName = "Apps FPGA - QDR2";
                        if (((mErrorCountRamp[1] == 0) && (mErrorCountRandom[1] == 0)))
                            testLine58181 = 1;
                        else
                            testLine58181 = 0;
                        if (!compareDatumToLimits(operationStep, testLine58181, testName))
                            testStatus = PrimaryOutcome.Fail;
                        checkFlagsAndPause(operationStep, testLine58181, testName, out retry, out testRepeat, out abortTest);
                    }
                    while (retry);
                    addTestResult(operationStep, testLine58181, tm58181 = "Apps FPGA - QDR2");
                }

                // Test QDR3
                operationStep = 2;
                // QDR3 uses index 2 of both count arrays.
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58181;
                    double testLine58181;
                    do
                    {
                        string testName = "Apps FPGA - QDR3";
                        if (((mErrorCountRamp[2] == 0) && (mErrorCountRandom[2] == 0)))
                            testLine58181 = 1;
                        else
                            testLine58181 = 0;
                        if (!compareDatumToLimits(operationStep, testLine58181, testName))
                            testStatus = PrimaryOutcome.Fail;
                        checkFlagsAndPause(operationStep, testLine58181, testName, out retry, out testRepeat, out abortTest);
                    }
                    while (retry);
                    addTestResult(operationStep, testLine58181, tm58181 = "Apps FPGA - QDR3");
                }

                // An abort overrides any Pass or Fail set by the steps above.
                if (AbortRequested)
                    testStatus = PrimaryOutcome.Abort;

                // Execute post-measurement subroutines
                MxgCalUtils.checkInstErrors(Dut);

                // Write test footer in log file.
                MxgCalUtils.writeLogfileFooter(this, testStatus);
            }

            while (testRepeat);

            // Return instrument status
            SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);
            return testStatus;
        }

        /// <summary>
        /// Runs both phases in order and reads all three counters after each one. Returns true only
        /// if there was no abort and all six counts are zero.
        /// </summary>
        private bool testSxQdr(out bool abort)
        {
            // An out parameter must be assigned; Sleep overwrites this value before the first
            // possible return.
            abort = true;
            bool testStatus = true;
            // Writing 1 and then 0 to the control latch precedes the first 2-second wait; the
            // counters read after that wait are logged as RAMP results.
            Dut.WriteHermesLatch("BB1: DIAG_SRAM_TEST", 1);
            Dut.WriteHermesLatch("BB1: DIAG_SRAM_TEST", 0);
            // Sleep reports an abort through its out parameter, which becomes this method's abort
            // result.
            Sleep(2000, out abort);
            if (abort)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "   Abort encountered while testing.");
                // On abort the error-count arrays keep whatever values they held before this call.
                return false;
            }
            // Now wait for a few seconds before checking if the error counters are properly cleared to 0
            for (int i = 0; i < 3; i++)
            {
                // The latch name is built from the index, so i = 0 reads "BB1:
                // DIAG_SRAM0_ERR_CNT"; the uint read is cast to int.
                mErrorCountRamp[i] = (int)Dut.ReadHermesLatch("BB1: DIAG_SRAM" + i + "_ERR_CNT");
                if (mErrorCountRamp[i] != 0)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, String.Format("   Errors encountered while RAMP testing on QDR{0}.  Error count = {1}."
                        , i + 1, mErrorCountRamp[i]));
                    // Does not return early, so every bank's count is still read and logged.
                    testStatus = false;
                }
            }

            // RANDOM test
            Dut.WriteHermesLatch("BB1: DIAG_SRAM_TEST", 3);
            // The second phase writes 3 and then 2 to the same control latch before its own
            // 2-second wait.
            Dut.WriteHermesLatch("BB1: DIAG_SRAM_TEST", 2);
            // Now wait for a few seconds before checking if the error counters are properly cleared to 0
            Sleep(2000, out abort);
            if (abort)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "   Abort encountered while testing.");
                // An abort here leaves mErrorCountRandom at its earlier values, while
                // mErrorCountRamp was already updated.
                return false;
            }
            for (int i = 0; i < 3; i++)
            {
                // Reads the same three counters again, but stores them in the separate
                // random-phase array.
                mErrorCountRandom[i] = (int)Dut.ReadHermesLatch("BB1: DIAG_SRAM" + i + "_ERR_CNT");
                if (mErrorCountRandom[i] != 0)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, String.Format("   Errors encountered while RANDOM testing on QDR{0}.  Error count = {1}.", i + 1
                        , mErrorCountRandom[i]));
                    testStatus = false;
                }
            }
            return testStatus;
        }

    }
}
