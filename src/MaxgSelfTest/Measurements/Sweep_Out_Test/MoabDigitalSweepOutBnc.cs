using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using System.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Tests the Sweep Out BNC capability
    /// </summary>
    [DesignerCategory("Code")]
    [Agilent.CalTest.ModuleCommon.CalTestAlgorithmAttribute(105, "Sweep Out Test", OperationTypeEnum.normal, OperationRecoverTypeEnum.none)]
    class MoabDigitalSweepOutBnc : MxgSelfTestBase
    {
        public MoabDigitalSweepOutBnc(IContainer container)
            : base(container)
        {

        }

        public MoabDigitalSweepOutBnc()
            : base()
        {

        }

        /// <summary>
        /// Every latch named here is written below, so each must be listed to be saved before the
        /// test and restored after it.
        /// </summary>
        static string[] latchList = { "RF: SWEEP_OUT_DAC", "RF: SWEEP_OUT_DAC_SEL_MUX"};
        /// <summary>
        /// Static, so all instances share one array; it holds one value per entry of latchList, in
        /// the same order.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        #region Operator/UserRun - override for specific code in this operation
        /// <summary>
        /// Runs four spots in a fixed order: disabled, then DAC codes 0, 2048 and 4095. If any spot
        /// asks for a repeat, the spots after it are skipped and all four run again.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {

            // Initialize our self test utility object to use common code
            initSelfTestUtils();
            
            // loop flags
            bool testRepeat = false;
            bool retest = false;

            // bypass the model
            bool abortFlag = false;

            // current spot this operation represents
            int currentSpot = OperationNumber;

            // save off any modified latches so we can restore them to their
            // previous values
            SelfTestUtils.saveLatches(latchList, latchValues);

            // user run label
            string operatorInstructions;

            // measured voltage
            double measuredValue;

            // primary outcome
            PrimaryOutcome primaryOutcome;

            // The latches are saved once before this loop and restored once after it, not on each
            // repeat.
            do
            {
                // write a header to the logfile
                MxgCalUtils.writeLogfileHeader(this);
                // check for instrument errors
                MxgCalUtils.checkInstErrors(Dut);

                // flag for loop test
                testRepeat = false;

                // assume a successful test
                primaryOutcome = PrimaryOutcome.Passed;

                // The spot number picks the limits used by compareDatumToLimits and tags the
                // recorded result, so spots 0 to 3 must keep this order.
                currentSpot = 0;

                if (!testRepeat && !this.AbortRequested)
                {
                    // A retest repeats only this spot. A failure from an earlier attempt is not
                    // cleared by a later pass.
                    do
                    {
                        // modify label with new action required
                        operatorInstructions = "Sweep Out Disabled";

                        // disable sweep out
                        Dut.WriteLatch("RF: SWEEP_OUT_DAC_SEL_MUX", 0);
                        // The DAC is left at full scale while it is deselected, so this reading
                        // shows whether the output stays off even at the largest code.
                        Dut.WriteLatch("RF: SWEEP_OUT_DAC", 4095);
                        // Gives the output 250 ms to settle after the latch writes before the
                        // analog bus is read.
                        MiscUtils.sleep(250);
                    
                        // read from the abus and convert to a voltage
                        measuredValue = Dut.ReadAbus("RF: SWEEP_OUT_BNC", 1024, 20.0, 10.0);

                        // compare against limits and update outcome if necessary
                        if (!compareDatumToLimits(currentSpot, measuredValue, operatorInstructions))
                            primaryOutcome = PrimaryOutcome.Failed;

                        // A repeat request set here causes every later spot to be skipped for this
                        // pass of the outer loop.
                        checkFlagsAndPause(currentSpot, measuredValue, operatorInstructions, out retest, out testRepeat, out abortFlag);

                    }
                    while (retest);
                    
                    // add the result:
                    addTestResult(currentSpot, measuredValue, operatorInstructions);
                }

                currentSpot = 1;

                if (!testRepeat && !this.AbortRequested)
                {
                    do
                    {
                        // modify label with new action required
                        operatorInstructions = "Sweep Out Min";

                        // program the sweep dac
                        Dut.WriteLatch("RF: SWEEP_OUT_DAC_SEL_MUX", 1);
                        // A 12-bit DAC spans codes 0 to 4095, so this is the bottom of the range.
                        Dut.WriteLatch("RF: SWEEP_OUT_DAC", 0);
                        MiscUtils.sleep(250);

                        // read from the abus and convert to a voltage
                        measuredValue = Dut.ReadAbus("RF: SWEEP_OUT_BNC", 1024, 20.0, 10.0);

                        // compare against limits and update outcome if necessary
                        if (!compareDatumToLimits(currentSpot, measuredValue, operatorInstructions))
                            primaryOutcome = PrimaryOutcome.Failed;

                        
                        checkFlagsAndPause(currentSpot, measuredValue, operatorInstructions, out retest, out testRepeat, out abortFlag);

                    }
                    while (retest);

                    // add the result:
                    addTestResult(currentSpot, measuredValue, operatorInstructions);
                }

                currentSpot = 2;

                if (!testRepeat && !this.AbortRequested)
                {
                    do
                    {
                        // modify label with new action required
                        operatorInstructions = "Sweep Out Mid";

                        // program the sweep dac
                        Dut.WriteLatch("RF: SWEEP_OUT_DAC_SEL_MUX", 1);
                        // Half of 4096 is 2048, so this code sits at midscale.
                        Dut.WriteLatch("RF: SWEEP_OUT_DAC", 2048);
                        MiscUtils.sleep(250);

                        // read from the abus and convert to a voltage
                        measuredValue = Dut.ReadAbus("RF: SWEEP_OUT_BNC", 1024, 20.0, 10.0);

                        // compare against limits and update outcome if necessary
                        if (!compareDatumToLimits(currentSpot, measuredValue, operatorInstructions))
                            primaryOutcome = PrimaryOutcome.Failed;


                        checkFlagsAndPause(currentSpot, measuredValue, operatorInstructions, out retest, out testRepeat, out abortFlag);

                    }
                    while (retest);

                    // add the result:
                    addTestResult(currentSpot, measuredValue, operatorInstructions);
                }

                currentSpot = 3;

                if (!testRepeat && !this.AbortRequested)
                {
                    do
                    {
                        // modify label with new action required
                        operatorInstructions = "Sweep Out Max";

                        // program the sweep dac
                        Dut.WriteLatch("RF: SWEEP_OUT_DAC_SEL_MUX", 1);
                        // 4095 is the largest 12-bit code, the top of the sweep range.
                        Dut.WriteLatch("RF: SWEEP_OUT_DAC", 4095);
                        MiscUtils.sleep(250);

                        // read from the abus and convert to a voltage
                        measuredValue = Dut.ReadAbus("RF: SWEEP_OUT_BNC", 1024, 20.0, 10.0);

                        // compare against limits and update outcome if necessary
                        if (!compareDatumToLimits(currentSpot, measuredValue, operatorInstructions))
                            primaryOutcome = PrimaryOutcome.Failed;


                        // Only the value from the last attempt is passed to addTestResult after
                        // the retest loop ends.
                        checkFlagsAndPause(currentSpot, measuredValue, operatorInstructions, out retest, out testRepeat, out abortFlag);

                    }
                    while (retest);

                    // add the result:
                    addTestResult(currentSpot, measuredValue, operatorInstructions);
                }

                // if an abort was requested we didn't complete successfully
                if (this.AbortRequested)
                    primaryOutcome = PrimaryOutcome.Aborted;

                // check for instrument errors
                MxgCalUtils.checkInstErrors(Dut);

                // write a footer to the logfile
                MxgCalUtils.writeLogfileFooter(this, primaryOutcome);
            }
            while (testRepeat);

            // restore our modified RF latches to their previous values
            SelfTestUtils.recallLatches(latchList, latchValues);

            // return our primary outcome
            return primaryOutcome;
        }
        #endregion
    }
}
