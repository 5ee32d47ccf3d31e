/*
 * Runs a six-step ALC self-test on the RF board at 1000 MHz. It sets the reference DAC to a
 * center, low and high code, reads the loop integrator after each setting, and then checks the
 * unlevel status bit through testUnlevelDet. UserRun saves every latch in latchList first, then
 * writes them back along with the original frequency after the repeat loop ends. Each step runs
 * only when neither testRepeat nor AbortRequested is set. A repeat request from checkFlagsAndPause
 * skips the remaining steps and reruns the whole sequence from the log header onward.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.MeasurementExceptions;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(412, "ALC Unlevel Detector Test", OperationTypeEnum.SeqCapableComponentTestAlgorithm, OperationRecoverTypeEnum.ByPassFlag)]
    [DesignerCategory("Code")]
    class MoabAlcUnlevelDetector : MxgSelfTestBase
    {
        /// <summary>
        /// A private member used to identify if the Moab under test is a prototype or not.
        /// </summary>
        private bool mIsMoabProto = false;
        public MoabAlcUnlevelDetector(IContainer container)
            : base(container)
        {
        }
        public MoabAlcUnlevelDetector()
            : base()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Starting point to run module
            initSelfTestUtils();

            bool testRepeat = false;
            bool condRepeat = false;
            bool abortErrors = false;
            int savedOperationNum = OperationNumber;
            double loopIntValue = 0;
            int unlevelCount = 0;
            double unlevelReadings = 0.0;

            int center = 0;
            int plus = 0;
            int minus = 0;
            string resultStr;
            string logStr;
            PrimaryOutcome testStatus;

            // This snapshot must come before any latch write below. recallLatches at the end
            // writes these values back, and latchValues has one slot for each name in latchList.
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Check if this is a prototype Moab before doing anything with the ALC.
            // This will ensure that the values are reset to the production method of IvarX/Y.
            double origFreq = Dut.Frequency_MHz;
            try
            {
                // Takes the four characters starting at index 2 of the RF board serial and parses
                // them as an integer. For example, if characters 2 to 5 are "1087", the result is
                // 1087, which is below 1131, so the board is treated as a prototype. A serial that
                // is too short or has non-digits there throws, and the empty catch handles it.
                int boardSNNum = Convert.ToInt32((MxgUtilities.getBoardSerialNumber(Dut, "RF")).Substring(2, 4));
                // If the lookup throws, this assignment is skipped and mIsMoabProto keeps its
                // current value, which is false on a new instance.
                mIsMoabProto = (boardSNNum < 1131);
            }
            catch
            {
                // We may be testing an old Moab so we don't want to break.
            }

            // Loop allows the program to be repeated if TM Client
            do
            {
                // The header, the instrument error check and the status reset run on every pass,
                // so a repeated run reports a fresh outcome instead of carrying over a failure
                // from the previous pass.
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                testStatus = PrimaryOutcome.Success;
                testRepeat = false; // clear prior value of passed

                // Frequency and latch setup are redone on every pass, because a repeat request
                // restarts here and not from the saved state.
                Dut.Frequency_MHz = 1000;
                SelfTestUtils.initOutput();

                Dut.WriteLatch("RF: ALC_RF_OFF_L", 1);
                Dut.WriteLatch("RF: BURST_PULSE_MUX", 1);
                Dut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
                Dut.WriteLatch("RF: ALC_INT_BW_CTL", 4);

                // plus is 32768 - 16000 = 16768 and minus is 32768 + 16000 = 48768. The Low step
                // uses plus and the High step uses minus.
                center = 32768;
                plus = center - 16000;
                minus = center + 16000;

                Dut.WriteLatch("RF: ALC_REF_DAC", center);

                // Prototype boards get mod gain DAC code 750, and all other boards get 1350.
                if (mIsMoabProto == true)
                    Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 750);
                else
                    Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 1350);

                Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048);

                // The six steps match the six conditions below. IncrementProgress runs after each
                // one even when that step is skipped, so the bar still reaches its end.
                SetProgressBarTotalSteps(6);

                // Loop Int centered test
                int testCondition = 0;
                if (!testRepeat && !AbortRequested)
                {
                    // Every step follows the same pattern: take a reading, mark the run failed if
                    // the reading is outside the limits for this condition index, then let
                    // checkFlagsAndPause choose to retry this condition (condRepeat), rerun
                    // everything (testRepeat) or abort. addTestResult records only the reading
                    // from the last attempt.
                    do
                    {
                        unlevelCount = 0;
                        unlevelReadings = 0.0;
                        resultStr = "ALC Leveled Loop Int";

                        logStr = string.Format("\nSetting RF: ALC_REF_DAC to {0}", center);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logStr);
                        // The center code is rewritten on each attempt, so a retry starts from the
                        // centered reference even though the setup above already wrote it.
                        Dut.WriteLatch("RF: ALC_REF_DAC", center);
                        MiscUtils.sleep(200);

                        // The loop integrator is zeroed before ALC_LOOP_INT is read, so the
                        // reading follows the reference setting just written.
                        SelfTestUtils.zeroLoopInt(out unlevelCount, out unlevelReadings);
                        loopIntValue = Dut.ReadAbus("RF: ALC_LOOP_INT", 256, 20.0, 0.0);


                        // A failure here only sets testStatus, and the remaining steps still run.
                        if (!compareDatumToLimits(testCondition, loopIntValue, resultStr)) testStatus = PrimaryOutcome.Failure;
                        checkFlagsAndPause(testCondition, loopIntValue, resultStr, out condRepeat, out testRepeat, out abortErrors);
                    }
                    while (condRepeat);

                    addTestResult(testCondition, loopIntValue, resultStr);
                }
                IncrementProgress();

                // Unlevel test
                testCondition = 1;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        resultStr = "ALC Unlevel Det Leveled";

                        // Runs with the reference still at center. levelSelect 0 makes
                        // testUnlevelDet return 1.0 only when the unlevel bit reads 1, and that
                        // 1.0 or 0.0 is what gets compared to the limits.
                        loopIntValue = testUnlevelDet(0);

                        if (!compareDatumToLimits(testCondition, loopIntValue, resultStr)) testStatus = PrimaryOutcome.Failure;
                        checkFlagsAndPause(testCondition, loopIntValue, resultStr, out condRepeat, out testRepeat, out abortErrors);
                    }
                    while (condRepeat);

                    addTestResult(testCondition, loopIntValue, resultStr);
                }
                IncrementProgress();

                // Loop Int Low test
                testCondition = 2;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        resultStr = "ALC Low";

                        logStr = string.Format("\nSetting RF: ALC_REF_DAC to {0}", plus);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logStr);
                        // Moves the reference to the low code 16768 and waits 250 ms, longer than
                        // the 200 ms used at center. Step 3 depends on this write, because
                        // testUnlevelDet reads the status with whatever reference value the
                        // previous step left.
                        Dut.WriteLatch("RF: ALC_REF_DAC", plus);
                        MiscUtils.sleep(250);

                        loopIntValue = Dut.ReadAbus("RF: ALC_LOOP_INT", 256, 20.0, 0.0);

                        if (!compareDatumToLimits(testCondition, loopIntValue, resultStr)) testStatus = PrimaryOutcome.Failure;
                        checkFlagsAndPause(testCondition, loopIntValue, resultStr, out condRepeat, out testRepeat, out abortErrors);
                    }
                    while (condRepeat);

                    addTestResult(testCondition, loopIntValue, resultStr);
                }
                IncrementProgress();

                // Unlevel low test
                testCondition = 3;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        resultStr = "ALC Unlevel Det Low";
                        // Runs right after step 2 with the reference still at 16768. levelSelect 1
                        // returns 1.0 only when the unlevel bit reads 0.
                        loopIntValue = testUnlevelDet(1);
                        if (!compareDatumToLimits(testCondition, loopIntValue, resultStr)) testStatus = PrimaryOutcome.Failure;
                        checkFlagsAndPause(testCondition, loopIntValue, resultStr, out condRepeat, out testRepeat, out abortErrors);
                    }
                    while (condRepeat);

                    addTestResult(testCondition, loopIntValue, resultStr);
                }
                IncrementProgress();

                // Loop Int High Test
                testCondition = 4;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        resultStr = "ALC High";

                        logStr = string.Format("\nSetting RF: ALC_REF_DAC to {0}", minus);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logStr);
                        // Moves the reference to the high code 48768, which step 5 relies on in
                        // the same way that step 3 relies on step 2.
                        Dut.WriteLatch("RF: ALC_REF_DAC", minus);
                        MiscUtils.sleep(250);

                        loopIntValue = Dut.ReadAbus("RF: ALC_LOOP_INT", 256, 20.0, 0.0);

                        if (!compareDatumToLimits(testCondition, loopIntValue, resultStr)) testStatus = PrimaryOutcome.Failure;
                        checkFlagsAndPause(testCondition, loopIntValue, resultStr, out condRepeat, out testRepeat, out abortErrors);
                    }
                    while (condRepeat);

                    addTestResult(testCondition, loopIntValue, resultStr);
                }
                IncrementProgress();

                // Unlevel high test
                testCondition = 5;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        resultStr = "ALC Unlevel Det High";
                        // Same check as step 3, now with the reference at 48768 from step 4.
                        loopIntValue = testUnlevelDet(1);
                        if (!compareDatumToLimits(testCondition, loopIntValue, resultStr)) testStatus = PrimaryOutcome.Failure;
                        checkFlagsAndPause(testCondition, loopIntValue, resultStr, out condRepeat, out testRepeat, out abortErrors);
                    }
                    while (condRepeat);

                    addTestResult(testCondition, loopIntValue, resultStr);
                }
                IncrementProgress();


                // An abort overrides any Success or Failure found above, for both the footer and
                // the return value.
                if (AbortRequested)  testStatus = PrimaryOutcome.Aborted;
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testStatus);
            }
            while (testRepeat); // Allows the program to be repeated if TM Client

            // restore frequency
            Dut.Frequency_MHz = origFreq;

            // Writes back the snapshot from saveLatches, which undoes the latch setup made on
            // every pass.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return testStatus;
        }

        /// <summary>
        /// Reads the interrupt condition latch and isolates bit 1 as the unlevel flag. levelSelect
        /// 0 returns 1.0 when the bit is 1, levelSelect 1 returns 1.0 when the bit is 0, and every
        /// other combination, including any other levelSelect, returns 0.0. For example, a reading
        /// of 6 (binary 110) gives (6 &amp; 2) &gt;&gt; 1 = 1, so levelSelect 0 returns 1.0 and
        /// levelSelect 1 returns 0.0.
        /// </summary>
        private double testUnlevelDet(int levelSelect)
        {
            string resultStr;

            int intConditionReading = 0;
            int unLevled = 0;

            intConditionReading = (int)Dut.ReadLatch("RF: INT_CONDITION");
            unLevled = (intConditionReading & 2) >> 1;

            resultStr = string.Format("ALC_UNLEVEL_L = {0}", unLevled);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, resultStr);


            if ((levelSelect == 0) && (unLevled == 1))
                return 1.0;

            if ((levelSelect == 1) && (unLevled == 0))
                return 1.0;

            return 0.0;
        }
        /// <summary>
        /// Static names of the latches saved before the test and restored after it. latchValues is
        /// sized from the length of this array.
        /// </summary>
        private static string[] latchList = {
                                            "RF: ATTEN",
                                            "RF: RF_BAND_SEL",
                                            "RF: ALC_AM_ENABLE",
                                            "RF: ALC_BLANK_L",
                                            "RF: ALC_MOD_LIN_DAC",
                                            "RF: ALC_TC_ADJ_DAC",
                                            "RF: ALC_MOD_OFFSET_DAC",
                                            "RF: ALC_MOD_GAIN_DAC",
                                            "RF: ALC_HI_DIST_DAC",
                                            "RF: ALC_LO_DIST_DAC",
                                            "RF: ALC_DIST_ADJ_HI_DAC",
                                            "RF: ALC_DIST_ADJ_LO_DAC",
                                            "RF: ALC_MOD_LIN_DAC",
                                            "RF: ALC_BULK_R_DAC",
                                            "RF: ALC_AM_INPUT_GAIN_DAC",
                                            "RF: ALC_REF_DAC",
                                            "RF: ALC_DETECTOR_OFFSET_DAC",
                                            "RF: ALC_DET_BW_SEL",
                                            "RF: ALC_INT_GATE_HOLD_L",
                                            "RF: ALC_HOLD_MUX",
                                            "RF: ALC_INT_BW_CTL",
                                            "RF: ALC_MOD_DRV_CTL",
                                            "RF: ALC_OPEN_LOOP_H",
                                            "RF: ALC_RF_OFF_L",
                                            "RF: RF_PULSE_MOD_MUX",
                                            "RF: BURST_PULSE_MUX",
                                            "RF: MOD_PATH_LATCH",
                                            "RF: ALC_POWER_LIMIT_DAC"
                                            };
        /// <summary>
        /// Sized from latchList so there is one stored value per name. Because it is static, every
        /// instance of the class shares this buffer.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
    }
}
