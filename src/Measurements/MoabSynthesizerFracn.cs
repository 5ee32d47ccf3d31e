/*
 * Tests the FracN unlock detector at three frequencies. One is below the tuning range, one is
 * inside it and one is above it. Each test helper sets the frequency with a diagnostic command,
 * waits, reads the VCO tune voltage and the unlock indicator, and returns 1 or 0. UserRun saves
 * two latches and the current FracN frequency first. It masks interrupts, then calls
 * kickStartFracN before each measurement and once after all three. At the end it restores the
 * saved frequency and latches, and the per-step results go to compareDatumToLimits and
 * addTestResult.
 */
using System;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.MxgResourceInterface;
using Agilent.CalTest.Common.Resources;
using Agilent.CalTest.Common.Interfaces;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Resources;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using System.Threading;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.RackHw.Interfaces;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Three measurements, each producing a 1 or 0 datum.
    /// </summary>
    [CalTestAlgorithm(310, "FracN Unlock Detector Test", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.None)]
    [System.ComponentModel.DesignerCategory("Code")]
    class MoabSynthesizerFracnUnlockDetector : MxgSelfTestBase
    {
        public MoabSynthesizerFracnUnlockDetector(System.ComponentModel.IContainer container) : base(container)
        {           
        }
        public MoabSynthesizerFracnUnlockDetector()
        {
        }

        /// <summary>
        /// Returns the status of the final pass of the repeat loop.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            //Initialize Instrument parameters & Log file Test
            initSelfTestUtils();

            // Set by checkFlagsAndPause. The measurement runs inside the retry loop, so a retry
            // sets the frequency and measures again.
            bool retry = false; 
            bool testRepeat = false;
            bool abortflag = false;
            int operationIndex = this.OperationNumber;

            // Set Instr and save latches
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Queries the current FracN frequency so it can be written back after the test.
            Dut.WriteDevice("diag:fracn:freq?");
            // InvariantCulture makes the decimal point parse the same way under any regional
            // setting, matching the format used when it is written back.
            double frequency = Convert.ToDouble(Dut.ReadDevice(), CultureInfo.InvariantCulture);
            /***************************
            * ** CAL  STEP  ******** */
            PrimaryOutcome testStatus;
            do
            {
                //writing Cal test specific log file info: testname, time date
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // -- CAL STEP --
                testStatus = PrimaryOutcome.Pass;

                testRepeat = false;

                // INT_ENABLE is in the saved latch list, so this value is restored only by
                // recallLatches after the repeat loop, not after each pass.
                int icr = (int)Dut.ReadLatch("RF: INT_ENABLE");
                Dut.WriteLatch("RF: INT_ENABLE", icr & 0xFFFFC7); // Keep bits 0-23 except bits 3, 4 and 5

                // Unlock detection below the tuning range
                int operationStep = 0;
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58191;
                    double testLine58191;
                    do
                    {
                        {
                            String testName = "FracN Unlock Low";
                            // kickStartFracN runs before each measurement, so each step begins
                            // from the same starting action.
                            SelfTestUtils.kickStartFracN();
                            // 1 means the tune voltage and indicator matched the expected unlocked
                            // state at 700 MHz.
                            testLine58191 = testUnlockLow();
                            if (!compareDatumToLimits(operationStep, testLine58191, testName))
                                testStatus = PrimaryOutcome.Fail;
                            checkFlagsAndPause(operationStep, testLine58191, testName, out retry, out testRepeat, out abortflag);
                        }
                    }
                    while (retry);
                    addTestResult(operationStep, testLine58191, tm58191 = "FracN Unlock Low");
                }

                // Lock detection inside the tuning range
                operationStep = 0;
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58181;
                    double testLine58181;
                    do
                    {
                        {
                            String testName = "FracN Locked";
                            SelfTestUtils.kickStartFracN();
                            // 1 means the tune voltage was strictly between 0 and 22 and the
                            // indicator read 1 at 1500 MHz.
                            testLine58181 = testLock();
                            if (!compareDatumToLimits(operationStep, testLine58181, testName))
                                testStatus = PrimaryOutcome.Fail;
                            checkFlagsAndPause(operationStep, testLine58181, testName, out retry, out testRepeat, out abortflag);
                        }
                    }
                    while (retry);
                    addTestResult(operationStep, testLine58181, tm58181 = "FracN Locked");
                }

                // Unlock detection above the tuning range
                operationStep = 0;
                if (!testRepeat && (!AbortRequested))
                {
                    string tm58181;
                    double testLine58181;
                    do
                    {
                        {
                            String testName = "FracN Unlock High";
                            SelfTestUtils.kickStartFracN();
                            // 1 means the tune voltage was above 22 and the indicator read 0 at
                            // 2800 MHz.
                            testLine58181 = testUnlockHigh();
                            if (!compareDatumToLimits(operationStep, testLine58181, testName))
                                testStatus = PrimaryOutcome.Fail;
                            checkFlagsAndPause(operationStep, testLine58181, testName, out retry, out testRepeat, out abortflag);
                        }
                    }
                    while (retry);
                    addTestResult(operationStep, testLine58181, tm58181 = "FracN Unlock High");
                }

                // Runs once more after the last frequency step, before the footer, on every pass.
                SelfTestUtils.kickStartFracN();
                if (AbortRequested)
                    testStatus = PrimaryOutcome.Abort;

                // Execute post-measurement subroutines
                MxgCalUtils.checkInstErrors(Dut);

                // Write test footer in log file.
                MxgCalUtils.writeLogfileFooter(this, testStatus);
            }
            while (testRepeat);           
            // Written back with InvariantCulture so the value keeps a '.' decimal point in the
            // command.
            Dut.WriteDevice("diag:fracn:freq " + frequency.ToString(CultureInfo.InvariantCulture));
            // Restores INT_ENABLE and the dither reset latch.
            SelfTestUtils.recallLatches(latchList, latchValues);
            return testStatus;
        }

        /******************************
          *** TEST UTILITY METHODS ***
         ******************************/
        double testUnlockLow()
        {
            // The dither reset latch is written to 0 in the low and high tests but not in
            // testLock.
            Dut.WriteLatch("RF: SYNTH_PRESTO_DITH_RST_L", 0);
            Dut.WriteDevice("diag:fracn:freq 700e6");
            MiscUtils.sleep(500);
            // The value is also written to the log with the frequency, so failed runs can be
            // traced.
            double tp = Dut.ReadAbus("RF: FRACN_VCO_TUNE", 1024, 20, 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "FracN frequency set to 700MHz, FracN VCO tune voltage is "+ tp + " V.");
            int uid = MxgUtilities.GetFracnIndicatorValue(Dut);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "FracN unlock indicator is "+ uid);
            // Passes only when both conditions hold. Example: tp = -0.4 with uid = 0 returns 1,
            // but tp = -0.4 with uid = 1 returns 0.
            if ((tp<0)&&(uid==0))
                return 1;
            else
                return 0;
        }

        double testUnlockHigh()
        {
            Dut.WriteLatch("RF: SYNTH_PRESTO_DITH_RST_L", 0); ;
            // Sets the frequency above the tuning range, 2800 MHz in the command.
            Dut.WriteDevice("diag:fracn:freq 2800e6");
            MiscUtils.sleep(500);
            double tp = Dut.ReadAbus("RF: FRACN_VCO_TUNE", 1024, 20, 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "FracN frequency set to 2800MHz, FracN VCO tune voltage is " + tp + " V.");
            int uid = MxgUtilities.GetFracnIndicatorValue(Dut);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "FracN unlock indicator is " + uid);
            // Strictly greater than 22, so a reading of exactly 22 returns 0.
            if ((tp > 22) && (uid == 0))
                return 1;
            else
                return 0;
        }

        double testLock()
        {
            // A frequency inside the range, between the 700 MHz and 2800 MHz points.
            Dut.WriteDevice("diag:fracn:freq 1500e6");
            MiscUtils.sleep(500);
            double tp = Dut.ReadAbus("RF: FRACN_VCO_TUNE", 1024, 20,1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "FracN frequency set to 1500MHz, FracN VCO tune voltage is " + tp + " V.");
            int uid = MxgUtilities.GetFracnIndicatorValue(Dut);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "FracN unlock indicator is " + uid);
            // Both bounds are exclusive: tp = 0 or tp = 22 returns 0 even when uid is 1.
            if ((tp > 0) && (tp < 22) && (uid == 1))
                return 1;
            else
                return 0;
        }
        
        // Latches to saved/recalled
        static  string[] latchList =
        {
          "RF: INT_ENABLE",
          "RF: SYNTH_PRESTO_DITH_RST_L",
          };
        /// <summary>
        /// Static buffer for the two saved latch values, shared by every instance.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

    }
}
