using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(1303, "Mw Mod Filter Pulse Modulation Test", OperationTypeEnum.Normal, OperationRecoverTypeEnum.Normal)]
    [global::System.ComponentModel.DesignerCategory("Code")]
    internal class MwModFilterPulseModulation : MxgSelfTestBase
    {
        //	"Standard" override methods
        public MwModFilterPulseModulation(IContainer container) : base(container) {}
        public MwModFilterPulseModulation() : base() {}

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            this.initSelfTestUtils();

            bool doAlgoAgain = false;
            bool condRepeat = false;
            bool abortFlag = false;
            double datum;
            // Holds the value read from Frequency_MHz, not a value in Hz. It is written back once
            // the outer loop ends.
            double savedFrequencyHz = this.Dut.Frequency_MHz;
            int condNum = 0;
            int calTestId = this.OperationNumber;

            string report;
            string condName = "Pulse Disabled";

            //  save the latches this test modifies
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Setup for algo here.
            this.Dut.Frequency_MHz = 4e3;   // set the frequency on the front panel to 4 GHz

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "Setting front panel frequency to " + this.Dut.Frequency_MHz + " MHz");

            SelfTestUtils.initOutput();

            this.Dut.WriteDevice("diag:fmwr:test 3103,0,4,''");     //  this test sets the RF path to 4 GHz mode which will be used throughout this test

            PrimaryOutcome algoResult;


            // Repeats the whole algorithm while checkFlagsAndPause sets doAlgoAgain. Every pass
            // writes its own log header and footer and resets algoResult, so the method returns
            // only the last pass's result.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(this.mDut);

                algoResult = PrimaryOutcome.Pass;

                // Cleared before the condition guard below so that a new pass always runs. Only
                // checkFlagsAndPause sets it again.
                doAlgoAgain = false;

        //--------------  Pulse Disabled  --------------

                if (!doAlgoAgain && !this.AbortRequested)
                {
                    // Repeats the measurement while the pause service asks to repeat the
                    // condition. Only the last datum is recorded by addTestResult, but a limit
                    // failure on any repeat keeps this pass Fail.
                    do
                    {
                        report = string.Format("Test Condition: {0}", condName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, report);

                        datum = measPulseOff();

                        report = string.Format("  ** DATUM value = {0}", datum);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, report);

                        if (!this.compareDatumToLimits(condNum, datum, condName))
                            algoResult = PrimaryOutcome.Fail;

                        this.checkFlagsAndPause(condNum, datum, condName, out condRepeat, out doAlgoAgain, out abortFlag);
                    } while (condRepeat);

                    //  add test result to the status service
                    this.addTestResult(condNum, datum, condName);
                }   //  end of Pulse Disabled

                // An abort request takes priority over Pass or Fail.
                if (this.AbortRequested)
                    algoResult = PrimaryOutcome.Abort;
   
                //  post algo checks

                MxgCalUtils.checkInstErrors(this.mDut);
                MxgCalUtils.writeLogfileFooter(this, algoResult);
            } while (doAlgoAgain);


            this.Dut.Frequency_MHz = savedFrequencyHz;   //  set the frequency back to what it was before running the algo.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "Setting front panel frequency back to " + this.Dut.Frequency_MHz + " MHz");

            // Restores every latch in latchList to the value saved before the frequency change.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return algoResult;
        }

        #region   Local (private) Methods
        /// <summary>
        /// Returns -999.0, without touching RF: RF_PULSE_MOD_MUX, when the offset iteration fails.
        /// That value then goes through the normal limit check.
        /// </summary>
        private double measPulseOff()
        {
            double datum = 0.0;

            //  set the attenuators to their nominal values with no pulse modulation or AM applied.
            this.Dut.WriteLatch("RF: ALC_AM_ENABLE", 0.0);          //  disable the AM FET
            this.Dut.WriteLatch("MW: ALC_LVL_DAC", 44500.0);        //  set the leveling DAC high so ALC isn't in control
            this.Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048.0);  //  set to nominal (mid-range)
            this.Dut.WriteLatch("MW: ALC_MOD_OFFSET_DAC", 2048.0);  //  set to nominal (mid-range)
            this.Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1.0);        //  open loop mode.
            this.Dut.WriteLatch("MW: ALC_RF_OFF_L", 1.0);           //  turns off the RF level (I don't know what this actually does).
            this.Dut.WriteLatch("MW: MULT20_ATTEN1", 50.0);         //  should already be done by first test algo.
            this.Dut.WriteLatch("MW: MULT20_ATTEN2", 55.0);         //  should already be done by first test algo.

            SelfTestUtils.detSettled("MW: HIBx10", 0.7, 40, 100);
            //  adjust alc det out to lower level
            if (!this.setAlcDetOut())
                return -999.0;
            // The mux is switched to 0 only for this read and set back to 1 afterwards. The 200 ms
            // sleep comes before the read.
            this.Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0.0);
            MiscUtils.sleep(200);
            datum = this.Dut.ReadAbus("MW: HIBx10", 128, 20.0, 0.0);     //  bit 128 is SMALL_MOD_MUX, 0 = valid
            this.Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1.0);

            return datum;
        }

        /// <summary>
        /// Steps MW: ALC_MOD_OFFSET_DAC between 200 and 4095 in steps of 1 until MW: HIBx10 reads
        /// -0.75 V within 0.01 V, trying at most 35 times. The start value is the current latch,
        /// which measPulseOff has just set to 2048.
        /// </summary>
        private bool setAlcDetOut()
        {
            double dacSetting = (double)this.Dut.ReadLatch("MW: ALC_MOD_OFFSET_DAC");
            DacSetting setting = new DacSetting(this.Dut, "MW: ALC_MOD_OFFSET_DAC", dacSetting, 200.0, 4095.0, 1.0);
            double datumRet = 0.0;
            AbusMeas meas = new AbusMeas(this.Dut, "MW: HIBx10", datumRet, 600, 50, 200);

            datumRet = meas.MakeMeas();
            double goalDatum = -0.75;
            double tol = 0.01;
            double slope = 0.0;
            int maxIterations = 35;
            MinimizeOffsetIteration iterator = new MinimizeOffsetIteration("MinimizeOffset Iteration - MW: ALC_MOD_OFFSET_DAC", setting, meas, dacSetting, datumRet, goalDatum, tol, slope, maxIterations);
            int bestSettingRet = 0;
            int iterationsRet = 0;
            string logMsg = string.Format("Moving MW: ALC_MOD_OFFSET_DAC such that MW: HIBx10 is at {0} volts.", goalDatum);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.InDebugMode, logMsg);

            if (!IterationRoutines.minimizeOffset(iterator, out bestSettingRet, out iterationsRet))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "Iteration failed....\nSetting ALC_MOD_OFFSET_DAC at 4095 and returning -999 as delta Log Detector.");
                this.Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095.0);
                return false;
            }
            return true;
        }
        #endregion  //   Local (private) Methods

        #region   Variable Declarations
        /// <summary>
        /// Every latch that measPulseOff or setAlcDetOut writes must be listed here, or it will not
        /// be restored after the test.
        /// </summary>
        private static string[] latchList = new string[] { "RF: ALC_AM_ENABLE", "RF: ALC_MOD_OFFSET_DAC", "RF: RF_PULSE_MOD_MUX",
                                                            "MW: ALC_LVL_DAC", "MW: ALC_MOD_OFFSET_DAC", "MW: ALC_OPEN_LOOP_H",
                                                            "MW: ALC_RF_OFF_L", "MW: MULT20_ATTEN1", "MW: MULT20_ATTEN2" };
        /// <summary>
        /// Static, so all instances share it. It is sized from latchList when the type is
        /// initialized.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        #endregion  //   Variable Declarations
    }
}
