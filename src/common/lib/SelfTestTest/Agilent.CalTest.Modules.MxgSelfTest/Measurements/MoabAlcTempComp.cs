/*
 * Measures the RF ALC temperature-compensation path at two settings of the ALC_TC_ADJ_DAC latch,
 * then checks both readings and their difference against delta limits. UserRun saves the listed
 * latches and runs a retest loop with three stages in a fixed order: a reading at setting 0, a
 * reading at 4095, and the first minus the second. Each stage repeats while a pause is flagged and
 * is then recorded as a test result. tempCompTest sets the latches, reads the ALC_REF_PLUS_AM bus
 * and multiplies that reading by the factor from getTempFactor. It also hands the factor back, so
 * each stage can pass its absolute value to the limit checks. The saved latch values are written
 * back once the loop ends.
 */
using System;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(403, "ALC Temperature Compensation Test", OperationTypeEnum.Description, OperationRecoverTypeEnum.Ignore)]
    class MoabAlcTempComp : MxgSelfTestBase
    {
        //cannot put this into DescriptionGroup class because the tabs are not created when opening the dashboard, but after the test has been executed...
        static string[] latchList = { "RF: ATTEN", "RF: RF_BAND_SEL", "RF: ALC_AM_ENABLE", "RF: ALC_BLANK_L", 
                                        "RF: ALC_MOD_LIN_DAC", "RF: ALC_TC_ADJ_DAC", "RF: ALC_MOD_OFFSET_DAC", "RF: ALC_MOD_GAIN_DAC", "RF: ALC_HI_DIST_DAC",
                                        "RF: ALC_LO_DIST_DAC", "RF: ALC_DIST_ADJ_HI_DAC", "RF: ALC_DIST_ADJ_LO_DAC", "RF: ALC_MOD_LIN_DAC",
                                        "RF: ALC_BULK_R_DAC", "RF: ALC_AM_INPUT_GAIN_DAC", "RF: ALC_REF_DAC", "RF: ALC_DETECTOR_OFFSET_DAC", "RF: ALC_DET_BW_SEL",
                                        "RF: ALC_INT_GATE_HOLD_L", "RF: ALC_HOLD_MUX", "RF: ALC_INT_BW_CTL", "RF: ALC_MOD_DRV_CTL", "RF: ALC_OPEN_LOOP_H",
                                        "RF: ALC_RF_OFF_L", "RF: RF_PULSE_MOD_MUX", "RF: MOD_PATH_LATCH", "RF: ALC_POWER_LIMIT_DAC"
                                    };
        /// <summary>
        /// Passed to saveLatches before the test and to recallLatches after it, with one slot per
        /// latchList entry. Because it is static, one buffer is shared by every instance of the
        /// class.
        /// </summary>
        static UInt32[] latchValues = new UInt32[latchList.Length];

        public MoabAlcTempComp(System.ComponentModel.IContainer container) : base(container) { }
        public MoabAlcTempComp() : base() { }

        // Runs the max and min wide temp comp tests and check the delta.
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            this.initSelfTestUtils();

            bool CalTestAbort = false;
            // Set by checkFlagsAndPauseDelta. Once it is true, the later stages of the pass are
            // skipped and the outer do-while runs the whole sequence again.
            bool CalTestRetest = false;
            // While true, the current stage's inner loop takes the same measurement again.
            bool CalTestPause = false;

            int opNumber = this.OperationNumber;
            string testMsg;
            double dataVal = 0;
            // val1 and val2 keep the scaled min and max readings across stages so the delta stage
            // can subtract them.
            double val1 = 0;
            double val2 = 0;
            // Set through the out parameter of tempCompTest. The delta stage reuses whatever value
            // the max stage left here.
            double tempScale=0;


            // Saved before the retest loop, so the restore after the loop brings back the state
            // from before any pass.
            SelfTestUtils.saveLatches(latchList, latchValues);

            PrimaryOutcome result;

            #region execution loop
            do
            {
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileHeader(this);
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(this.Dut);
                // Reset on every pass, so only the last pass decides the returned outcome.
                result = PrimaryOutcome.Pass;

                // Cleared before the stages run, so a retest flagged on the previous pass does not
                // skip them.
                CalTestRetest = false;

                SelfTestUtils.initOutput();


                #region execution block
                // Selects the limit row used by the compare and add calls: 0 for min, 1 for max, 2
                // for delta.
                int currentMeasurementIndex = 0;

                //tempComp test at Dac min value
                if (!CalTestRetest && !this.AbortRequested)
                {
                    do
                    {
                        testMsg = "Temp Compensation Min";
                        // Returns the ALC_REF_PLUS_AM reading times the temperature factor. For
                        // example, a reading of 2.0 with a factor of 1.9 gives 3.8.
                        val1 = tempCompTest(0,out tempScale);
                        dataVal = val1;

                        if (!compareDatumToDeltaLimits(currentMeasurementIndex, dataVal, testMsg, Math.Abs(tempScale)))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPauseDelta(currentMeasurementIndex, dataVal, testMsg, Math.Abs(tempScale), out CalTestPause, out CalTestRetest, out CalTestAbort);
                    } while (CalTestPause);

                    // Recorded once, after the pause loop ends, with the datum from its last
                    // repetition.
                    addTestResult_DeltaLimits(currentMeasurementIndex, dataVal, testMsg, Math.Abs(tempScale));
                }
                currentMeasurementIndex = 1;
                //tempComp test at Dac max value
                if (!CalTestRetest && !this.AbortRequested)
                {
                    do
                    {
                        testMsg = "Temp Compensation Max";
                        val2 = tempCompTest(4095, out tempScale);
                        dataVal = val2;

                        if (!compareDatumToDeltaLimits(currentMeasurementIndex, dataVal, testMsg, Math.Abs(tempScale)))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPauseDelta(currentMeasurementIndex, dataVal, testMsg, Math.Abs(tempScale), out CalTestPause, out CalTestRetest, out CalTestAbort);
                    } while (CalTestPause);

                    addTestResult_DeltaLimits(currentMeasurementIndex, dataVal, testMsg, Math.Abs(tempScale));
                }
                currentMeasurementIndex = 2;
                //delta between the Dac min and max results
                if (!CalTestRetest && !this.AbortRequested)
                {
                    do
                    {
                        testMsg = "Temp Compensation Delta";
                        // Min minus max. For example, val1 = 3.8 and val2 = 3.3 give a delta of
                        // 0.5.
                        dataVal = val1 - val2;

                        if (!compareDatumToDeltaLimits(currentMeasurementIndex, dataVal, testMsg, Math.Abs(tempScale)))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPauseDelta(currentMeasurementIndex, dataVal, testMsg, Math.Abs(tempScale), out CalTestPause, out CalTestRetest, out CalTestAbort);
                    } while (CalTestPause);

                    addTestResult_DeltaLimits(currentMeasurementIndex, dataVal, testMsg, Math.Abs(tempScale));
                }

                // An abort request overrides both Pass and Fail for this pass.
                if (this.AbortRequested)
                    result = PrimaryOutcome.Abort;

                // check for and report any instrument errors
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(this.Dut);

                // Written on every pass, so each retest produces its own header and footer pair.
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileFooter(this, result);

                #endregion execution block
            } while (CalTestRetest);
            #endregion execution loop


            // Runs after all passes, undoing the latch writes made by tempCompTest.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return result;
        }

        //Perform temperature compensation test: predetermine input ALC and then use this value to measure the dac ref at a particular ALC_TC DAC setting
        private double tempCompTest(int tcDac, out double tempFactor)
        {
            // These four latch writes come before the bus read so that the reading reflects the
            // requested TC DAC setting.
            this.Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0d);
            this.Dut.WriteLatch("RF: ALC_REF_DAC", 32768d);
            this.Dut.WriteLatch("RF: ALC_RF_OFF_L", 1d);
            this.Dut.WriteLatch("RF: ALC_TC_ADJ_DAC", tcDac);


            string testMsg;
            // Bus name and arguments go to ReadAbus exactly as given.
            double dataVal = mDut.ReadAbus("RF: ALC_REF_PLUS_AM", 256, 20, 1);
            testMsg = "\nALC_TC_ADJ_DAC at " + tcDac + ".  Measured ALC_REF_PLUS_AM is " + dataVal;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, testMsg);

            // Read after the bus reading, so the temperature is sampled again on every call.
            tempFactor = getTempFactor();
            return dataVal * tempFactor;
        }

        //calculate the temperature scaling factor to determine box temp
        private double getTempFactor()
        {
            string testMsg;
            double posFifthteenVAF = mDut.ReadAbus("RF: POS_15VAF", 256, 20, 1);
            double tempCodeAtmPt  = mDut.ReadAbus("RF: ALC_TC", 256, 20, 1);
            testMsg = String.Format("Measured box temperature is {0}", tempCodeAtmPt * 100);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, testMsg);
            // Worked case: with +15VAF = 15 and ALC_TC = 0.25 (logged as 25), vTcRef0 =
            // -(15*14.7/26.1) ≈ -8.448. Then vTcRef ≈ -8.448 + 16.2632*0.25 ≈ -4.382, and the
            // scaling is about 1.928.
            double vTcRef  = -((posFifthteenVAF*14.7) / 26.1) + 16.263218390804596 * tempCodeAtmPt;
            double  vTcRef0  = -((posFifthteenVAF*14.7) / 26.1);
            // The divisor goes through MiscUtils.denom with 0.000001 before the division.
            double scaling  = vTcRef0 / MiscUtils.denom(vTcRef, 0.000001);
            testMsg = String.Format("Measured +15VAF: {0}\nCalculated vTcRef: {1}\nCalculated vTcRef0: {2}", posFifthteenVAF, vTcRef, vTcRef0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, testMsg);
            testMsg = "Scaling factor is " + scaling;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, testMsg);
            return scaling;
        }
    }
}
