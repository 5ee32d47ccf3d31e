/*
 * Sweeps the fractional-N synthesizer through five diagnostic frequencies and checks the
 * FRACN_VCO_TUNE bus voltage at each one against per-index limits. Before the retest loop it saves
 * two latches and queries the current frac-N frequency. After the loop it writes that frequency
 * back, formatted with the invariant culture, and then restores the latches. Each pass masks
 * INT_ENABLE, steps through frequencyArray with a settle delay before each reading, and calls
 * kickStartFracN once the sweep is done.
 */
using System;
using System.Globalization;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(308, "FracN Tuning Voltage Test", OperationTypeEnum.Description, OperationRecoverTypeEnum.Ignore)]
    [System.ComponentModel.DesignerCategory("Code")]
    class MoabSynthesizerFracnTuningVoltage : MxgSelfTestBase
    {
        //cannot put this into DescriptionGroup class because the tabs are not created when opening the dashboard, but after the test has been executed...
        static string[] latchList = { "RF: INT_ENABLE", "RF: SYNTH_PRESTO_DITH_RST_L" };
        /// <summary>
        /// Static buffer with one slot per latchList entry, filled via saveLatches and read back
        /// via recallLatches.
        /// </summary>
        static UInt32[] latchValues = new UInt32[latchList.Length];

        public MoabSynthesizerFracnTuningVoltage(System.ComponentModel.IContainer container) : base(container) { }
        public MoabSynthesizerFracnTuningVoltage() : base() { }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            this.initSelfTestUtils();

            bool CalTestAbort = false;
            bool CalTestRetest = false;
            bool CalTestPause = false;

            int opNumber = this.OperationNumber;

            SelfTestUtils.saveLatches(latchList, latchValues);
            //Save the original frac-n frequency
            this.Dut.WriteDevice("diag:fracn:freq?");
            
            string curMeasurementName;
            double dataVal;
            int currentMeasurementIndex;
            PrimaryOutcome result;
            // Reads the reply to the frequency query written just above, parsed with the invariant
            // culture. No other device I/O comes between the query and this read.
            double fracn_freq = Convert.ToDouble(this.Dut.ReadDevice(), CultureInfo.InvariantCulture);
            // Entry i is checked against limit row i, so these five entries use rows 0 to 4.
            // Adding a frequency needs a matching limit row.
            double[] frequencyArray = {1e9, 1.25e9, 1.5e9, 1.75e9, 2e9};
            
            #region execution loop
            do
            {
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileHeader(this);
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(this.Dut);
                result = PrimaryOutcome.Pass;

                CalTestRetest = false;

                // at startup the measurement halts the UpDown counter in FRACN PLL. 
                int temp = (int)this.Dut.ReadLatch("RF: INT_ENABLE");
                // The mask clears bits 3 to 5 and every bit from 28 upward. For example, 0xFF
                // becomes 0xC7.
                this.Dut.WriteLatch("RF: INT_ENABLE", temp & 0x0ffffc7);

                #region execution block

                // Once a retest or abort is flagged, the loop still counts through the remaining
                // indices but measures none of them.
                for (currentMeasurementIndex = 0; currentMeasurementIndex < frequencyArray.Length; currentMeasurementIndex++)
                {
                    if (!CalTestRetest && !this.AbortRequested)
                    {
                        do
                        {
                            //Sweep the Frac-N and set freq to this state and wait for it to settle
                            curMeasurementName = String.Format("FracN Frequency at {0:g} GHz", frequencyArray[currentMeasurementIndex]/1e9);
                            // The frequency is written with default double formatting. For
                            // example, 1.25e9 is sent as 1250000000.
                            this.Dut.WriteDevice("diag:fracn:freq " + frequencyArray[currentMeasurementIndex]);
                            // Waits 250 ms for the loop to settle before the tune voltage is read.
                            MiscUtils.sleep(250);
                            dataVal = this.Dut.ReadAbus("RF: FRACN_VCO_TUNE", 1024, 20, 1);

                            if (!compareDatumToLimits(currentMeasurementIndex, dataVal, curMeasurementName))
                                result = PrimaryOutcome.Fail;

                            checkFlagsAndPause(currentMeasurementIndex, dataVal, curMeasurementName, out CalTestPause, out CalTestRetest, out CalTestAbort);
                        } while (CalTestPause);

                        addTestResult(currentMeasurementIndex, dataVal, curMeasurementName);
                    }
                }
 
                // Runs after each pass's sweep, including a sweep cut short by an abort.
                SelfTestUtils.kickStartFracN();

                if (this.AbortRequested)
                    result = PrimaryOutcome.Abort;

                // check for and report any instrument errors
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(this.Dut);

                // Closes this pass's log section with the outcome decided so far.
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileFooter(this, result);
                #endregion execution block

            } while (CalTestRetest);
            #endregion execution loop

            // restore original frequency
            this.Dut.WriteDevice("diag:fracn:freq " + fracn_freq.ToString(CultureInfo.InvariantCulture));
            // Latches are restored after the frequency command, so the restored latch values are
            // the last ones written.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return result;
        }
    }
}
