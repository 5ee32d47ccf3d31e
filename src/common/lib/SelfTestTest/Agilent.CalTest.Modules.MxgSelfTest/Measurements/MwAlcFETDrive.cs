/*
 * Measures the microwave ALC FET_DRIVE bus voltage under three latch setups and checks each
 * reading, after a temperature correction, against per-condition limits. The box temperature is
 * read once, before the retest loop. Each testParams entry supplies a name, a scale factor and a
 * sign, which together turn that temperature into an additive correction. Each pass walks the
 * conditions in order, setting latches by matching the condition name, waiting 50 ms, reading the
 * bus, adding the correction and advancing the progress bar. Latch changes carry over from one
 * condition to the next, so the order of testConditions matters. Afterwards the front-panel
 * frequency and the listed latches are put back.
 */
using System;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(1111, "Mw Alc FET Drive Test", OperationTypeEnum.Description, OperationRecoverTypeEnum.Ignore)]
    class MwAlcFETDrive : MxgSelfTestBase
    {
        //the purpose of this structure is to keep the values inside the code near to each other and also to simplify the temp compensation algorithm execution
        public struct testParams
        {
            /// <summary>
            /// Serves as the limit-result label and as the key the latch-setup branch in UserRun
            /// compares against, so it must match those string literals exactly.
            /// </summary>
            public string testConditionName;
            /// <summary>
            /// Multiplied with the sign into the correction in UserRun. A factor of 0 makes the
            /// correction 0.
            /// </summary>
            public double tempScaleFactor;
            public int tempScaleSign;
            public testParams(string condName, double scaleFactor, int scaleSign)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
            }
        }
        
        //cannot put this into DescriptionGroup class because the tabs are not created when opening the dashboard, but after the test has been executed...
        static string[] latchList = { "RF: RF_PULSE_MOD_MUX", "RF: MOD_PATH_LATCH", "MW: ALC_BLANK_L", "MW: ALC_HOLD_L", "MW: ALC_OPEN_LOOP_H", "MW: ALC_RF_OFF_L" };
        /// <summary>
        /// Static buffer with one slot per latchList entry, used by saveLatches and recallLatches
        /// and shared by all instances.
        /// </summary>
        static UInt32[] latchValues = new UInt32[latchList.Length];

        public MwAlcFETDrive(System.ComponentModel.IContainer container) : base(container) { }
        public MwAlcFETDrive() : base() { }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            this.initSelfTestUtils();

            bool CalTestAbort = false;
            bool CalTestRetest = false;
            bool CalTestPause = false;
            double dataVal = 0;
            double dataValTempComp;
            double currentStepDataValue;
            // Captured here and assigned back once the retest loop finishes.
            double transmitFreq = this.Dut.Frequency_MHz;
            // Holds the raw bus readings by condition index, before the correction is added. Its
            // three slots match the three conditions.
            double[] dataValArray = { 0, 0, 0 };
            int currentMeasurementIndex = 0; // 0 .. n

            int opNumber = this.OperationNumber;

            SelfTestUtils.saveLatches(latchList, latchValues);
            
            // This value determines how many times IncrementProgress is called,
            // effectively how many times the test condition loop executes.
            this.SetProgressBarTotalSteps(3);

            string Msg;
            PrimaryOutcome result;

            // Order matters, because later conditions rely on latches set by earlier ones. The
            // first two names must equal the literals tested in the setup branch.
            testParams[] testConditions =
            {
                new testParams("Integrator FET Drive On", 0, 1),
                new testParams("Integr Blanked, FET Drv Off", 0.0286, -1),
                new testParams("Integr Pulse Low, FET Drv Off", 0.028, -1)
            };

            //read temperature
            currentStepDataValue = this.Dut.ReadAbus("RF: ALC_TC", 1024, 20, 0) * 100;
            // The logged value is the bus reading times 100, so a reading of 0.5 appears as 50. It
            // is not read again on a retest.
            Msg = String.Format("Measured box temperature is {0} C.\n", currentStepDataValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, Msg);

            #region execution loop
            do
            {
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileHeader(this);
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(this.Dut);
                result = PrimaryOutcome.Pass;

                // Cleared before the conditions run, so a retest flagged on the previous pass does
                // not skip them.
                CalTestRetest = false;

                #region execution block
                if (!CalTestRetest && !this.AbortRequested)
                {
                    for (int conditionIndex = 0; conditionIndex < testConditions.Length; conditionIndex++)
                    {
                        // The condition index is also the limit row used by the compare and add
                        // calls.
                        currentMeasurementIndex = conditionIndex;
                        testParams condition = testConditions[conditionIndex];

                        Msg = String.Format("Test Condition: {0}", condition.testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, Msg);
                        Msg = String.Format("  Temperature Scale Value: {0}", condition.tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, Msg);
                        Msg = String.Format("  Temperature Scale Sign: {0}", condition.tempScaleSign);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, Msg);

                        // Worked case: at 50 for the blanked condition, -1 * ((50 - 38.6) * 0.0286
                        // / 55) ≈ -0.00593. At 38.6, or with factor 0, the correction is 0.
                        dataValTempComp = condition.tempScaleSign * ((currentStepDataValue - 38.6) * condition.tempScaleFactor / 55);
                        Msg = String.Format("  Temperature Correction: {0}", dataValTempComp);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, Msg);

                        do
                        {
                            // The branch is chosen by exact name match. Any name other than the
                            // first two falls into the last branch.
                            if (condition.testConditionName.Equals("Integrator FET Drive On"))
                            {
                                // First Driver On ("Run Forrest" Integrator and Drive FET set for operation)
                                // This connects the detectors to the integrator in boxes prior to version EC024.
                                this.Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
                                this.Dut.WriteLatch("MW: ALC_BLANK_L", 1);
                                this.Dut.WriteLatch("MW: ALC_HOLD_L", 1);
                                this.Dut.WriteLatch("MW: ALC_RF_OFF_L", 1);

                                // This forces a pulse modulator input signal to the
                                // integrator positive, pulse high, modulator path out
                                // disconnected. In EC024 and later boxes, the mod path out
                                // was moved internally, and connecting the path out to the
                                // detector disconnected detector.
                                this.Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1.0);
                                this.Dut.WriteLatch("RF: MOD_PATH_LATCH", 0.0);
                            }
                            else if (condition.testConditionName.Equals("Integr Blanked, FET Drv Off"))
                            {
                                // Only the blank latch changes, so the other latches keep the
                                // values written for the first condition.
                                this.Dut.WriteLatch("MW: ALC_BLANK_L", 0);
                            }
                            else
                            {
                                // Sets the blank latch back to 1 and returns the pulse-mod mux to
                                // 0. The other latches keep the values written for the first
                                // condition.
                                this.Dut.WriteLatch("MW: ALC_BLANK_L", 1);
                                this.Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0.0);
                            }

                            // Waits 50 ms after the latch changes before reading the bus.
                            MiscUtils.sleep(50);

                            // The raw reading is kept in the array. The correction is added only
                            // to the datum checked and recorded.
                            dataValArray[conditionIndex] = this.Dut.ReadAbus("MW: FET_DRIVE", 1024, 10, 0);
                            dataVal = dataValArray[conditionIndex] + dataValTempComp;
                            Msg = String.Format("  ** DATUM value + temp correction = {0}", dataVal);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, Msg);

                            #region measurement check limits
                            if (!compareDatumToLimits(currentMeasurementIndex, dataVal, condition.testConditionName))
                                result = PrimaryOutcome.Fail;

                            checkFlagsAndPause(currentMeasurementIndex, dataVal, condition.testConditionName, out CalTestPause, out CalTestRetest, out CalTestAbort);
                            #endregion
                        } while (CalTestPause);

                        #region measurement result update
                        // Recorded once per condition, after the pause loop ends, with the last
                        // corrected datum.
                        addTestResult(currentMeasurementIndex, dataVal, condition.testConditionName);
                        #endregion

                        // Called once per condition, matching the three progress steps set above.
                        base.IncrementProgress();
                    }
                }

                // An abort request overrides Pass or Fail for this pass.
                if (this.AbortRequested)
                    result = PrimaryOutcome.Abort;

                // check for and report any instrument errors
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(this.Dut);

                // Written on every pass, giving each retest its own log section.
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileFooter(this, result);

                #endregion execution block
            } while (CalTestRetest);
           
            #endregion execution loop

            //Ensure that the RF freq state is at a default value
            this.Dut.Frequency_MHz = transmitFreq;
            // The logged value is read back from the property after the assignment.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,
                "Setting front panel frequency back to " + this.Dut.Frequency_MHz + " MHz");


            // Restores the latch values saved before the first pass, undoing every condition's
            // writes.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return result;
        }
    }
}
