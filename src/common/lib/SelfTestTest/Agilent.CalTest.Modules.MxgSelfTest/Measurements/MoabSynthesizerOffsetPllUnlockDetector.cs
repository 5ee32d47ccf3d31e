/*
 * Checks that the offset PLL indicator reports locked, under and over states. Each retest pass
 * masks INT_ENABLE, sets SYNTH_SUM_OPEN_LOOP_L to 0, sends a firmware diagnostic command and locks
 * the offset PLL through lockOfsPll, which hands back a coarse-tune DAC value. Three stages then
 * read MxgUtilities.GetOffsetIndicatorValue: first as set, then with SYNTH_OFFSET_DAC 25 below
 * that value, then 25 above it. Each stage records 1 when the expected code (3, 1 or 2) is seen
 * and 0 otherwise. The listed latches are saved before the loop and restored after it.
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
    [CalTestAlgorithmAttribute(305, "Offset PLL Unlock Detector Test", OperationTypeEnum.Description, OperationRecoverTypeEnum.Ignore)]
    class MoabSynthesizerOffsetPllUnlockDetector : MxgSelfTestBase
    {
        //cannot put this into DescriptionGroup class because the tabs are not created when opening the dashboard, but after the test has been executed...
        static string[] latchList = { "RF: INT_ENABLE", "RF: SYNTH_SUM_OPEN_LOOP_L", "RF: SYNTH_OFFSET_PT_WIDE_BW_H", "RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 
                                        "RF: SYNTH_OFFSET_CTL", "RF: SYNTH_OFFSET_DAC", "RF: SYNTH_OFFSET_ATTEN" };
        /// <summary>
        /// Static buffer with one slot per latchList entry, shared by all instances, used by
        /// saveLatches and recallLatches.
        /// </summary>
        static UInt32[] latchValues = new UInt32[latchList.Length];

        public MoabSynthesizerOffsetPllUnlockDetector(System.ComponentModel.IContainer container) : base(container) { }
        public MoabSynthesizerOffsetPllUnlockDetector() : base() { }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            this.initSelfTestUtils();

            bool CalTestAbort = false;
            // Set by checkFlagsAndPause. When true, the later stages are skipped and the whole
            // pass, including the PLL lock, runs again.
            bool CalTestRetest = false;
            // While true, the current stage is repeated.
            bool CalTestPause = false;

            int opNumber = this.OperationNumber;

            SelfTestUtils.saveLatches(latchList, latchValues);

            string curMeasurementName;
            double dataVal;
            int currentMeasurementIndex;
            PrimaryOutcome result;

            #region execution loop
            do
            {
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileHeader(this);
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(this.Dut);
                // Reset on each pass, so only the last pass decides the outcome.
                result = PrimaryOutcome.Pass;

                CalTestRetest = false;

                int coarseTuneDac;
                int temp = (int)this.Dut.ReadLatch("RF: INT_ENABLE");
                // The mask clears bits 4 to 7 and every bit from 28 upward. For example, 0xFF
                // becomes 0x0F.
                this.Dut.WriteLatch("RF: INT_ENABLE", temp & 0x0ffff0f);
                this.Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
                this.Dut.WriteDevice("diag:fmwr:test 3185,0,0,''");
                // Of this call's results, only coarseTuneDac is used below, as the centre for the
                // under and over stages.
                bool sense = SelfTestUtils.lockOfsPll(4096, false, false, out  coarseTuneDac);

                #region execution block
                // Stage index doubles as the limit row: 0 locked, 1 under, 2 over.
                currentMeasurementIndex = 0;
                if (!CalTestRetest && !this.AbortRequested)
                {
                    do
                    {
                        curMeasurementName = "PLL Locked";
                        // Indicator code 3 maps to 1; any other code maps to 0.
                        dataVal = MxgUtilities.GetOffsetIndicatorValue(this.Dut) == 3 ? 1 : 0;

                        if (!compareDatumToLimits(currentMeasurementIndex, dataVal, curMeasurementName))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(currentMeasurementIndex, dataVal, curMeasurementName, out CalTestPause, out CalTestRetest, out CalTestAbort);
                    } while (CalTestPause);

                    addTestResult(currentMeasurementIndex, dataVal, curMeasurementName);
                }

                currentMeasurementIndex = 1;
                if (!CalTestRetest && !this.AbortRequested)
                {
                    do
                    {
                        curMeasurementName = "PLL Under";
                        // Control and bypass latches are rewritten on every repeat, so a paused
                        // stage is measured again from the same setup.
                        this.Dut.WriteLatch("RF: SYNTH_OFFSET_CTL", 931);
                        this.Dut.WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 1);
                        // For example, a coarseTuneDac of 2000 gives 1975 here.
                        this.Dut.WriteLatch("RF: SYNTH_OFFSET_DAC", coarseTuneDac - 25);
                        // Waits 100 ms before reading the indicator.
                        MiscUtils.sleep(100);

                        // Only indicator code 1 counts as a 1 for this stage.
                        dataVal = (MxgUtilities.GetOffsetIndicatorValue(this.Dut) == 1) ? 1 : 0;

                        if (!compareDatumToLimits(currentMeasurementIndex, dataVal, curMeasurementName))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(currentMeasurementIndex, dataVal, curMeasurementName, out CalTestPause, out CalTestRetest, out CalTestAbort);

                    } while (CalTestPause);


                    addTestResult(currentMeasurementIndex, dataVal, curMeasurementName);
                }

                currentMeasurementIndex = 2;
                if (!CalTestRetest && !this.AbortRequested)
                {
                    do
                    {
                        curMeasurementName = "PLL Over";
                        // Same control and bypass values as the under stage; only the DAC offset
                        // differs.
                        this.Dut.WriteLatch("RF: SYNTH_OFFSET_CTL", 931);
                        this.Dut.WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 1);
                        // For example, a coarseTuneDac of 2000 gives 2025 here.
                        this.Dut.WriteLatch("RF: SYNTH_OFFSET_DAC", coarseTuneDac + 25);
                        MiscUtils.sleep(100);

                        // Only indicator code 2 counts as a 1 for this stage.
                        dataVal = (MxgUtilities.GetOffsetIndicatorValue(this.Dut) == 2) ? 1 : 0;

                        if (!compareDatumToLimits(currentMeasurementIndex, dataVal, curMeasurementName))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(currentMeasurementIndex, dataVal, curMeasurementName, out CalTestPause, out CalTestRetest, out CalTestAbort);
                    } while (CalTestPause);

                    addTestResult(currentMeasurementIndex, dataVal, curMeasurementName);
                }

                // An abort request overrides Pass or Fail.
                if (this.AbortRequested)
                    result = PrimaryOutcome.Abort;

                // check for and report any instrument errors
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(this.Dut);

                MxgCalibration.Utilities.MxgCalUtils.writeLogfileFooter(this, result);
                #endregion execution block
            } while (CalTestRetest);
            #endregion execution loop


            // Restores the latch values saved before the first pass, undoing the offset DAC,
            // control and bypass writes.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return result;
        }
    }
}
