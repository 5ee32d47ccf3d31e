namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    using System;
    using System.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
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
    using Agilent.TMFramework.Common.CommonParams.ModuleParms;
    using Agilent.TMFramework.Common;

    /// <summary>
    /// Algorithm for executing the sum tuning voltage only self adjustment.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(316, "Sum Tuning Voltage Test")]
    class MoabSynthesizerSumTuningVoltage : MxgSelfTestBase
    {
        /// <summary>
        /// This test writes no latches, so save and recall run over an empty list.
        /// </summary>
        static string[] latchList =
         {
             // No latches are specified for this test
        };
        /// <summary>
        /// Zero length, matching the empty list.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Initializes a new instance of the MoabSynthesizerSumTuningVoltage class.
        /// </summary>
        /// <param name="container">IContainer associated with this algorithm.</param>
        public MoabSynthesizerSumTuningVoltage(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerSumTuningVoltage()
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

            // Setup Operation counters
            int operationNumber = OperationNumber;

            //
            // Save the configuration state for all the synthesizer latches 
            //
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Defined Variables for each test condition
            string dispString;
            double result;
            int i;

            //
            // Save original frequency to restore on exit
            //
            double freqOrig = Dut.Frequency_MHz;

            //
            // Loop until pass or abort
            //
            PrimaryOutcome outcome;
            // Each pass reruns all four conditions from index 0 with a fresh log header.
            do
            {
                //
                // Clear all error conditions
                //
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                // Reset each pass so a Fail from an earlier pass does not carry into a retest.
                outcome = PrimaryOutcome.Pass;
                timeToRetest = false;

                //
                // Loop test for each frequency
                //
                i = 0;
                if (!timeToRetest && !AbortRequested)
                {
                    do
                    {
                        // The label names twice the frequency set below: 375 MHz gives the 750 MHz
                        // sum.
                        dispString = "Sum Frequency at 750 MHz";                           
                        Dut.Frequency_MHz = 375.0;

                        // Make adjustments for lock
                        SelfTestUtils.adjustOfsPretuneForLock();
                        // Offset pretune is adjusted before sum pretune, and both only after the
                        // new frequency is set.
                        SelfTestUtils.adjustSumPretuneForLock();
                        // 250 ms settling between the pretune adjustments and the ABUS read.
                        MiscUtils.sleep(250);

                        // Tune lock and read result
                        result = Dut.ReadAbus("RF: INT_SUM2", 1024, 20, 1);
                        if (! compareDatumToLimits(i, result, dispString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        // Setting timeToRetest here makes the remaining conditions skip and
                        // restarts the outer loop.
                        checkFlagsAndPause(i, result, dispString, out condRepeat, out timeToRetest, out hardFail);

                    } while (condRepeat);

                    addTestResult(i, result, dispString);
                }

                // Increment test number
                i++;
                // The index advances even when the block above was skipped, so each condition
                // keeps its own limit index, 0 to 3.
                if (!timeToRetest && !AbortRequested)
                {
                    do
                    {
                        dispString = "Sum Frequency at 1000 MHz";
                        // 500 MHz gives the 1000 MHz sum.
                        Dut.Frequency_MHz = 500.0;

                        // Make adjustments for lock
                        SelfTestUtils.adjustOfsPretuneForLock();
                        SelfTestUtils.adjustSumPretuneForLock();
                        MiscUtils.sleep(250);

                        // Tune lock and read result
                        result = Dut.ReadAbus("RF: INT_SUM2", 1024, 20, 1);
                        if (! compareDatumToLimits(i, result, dispString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, result, dispString, out condRepeat, out timeToRetest, out hardFail);

                    } while (condRepeat);

                    addTestResult(i, result, dispString);
                }

                // Increment test number index
                i++;
                if (!timeToRetest && !AbortRequested)
                {
                    do
                    {
                        dispString = "Sum Frequency at 1250 MHz";
                        // 625 MHz gives the 1250 MHz sum.
                        Dut.Frequency_MHz = 625.0;

                        // Make adjustments for lock
                        SelfTestUtils.adjustOfsPretuneForLock();
                        SelfTestUtils.adjustSumPretuneForLock();
                        MiscUtils.sleep(250);

                        // Tune lock and read result
                        result = Dut.ReadAbus("RF: INT_SUM2", 1024, 20, 1);
                        if (! compareDatumToLimits(i, result, dispString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, result, dispString, out condRepeat, out timeToRetest, out hardFail);

                    } while (condRepeat);

                    addTestResult(i, result, dispString);
                }

                // Increment test number
                i++;
                if (!timeToRetest && !AbortRequested)
                {
                    do
                    {
                        // The label keeps 1500 MHz; the set value 749.99999999 doubles to
                        // 1499.99999998 MHz.
                        dispString = "Sum Frequency at 1500 MHz";
                        //Due to LSB issues, we can no longer test at 1500. We lock at 1499.9999999. Only control to .1 Hz anyway.
                        Dut.Frequency_MHz = 749.99999999;

                        // Make adjustments for lock
                        SelfTestUtils.adjustOfsPretuneForLock();
                        SelfTestUtils.adjustSumPretuneForLock();
                        MiscUtils.sleep(250);

                        // Tune lock and read result
                        result = Dut.ReadAbus("RF: INT_SUM2", 1024, 20, 1);
                        if (! compareDatumToLimits(i, result, dispString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, result, dispString, out condRepeat, out timeToRetest, out hardFail);

                    } while (condRepeat);

                    addTestResult(i, result, dispString);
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

            // The frequency is restored only after the retest loop ends, and before the latches
            // are recalled.
            Dut.Frequency_MHz = freqOrig;
            SelfTestUtils.recallLatches(latchList, latchValues);

            //
            // Return result
            //
            return outcome;
        }

        /// <summary>
        /// This routine returns the offset synthesizer tuning voltage.  This voltage will most
        /// likely be predicted from the pretune voltage.
        /// </summary>
        /// <returns>Voltage to apply to the offset VCO tuning input</returns>
        private double getOfsTuneVoltage()
        {
            // Read the pretune voltage and the input away voltage.  Since pretune is
            // usually larger, we can navigate through it calculations.

            double pretuneVoltage = Dut.ReadAbus("RF: OFFSET_DAC_PRETUNE", 128, 20, 1);
            double inputAwayVoltage = Dut.ReadAbus("RF: OFFSET_VCO_TUNE", 128, 20, 1);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.InformationalVerbosity,
                "Offset Pretune voltage is " + pretuneVoltage + " V.");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.InformationalVerbosity,
                "Offset Error voltage is " + inputAwayVoltage + " V.");

            // This was empirically determined by analyzing data from AC self cal on MOAB.
            double offsetTuneVoltage = pretuneVoltage - ((1.0 / 11.0) * (pretuneVoltage - inputAwayVoltage));

            // The result moves one eleventh of the way from pretune toward the error voltage:
            // pretune 5.5 V and error 0.0 V give 5.5 - 5.5 / 11 = 5.0 V. When the two are equal
            // the result equals pretune.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity,
                "Offset VCO tuning voltage is " + offsetTuneVoltage + " V.");

            return offsetTuneVoltage;
        }
    }
}
