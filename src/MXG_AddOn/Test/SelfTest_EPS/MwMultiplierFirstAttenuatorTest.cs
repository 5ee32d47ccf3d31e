/*
 * Runs a self-test on the first attenuator of the microwave multiplier path: it writes attenuator
 * latch values and reads the voltage at the MULT20_INP ABUS node. UserRun saves two latches, sets
 * the source to 4000 MHz, writes 3 to the low-range latch and reads the box temperature once. Each
 * of the nine table rows then either reads the node with all attenuator bits set or measures the
 * voltage change between two latch values. A temperature correction is added, and the result goes
 * to the MxgSelfTestBase limit, pause and result helpers. Frequency and latches are restored at
 * the end.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.Common.CommonInterfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.TmSite;


namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute((ushort)1201, "Mw Multiplier First Attenuator Test", OperationTypeEnum.AcceptanceTest, OperationRecoverTypeEnum.MustRun)]
    [DesignerCategory("Code")]
    internal class MwMultiplierFirstAttenuator : MxgSelfTestBase
    {
        /// <summary>
        /// These fields are static and shared by every instance. latchValues is filled by
        /// saveLatches and written back by recallLatches, so both latches changed here are
        /// restored.
        /// </summary>
        private static string[] latchList = new string[] { "MW: MULT20_ATTEN1", "MW: MULT20_SW1" };
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        /// <summary>
        /// One table row: the temperature correction terms and the two latch values whose readings
        /// are compared. The Input Power row does not use lowerAttenVal.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double tempScaleFactor;
            public int tempScaleSign;
            public int upperAttenVal;
            public int lowerAttenVal;

            public testParams(string condName,
                double scaleFactor, int scaleSign,
                int upperVal, int lowerVal)
            {
                this.testConditionName = condName;
                this.tempScaleFactor = scaleFactor;
                this.tempScaleSign = scaleSign;
                this.upperAttenVal = upperVal;
                this.lowerAttenVal = lowerVal;
            }
        };


        /// <summary>
        /// Both constructors only forward to MxgSelfTestBase.
        /// </summary>
        public MwMultiplierFirstAttenuator(System.ComponentModel.IContainer container)
            : base(container)
        {
        }


        public MwMultiplierFirstAttenuator()
            : base()
        {
        }


        public override PrimaryOutcome UserRun(System.Object[] passParameters)
        {
            initSelfTestUtils();
            bool condRepeat = false;
            bool abortFlag = false;
            bool testRepeat = false;
            double averageDatum = 0.0;

            double upperAttenVoltage;
            double lowerAttenVoltage;
            double boxTemperature;
            double temperatureCorrection;

            // This is the wait after each attenuator latch write before the node is read.
            int pauseDelay_ms = 200;

            int filterIndex;

            int operationNumber = this.OperationNumber;

            string textString;

            string upperAttenLatchName = latchList[0]; //"MW: MULT20_ATTEN1"
            string lowRangeLatchName = latchList[1]; //"MW: MULT20_SW1"

            string measurementNodeName = "MW: MULT20_INP";

            SelfTestUtils.saveLatches(latchList, latchValues);

            PrimaryOutcome testOutcome = PrimaryOutcome.Pass;

            // The frequency is captured before the 4000 MHz setting so it can be restored after
            // the repeat loop.
            double originalFrequencyInMHz = ((ISourceAdjustment)Dut).Frequency_MHz;

            // There are nine steps, one per table row, and every row increments progress once.
            base.SetProgressBarTotalSteps(9);

            // Each lower value clears one bit of 63 (binary 111111): 62 clears bit 0, 61 bit 1, 59
            // bit 2, 55 bit 3, 47 bit 4 and 31 bit 5. The two Delta rows compare 55 with 47 and 47
            // with 31, and each pair differs in two bits.
            testParams[] testConditions = new testParams[]
                { 
                    new testParams("AT100 Input Power", 0.1868, (+1), 63, 0),
                    new testParams("AT100 .5 dB Step", 0.0060, (+1), 63, 62 ),
                    new testParams("AT100 1 dB Step", 0.0068, (+1), 63, 61 ),
                    new testParams("AT100 2 dB Step", 0.0033, (+1), 63, 59 ),
                    new testParams("AT100 4 dB Step", 0.0119, (-1), 63, 55 ),
                    new testParams("AT100 8 dB Step", 0.0403, (-1), 63, 47 ),
                    new testParams("AT100 16 dB Step", 0.0758, (-1), 63, 31 ),
                    new testParams("AT100 8-4 dB Delta", 0.0281, (-1), 55, 47 ),
                    new testParams("AT100 16-8 dB Delta", 0.0374, (-1), 47, 31 )
                };


            ((ISourceAdjustment)Dut).Frequency_MHz = 4000.0;
            // Logs the frequency read back after the source was set to 4000 MHz.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Setting front panel frequency to " + ((ISourceAdjustment)Dut).Frequency_MHz + " MHz");

            // The command string and the low-range latch value of 3 are set once, before the
            // temperature read and all rows, and stay in place for the whole test.
            Dut.WriteDevice("diag:fmwr:test 3103,0,4,''");
            ((ISourceAdjustment)Dut).WriteLatch(lowRangeLatchName, 3);

            // The reading is scaled by 100 to give degrees C. A reading of 0.386 gives 38.6 C,
            // where every correction is zero.
            boxTemperature = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_TC", 128, 20.0, 0.0) * 100.0;

            textString = String.Format("Measured box temperature is {0} C.\n", boxTemperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

            // This loop repeats the whole table while checkFlagsAndPause reports testRepeat. Each
            // pass resets the outcome and writes a new log header.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                testOutcome = PrimaryOutcome.Pass;
                testRepeat = false;

                if (!testRepeat && !AbortRequested)
                {
                    for (filterIndex = 0; filterIndex < testConditions.Length; filterIndex++)
                    {
                        textString = String.Format("Test Condition: {0}", testConditions[filterIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        textString = String.Format("  Upper Atten Value: {0}.", testConditions[filterIndex].upperAttenVal);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        textString = String.Format("  Lower Atten Value: {0}.", testConditions[filterIndex].lowerAttenVal);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        textString = String.Format("  Temperature Scale Value: {0}.", testConditions[filterIndex].tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        // For example, at T = 27.6 C the Input Power row gives +1 * (-11) * 0.1868
                        // / 55, about -0.0374.
                        temperatureCorrection = testConditions[filterIndex].tempScaleSign * ((boxTemperature - 38.6) *
                            testConditions[filterIndex].tempScaleFactor / 55.0);

                        textString = String.Format("  Temperature Correction: {0}", temperatureCorrection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        do //  (userResponseOK);
                        {
                            // The Input Power row reads once with all six bits set (63) and passes
                            // 1024 as the second ReadAbus argument. The step rows pass 128.
                            if (testConditions[filterIndex].testConditionName.Contains("Input Power"))
                            {
                                ((ISourceAdjustment)Dut).WriteLatch(upperAttenLatchName, 63);
                                MiscUtils.sleep(pauseDelay_ms);

                                averageDatum = ((ISourceAdjustment)Dut).ReadAbus(measurementNodeName, 1024, 20.0, 0.0) + temperatureCorrection;

                                textString = String.Format("    0dB Voltage: {0}", averageDatum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                                textString = String.Format("  ** DATUM value + temp correction = {0}", averageDatum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);
                            }
                            else
                            {
                                ((ISourceAdjustment)Dut).WriteLatch(upperAttenLatchName, testConditions[filterIndex].upperAttenVal);
                                MiscUtils.sleep(pauseDelay_ms);

                                upperAttenVoltage = ((ISourceAdjustment)Dut).ReadAbus(measurementNodeName, 128, 20.0, 0.0) + temperatureCorrection;

                                textString = String.Format("    Measured Upper Voltage: {0}", upperAttenVoltage);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                                ((ISourceAdjustment)Dut).WriteLatch(upperAttenLatchName, testConditions[filterIndex].lowerAttenVal);
                                MiscUtils.sleep(pauseDelay_ms);

                                lowerAttenVoltage = ((ISourceAdjustment)Dut).ReadAbus(measurementNodeName, 128, 20.0, 0.0) + temperatureCorrection;

                                textString = String.Format("    Measured Lower Voltage: {0}", lowerAttenVoltage);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                                // The correction was added to both readings, so it cancels in the
                                // difference and is then added once. For example, raw readings of
                                // 1.20 and 1.10 give 0.10 plus the correction, whichever reading
                                // is larger.
                                averageDatum = Math.Abs(lowerAttenVoltage - upperAttenVoltage) + temperatureCorrection;

                                textString = String.Format("    Delta Voltage: {0}", averageDatum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                                textString = String.Format("  ** DATUM value + temp correction = {0}", averageDatum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);
                            }

                            // A failing row marks the test failed, but the remaining rows still
                            // run.
                            if (!compareDatumToLimits(filterIndex, averageDatum, testConditions[filterIndex].testConditionName))
                                testOutcome = PrimaryOutcome.Fail;
                                                      
                            // condRepeat reruns this row with the same latch writes, and
                            // testRepeat reruns the whole table.
                            checkFlagsAndPause(filterIndex, averageDatum,
                                testConditions[filterIndex].testConditionName,
                                out condRepeat, out testRepeat, out abortFlag);

                            

                        } while (condRepeat);

                        // The result is recorded once per row after any repeats, using the last
                        // value measured.
                        addTestResult(filterIndex, averageDatum, testConditions[filterIndex].testConditionName);

                        IncrementProgress();
                    }
                }

                // An abort request turns the outcome into SystemError.
                if (AbortRequested)
                    testOutcome = PrimaryOutcome.SystemError;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome); 
                
                

            } while (testRepeat);

            ((ISourceAdjustment)Dut).Frequency_MHz = originalFrequencyInMHz;
            // The frequency is restored once, after all passes.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Setting front panel frequency back to " + ((ISourceAdjustment)Dut).Frequency_MHz + " MHz");

            // Puts back the attenuator and low-range latch values saved at the start.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return testOutcome;

        }
    }
}
