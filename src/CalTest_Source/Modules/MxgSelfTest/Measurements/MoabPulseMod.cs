/*
 * Measures the ALC detector voltage twice: first with the RF pulse-mod mux latch written to 1
 * (logged as "Pulse Disabled"), then with it written to 0 (logged as "Pulse Enabled"). Each
 * reading is judged against limit indices 0 and 1. The listed RF latches and the output frequency
 * are saved before any change. initTest then sets a 1000 MHz, open-loop ALC state at the start of
 * every pass, and after the last pass the frequency and latches are restored. Each step
 * re-measures while paused, and a repeat request skips the remaining step and reruns the pass.
 */
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.SystemModel;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using System.Windows.Forms;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(507, "Pulse Mod Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.RetryAll)]
    [System.ComponentModel.DesignerCategory("Code")]
    class MoabPulseMod : MxgSelfTestBase
    {
        #region Module variables

        // The latchList identifies RF section settings
        static string[] latchList = new string[]
	        {
                "RF: ATTEN", 
                "RF: RF_BAND_SEL",
                "RF: ALC_AM_ENABLE", 
                "RF: ALC_BLANK_L", 
                "RF: ALC_MOD_LIN_DAC",
                "RF: ALC_TC_ADJ_DAC", 
                "RF: ALC_MOD_OFFSET_DAC", 
                "RF: ALC_MOD_GAIN_DAC",
                "RF: ALC_BULK_R_DAC", 
                "RF: ALC_AM_INPUT_GAIN_DAC",
                "RF: ALC_REF_DAC", 
                "RF: ALC_DETECTOR_OFFSET_DAC", 
                "RF: ALC_DET_BW_SEL",
                "RF: ALC_INT_GATE_HOLD_L", 
                "RF: ALC_HOLD_MUX",
                "RF: ALC_INT_BW_CTL", 
                "RF: ALC_OPEN_LOOP_H", 
                "RF: ALC_RF_OFF_L", 
                "RF: RF_PULSE_MOD_MUX",
                "RF: BURST_PULSE_MUX", 
                "RF: MOD_PATH_LATCH", 
                "RF: ALC_POWER_LIMIT_DAC"
	        };
        /// <summary>
        /// Static, so the saved values belong to the class rather than to an instance and hold
        /// whatever the most recent saveLatches call stored.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        #endregion Module variables

        #region Initialization

        public MoabPulseMod(System.ComponentModel.IContainer container) : base(container) { }
        public MoabPulseMod(): base() { }

        #endregion Initialization

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool repeat = false;
            bool pause = false;
            bool abortOp = false;
            int opNum = OperationNumber;

            // Intermediate max/min values and unit wrappers
            string limitUnitString;
            double temp = 0;

            // Saved before initTest writes any latch, so the restore at the end brings back the
            // pre-test values rather than the test setup.
            SelfTestUtils.saveLatches(latchList, latchValues);

            int selftestIndex;
            PrimaryOutcome outcome;

            // Captured once, outside the repeat loop, because initTest sets 1000 MHz at the start
            // of every pass.
            double originalFreq_MHz = Dut.Frequency_MHz;

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                outcome = PrimaryOutcome.Pass;

                repeat = false;

                // Runs on every pass, so a repeated pass starts from the same instrument setup
                // instead of the state the previous pass left.
                initTest();
                selftestIndex = 0;
                // repeat was just cleared, so only an abort request can skip this first step.
                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        limitUnitString = "Pulse Disabled";

                        Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1);
                        MiscUtils.sleep(250);

                        // Perform measurement
                        temp = Dut.ReadAbus("RF: ALC_DET", 0x0100, 20.0, 10);

                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);

                    addTestResult(selftestIndex, temp, limitUnitString);
                }
                // Progress advances after each step even when repeat or abort caused the step to
                // be skipped.
                IncrementProgress();

                selftestIndex = 1;
                // Skipped if the first step asked for a repeat; the outer loop then reruns both
                // steps from initTest.
                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        limitUnitString = "Pulse Enabled";

                        Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0);
                        MiscUtils.sleep(500);

                        // Perform measurement
                        temp = Dut.ReadAbus("RF: ALC_DET", 0x0100, 20.0, 10);

                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);

                    addTestResult(selftestIndex, temp, limitUnitString);
                }
                IncrementProgress();
                
                if (AbortRequested)
                {
                    // An abort overrides whichever Pass or Fail the steps produced.
                    outcome = PrimaryOutcome.Incomplete;
                }

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);

            } while (repeat);

            // Set-Up Front Panel to state required at the end of the test
            Dut.Frequency_MHz = originalFreq_MHz;

            // Restore saved latch values
            SelfTestUtils.recallLatches(latchList, latchValues);

            return outcome;
        }

        /// <summary>
        /// Sets the instrument to 1000 MHz and writes the ALC level, open-loop and RF-off latches
        /// for either the MW or the RF path, chosen by Dut.IsuWave. It then writes detector
        /// bandwidth, modulation gain and burst/pulse mux latches common to both paths, and
        /// finishes with the loop-integrator zeroing routine for the same path.
        /// </summary>
        private void initTest() 
        {
            // Set Dut to desired frequency state
            Dut.Frequency_MHz = 1000;

            SelfTestUtils.initOutput();
            
            if (Dut.IsuWave)
            {
                Dut.WriteLatch("MW: ALC_LVL_DAC", 48000);
                Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
                Dut.WriteLatch("MW: ALC_RF_OFF_L", 1);
            }
            else
            {
                Dut.WriteLatch("RF: ALC_REF_DAC", 48000);
                Dut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
                Dut.WriteLatch("RF: ALC_RF_OFF_L", 1);
                Dut.WriteLatch("RF: ALC_DET_BW_SEL", 1);
            }

            Dut.WriteLatch("RF: ALC_DET_BW_SEL", 7);
            Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 1550);
            Dut.WriteLatch("RF: BURST_PULSE_MUX", 1);

            int mainloopIntMax;
            double upperFreqLimit;
            if (Dut.IsuWave)
                SelfTestUtils.zeroMwLoopInt(out mainloopIntMax, out upperFreqLimit);
            else
                SelfTestUtils.zeroLoopInt(out mainloopIntMax, out upperFreqLimit);
        }
    }
}
