namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    using System;
    using System.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MfgUtils.DataAquisition;
    using Agilent.CalTest.Common;
    using Agilent.CalTest.Common.CommonTypes;
    using Agilent.CalTest.Modules.MxgCalibration.Measurements;
    using Agilent.CalTest.Modules.MxgCalibration.Utilities;
    using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.TMDeveloper.ComponentModel.Common;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMFramework.MeasurementFramework;

    /// <summary>
    /// Algorithm for executing the MW ALC Bulk R self adjustment.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(1109, "Mw Alc BulkR Test")]
    class MwAlcBulkR : MxgSelfTestBase
    {
        /// <summary>
        /// Every latch that bulkRTest writes, saved before the test and recalled at the end. Any
        /// new latch write in bulkRTest needs its name added here.
        /// </summary>
        static string[] latchList =
        {
            "RF: ALC_MOD_GAIN_DAC", "RF: ALC_MOD_OFFSET_DAC", "MW: ALC_BULK_R_DAC",
            "MW: ALC_LVL_DAC", "MW: ALC_MOD_OFFSET_DAC", "MW: ALC_OPEN_LOOP_H",
            "MW: ALC_RF_OFF_L", "MW: DET_OFFSET_DAC", "MW: LOG_BREAKPT_DAC"
        };
        /// <summary>
        /// One slot per name in latchList, same order; static, so shared by all instances.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Initializes a new instance of the MwAlcBulkR class.
        /// </summary>
        /// <param name="container">IContainer associated with this algorithm.</param>
        public MwAlcBulkR(IContainer container) : base(container)
        {
        }

        public MwAlcBulkR()
        {
        }

        /// <summary>
        /// This method overrides the UserRun method so that it can acquire the data in our 
        /// module properties.
        /// </summary>
        /// <param name="passParameters"> Array of all the input parameters.</param>
        /// <returns>An outcome enumeration value.</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            //
            // Initialize static variables to map FPGA internal states
            //
            initSelfTestUtils();

            //
            // Test execution loops
            //
            bool timeToRetest = false;
            bool condRepeat = false;
            bool hardFail = false;

            double result = 0.0;

            //
            // initialize frequency
            //
            double cur_freq = Dut.Frequency_MHz;

            // Setup Operation counters
            int operationIndex = 0;
            int operationNumber = OperationNumber;


            //
            // ***** Save the configuration state for all the synthesizer latches 
            //
            SelfTestUtils.saveLatches(latchList, latchValues);

            //
            //***** Configure frequency and output
            //
            Dut.Frequency_MHz = 1000.0;
            // The original frequency was captured above for the restore at the end; 1000 MHz is
            // set before initOutput.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity,
                "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz");
            SelfTestUtils.initOutput();

            // 
            // Temperature Compensate
            //
            double measuredTemp = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_TC", 1024, 20, 0)* 100;
            // Read once, before the retest loop, and reused in every pass. The ABUS reading is
            // scaled by 100 to give degrees C: 0.45 gives 45 C.
            string dispString = String.Format("Measured box temperature is {0} C.\n", measuredTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity, dispString);


            //
            // Loop until pass or abort
            //
            PrimaryOutcome outcome;
            do
            {
                //
                // Clear all error conditions
                //
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;
                timeToRetest = false;

                //
                // Loop until test passes at all frequencies
                //
                if (!timeToRetest && !AbortRequested)
                {
                    //
                    // Loop test for each frequency
                    //
                    testParams[] testSequence = { new testParams("ALC Bulk R Delta", 0.0046, -1) };
                    // A single condition. i is also the limit index, so added conditions take
                    // indices 1, 2 and so on.
                    for (int i = 0; i < testSequence.Length; i++)
                    {
                        operationIndex = i;
                        dispString = String.Format("Test Condition: {0}", testSequence[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity, dispString);
                        dispString = String.Format("  Temperature Scale Value: {0}", testSequence[i].tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity, dispString);
                        dispString = String.Format("  Temperature Scale Sign: {0}", testSequence[i].tempScaleSign);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity, dispString);

                        // Computing the correction factor in mV.  55C is referenced to room temperature and the 38.6
                        // is the measured temperature when factory set.
                        double temperatureCorrection = testSequence[i].tempScaleSign * 
                             ((measuredTemp - 38.6) * testSequence[i].tempScaleFactor / 55.0);
                        // Zero at 38.6 C. At 48.6 C: -1 * (10 * 0.0046 / 55) = about -0.00084.
                        dispString = String.Format("  Temperature Correction: {0}", temperatureCorrection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity, dispString);

                        do
                        {
                            // bulkRTest reruns its full setup and iteration on each repeat. A
                            // failed iteration returns -999, and the correction is still added to
                            // it.
                            result = bulkRTest() + temperatureCorrection;
                            dispString = String.Format("  ** DATUM value + temp correction = {0}", result);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity, dispString);
                            if (!compareDatumToLimits(operationIndex, result, testSequence[i].testConditionName))
                            {
                                outcome = PrimaryOutcome.Fail;
                            }
                            checkFlagsAndPause(operationIndex, result, testSequence[i].testConditionName, out condRepeat, out timeToRetest, out hardFail);
                        } while (condRepeat);

                        // Only the final repeat's value is recorded.
                        addTestResult(operationIndex, result, testSequence[i].testConditionName);
                    }
                }
                // An abort overrides a Fail.
                if (AbortRequested)
                {
                    outcome = PrimaryOutcome.Aborted;
                }

                //
                // Display the log file footer
                //
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);

            } while (timeToRetest);

            //
            // ***** Set frequency bak to saved value *****
            //
            Dut.Frequency_MHz = cur_freq;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity,
                "Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz");

            //
            //***** Restore the configuration state for all the Hermes latches 
            //
            SelfTestUtils.recallLatches(latchList, latchValues);

            //
            // Return result
            //
            return outcome;
        }

        /// <summary>
        /// Test the MW ALC Bulk R Circuits
        /// </summary>
        /// <returns>defLevel - The delta det_lvl readings from the bulk R = 0 and Bulk R = 4095 case
        ///          -999 result returned if the iteration fails to find a good value </returns>
        private double bulkRTest()
        {
            // Sets a fixed latch state and moves RF: ALC_MOD_OFFSET_DAC until MW: LOBx10 sits at
            // targBase. Then returns DET_LVL with bulk R at 4095 minus DET_LVL with bulk R at 0.
            double lowReading = 0;
            double hiReading = 0;

            //------------------ Setup ------------------
            ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_LVL_DAC", 24000.0);
            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_GAIN_DAC", 1200.0);
            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 1750.0);
            ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_MOD_OFFSET_DAC", 2000.0);
            ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_OPEN_LOOP_H", 1.0);
            ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_RF_OFF_L", 1.0);
            ((ISourceAdjustment)Dut).WriteLatch("MW: DET_OFFSET_DAC", 2048.0);

            ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_BULK_R_DAC", 1300.0);
            ((ISourceAdjustment)Dut).WriteLatch("MW: LOG_BREAKPT_DAC", 2048.0);

            // Detector Settle
            SelfTestUtils.detSettled("MW: LOBx10", 1.0, 30, 100);
            string logString;

            //read real offset tune
            double origOffset = ((ISourceAdjustment)Dut).ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            // The iteration starts from the value read back from the latch, which is the 1750
            // written during setup.
            DacSetting targSetting = new DacSetting((ISourceAdjustment)Dut, 
                   "RF: ALC_MOD_OFFSET_DAC", origOffset, 750, 4095, 1);
            //read target
            double targMeas = 0.0;

            // targMeas is still 0.0 when passed here; the real starting reading comes from
            // MakeMeas on the next line.
            AbusMeas targMeasObj = new AbusMeas((ISourceAdjustment)Dut, "MW: LOBx10", targMeas, 500, 20, 1024);
            targMeas = targMeasObj.MakeMeas();

            double fractStep = 0.0;
            double minStep = 0.002;  // was 0.02 but now for Etsy_4k_power_reg product which has same fpga as MXG only
                                     // DAC LSB size is different
            double targBase = -1.5;
            int maxIter = 35;


            //Do Iteration routine
            MinimizeOffsetIteration iter_setup = new MinimizeOffsetIteration(
            "MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC", 
            targSetting, targMeasObj, origOffset, targMeas, targBase, minStep, fractStep, maxIter);

            //pass this struct
            int lowestNumOfSamplesAbove = 0;
            int firstIterationCount = 0;

            logString = String.Format(
            "Moving RF: ALC_MOD_OFFSET_DAC such that MW: LOBx10 is at {0} volts.", targBase);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.InformationalVerbosity, logString);

            //call iterationRoutines minimize offset function
            if (IterationRoutines.minimizeOffset(iter_setup, out lowestNumOfSamplesAbove, out firstIterationCount) == false)
            {
                // On failure the offset DAC is left at 4095 and the bulk R steps below are
                // skipped.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity,
                    "Iteration failed....\n" +
                    "Setting RF: ALC_MOD_OFFSET_DAC at 4095 and returning -999 as delta detector level.");
                ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095.0);
                return -999.0;
            }

            //------------------ Test ------------------

            ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_BULK_R_DAC", 0.0);

            // 300 ms settling after each bulk R change before DET_LVL is read.
            MiscUtils.sleep(300);

            lowReading = ((ISourceAdjustment)Dut).ReadAbus("MW: DET_LVL", 1024, 20.0, 0.0);
            logString = String.Format("MW: ALC_BULK_R_DAC at 0:     Measured DET_LVL is {0}", lowReading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.InformationalVerbosity, logString);

            ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_BULK_R_DAC", 4095.0);

            MiscUtils.sleep(300);

            hiReading = ((ISourceAdjustment)Dut).ReadAbus("MW: DET_LVL", 1024, 20.0, 0.0);
            logString = String.Format("MW: ALC_BULK_R_DAC at 4095:     Measured DET_LVL is {0}", hiReading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.InformationalVerbosity, logString);

            logString = String.Format("Delta is : {0}", hiReading - lowReading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.InformationalVerbosity, logString);

            // The sign follows hi minus lo: 0.30 at bulk R 0 and 0.35 at 4095 give 0.05.
            return hiReading-lowReading;
        }

        /// <summary>
        /// One test condition. The name is used for limits and results; the scale factor and sign
        /// feed the temperature correction.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double tempScaleFactor;
            /// <summary>
            /// Multiplies the whole correction, so -1 makes it fall as temperature rises above 38.6
            /// C.
            /// </summary>
            public int tempScaleSign;

            public testParams(string condName, double scaleFactor, int scaleSign)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
            }
        }

    }
}
