/*
 * Checks the reference PLL integrator by stepping RF: REF_PLL_GAIN_BW through a set of codes and
 * measuring how far the MUAT tune voltage moves from a settled baseline. UserRun first saves five
 * latches and the reference NF value. On each pass it masks RF: INT_ENABLE, calls initReference,
 * reads the baseline, and records one voltage delta per code through gainBwTest. The Gain 5 code
 * is skipped on units that are both single-loop and microwave. INT_ENABLE is restored at the end
 * of every pass, while the saved NF value and latches are restored only after the last pass.
 */
using System.ComponentModel;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common.Debug;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(205, "Reference PLL Integrator Test", OperationTypeEnum.Automatic,
        OperationRecoverTypeEnum.None), DesignerCategory("Code")]
    internal class MoabReferencePllInt : MxgSelfTestBase
    {
        /// <summary>
        /// saveLatches and recallLatches pair latchList and latchValues by index. Both fields are
        /// static, so every instance of this class shares them.
        /// </summary>
        private static string[] latchList = {"RF: ATTEN", "RF: REF_DIVIDER", "RF: REF_CTL",
            "RF: REF_PLL_GAIN_BW", "RF: REF_INT_REF_OSC_TUNE_DAC"};
        private static uint[] latchValues = new uint[latchList.Length];

        public MoabReferencePllInt(IContainer container)
            : base(container)
        {
        }

        public MoabReferencePllInt()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool testRepeat = false;
            bool promptToVerify = false;
            bool abortFlag = false;

            int testIndex = OperationNumber;
            SelfTestUtils.saveLatches(latchList, latchValues);
            // This condition is false only for a unit that is both single-loop and microwave, the
            // same condition that gates the Gain 5 step.
            if (!Dut.IsSingleLoop || !Dut.IsuWave)
            {
                SetProgressBarTotalSteps(7);
            }
            else
            {
                SetProgressBarTotalSteps(8);
            }
            string criteria;
            double measResult;
            PrimaryOutcome testOutcome;
            // The NF value is captured before anything changes it, so it can be written back after
            // the final pass.
            double NF = SelfTestUtils.getRefNf();
            Dut.ReadAbus("RF: MUAT_TUNE_VOLT", 128, 20, 1);

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                testOutcome = PrimaryOutcome.Pass;
                testRepeat = false;

                // It is read on every pass, but because it is written back at the end of each
                // pass, a repeat pass reads the original value again.
                int intEnableVal = (int)Dut.ReadLatch("RF: INT_ENABLE");
                Dut.WriteLatch("RF: INT_ENABLE", intEnableVal & 871);   // keep only bits 0-2, 5, 6, 8 and 9

                SelfTestUtils.initReference();
                MiscUtils.sleep(2000);              // Let the PLL settle

                // This baseline is subtracted from every gain step in this pass.
                double initMuatTune = Dut.ReadAbus("RF: MUAT_TUNE_VOLT", 128, 20, 1);
                string initString = string.Format("Initial MUAT tune voltage is {0:f}V.", initMuatTune);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, initString);
                IncrementProgress();


                // Test for HBW, Gain 1 (REF_PLL_GAIN_BW=126)
                int iiDataPoint = 0;
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "HBW, Gain 1";
                        // For example, a baseline of 5.00 V and a reading of 5.12 V record 0.12. A
                        // reading below the baseline gives a negative value.
                        measResult = gainBwTest(126) - initMuatTune;
                        if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }
                        checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                           out testRepeat, out abortFlag);
                    }
                    while (promptToVerify == true);
                    // check limits, user retest, set flags
                    addTestResult(iiDataPoint, measResult, criteria);
                }
                IncrementProgress();

                // Test for HBW, Gain 2 (REF_PLL_GAIN_BW=125)
                iiDataPoint = 1;
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "HBW, Gain 2";
                        measResult = gainBwTest(125) - initMuatTune;
                        if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }
                        checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                           out testRepeat, out abortFlag);
                    }
                    while (promptToVerify == true);
                    // check limits, user retest, set flags
                    addTestResult(iiDataPoint, measResult, criteria);
                }
                IncrementProgress();

                // Test for HBW, Gain 3 (REF_PLL_GAIN_BW=123)
                iiDataPoint = 2;
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "HBW, Gain 3";
                        measResult = gainBwTest(123) - initMuatTune;
                        if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }
                        checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                           out testRepeat, out abortFlag);
                    }
                    while (promptToVerify == true);
                    // check limits, user retest, set flags
                    addTestResult(iiDataPoint, measResult, criteria);
                }
                IncrementProgress();

                // Test for HBW, Gain 4 (REF_PLL_GAIN_BW=119)
                iiDataPoint = 3;
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "HBW, Gain 4";
                        measResult = gainBwTest(119) - initMuatTune;
                        if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }
                        checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                           out testRepeat, out abortFlag);
                    }
                    while (promptToVerify == true);
                    // check limits, user retest, set flags
                    addTestResult(iiDataPoint, measResult, criteria);
                }
                IncrementProgress();

                // Test for HBW, Gain 5 (REF_PLL_GAIN_BW=111)
                if (!Dut.IsSingleLoop || !Dut.IsuWave)
                {
                    iiDataPoint = 4;
                    if (false == testRepeat && !AbortRequested)
                    {
                        do
                        {
                            criteria = "HBW, Gain 5";
                            measResult = gainBwTest(111) - initMuatTune;
                            if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                            {
                                testOutcome = PrimaryOutcome.Fail;
                            }
                            checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                               out testRepeat, out abortFlag);
                        }
                        while (promptToVerify == true);
                        // check limits, user retest, set flags
                        addTestResult(iiDataPoint, measResult, criteria);
                    }
                    IncrementProgress();
                }

                // Test for Low fbBW, High capBW, Gain 3 (REF_PLL_GAIN_BW=187)
                iiDataPoint = 5;
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "Low fbBW, High capBW, Gain 3";
                        measResult = gainBwTest(187) - initMuatTune;
                        if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }
                        checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                           out testRepeat, out abortFlag);
                    }
                    while (promptToVerify == true);
                    // check limits, user retest, set flags
                    addTestResult(iiDataPoint, measResult, criteria);
                }
                IncrementProgress();

                // Test for Low fbBW, Low capBW, Gain 3 (REF_PLL_GAIN_BW=155)
                iiDataPoint = 6;
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "Low fbBW, Low capBW, Gain 3";
                        measResult = gainBwTest(155) - initMuatTune;
                        if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }
                        checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                           out testRepeat, out abortFlag);
                    }
                    while (promptToVerify == true);
                    // check limits, user retest, set flags
                    addTestResult(iiDataPoint, measResult, criteria);
                }
                IncrementProgress();



                if (AbortRequested)
                {
                    testOutcome = PrimaryOutcome.Abort;
                }
                // The latch is restored before the footer is written, so INT_ENABLE is back to its
                // original value at the start of each repeat pass.
                Dut.WriteLatch("RF: INT_ENABLE", intEnableVal);     // Restore initial state to the latch
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome);
            }
            while (testRepeat == true);

            // This restore and the latch recall run once, after the final pass.
            SelfTestUtils.setRefNf(NF);             // Return the reference oscillator to its normal state
            SelfTestUtils.recallLatches(latchList, latchValues);
            return testOutcome;
        }

        /// <summary>
        /// Each step first parks the latch at 128 and NF at 41 for 100 ms, then writes the
        /// requested code and NF 40 and waits 1 s before reading the ABUS. This puts every code
        /// through the same intermediate state, whatever code ran before. Shortening either wait
        /// changes when the voltage is sampled.
        /// </summary>
        private double gainBwTest(int refPllGainBw)
        {
            Dut.WriteLatch("RF: REF_PLL_GAIN_BW", 128);
            Dut.WriteDevice(":DIAG:REF:NF 41");
            MiscUtils.sleep(100);

            Dut.WriteLatch("RF: REF_PLL_GAIN_BW", refPllGainBw);
            Dut.WriteDevice(":DIAG:REF:NF 40");
            MiscUtils.sleep(1000);              // Let the PLL settle
            string info;
            double measResult = Dut.ReadAbus("RF: MUAT_TUNE_VOLT", 128, 20, 1);
            info = string.Format("REF_PLL_GAIN_BW latch at {0:d} ----- MUAT tune voltage is {1:f}V.",
                                 refPllGainBw, measResult);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, info);
            return measResult;
        }
    }
}
