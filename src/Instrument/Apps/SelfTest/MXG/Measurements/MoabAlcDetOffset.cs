using System;
using System.ComponentModel;
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Self-test 409 measures how far ALC_LOG_DET moves when ALC_DETECTOR_OFFSET_DAC is stepped
    /// from 0 to 4095, and checks that delta against limit 0. The latches in latchList are saved
    /// before the test and recalled before returning, and the DUT frequency is put back to its
    /// starting value.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(409, "ALC Detector Offset Test")]
    internal class MoabAlcDetOffset : MxgSelfTestBase
    {
        #region Public Methods

        /// <summary>
        /// Constructor for the class.
        /// </summary>
        /// <param name="container">Container for this instance</param>
        public MoabAlcDetOffset(IContainer container)
            : base(container)
        {
        }

        public MoabAlcDetOffset()
        {

        }

        /// <summary>
        /// This method implements user's test logic.
        /// </summary>
        /// <param name="passParameters">An array of objects passed to the method.</param>   
        /// <returns>Values from PrimaryOutcome enumeration indicating test result.</returns>
        /// <remarks>Uses the Dut, SCPI, SA, and LinkLoss properties</remarks>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool rerun = false, reread = false;
            bool abortFlag = false;
            int opNum = OperationNumber;
            string mName;
            double measured_modOffset = 0.0;
            int i;
            string temperatureText;

            SelfTestUtils.saveLatches(latchList, latchValues);
            PrimaryOutcome outcome;
            // Restored once the outer loop ends, because each pass forces 1000 MHz.
            double origFreq = Dut.Frequency_MHz;

            // MOAB 2 and later use a slightly different set of DACs.
            // RF: ALC_MOD_DRV_CTL_RANGE must be set=1 for serial numbers 1131 or greater.
            //     Its state is indeterminate for serial numbers less than 1131.
            try
            {
               // Characters 2 to 5 of the RF board serial number are parsed as a number. A string
               // shorter than six characters or a non-numeric part throws, the exception is
               // ignored, and mIsMoabProto keeps its current value (false on a new instance).
               int serialNum = Convert.ToInt32 (MxgUtilities.getBoardSerialNumber (Dut, "RF").Substring (2, 4));
               mIsMoabProto = (serialNum < 1131) ? true : false;
            }
            catch{}

            // Each pass writes its own log header and footer. checkFlagsAndPause can set rerun to
            // repeat the whole pass, while reread repeats only the single measurement.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;

                // Clear the rerun flag.
                // Note:  This must be done after MxgCalUtils.writeLogfileHeader() is used.
                rerun = false;

                Dut.Frequency_MHz = 1000;

                // Init Attenuators, mfc switches and open loop,burst off,alof on,Amptd off,100khz deviation
                SelfTestUtils.initOutput();

                // Get the current High Stability Frequency Ref box temperature
                double hsf_boxTemp = Dut.ReadAbus("RF: ALC_TC", 128, 20, 0) * 100;
                // The ALC_TC reading was scaled by 100 to give degrees C, e.g. 0.42 gives 42 C.
                temperatureText = string.Format("Measured box temperature is {0} C.", hsf_boxTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, temperatureText);

                // detector offset delta
                i = 0;
                // rerun was just cleared, so here this guard skips the measurement only on an
                // abort.
                if (!rerun && !AbortRequested)
                {

                    do
                    {
                        mName = "ALC Detector Offset Delta";
                        measured_modOffset = detOffsetTest();

                        // check to see if detector offset delta is in range
                        if (!compareDatumToLimits(i, measured_modOffset, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modOffset, mName,
                                           out reread, out rerun, out abortFlag);
                    }

                    while (reread == true);
                    // Only the last reading of the reread loop is recorded.
                    addTestResult(i, measured_modOffset, mName);
                }

                // Abort replaces a Fail already set in this pass.
                if (AbortRequested)
                    outcome = PrimaryOutcome.Abort;

                // Check for instrument errors
                MxgCalUtils.checkInstErrors(Dut);

                // close the log COMMAND and lxi report
                MxgCalUtils.writeLogfileFooter(this, outcome);
            }
            while (rerun == true);

            Dut.Frequency_MHz = origFreq;
            SelfTestUtils.recallLatches(latchList, latchValues);
            return (outcome);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Puts the ALC in a fixed open-loop state with the level and mod gain DACs at zero. It
        /// then reads the log detector with the detector offset DAC at 0 and at 4095 and returns
        /// max minus zero, e.g. 1.45 - 0.20 = 1.25. Every latch written here is in latchList, so it
        /// is saved at the start and recalled at the end.
        /// </summary>
        private double detOffsetTest()
        {
            double valueAtZero = 0.0;
            double valueAtMax = 0.0;

            // LevelDAC to zero
            Dut.WriteLatch("RF: ALC_REF_DAC", 0);
            // Mod mult DAC to zero
            Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 0);
            // Mod offset DAC to max
            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095);
            // open the loop
            Dut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
            // ALC off
            Dut.WriteLatch("RF: ALC_RF_OFF_L", 1);
            // BulkR
            Dut.WriteLatch("RF: ALC_BULK_R_DAC", 2048);
            Dut.WriteLatch("RF: BURST_PULSE_MUX", 1);

            // All setup latches are written before the first reading, so the two readings differ
            // only in the detector offset DAC.
            Dut.WriteLatch("RF: ALC_DETECTOR_OFFSET_DAC", 0);
            MiscUtils.sleep(250);
            valueAtZero = Dut.ReadAbus("RF: ALC_LOG_DET", 256, 20, 0);

            string referenceMessageText = string.Format("ALC_DETECTOR_OFFSET_DAC at 0:     Measured ALC_LOG_DET is {0}", valueAtZero);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, referenceMessageText);

            Dut.WriteLatch("RF: ALC_DETECTOR_OFFSET_DAC", 4095);
            MiscUtils.sleep(350);
            valueAtMax = Dut.ReadAbus("RF: ALC_LOG_DET", 256, 20, 0);

            referenceMessageText = string.Format("ALC_DETECTOR_OFFSET_DAC at 4095:  Measured ALC_LOG_DET is {0}", valueAtMax);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, referenceMessageText);

            referenceMessageText = string.Format("Delta is {0}\n", valueAtMax - valueAtZero);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, referenceMessageText);

            return (valueAtMax - valueAtZero);
        }
        #endregion

        #region Private Members

        // Latches used in these tests.  latchList is the table of candidate latches for saving and recalling.
        // latchValues is the table of latch values read at the beginning.  It will be
        // the object that is used to recall the latches at the end.
        static string[] latchList = {
            "RF: ATTEN", "RF: RF_BAND_SEL",
            "RF: ALC_AM_ENABLE", "RF: ALC_BLANK_L", "RF: ALC_MOD_LIN_DAC",
            "RF: ALC_TC_ADJ_DAC", "RF: ALC_MOD_OFFSET_DAC", "RF: ALC_MOD_GAIN_DAC",
            "RF: ALC_HI_DIST_DAC", "RF: ALC_LO_DIST_DAC", "RF: ALC_DIST_ADJ_HI_DAC",
            "RF: ALC_DIST_ADJ_LO_DAC", "RF: ALC_MOD_LIN_DAC", "RF: ALC_BULK_R_DAC",
            "RF: ALC_AM_INPUT_GAIN_DAC", "RF: ALC_REF_DAC", "RF: ALC_DETECTOR_OFFSET_DAC",
            "RF: ALC_DET_BW_SEL", "RF: ALC_INT_GATE_HOLD_L", "RF: ALC_HOLD_MUX",
            "RF: ALC_INT_BW_CTL", "RF: ALC_MOD_DRV_CTL", "RF: ALC_OPEN_LOOP_H",
            "RF: ALC_RF_OFF_L", "RF: RF_PULSE_MOD_MUX", "RF: BURST_PULSE_MUX", "RF: MOD_PATH_LATCH", "RF: ALC_POWER_LIMIT_DAC" };
        /// <summary>
        /// Being static, the saved values are shared by every instance of this class.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
        private bool mIsMoabProto = false;
        #endregion
    }
}
