namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    #region Imports

    using System;
    using System.ComponentModel;

    using Agilent.CalTest.Modules.MxgCalibration.Measurements;
    using Agilent.CalTest.Modules.MxgCalibration.Utilities;
    using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.CalTest.Common;

    #endregion Imports

    #region Algorithm

    /// <summary>
    /// Algorithm that performs self test.  Various voltages are read and compared to limits to make sure they don't
    /// exceed expectations.
    /// </summary>
    [CalTestAlgorithmAttribute(401, "Output Voltages Test", OperationTypeEnum.SelfTest)]
    [DesignerCategory("Code")]
    internal class MoabOutputVoltages : MxgSelfTestBase
    {
        #region Constants and Fields

        /// <summary>
        /// Hardware latch used in this test.
        /// </summary>
        private static string[] latchList = { "RF: RF_PULSE_MOD_MUX" };

        /// <summary>
        /// Stores the latch settings before we adjust them and then restores them after the cal as part of the clean
        /// up.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the Moab_OutputVoltages class.  This is the constructor that is normally
        /// activated by the module framework code.
        /// </summary>
        /// <param name="container">
        /// Container for the module instance information that is being created.
        /// </param>
        public MoabOutputVoltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Moab_OutputVoltages class.  This is a null constructor that is used only
        /// in development mode.
        /// </summary>
        public MoabOutputVoltages()
        {
        }

        #endregion Constructors and Destructors

        #region Public Methods

        /// <summary>
        /// This method executes the test.
        /// </summary>
        /// <returns>
        /// This returns the outcome of the test from the following:
        /// <list type="bullet">
        /// <listheader><description>Values:</description></listheader>
        /// <item><description>PrimaryOutcome.Passed - Result satisfies limits</description></item>
        /// <item><description>PrimaryOutcome.Failed - Result exceeds limits</description></item>
        /// </list>
        /// </returns>
        /// <param name="passParameters">Parameter Array for passing in algorithm arguments. </param>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            this.initSelfTestUtils();

            bool restart = false;
            bool pause = false;
            bool abortFlag = false;
            int errorCounter = this.OperationNumber;
            // Saved once, before the first latch write, and restored only after the last pass, so
            // restarts never overwrite the saved values.
            SelfTestUtils.saveLatches(latchList, latchValues);
            double readValue;
            int lp;
            PrimaryOutcome outcome;
            string[] labelListTmpPort2 = {
                                "Anlg FPGA VCCINT 1.2V", "Anlg FPGA VCCAUX 2.5V", "External +1VP",
                                "LB Amp 1 Gate Bias", "LB Amp 2 Gate Bias", "LB Amp 3 Gate Bias",
                                "HB Amp 1 Gate Bias", "HB Amp 5 Gate Bias", "HB Amp 6 Gate Bias" };
            // Display names indexed by lp in step with labelList below. Without option 506 only
            // the first six are kept, and this array's length bounds the read loop.
            if (!((ISourceAdjustment)this.Dut).OptionPresent("506"))
            {
                // Only the original 6 voltages are read if option 506 is not installed.
                labelListTmpPort2 = new string[6] { "Anlg FPGA VCCINT 1.2V", "Anlg FPGA VCCAUX 2.5V", "External +1VP", 
                                                             "LB Amp 1 Gate Bias", "LB Amp 2 Gate Bias", "LB Amp 3 Gate Bias" };
            }

            // Order must match labelListTmpPort2 entry for entry, since the same lp selects the
            // node to read and the name used for limits and results. All nine stay even when only
            // six are read.
            string[] labelList = {
                                "RF: AN_VCCINT_1V2", "RF: AN_VCCAUX_2V5", "RF: EXT_POS_1VP",
                                "RF: RF_LB1_GATE", "RF: RF_LB2_GATE", "RF: RF_LB3_GATE",
                                "RF: RF_HB1_GATE", "RF: RF_HB5_GATE", "RF: RF_HB6_GATE" };

            // This write alters the hardware and will need to be cleaned up afterwords.
            do
            {
                // Each pass, restarts included, writes its own header and footer.
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(this.Dut);

                // Reset on every pass so a failure from a restarted pass does not carry into the
                // new one.
                outcome = PrimaryOutcome.Passed;
                restart = false;

                ((ISourceAdjustment)this.Dut).WriteLatch("RF: RF_PULSE_MOD_MUX", 0);

                // Only the first six nodes are read when option 506 is missing, because the bound
                // comes from the display list.
                for (lp = 0; lp < labelListTmpPort2.Length; lp++)
                {
                    // Once a restart or abort is flagged, the remaining points are skipped and no
                    // results are added for them.
                    if (!restart && !this.AbortRequested)
                    {
                        // The same point is read and checked again for as long as the pause flag
                        // stays set.
                        do
                        {
                            // Read the voltage.
                            readValue = ((ISourceAdjustment)this.mDut).ReadAbus(labelList[lp], 128, 20.0, 1.0);

                            // Check the values against limits.
                            if (!compareDatumToLimits(lp, readValue, labelListTmpPort2[lp]))
                            {
                                // Nothing sets Passed again within this pass, so one failed point
                                // fails the whole pass.
                                outcome = PrimaryOutcome.Failed;
                            }

                            // Do messy popups.
                            this.checkFlagsAndPause(lp, readValue, labelListTmpPort2[lp],
                                                    out pause, out restart, out abortFlag);
                        } while (pause);

                        // Add our result.
                        this.addTestResult(lp, readValue, labelListTmpPort2[lp]);
                    }
                }

                // Figure out where our exit came from.
                if (this.AbortRequested)
                {
                    // Abort replaces a Failed or Passed outcome.
                    outcome = PrimaryOutcome.Aborted;
                }

                MxgCalUtils.checkInstErrors(this.Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (restart);

            // Runs only after the restart loop ends, returning the latch to its value from before
            // the test.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return outcome;
        }

        #endregion Public Methods
    }

    #endregion Algorithm
}
