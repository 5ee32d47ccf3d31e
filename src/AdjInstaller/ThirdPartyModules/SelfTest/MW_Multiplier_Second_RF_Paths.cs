/*
 * Runs a self-test of the microwave multiplier's second RF path on a signal source. It saves four
 * multiplier latches and measures an output-minus-input detector difference at a 10 GHz reference.
 * It then steps through fourteen table-driven conditions. Conditions whose names lack "Delta" tune
 * the source, set fixed attenuator and gain DAC latches and store a new difference; "Delta"
 * conditions subtract two stored differences, so table order matters. Each value gets a
 * box-temperature correction, is checked against limits and recorded, with retries and whole-pass
 * repeats driven by checkFlagsAndPause, and conditions 6 to 13 run only when the maximum frequency
 * exceeds 13000 MHz.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Self-test step registered through CalTestAlgorithmAttribute with the operation type
    /// MwMultiplierSecondRFPaths; all the work happens in UserRun, which relies on MxgSelfTestBase
    /// for the device (Dut, mDut), logging, limit checks and progress reporting.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(1204, "Mw Multiplier Second RF Paths Test", OperationTypeEnum.MwMultiplierSecondRFPaths)]
    class MwMultiplierSecondRFPaths : MxgSelfTestBase
    {
        /// <summary>
        /// Names of the multiplier latches that UserRun changes; saveLatches captures them before
        /// testing and recallLatches puts them back afterwards, pairing each name with the slot of
        /// the same index in latchValues.
        /// </summary>
        static string[] latchList = new string[] { 
                    "MW: MULT20_ATTEN1",
                    "MW: MULT20_ATTEN2",
                    "MW: MULT20_GAIN_DAC",
                    "MW: MULT20_SW"};
        /// <summary>
        /// Sized from latchList so each latch name has exactly one storage slot; being static, the
        /// saved values are shared by every instance of this class rather than held per run.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// One row of the condition table: the name both labels the results and selects the code
        /// path, since names containing "Delta" are computed from earlier rows instead of being
        /// measured.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            /// <summary>
            /// Scale applied to the box temperature's offset from 38.6 C, then divided by 55, to
            /// give the correction added to this row's value.
            /// </summary>
            public double tempScaleFactor;
            /// <summary>
            /// Multiplies the correction, so -1 subtracts it when the box is warmer than 38.6 C and
            /// 1 adds it.
            /// </summary>
            public int tempScaleSign;
            /// <summary>
            /// Frequency in MHz that non-Delta rows tune the source to; Delta rows carry the
            /// frequency of the later row in their subtraction but are never tuned.
            /// </summary>
            public double testFrequency;

            public testParams(string condName, double scaleFactor, int scaleSign, double frequency)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
                testFrequency = frequency;
            }
        }

        /// <summary>
        /// Designer-style constructor that hands the container to MxgSelfTestBase; the
        /// parameterless one below leaves all setup to the base class.
        /// </summary>
        public MwMultiplierSecondRFPaths(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public MwMultiplierSecondRFPaths()
        {
        }

        /// <summary>
        /// Runs the multiplier second RF path test conditions and checks each result against its limits.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Runs first, ahead of every SelfTestUtils call in this method, so whatever it
            // prepares is in place before the latches are saved.
            initSelfTestUtils();

            bool isRetrying = false;
            bool isRepeat = false;
            bool abortFlag = false;
            double datumValue = 0;
            double tempCorrection;
            double outp_inp_diff = 0;
            double outp_inp_diffValue = 0;
            double boxTempC;
            double deNorm_Int = 0;
            // Kept so the cleanup at the end can tune the source back to where it was before the
            // test.
            double originalFrequency = ((ISourceAdjustment)this.Dut).Frequency_MHz;
            // Decides later whether conditions 6 to 13 run: only units whose maximum exceeds 13000
            // MHz get them.
            double maxFrequency = mDut.MaxFrequency_MHz;
            // One stored output-minus-input difference per table row, indexed like testArray; only
            // non-Delta rows write here, and the Delta rows read the entries of earlier rows.
            double[] outpValue = new double[14];
            int testLimitCtr = 0;

            int measurementCtr;

            int eepromUtilityPtr = OperationNumber;

            // Save the main_spare latches
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Fourteen steps, one per row of testArray; IncrementProgress is called once per
            // finished condition.
            SetProgressBarTotalSteps(14);

            PrimaryOutcome testStatus;

#region Set up array of values

            // Row order is a contract: each Delta row must come after the two measured rows it
            // subtracts, and the switch statements below refer to rows by these indices, so
            // inserting or reordering rows needs matching changes there.
            testParams[] testArray = new testParams[] 
            {
            // condition                                       tempScale iTempScale   Freq     index
                new testParams("Filter Edge 10.10 GHz",             1.355, -1,  10100),    //  0
                new testParams("Filter 10.1-10 GHz Delta",         0.4578, -1,  10100),    //  1
                new testParams("Filter Edge 12.80 GHz",             2.000, -1,  12800),    //  2
                new testParams("Filter 12.8-10.1 GHz Delta",       0.6490, -1,  12800),    //  3
                new testParams("Filter Edge 12.81 GHz",             2.000, -1,  12810),    //  4
                new testParams("Filter 12.81-12.8 GHz Delta",      0.0027,  1,  12810),    //  5
                new testParams("Filter Edge 16.00 GHz",             2.364, -1,  16000),    //  6
                new testParams("Filter 16-12.81 GHz Delta",         0.365,  -1,  16000),    //  7
                new testParams("Filter Edge 16.01 GHz",             2.329, -1,  16010),    //  8
                new testParams("Filter 16.01-16 GHz Delta",         0.0353,  1,  16010),    //  9
                new testParams("Filter Mid 18.00 GHz",              2.597, -1,  18000),    // 10 
                new testParams("Filter 18-16.01 GHz Delta",        0.2691, -1,  18000),    // 11
                new testParams("Filter Edge 20.00 GHz",             2.000, -1,  20000),    // 12
                new testParams("Filter 20-18 GHz Delta",            0.5938, 1,  20000),    // 13
            };
#endregion

            // Read initial dut temperature
            boxTempC = ((ISourceAdjustment)this.Dut).ReadAbus("RF: ALC_TC", 1024, 20, 0) * 100;
            // The ALC_TC reading is multiplied by 100 to give the box temperature in degrees C; it
            // is read once, so every condition and every repeated pass uses this same temperature.
            string message = string.Format("Measured box temperature is {0} C.\n", boxTempC);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);

            // Set the Marker to the source.
            Dut.WriteDevice("diag:fmwr:test 3103,0,4,''");

            // Measure the 10 GHz path level as the reference for the first delta
            ((ISourceAdjustment)this.Dut).Frequency_MHz = 10000;
            // The reference uses the same attenuator and gain DAC settings as the measured rows,
            // so row 1 compares readings taken under matching settings.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, "Setting frequency to " + ((ISourceAdjustment)this.Dut).Frequency_MHz + " MHz");

            // Set attenuators
            ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_ATTEN1", 47);
            ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_ATTEN2", 47);
            // Set gain DAC to default
            ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_GAIN_DAC", 2300);

            // Waits for the output detector reading to settle before sampling; the extra 400 ms
            // sleep follows it.
            SelfTestUtils.detSettled("MW: MULT20_OUTP", .3, 30, 200);

            MiscUtils.sleep(400);

            // Measure the Step Gain DAC to output Power
            outp_inp_diff = ((ISourceAdjustment)this.Dut).ReadAbus("MW: MULT20_OUTP", 1024, 10, 0);
            // Current switch latch value, kept so the switch can be put back right after the input
            // detector is read and again during cleanup.
            deNorm_Int = ((ISourceAdjustment)this.Dut).ReadLatch("MW: MULT20_SW");
            // Now change to the input path for measuring the power into the multiplier,
            // which is needed to change the level setting in order to find the difference between
            // the two paths.
            ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_SW", 3);
            // Switch value 3 routes the input detector, which is given time to settle after the
            // switch change before it is read.
            SelfTestUtils.detSettled("MW: MULT20_INP", .3, 30, 200);

            // Reference difference, output minus input at 10 GHz; only the row 1 Delta uses it,
            // giving outpValue[0] minus this value plus the row 1 correction.
            outp_inp_diffValue = outp_inp_diff - ((ISourceAdjustment)this.Dut).ReadAbus("MW: MULT20_INP", 1024, 10, 0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, "10 GHz path level = " + outp_inp_diffValue);
            ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_SW", deNorm_Int);

            // Looping main
            do
            {
                // Each pass of this loop is one full run of the conditions with its own log header
                // and footer; it repeats only when the last checkFlagsAndPause call of the pass
                // sets isRepeat.
                MxgCalUtils.writeLogfileHeader(this);

                // Check for run-time errors before sending commands
                MxgCalUtils.checkInstErrors(Dut);

                // Reset per pass so a repeated run is judged only on its own results; any failed
                // limit check below turns it to Failed.
                testStatus = PrimaryOutcome.Passed;

                isRepeat = false;

                if (!isRepeat)
                {
                    // When abort is already requested, no conditions run, isRepeat stays false so
                    // the loop ends, and the status becomes AbortExternal below.
                    if (!base.AbortRequested)
                    {
                        // Rows 0 to 5 run on every unit; the upper rows follow in the block below.
                        for (measurementCtr=0; measurementCtr <= 5; measurementCtr++)
                        {

                            testLimitCtr = measurementCtr;

                            message = string.Format("Test Condition: {0}", testArray[measurementCtr].testConditionName);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);
                            message = string.Format("  Temperature Scale Sign: {0}", testArray[measurementCtr].tempScaleSign);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);
                            message = string.Format("  Temperature Scale Value: {0}", testArray[measurementCtr].tempScaleFactor);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);
                            message = string.Format("  Test Frequency: {0}", testArray[measurementCtr].testFrequency);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);

                            // Example: with boxTempC = 48.6 and row 0 (factor 1.355, sign -1) this
                            // gives -1 × (10 × 1.355 / 55) ≈ -0.246; at exactly 38.6 C the
                            // correction is zero for every row.
                            tempCorrection = testArray[measurementCtr].tempScaleSign * ((boxTempC - 38.6) * testArray[measurementCtr].tempScaleFactor / 55);
                            message = string.Format("  Temperature Correction: {0}", tempCorrection);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);

                                // Retry loop: the same condition is measured or recomputed again
                                // while checkFlagsAndPause reports isRetrying, and only the final
                                // attempt's value reaches addTestResult.
                                do
                                {
                                    // For conditions that are not Delta values, first set dut frequency
                                    if (!testArray[measurementCtr].testConditionName.Contains("Delta"))
                                    {
                                        // Tune to band B to enable 10-20GHz output
                                        ((ISourceAdjustment)this.Dut).Frequency_MHz = testArray[measurementCtr].testFrequency;
                                        // Each measured row is tuned individually, so its stored
                                        // difference reflects the source at that row's own
                                        // frequency.
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, "Setting front panel frequency to " + testArray[measurementCtr].testFrequency + " MHz");

                                        // Set attenuators
                                        ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_ATTEN1", 47);
                                        ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_ATTEN2", 47);
                                        // Set gain DAC to default
                                        ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_GAIN_DAC", 2300);

                                        SelfTestUtils.detSettled("MW: MULT20_OUTP", .3, 30, 200);

                                        MiscUtils.sleep(400);

                                        // Measure the Step Gain DAC to output Power
                                        outp_inp_diff = ((ISourceAdjustment)this.Dut).ReadAbus("MW: MULT20_OUTP", 1024, 10, 0);
                                        SelfTestUtils.detSettled("MW: MULT20_INP", .3, 30, 200);
                                        // The difference is stored before the correction is added,
                                        // so later Delta rows subtract raw values and then apply
                                        // only their own correction.
                                        outpValue[measurementCtr] = outp_inp_diff - ((ISourceAdjustment)this.Dut).ReadAbus("MW: MULT20_INP", 1024, 10, 0);
                                        datumValue = outpValue[measurementCtr] + tempCorrection;
                                        message = string.Format("  ** DATUM value + temp correction = {0}", datumValue);
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);
                                    }
                                    else // for Delta Values, calculate the delta values 
                                    {
                                        // Row 1 compares row 0 with the 10 GHz reference; rows 3
                                        // and 5 compare each measured row with the one two places
                                        // earlier, e.g. row 3 = outpValue[2] - outpValue[0] +
                                        // correction.
                                        switch (measurementCtr)
                                        {
                                            case 1:
                                                datumValue = outpValue[0] - outp_inp_diffValue + tempCorrection;
                                                break;
                                            case 3:
                                                datumValue = outpValue[2] - outpValue[0] + tempCorrection;
                                                break;
                                            case 5:
                                                datumValue = outpValue[4] - outpValue[2] + tempCorrection;
                                                break;
                                            default:
                                                break;
                                        }
                                        message = string.Format("  ** DATUM value + temp correction = {0}", datumValue);
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);
                                    }

                                    // Check the delta values and the temperature corrected datum value and see if it is within limits
                                    if (!compareDatumToLimits(measurementCtr, datumValue, testArray[measurementCtr].testConditionName))
                                        testStatus = PrimaryOutcome.Failed;

                                    // Sets the three flags for this condition; a limit failure on
                                    // an earlier attempt leaves testStatus at Failed even if a
                                    // retry then passes.
                                    checkFlagsAndPause(measurementCtr, datumValue, testArray[measurementCtr].testConditionName, out isRetrying, out isRepeat, out abortFlag);
                                } while (isRetrying);

                                // Records the last value computed for this condition once retrying
                                // has ended.
                                addTestResult(measurementCtr, datumValue, testArray[measurementCtr].testConditionName);

                                base.IncrementProgress();

                            }

                        #region 13.5 - 16.0 GHz paths (option 520 and above)
                            // Only check multipler for opt 520 and greater
                            if ( maxFrequency > 13000 )
                            {
                                // Test 13.5 - 16.0 GHz Paths
                                for (measurementCtr =6;measurementCtr<testArray.Length;measurementCtr++)
                                {
                                    testLimitCtr = measurementCtr;

                                    message = string.Format("Test Condition: {0}", testArray[measurementCtr].testConditionName);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);
                                    message = string.Format("  Temperature Scale Sign: {0}", testArray[measurementCtr].tempScaleSign);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);
                                    message = string.Format("  Temperature Scale Value: {0}", testArray[measurementCtr].tempScaleFactor);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);
                                    message = string.Format("  Test Frequency: {0}", testArray[measurementCtr].testFrequency);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);

                                    // Same correction formula as the lower rows; for row 13 (sign
                                    // +1, factor 0.5938) at 48.6 C it is +10 × 0.5938 / 55 ≈
                                    // +0.108.
                                    tempCorrection = testArray[measurementCtr].tempScaleSign * ((boxTempC - 38.6) * testArray[measurementCtr].tempScaleFactor / 55);
                                    message = string.Format("  Temperature Correction: {0}", tempCorrection);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);

                                    do
                                    {
                                        // For conditions that are not Delta values, first set dut frequency
                                        if (!testArray[measurementCtr].testConditionName.Contains("Delta"))
                                        {
                                                // Tune to band B to enable 10-20GHz output
                                                ((ISourceAdjustment)this.Dut).Frequency_MHz = testArray[measurementCtr].testFrequency;
                                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, "Setting front panel frequency to " + testArray[measurementCtr].testFrequency + " MHz");

                                                // Set attenuators
                                                ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_ATTEN1", 47);
                                                ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_ATTEN2", 47);
                                                // Set gain DAC to default
                                                ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_GAIN_DAC", 2300);

                                                SelfTestUtils.detSettled("MW: MULT20_OUTP", .3, 30, 200);

                                                MiscUtils.sleep(400);

                                                // Measure the Step Gain DAC to output Power
                                                outp_inp_diff = ((ISourceAdjustment)this.Dut).ReadAbus("MW: MULT20_OUTP", 1024, 10, 0);
                                                SelfTestUtils.detSettled("MW: MULT20_INP", .3, 30, 200);
                                                // Same raw-difference storage as the lower rows; row
                                                // 6 is needed by rows 7 and 9, and row 8 by rows 9
                                                // and 11.
                                                outpValue[measurementCtr] = outp_inp_diff - ((ISourceAdjustment)this.Dut).ReadAbus("MW: MULT20_INP", 1024, 10, 0);
                                                datumValue = outpValue[measurementCtr] + tempCorrection;
                                                message = string.Format("  ** DATUM value + temp correction = {0}", datumValue);
                                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);
                                        }
                                        else // for Delta Values, calculate the delta values 
                                        {
                                            // Row 7 bridges the two blocks by subtracting
                                            // outpValue[4], measured in the first loop; rows 9, 11
                                            // and 13 each subtract the measured row two places
                                            // earlier.
                                            switch (measurementCtr)
                                            {
                                                case 7:
                                                    datumValue = outpValue[6] - outpValue[4] + tempCorrection;
                                                    break;
                                                case 9:
                                                    datumValue = outpValue[8] - outpValue[6] + tempCorrection;
                                                    break;
                                                case 11:
                                                    datumValue = outpValue[10] - outpValue[8] + tempCorrection;
                                                    break;
                                                case 13:
                                                    datumValue = outpValue[12] - outpValue[10] + tempCorrection;
                                                    break;
                                                default:
                                                    break;
                                            }
                                            message = string.Format("  ** DATUM value + temp correction = {0}", datumValue);
                                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, message);
                                        }

                                        // Check the delta values and the temperature corrected datum value and see if it is within limits
                                        if (!compareDatumToLimits(measurementCtr, datumValue, testArray[measurementCtr].testConditionName))
                                            testStatus = PrimaryOutcome.Failed;

                                        // The final call of the pass, row 13 here or row 5 when
                                        // this block is skipped, sets the isRepeat that controls
                                        // the outer loop.
                                        checkFlagsAndPause(measurementCtr, datumValue, testArray[measurementCtr].testConditionName, out isRetrying, out isRepeat, out abortFlag);
                                    } while (isRetrying);

                                    addTestResult(measurementCtr, datumValue, testArray[measurementCtr].testConditionName);

                                    base.IncrementProgress();

                                }
                            }
                        #endregion
                        }
                    }
                
                // An abort request overrides Passed or Failed for this pass.
                if (AbortRequested)
                  testStatus = PrimaryOutcome.AbortExternal;

                // Check for run-time errors after sending commands
                MxgCalUtils.checkInstErrors(Dut);
                // The footer records this pass's status; a repeat then starts a new pass with a
                // fresh header.
                MxgCalUtils.writeLogfileFooter(this, testStatus);

            } while (isRepeat);

            // Cleanup
            ((ISourceAdjustment)this.Dut).Frequency_MHz = originalFrequency;
            // Cleanup runs once, after the final pass, restoring the frequency saved before
            // testing.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DIAGNOSTICS, "Setting front panel frequency back to " + ((ISourceAdjustment)this.Dut).Frequency_MHz + " MHz");

            // Restore the main_spare latches
            ((ISourceAdjustment)this.Dut).WriteLatch("MW: MULT20_SW", deNorm_Int);
            // The switch latch is first put back to the value read before the reference
            // measurement, then recallLatches restores all four saved latches, including the
            // switch.
            SelfTestUtils.recallLatches(latchList, latchValues);

            // Returns the status of the last pass only; earlier repeated passes do not affect it.
            return testStatus;
        }
    }
}
