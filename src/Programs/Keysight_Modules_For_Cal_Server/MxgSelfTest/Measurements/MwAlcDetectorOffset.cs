/*
 * Measures a microwave ALC detector offset delta and adds a temperature correction. UserRun sets
 * 1000 MHz and reads the ALC temperature once. For each testParams entry, it adds a linear
 * correction to the value from detOffsetTest before comparing the sum to the limits. detOffsetTest
 * writes a fixed set of microwave and RF ALC latches and iterates the RF ALC mod offset DAC toward
 * a MW: LOBx10 target. It then steps MW: DET_OFFSET_DAC from 0 to 4095 and returns the change in
 * MW: DET_LVL. Latches named in latchList are saved first and restored, along with the frequency,
 * after the repeat loop.
 */
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.MeasurementExceptions;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(1108, "Mw Alc Detector Offset Test", OperationTypeEnum.SeqCapableComponentTestAlgorithm, OperationRecoverTypeEnum.ByPassFlag)]
    [DesignerCategory("Code")]
    class MwAlcDetectorOffset : MxgSelfTestBase
    {
        public MwAlcDetectorOffset(IContainer container)
            : base(container)
        {
        }
        public MwAlcDetectorOffset()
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
            double finalMeasurement = 0.0;
            double correctedAtFixedTemp;
            double origFreq = Dut.Frequency_MHz;
            double measuredTemp;
            int testCondition = 0;
            int savedOperationNum = OperationNumber;
            string resultStr;
            PrimaryOutcome testStatus;

            // The snapshot is taken before any latch write, including those inside detOffsetTest.
            // recallLatches at the end writes it back.
            SelfTestUtils.saveLatches(latchList, latchValues);

            // this struct allows us to run multiple iterations of the test.  This may be reused elsewhere as needed
            testParams[] testParamArr = {
                                            new testParams("ALC Detector Offset Delta", 0.0188, 1)
                                        };

            // Frequency, output setup and the temperature reading happen once, outside the repeat
            // loop, so a repeated run reuses the same measuredTemp.
            Dut.Frequency_MHz = 1000;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz");

            SelfTestUtils.initOutput();

            // read ALC TC temperature
            measuredTemp = 100 * Dut.ReadAbus("RF: ALC_TC", 1024, 20.0, 0.0);
            // measuredTemp is the ALC_TC reading multiplied by 100. For example, a reading of 0.45
            // gives 45.
            resultStr = string.Format("Measured box temperature is {0} C.\n", measuredTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, resultStr);

            // Loop allows the program to be repeated if TM Client
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                testStatus = PrimaryOutcome.Success;

                testRepeat = false; // clear prior value of passed

                // testRepeat was just cleared, so here only an abort skips the conditions.
                if (!testRepeat && !AbortRequested)
                {
                    for (int i = 0; i < testParamArr.Length; i++)
                    {
                        // The array index also serves as the limits index, so the order of
                        // testParamArr has to match the limits for each condition.
                        testCondition = i;
                        // Display what we're looking at
                        resultStr = string.Format("Test Condition: {0}", testParamArr[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, resultStr);
                        resultStr = string.Format("  Temperature Scale Value: {0}", testParamArr[i].tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, resultStr);
                        resultStr = string.Format("  Temperature Scale Sign: {0}", testParamArr[i].tempScaleSign);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, resultStr);

                        // We need to calculate the temperature correction once so that it doesn't change with the check result of the detOffsetTest.
                        correctedAtFixedTemp = (testParamArr[i].tempScaleSign * ((measuredTemp - 38.6) * (testParamArr[i].tempScaleFactor/55)));

                        // For example, with measuredTemp 48.6, sign 1 and factor 0.0188, the
                        // correction is 1 × (48.6 − 38.6) × (0.0188 / 55) = 10 × 0.00034182 ≈
                        // 0.0034. At exactly 38.6 it is 0, and below that it becomes negative.
                        resultStr = string.Format("  Temperature Correction: {0}", correctedAtFixedTemp);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, resultStr);

                        // See if we need a second run at this test by using forcepass.
                        do
                        {
                            // add the temperature correction value that we calculated above to the measured result
                            finalMeasurement = detOffsetTest() + correctedAtFixedTemp; 

                            // Each retry calls detOffsetTest again, so the hardware is measured
                            // again while the correction stays fixed. If the iteration fails, the
                            // logged value is -999 plus the correction.
                            resultStr = string.Format("  ** DATUM value + temp correction = {0}", finalMeasurement);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, resultStr);

                            // A failure only sets testStatus. addTestResult then records the last
                            // attempt's value after the retries stop.
                            if (!compareDatumToLimits(testCondition, finalMeasurement, testParamArr[i].testConditionName)) testStatus = PrimaryOutcome.Failure;
                            checkFlagsAndPause(testCondition, finalMeasurement, testParamArr[i].testConditionName, out condRepeat, out testRepeat, out abortErrors);
                        }
                        while (condRepeat);

                        addTestResult(testCondition, finalMeasurement, testParamArr[i].testConditionName);
                    }
                }

                // An abort overrides any Success or Failure for the footer and the return value.
                if (AbortRequested)  testStatus = PrimaryOutcome.Aborted;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testStatus);
            }
            while (testRepeat); // Allows the program to be repeated if TM Client

            // restore frequency
            Dut.Frequency_MHz = origFreq;
            // Logged after the restore, so the message shows the frequency as read back from Dut.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz");

            SelfTestUtils.recallLatches(latchList, latchValues);

            return testStatus;
        }


        /// <summary>
        /// Writes a fixed set of microwave and RF ALC latch values and iterates RF:
        /// ALC_MOD_OFFSET_DAC against MW: LOBx10. If the iteration succeeds, it returns DET_LVL at
        /// DET_OFFSET_DAC 4095 minus DET_LVL at 0, and if it fails it returns -999. For example,
        /// readings of 0.30 and then 0.37 return 0.07.
        /// </summary>
        private double detOffsetTest()
        {
            double detReading = 0;
            double detReadingBeforeChange = 0;
            double targetVoltage = -0.015;
            string resultStr;

            Dut.WriteLatch("MW: ALC_LVL_DAC", 21000);
            Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 1250);
            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2500);
            Dut.WriteLatch("MW: ALC_MOD_OFFSET_DAC", 2200);
            Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
            Dut.WriteLatch("MW: ALC_RF_OFF_L", 1);
            Dut.WriteLatch("MW: DET_OFFSET_DAC", 2048);
            Dut.WriteLatch("MW: ALC_BULK_R_DAC", 2048);
            Dut.WriteLatch("MW: LOG_BREAKPT_DAC", 2048);
            // Waits on MW: LOBx10 after the latch writes and before the starting reading is taken.
            SelfTestUtils.detSettled("MW: LOBx10", 1.0, 30, 100);

            // Reads back the offset DAC value written above and uses it as the iteration's start
            // point. DacSetting bounds the search to codes 500 through 4095.
            double measValue = Dut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            DacSetting dacNumVal = new DacSetting(Dut, "RF: ALC_MOD_OFFSET_DAC", measValue, 500, 4095, 1.0); // starting ACP DAC settings, hard code limits to match iterate.exe

            double dutReadDouble = 0.0;

            AbusMeas voltsSpecial = new AbusMeas(Dut, "MW: LOBx10", dutReadDouble, 500, 20, 1024); //centering
            // The MW: LOBx10 reading taken here is passed to the iteration as its starting
            // measurement.
            dutReadDouble = voltsSpecial.MakeMeas();

            double targetVoltageTolerance = 0.0;
            double targetVoltageValue = 0.0001;
            int numberIterations = 35;


            // Targets a MW: LOBx10 reading of targetVoltage (-0.015 V). targetVoltageValue 0.0001,
            // zero tolerance and numberIterations 35 are passed as given.
            MinimizeOffsetIteration voltsMinMax = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC",
                    dacNumVal,
                    voltsSpecial,
                    measValue,
                    dutReadDouble,
                    targetVoltage,
                    targetVoltageValue,
                    targetVoltageTolerance,
                    numberIterations);

            int outcome = 0;
            int iterations = 0;

            resultStr = string.Format("Moving RF: ALC_MOD_OFFSET_DAC such that MW: LOBx10 is at {0} volts.", targetVoltage);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, resultStr);

            // On failure the DAC is set to its upper bound 4095 and -999 is returned in place of a
            // delta. The caller still adds the temperature correction and compares the result to
            // the limits.
            if (!IterationRoutines.minimizeOffset(voltsMinMax, out iterations, out outcome))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Iteration failed....\nSetting RF: ALC_MOD_OFFSET_DAC at 4095 and returning -999 as delta detector level.");
                Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095);
                return -999;
            }

            // DET_OFFSET_DAC is stepped from 0 to 4095, with a 250 ms wait before each read. The
            // order matters because the result is the second reading minus the first.
            Dut.WriteLatch("MW: DET_OFFSET_DAC", 0);
            MiscUtils.sleep(250);

            detReadingBeforeChange = Dut.ReadAbus("MW: DET_LVL", 1024, 10.0, 0.0);
            resultStr = string.Format("MW: DET_OFFSET_DAC at 0:     Measured DET_LVL is {0}", detReadingBeforeChange);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, resultStr);

            Dut.WriteLatch("MW: DET_OFFSET_DAC", 4095);
            MiscUtils.sleep(250);

            detReading = Dut.ReadAbus("MW: DET_LVL", 1024, 10.0, 0.0);
            resultStr = string.Format("MW: DET_OFFSET_DAC at 4095:     Measured DET_LVL is {0}", detReading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, resultStr);

            resultStr = string.Format("Delta is : {0}", detReading - detReadingBeforeChange);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, resultStr);

            return detReading - detReadingBeforeChange;
        }

        /// <summary>
        /// Static names of the latches saved before the run and restored after it. Every latch that
        /// detOffsetTest writes by name is in this list.
        /// </summary>
        private static string[] latchList = {
                    "RF: ALC_MOD_GAIN_DAC",
                    "RF: ALC_MOD_OFFSET_DAC",
                    "MW: ALC_BULK_R_DAC",
                    "MW: ALC_LVL_DAC",
                    "MW: ALC_MOD_OFFSET_DAC",
                    "MW: ALC_OPEN_LOOP_H",
                    "MW: ALC_RF_OFF_L",
                    "MW: DET_OFFSET_DAC",
                    "MW: LOG_BREAKPT_DAC"
                                           };
        /// <summary>
        /// One slot per name in latchList. Because it is static, every instance of the class shares
        /// it.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Settings for one condition: the label used for logging, limits and results, plus the
        /// scale factor and sign used in the temperature correction, where the factor is divided by
        /// 55.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double tempScaleFactor;
            public int tempScaleSign;

            public testParams(string condName, double scaleFactor, int scaleSign)
            {
                this.testConditionName = condName;
                this.tempScaleFactor = scaleFactor;
                this.tempScaleSign = scaleSign;
            }
        }

    }
}
