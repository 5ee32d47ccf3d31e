/*
 * Checks a microwave multiplier attenuator by reading an ABUS voltage at a fixed 4000 MHz while
 * stepping the "MW: MULT20_ATTEN2" latch through a table of settings. UserRun saves both
 * attenuator latches and the front panel frequency, sets the first attenuator to 47, sends a
 * diagnostic write and reads the box temperature. It then walks the nine-entry test table,
 * compares each temperature-corrected result to limits, and lets the operator pause, retry one
 * entry or rerun the whole sequence. It restores the frequency and latches at the end.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Exceptions;
using Agilent.CalTest.Common.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel.Common.DesignTime;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1203, "Mw Multiplier Second Attenuator Test")]
    class MwMultiplierSecondAttenuator : MxgSelfTestBase
    {
        #region Structures

        /// <summary>
        /// One table entry. The temperature fields scale the correction, and the two attenuator
        /// counts select the pair of ATTEN2 settings whose voltage difference is measured. The
        /// "Input Power" entry ignores both counts because its branch writes 63 directly.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            /// <summary>
            /// Correction per 55 degrees away from 38.6 C. For a box at 49.6 C with 1084.8e-3 and
            /// sign -1, the result is -(11 * 1.0848 / 55) = -0.21696.
            /// </summary>
            public double tempScaleFactor;
            public int tempScaleSign;
            public int upperAttenVal;
            public int lowerAttenVal;

            public testParams(string condName, double scaleFactor, int scaleSign, int upperVal, int lowerVal)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
                upperAttenVal = upperVal;
                lowerAttenVal = lowerVal;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructs the adjustment.
        /// </summary>
        /// <param name="container">Container for lifetime management.</param>
        public MwMultiplierSecondAttenuator(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Default constructor.  Necessary for environments that create dummy objects via reflection.
        /// </summary>
        public MwMultiplierSecondAttenuator()
        {
            // empty on purpose
        }

        #endregion

        /// <summary>
        /// Only these two latches are written by the test, so only they are saved and recalled;
        /// "MW: MULT20_OUTP" is just read.
        /// </summary>
        static string[] latchList = { "MW: MULT20_ATTEN1", "MW: MULT20_ATTEN2" };

        /// <summary>
        /// Filled by saveLatches and read back by recallLatches. Being static, this one buffer is
        /// shared by every instance of the class.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Override of the user run method.  This method controls the execution of the test list,
        /// the operation of the progress bar, and other bookkeeping activities.
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            //  Initialize the SelfTestUtils class.  This needs to be called
            //  after Dut has been initialized (i.e. in the UserRun), for time being.
            initSelfTestUtils();

            // Variables needed to manage operation restarts and abort checks.
            bool retryTest = false;			// Indicates operator wants to retry a test step
            bool skipTest = false;			// Indicates operator wants to skip this test sequence
            bool abortTests = false;		// Indicates operator wants to abort the entire set of tests

            double measurement = 0;
            double upperLevForDelta;
            double lowerLevForDelta;
            double tempCorrection;
            int testNumber;

            // Delay passed to MiscUtils.sleep after each attenuator latch write so the ABUS
            // reading follows the new setting.
            int atten_settling = 200;
            int operationNumber = OperationNumber;
            string statusMsg;

            // These names are taken from latchList by index, so the writes hit exactly the latches
            // that were saved. Reordering latchList swaps which attenuator is which.
            string mib_str_mult20_atten1 = latchList[0];
            string mib_str_mult20_atten2 = latchList[1];
            string mib_str_mult20_outp = "MW: MULT20_OUTP";

            // Save values of all latches being changed for self-test
            SelfTestUtils.saveLatches(latchList, latchValues);
            PrimaryOutcome testOutcome;

            // Save the initial frequency
            double saveFreq = Dut.Frequency_MHz;
            // Nine steps, one per testList entry; IncrementProgress runs once per entry.
            SetProgressBarTotalSteps(9);

            // The array index becomes testNumber, which compareDatumToLimits uses to pick limits,
            // so entry order matters. In the step entries the lower count is 63 minus twice the dB
            // value (62 for .5 dB, 31 for 16 dB). The two delta entries compare adjacent non-63
            // settings instead.
            testParams[] testList =
            {
                new testParams("AT200 Input Power", 	1084.8e-3, -1, 63, 0),
                new testParams("AT200 .5 dB Step", 	  44.5e-3,  1, 63, 62),
                new testParams("AT200 1 dB Step", 	 118.3e-3,  1, 63, 61),
                new testParams("AT200 2 dB Step", 	 293.6e-3,  1, 63, 59),
                new testParams("AT200 4 dB Step", 	 695.7e-3,  1, 63, 55),
                new testParams("AT200 8 dB Step", 	1.2158,     1, 63, 47),
                new testParams("AT200 16 dB Step", 	1.913,      1, 63, 31),
                new testParams("AT200 8-4 dB Delta",   517.4e-3,  1, 55, 47),
                new testParams("AT200 16-8 dB Delta",  694.0e-3,  1, 47, 31)
            };

            // All measurements run at 4000 MHz; saveFreq holds the prior value for restoring.
            Dut.Frequency_MHz = 4000;

            statusMsg = "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);

            // The first attenuator stays at 47 for the whole run; only ATTEN2 changes between
            // readings.
            Dut.WriteLatch(mib_str_mult20_atten1, 47);
            MiscUtils.sleep(atten_settling);

            // Disable the Agilent Freq module to prevent hardware errors
            Dut.WriteDevice("diag:fmwr:test 3103,0,4,''");

            // Compute box temperature during board test
            double boxTemperature = Dut.ReadAbus("RF: ALC_TC", 128, 20, 0) * 100.0;
            statusMsg = string.Format("Measured box temperature is {0} C.\n", boxTemperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
            // Repeats the full sequence whenever the operator chose skip at the last
            // checkFlagsAndPause.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                testOutcome = PrimaryOutcome.Passed;
                // Cleared each pass, so only a skip chosen during this pass causes another full
                // pass.
                skipTest = false;

                if (!skipTest && !AbortRequested)
                {
                    for (int testCount = 0; testCount < testList.Length; testCount++)
                    {
                        testNumber = testCount;
                        statusMsg = string.Format("Test Condition: {0}", testList[testCount].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
                        statusMsg = string.Format("  Upper Atten Value: {0}.", testList[testCount].upperAttenVal);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
                        statusMsg = string.Format("  Lower Atten Value: {0}.", testList[testCount].lowerAttenVal);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
                        statusMsg = string.Format("  Temperature Scale Value: {0}.", testList[testCount].tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
                        // Computed once per entry, outside the retry loop, so every retry of an
                        // entry reuses the same correction.
                        tempCorrection = (testList[testCount].tempScaleSign)
                                           * ((boxTemperature - 38.6) * testList[testCount].tempScaleFactor / 55.0);
                        statusMsg = string.Format("  Temperature Correction: {0}", tempCorrection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
                        do
                        {
                            // The branch is picked by name text, so renaming this entry changes
                            // how it is measured.
                            if (testList[testCount].testConditionName.Contains("Input Power"))
                            {
                                Dut.WriteLatch(mib_str_mult20_atten2, 63);
                                MiscUtils.sleep(atten_settling);

                                measurement = Dut.ReadAbus(mib_str_mult20_outp, 128, 20, 0) + tempCorrection;

                                statusMsg = string.Format("    0dB Voltage: {0}", measurement);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);

                                statusMsg = string.Format("  ** DATUM value + temp correction = {0}", measurement);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
                            }
                            else
                            {
                                Dut.WriteLatch(mib_str_mult20_atten2, testList[testCount].upperAttenVal);
                                MiscUtils.sleep(atten_settling);

                                upperLevForDelta = Dut.ReadAbus(mib_str_mult20_outp, 128, 20, 0) + tempCorrection;

                                statusMsg = string.Format("    Measured Upper Voltage: {0}", upperLevForDelta);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);

                                Dut.WriteLatch(mib_str_mult20_atten2, testList[testCount].lowerAttenVal);
                                MiscUtils.sleep(atten_settling);

                                lowerLevForDelta = Dut.ReadAbus(mib_str_mult20_outp, 128, 20, 0) + tempCorrection;

                                statusMsg = string.Format("    Measured Lower Voltage: {0}", lowerLevForDelta);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);

                                // Each level already includes tempCorrection, so it cancels in the
                                // difference and is then added once. For example, upper 1.30 and
                                // lower 1.00 give 0.30 plus the correction.
                                measurement = Math.Abs(lowerLevForDelta - upperLevForDelta) + tempCorrection;

                                statusMsg = string.Format("    Delta Voltage: {0}", measurement);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);

                                statusMsg = string.Format("  ** DATUM value + temp correction = {0}", measurement);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
                            }
                            // A failure marks the outcome but does not stop the loop; later
                            // entries still run.
                            if (!compareDatumToLimits(testNumber, measurement,
                                testList[testCount].testConditionName))
                                testOutcome = PrimaryOutcome.Failed;
                            // Check the flags associated with the current test
                            // and wait to continue if the operator selected a Pause.
                            checkFlagsAndPause(testNumber, measurement,
                                testList[testCount].testConditionName, out retryTest,
                                out skipTest, out abortTests);
                        } while (retryTest == true); // end of repeat-test-due-to-operator-retry loop
                        // Only the measurement from the last attempt, after any retries, is
                        // recorded.
                        addTestResult(testNumber, measurement,
                            testList[testCount].testConditionName);
                        IncrementProgress();
                    }
                }

                // An abort overrides both Passed and Failed.
                if (AbortRequested)
                    testOutcome = PrimaryOutcome.Aborted;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome);
            } while (skipTest == true); // end of repeat-previous-test-due-to-operator-retry loop

            // The frequency is set back first, then the attenuator latches are recalled to their
            // saved values.
            Dut.Frequency_MHz = saveFreq;
            statusMsg = "Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
            SelfTestUtils.recallLatches(latchList, latchValues);

            return testOutcome;
        }
    }
}
