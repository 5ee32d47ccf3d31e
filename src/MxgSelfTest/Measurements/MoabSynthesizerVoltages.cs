namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    using System.ComponentModel;
    using Agilent.CalTest.Common;
    using Agilent.CalTest.Modules.MxgCalibration.Measurements;
    using Agilent.CalTest.Modules.MxgCalibration.Utilities;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.TMDeveloper.ComponentModel.Common;
    using Agilent.TMFramework.ComponentModel;

    /// <summary>
    /// Algorithm for executing the Synthesizer only self adjustment.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(301, "Synthesizer Voltages Test")]
    class MoabSynthesizerVoltages : MxgSelfTestBase
    {

        /// <summary>
        /// Initializes a new instance of the MoabSynthesizerVoltages class.
        /// </summary>
        /// <param name="container">IContainer associated with this algorithm.</param>
        public MoabSynthesizerVoltages(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerVoltages()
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
            // Define labels and internal names for rails
            //
            double datum;
            int i;
            PrimaryOutcome outcome;
            string[] voltageRailLabels = new string[10] {
              "+3.3VA Sum Regulator",
              "-5VA Offset PD Regulator",
              "+3.3VA Offset Regulator",
              "-5VA Offset Regulator",
              "+5VA Sum Regulator",
              "+28V Ralph Regulator",
              "+5VA Offset Regulator",
              "-5VA Sum Regulator",
              "+1.2V Presto Regulator",
              "+2.5V Presto Regulator"
            };
            // Must stay parallel to voltageRailLabels: index i pairs a label, a latch and the
            // limits for test i. Both hold 10 entries.
            string[] voltageRailLatches = new string[10] {
              "RF: POS_3V3VA_SUM_REG",
              "RF: NEG_5VA_OFFSET_PD_REG",
              "RF: POS_3V3VA_OFFSET_REG",
              "RF: NEG_5VA_OFFSET_REG",
              "RF: POS_5VA_SUM_REG",
              "RF: POS_28V_RALPHREG",
              "RF: POS_5V_OFFSET_REG",
              "RF: NEG_5VA_SUM_REG",
              "RF: POS_1V2_PRESTO",
              "RF: POS_2V5_PRESTO"
            };

            //
            // Loop until pass or abort
            //
            do
            {
                //
                // Clear all error conditions
                //
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                // Reset each pass so a Fail from an earlier pass does not carry over.
                outcome = PrimaryOutcome.Pass;
                // Once a rail sets timeToRetest, the remaining rails in this pass are skipped and
                // the next pass starts over from rail 0.
                timeToRetest = false;

                //
                // Loop test for each voltage rail
                //
                for (i = 0; i < voltageRailLabels.Length; i++)
                {
                    //
                    // Test voltage on rail
                    //
                    if (!timeToRetest && !AbortRequested)
                    {
                        // Rereads the same rail while checkFlagsAndPause sets condRepeat; only the
                        // final reading is recorded.
                        do
                        {
                            // Run DATUM test
                            datum = (double)((ISourceAdjustment)mDut).ReadAbus(voltageRailLatches[i], 1024, 20e0, 1e0);
                            // The cast throws InvalidCastException if mDut does not implement
                            // ISourceAdjustment.
                            if (!compareDatumToLimits(i, datum, voltageRailLabels[i]))
                            {
                                outcome = PrimaryOutcome.Fail;
                            }
                            checkFlagsAndPause(i, datum, voltageRailLabels[i], out condRepeat, out timeToRetest, out hardFail);
                        } while (condRepeat);
                        addTestResult(i, datum, voltageRailLabels[i]);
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

            // Nothing is saved or restored around this test; no frequency or latch is set here.
            return outcome;
        }
    }
}
