using System.ComponentModel;
using System.Windows.Forms;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Exceptions;
using Agilent.CalTest.Common.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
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
    [CalTestAlgorithm(904, "BB Board Frequency Band Test")]
    class CarronadeFreqBand : MxgSelfTestBase
    {
        #region Constructor

        /// <summary>
        /// Constructs the adjustment.
        /// </summary>
        /// <param name="container">Container for lifetime management.</param>
        public CarronadeFreqBand(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Default constructor.  Necessary for environments that create dummy objects via reflection.
        /// </summary>
        public CarronadeFreqBand()
        {
            // empty on purpose
        }

        #endregion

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

            bool retryTest = false;			// Indicates operator wants to retry a test step
            bool skipTest = false;			// Indicates operator wants to skip this test sequence
            bool abortTests = false;		// Indicates operator wants to abort the entire set of tests
            int i = OperationNumber;		// 0 - self-test, 1 - first RF module self-test

            // save values of all latches being changed for self-test
            SelfTestUtils.saveLatches(latchList, latchValues);

            string testConditionName;
            double measdValue;
            int testNumber;
            string statusMsg;
            PrimaryOutcome testOutcome;

            // measureFreqBand retunes the Dut for each band, so the caller's frequency is kept
            // here and written back once the loop ends.
            double saveFreq = Dut.Frequency_MHz;	// save the existing frequency setting

            // Each pass runs the whole band sequence. A skip chosen during a pass bypasses the
            // remaining steps, and the loop condition then starts the sequence again from the
            // first band.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // The outcome is reset on every pass, so only the last pass decides what is
                // returned.
                testOutcome = PrimaryOutcome.Passed;
                // Cleared here because a skip left over from the previous pass would otherwise
                // bypass every step of this one.
                skipTest = false;

                Dut.WriteLatch("BB: ARB_INTERRUPT_MASK", 0);		// avoid RF interruptions

                // compute box temperature during board test
                double boxTemperature = Dut.ReadAbus("RF: ALC_TC", 128, 20, 0) * 100.0;
                statusMsg = string.Format("Measured box temperature is {0} C.", boxTemperature);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);

                // set length of progress bar
                if (Dut.OptionPresent("501"))
                    SetProgressBarTotalSteps(4);
                else if (Dut.OptionPresent("503"))
                    SetProgressBarTotalSteps(6);
                else
                    SetProgressBarTotalSteps(8);

                // ------------------   250-396 MHz band  -------------------

                testNumber = 0;
                if (skipTest == false && AbortRequested == false)
                {
                    do            // allow for repeats due to operator retry
                    {
                        testConditionName = "250 to 396 MHz";
                        // Tuned just under 396 MHz because the filter thresholds use a strict
                        // less-than. Exactly 396 MHz would select the 396-628 MHz filter.
                        measdValue = measureFreqBand(395.99999999e6);
                        if (!compareDatumToLimits(testNumber, measdValue, testConditionName))
                            testOutcome = PrimaryOutcome.Failed;
                        // Check the flags associated with the current test
                        // and wait to continue if the operator selected a Pause.
                        checkFlagsAndPause(testNumber, measdValue,
                            testConditionName, out retryTest, out skipTest, out abortTests);
                    } while (retryTest == true); // end of repeat-test-due-to-operator-retry loop
                    // Only the attempt accepted after any operator retries is recorded.
                    addTestResult(testNumber, measdValue, testConditionName);
                }
                // Progress advances even when the step is skipped or aborted, so the bar still
                // reaches the total set above.
                IncrementProgress();

                // ------------------   396-628 MHz band  -------------------

                testNumber = 1;
                if (skipTest == false && AbortRequested == false)
                {
                    do            // allow for repeats due to operator retry
                    {
                        testConditionName = "396 to 628 MHz";
                        measdValue = measureFreqBand(627.99999999e6);
                        // Temperature correction is linear around 38.6 C. At 93.6 C it adds (93.6
                        // - 38.6) * 0.015 / 55 = 0.015 to the reading, and at 38.6 C it adds
                        // nothing. The 250-396 MHz band gets no correction.
                        measdValue = measdValue + ((boxTemperature - 38.6) * 0.015 / 55.0);
                        if (!compareDatumToLimits(testNumber, measdValue, testConditionName))
                            testOutcome = PrimaryOutcome.Failed;
                        // Check the flags associated with the current test
                        // and wait to continue if the operator selected a Pause.
                        checkFlagsAndPause(testNumber, measdValue,
                            testConditionName, out retryTest, out skipTest, out abortTests);
                    } while (retryTest == true); // end of repeat-test-due-to-operator-retry loop
                    addTestResult(testNumber, measdValue, testConditionName);
                }
                IncrementProgress();

                // ------------------   628-1000 MHz band  -------------------

                testNumber = 2;
                if (skipTest == false && AbortRequested == false)
                {
                    do            // allow for repeats due to operator retry
                    {
                        testConditionName = "628 to 1000 MHz";
                        measdValue = measureFreqBand(999.99999999e6);
                        measdValue = measdValue + ((boxTemperature - 38.6) * 0.02 / 55.0);
                        if (!compareDatumToLimits(testNumber, measdValue, testConditionName))
                            testOutcome = PrimaryOutcome.Failed;
                        // Check the flags associated with the current test
                        // and wait to continue if the operator selected a Pause.
                        checkFlagsAndPause(testNumber, measdValue,
                            testConditionName, out retryTest, out skipTest, out abortTests);
                    } while (retryTest == true); // end of repeat-test-due-to-operator-retry loop
                    addTestResult(testNumber, measdValue, testConditionName);
                }
                IncrementProgress();

                // -----------------   1000-1550 MHz band  ------------------

                testNumber = 3;
                if (skipTest == false && AbortRequested == false)
                {
                    do            // allow for repeats due to operator retry
                    {
                        testConditionName = "1000 to 1550 MHz";
                        if (Dut.OptionPresent("501"))
                            measdValue = measureFreqBand(249.99999999e6);
                        else
                            measdValue = measureFreqBand(1549.99999999e6);
                        measdValue = measdValue + ((boxTemperature - 38.6) * 0.023 / 55.0);
                        if (!compareDatumToLimits(testNumber, measdValue, testConditionName))
                            testOutcome = PrimaryOutcome.Failed;
                        // Check the flags associated with the current test
                        // and wait to continue if the operator selected a Pause.
                        checkFlagsAndPause(testNumber, measdValue,
                            testConditionName, out retryTest, out skipTest, out abortTests);
                    } while (retryTest == true); // end of repeat-test-due-to-operator-retry loop
                    addTestResult(testNumber, measdValue, testConditionName);
                }
                IncrementProgress();

                // -------------------  1550-2500 MHz band  ---------------
                if (Dut.OptionPresent("503") || Dut.OptionPresent("506"))
                {
                    testNumber = 4;
                    if (skipTest == false && AbortRequested == false)
                    {
                        do            // allow for repeats due to operator retry
                        {
                            testConditionName = "1550 to 2500 MHz";
                            measdValue = measureFreqBand(2499.99999999e6);
                            measdValue = measdValue + ((boxTemperature - 38.6) * 0.033 / 55.0);
                            if (!compareDatumToLimits(testNumber, measdValue, testConditionName))
                                testOutcome = PrimaryOutcome.Failed;
                            // Check the flags associated with the current test
                            // and wait to continue if the operator selected a Pause.
                            checkFlagsAndPause(testNumber, measdValue,
                                testConditionName, out retryTest, out skipTest, out abortTests);
                        } while (retryTest == true); // end of repeat-test-due-to-operator-retry loop
                        addTestResult(testNumber, measdValue, testConditionName);
                    }
                    IncrementProgress();

                    // -------------------  2500-3000 MHz band  ---------------

                    testNumber = 5;
                    if (skipTest == false && AbortRequested == false)
                    {
                        do            // allow for repeats due to operator retry
                        {
                            testConditionName = "2500 to 3000 MHz";
                            measdValue = measureFreqBand(2999.99999999e6);
                            measdValue = measdValue + ((boxTemperature - 38.6) * 0.025 / 55.0);
                            if (!compareDatumToLimits(testNumber, measdValue, testConditionName))
                                testOutcome = PrimaryOutcome.Failed;
                            // Check the flags associated with the current test
                            // and wait to continue if the operator selected a Pause.
                            checkFlagsAndPause(testNumber, measdValue,
                                testConditionName, out retryTest, out skipTest, out abortTests);
                        } while (retryTest == true); // end of repeat-test-due-to-operator-retry loop
                        addTestResult(testNumber, measdValue, testConditionName);
                    }
                    IncrementProgress();
                }

                // -------------------  3.0-4.5 GHz band  ---------------
                if (Dut.OptionPresent("506"))
                {
                    testNumber = 6;
                    if (skipTest == false && AbortRequested == false)
                    {
                        do            // allow for repeats due to operator retry
                        {
                            testConditionName = "3000 to 4500 MHz";
                            measdValue = measureFreqBand(4499.99999999e6);
                            measdValue = measdValue + ((boxTemperature - 38.6) * 0.053 / 55.0);
                            if (!compareDatumToLimits(testNumber, measdValue, testConditionName))
                                testOutcome = PrimaryOutcome.Failed;
                            // Check the flags associated with the current test
                            // and wait to continue if the operator selected a Pause.
                            checkFlagsAndPause(testNumber, measdValue,
                                testConditionName, out retryTest, out skipTest, out abortTests);
                        } while (retryTest == true); // end of repeat-test-due-to-operator-retry loop
                        addTestResult(testNumber, measdValue, testConditionName);
                    }
                    IncrementProgress();

                    // -------------------  4.5-6 GHz band  ---------------

                    testNumber = 7;
                    if (skipTest == false && AbortRequested == false)
                    {
                        do            // allow for repeats due to operator retry
                        {
                            testConditionName = "4500 to 6000 MHz";
                            // 6000 MHz is used as is. Anything at or above 4500 MHz falls through
                            // to the last filter branch.
                            measdValue = measureFreqBand(6000e6);
                            measdValue = measdValue + ((boxTemperature - 38.6) * 0.068 / 55.0);
                            if (!compareDatumToLimits(testNumber, measdValue, testConditionName))
                                testOutcome = PrimaryOutcome.Failed;
                            // Check the flags associated with the current test
                            // and wait to continue if the operator selected a Pause.
                            checkFlagsAndPause(testNumber, measdValue,
                                testConditionName, out retryTest, out skipTest, out abortTests);
                        } while (retryTest == true); // end of repeat-test-due-to-operator-retry loop
                        addTestResult(testNumber, measdValue, testConditionName);
                    }
                    IncrementProgress();
                }

                // Abort overrides a Failed outcome from this pass.
                if (AbortRequested == true)
                    testOutcome = PrimaryOutcome.Aborted;
    
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome);
            } while (skipTest == true); // end of repeat-previous-test-due-to-operator-retry loop

            // Restore Dut settings.
            Dut.Frequency_MHz = saveFreq;

            // Recall all latch values.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return testOutcome;
        }

        /// <summary>
        /// Measure an ABUS voltage in a particular frequency band.
        /// </summary>
        /// <param name="freq">Frequency (in Hz) to set for test.</param>
        /// <returns>Return value is the measured ABUS voltage.</returns>
        double measureFreqBand(double freq)
        {
            string statusMsg = string.Format("Setting RF frequency to {0}.", freq);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
            // freq is in Hz and Frequency_MHz takes MHz. For example, 395.99999999e6 Hz becomes
            // 395.99999999 MHz.
            Dut.Frequency_MHz = (freq / (1e6));
            MiscUtils.sleep(200);
            Dut.WriteLatch("BB: IQ_DAC_REG_0C", 0);
            Dut.WriteLatch("BB: IQ_DAC_REG_10", 0);
            Dut.WriteLatch("BB: IQ_DAC_REG_0E", 0);
            Dut.WriteLatch("BB: IQ_DAC_REG_12", 0);
            // Bypass is turned off before the routing and filter latches below are set.
            SelfTestUtils.rfBypass(false);

            Dut.WriteLatch("BB: ARB_ROUTING_CNTL", 10);
            // The filter is chosen from the same Hz value used to tune, so the band edges there
            // must stay in Hz.
            setupCarronadeFilters(freq);

            Dut.WriteLatch("BB: ARB_I_DATA", 32767);
            Dut.WriteLatch("BB: IQ_I_GAIN_DAC", 1023);
            Dut.WriteLatch("BB: IQ_I_OFFSET_DAC", 0);
            Dut.WriteLatch("BB: ARB_Q_DATA", 0);
            Dut.WriteLatch("BB: IQ_Q_GAIN_DAC", 0);
            Dut.WriteLatch("BB: IQ_Q_OFFSET_DAC", 0);
            // A and D are equal and B and C are zero.
            Dut.WriteLatch("BB: ARB_MULT_COEFF_A", 16384);
            Dut.WriteLatch("BB: ARB_MULT_COEFF_B", 0);
            Dut.WriteLatch("BB: ARB_MULT_COEFF_C", 0);
            Dut.WriteLatch("BB: ARB_MULT_COEFF_D", 16384);
            Dut.WriteLatch("BB: SPIT_I_OFFSET_DAC", 32768);
            Dut.WriteLatch("BB: SPIT_Q_OFFSET_DAC", 32768);
            Dut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);
            // The external I/Q input is disabled and ARB modulation is enabled, so only the ARB
            // data written above is used.
            Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
            Dut.WriteLatch("BB: PRE_LEVEL_REF_DAC", 32768);
            Dut.WriteLatch("BB: QUAD_DAC", 32768);
            Dut.WriteLatch("BB: VBLO_DAC", 32768);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, "Measuring at BB: ABUS_VECTOR_BRD_OUT");
            return Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT", 20, 20, 0);
        }

        /// <summary>
        /// Writes BB: FILTER_SELECT for the band containing freq (Hz). Each branch is a strict
        /// less-than on its upper edge, so a band edge belongs to the band above it.
        /// </summary>
        void setupCarronadeFilters(double freq)
        {
            int fValue;			// Value written to filter select register

            // Resulting values: under 250 MHz gives 171, then 91, 11, 251, 171, 255, 243 and 254.
            // From 4500 MHz upward the value is 252. Under 250 MHz and 1000-1550 MHz share 171.
            if (freq < 250e6)
                fValue = 170 + 1;
            else if (freq < 396e6)
                fValue = 170 - 79;
            else if (freq < 628e6)
                fValue = 170 - 159;
            else if (freq < 1000e6)
                fValue = 170 + 81;
            else if (freq < 1550e6)
                fValue = 170 + 1;
            else if (freq < 2500e6)
                fValue = 170 + 85;
            else if (freq < 3000001e3)
                fValue = 170 + 73;
            else if (freq < 4500e6)
                fValue = 170 + 84;
            else
                fValue = 170 + 82;

            string statusMsg = string.Format("Setting BB: FILTER_SELECT to {0}.", fValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MaxDetails, statusMsg);
            Dut.WriteLatch("BB: FILTER_SELECT", fValue);
        }

        /// <summary>
        /// Latches saved before and recalled after the test. latchValues is sized from this list,
        /// so values pair with names by index. Adding a latch here extends the array automatically.
        /// </summary>
        static string[] latchList = { "BB: ARB_INTERRUPT_MASK", "RF: RF_BAND_SEL", "BB: FILTER_SELECT",
									"BB: ARB_ROUTING_CNTL",
									"BB: ARB_I_DATA", "BB: IQ_I_GAIN_DAC", "BB: IQ_I_OFFSET_DAC", "BB: SPIT_I_OFFSET_DAC",
									"BB: ARB_Q_DATA", "BB: IQ_Q_GAIN_DAC", "BB: IQ_Q_OFFSET_DAC", "BB: SPIT_Q_OFFSET_DAC",
									"BB: ARB_MULT_COEFF_A", "BB: ARB_MULT_COEFF_B", "BB: ARB_MULT_COEFF_C", "BB: ARB_MULT_COEFF_D",
									"BB: IQ_ARB_MOD_DISABLE", "BB: IQ_EXT_IN_MOD_DISABLE", "BB: PRE_LEVEL_REF_DAC", "BB: QUAD_DAC", "BB: VBLO_DAC" };

        /// <summary>
        /// Static, so the saved values are shared by every instance of this class.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
    }
}
