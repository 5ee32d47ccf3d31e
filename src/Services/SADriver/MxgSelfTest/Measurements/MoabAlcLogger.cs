/*
 * Runs an ALC logger self-test at 1000 MHz and records four results against limits. UserRun saves
 * the frequency and the latches in latchList, then picks gain DAC settings from the RF board
 * serial number. On each pass it writes the ALC latches, then takes three readings: a high, a mid
 * and a low gain DAC setting. Each one is a base alcLoggerTest reading plus its difference from a
 * second reading at a nearby argument. The fourth result is the high base minus the low base.
 * setModLatches writes the DACs and waits in detSettled for the detector before any reading, and
 * frequency and latches are restored after the pass loop ends.
 */
using System;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.DataElements;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Moab ALC Logger Test.
    /// </summary>
    [CalTestAlgorithm(408, "ALC Logger Test", OperationTypeEnum.Manual)]
    [DesignerCategory("Code")]
    partial class MoabAlcLogger : MxgSelfTestBase
    {
        #region Moab Member Variables
        /// <summary>
        /// Set from the RF board serial number in UserRun; when true, lower gain DAC settings are
        /// used. It is an instance field that UserRun does not reset, so if the serial read throws
        /// it keeps its prior value.
        /// </summary>
        private bool mIsMoabProto = false;
        #endregion

        public MoabAlcLogger(IContainer container)
            : base(container)
        {
        }

        public MoabAlcLogger()
        {
        }

        /// <summary>
        /// Each latch that UserRun and setModLatches write is in this list, so recallLatches can
        /// bring back the state that saveLatches captured.
        /// </summary>
        private static string[] latchList = 
			{
				"RF: ATTEN",					"RF: RF_BAND_SEL",				"RF: ALC_AM_ENABLE",				
				"RF: ALC_BLANK_L",				"RF: ALC_MOD_LIN_DAC",			"RF: ALC_TC_ADJ_DAC",			
				"RF: ALC_MOD_OFFSET_DAC",		"RF: ALC_MOD_GAIN_DAC",			"RF: ALC_HI_DIST_DAC",
				"RF: ALC_LO_DIST_DAC",			"RF: ALC_DIST_ADJ_HI_DAC",		"RF: ALC_DIST_ADJ_LO_DAC",
				"RF: ALC_MOD_LIN_DAC",			"RF: ALC_BULK_R_DAC",			"RF: ALC_AM_INPUT_GAIN_DAC",	
				"RF: ALC_REF_DAC",				"RF: ALC_DETECTOR_OFFSET_DAC",	"RF: ALC_DET_BW_SEL",
				"RF: ALC_INT_GATE_HOLD_L",		"RF: ALC_HOLD_MUX",				"RF: ALC_INT_BW_CTL",			
				"RF: ALC_MOD_DRV_CTL",			"RF: ALC_OPEN_LOOP_H",			"RF: ALC_RF_OFF_L",
				"RF: RF_PULSE_MOD_MUX",			"RF: BURST_PULSE_MUX",			"RF: MOD_PATH_LATCH",
                "RF: ALC_POWER_LIMIT_DAC"
            };

        /// <summary>
        /// Static and sized to latchList, one slot per entry in the same order. saveLatches fills
        /// it and recallLatches reads it back, and all instances share it.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        /// <summary>
        /// Run method for the MOAB ALC Log Test
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initializing the SelfTestUtils object
            initSelfTestUtils();

            bool runAgain = false;
            bool doTest = false;
            bool abortFlag = false;
            int opNumber = OperationNumber;
            string dataElementName;
            double measVal = 0;
            int datIndex = 0;
            string message;
            double maxMeasVal = 0;
            double midMeasVal = 0;
            double minMeasVal = 0;
            // Only the gain DAC setting differs between the high, mid and low steps. The reference
            // and offset DAC settings are the same for all three.
            int STDC_MOD_REF_DAC_MAX = 32768;
            int STDC_MOD_REF_DAC_MID = 32768;
            int STDC_MOD_REF_DAC_MIN = 32768;
            int MOAB_MOD_GAIN_DAC_MAX = 1750;
            int MOAB_MOD_GAIN_DAC_MID = 1500;
            int MOAB_MOD_GAIN_DAC_MIN = 1350;
            int STDC_MOD_OFFSET_DAC_MAX = 2048;
            int STDC_MOD_OFFSET_DAC_MID = 2048;
            int STDC_MOD_OFFSET_DAC_MIN = 2048;
            
            SelfTestUtils.saveLatches(latchList, latchValues);

            PrimaryOutcome passed;

            // Kept so it can be restored after the last pass, since each pass sets 1000 MHz.
            double savedFrequency = Dut.Frequency_MHz;

            // Late determination of instrument's identity until resources are locked in base.InitTestSteps in Stimulus Response
            int NrfSN = 0;
            try
            {
                // Characters 2 to 5 of the RF board serial number are parsed as an integer. If
                // they read 1025, then 1025 < 1131 and the lower gain settings below are used. Any
                // exception from the read, a short string or non-digits is swallowed.
                NrfSN = Convert.ToInt32(MxgUtilities.getBoardSerialNumber(Dut, "RF").Substring(2, 4));
                mIsMoabProto = (NrfSN < 1131) ? true : false;
            }
            // If BoardSerialNumber reading accidentally gives a BoardSerialNumberException, do nothing
            catch
            {
            }

            if (mIsMoabProto)
            {
                // Lower MOD GAIN DAC limits for proto
                MOAB_MOD_GAIN_DAC_MAX = 900;
                MOAB_MOD_GAIN_DAC_MID = 800;
                MOAB_MOD_GAIN_DAC_MIN = 750;
            }

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                passed = PrimaryOutcome.Pass;
                runAgain = false;

                Dut.Frequency_MHz = 1000;

                // initOutput runs first, then these three writes. All three latches are in
                // latchList, so their prior values return through recallLatches.
                SelfTestUtils.initOutput();
                Dut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
                Dut.WriteLatch("RF: ALC_RF_OFF_L", 1);
                Dut.WriteLatch("RF: BURST_PULSE_MUX", 1);

                // The reading is scaled by 100 and only logged; it is not compared to any limit.
                double tc_temp = Dut.ReadAbus("RF: ALC_TC", 128, 20, 0) *100;
                string tempMessage = string.Format("Measured box temperature is {0} C.", tc_temp);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, tempMessage);


                // Seven steps: one increment inside each of the three measurement loops plus one
                // after each of the four steps. Each repeat of a measurement loop adds another
                // increment beyond that total.
                SetProgressBarTotalSteps(7);
                datIndex = 0;
                // High Base
                if (!runAgain && !AbortRequested)
                {
                    do
                    {
                        // Sets the Data Element Name
                        dataElementName = "ALC Logger High Delta";

                        setModLatches(STDC_MOD_REF_DAC_MAX, MOAB_MOD_GAIN_DAC_MAX, STDC_MOD_OFFSET_DAC_MAX);
                        // The base reading at -0.5 is kept in maxMeasVal for the High-Low step.
                        // The delta is the reading at -0.55 minus it, times 1000, so readings of
                        // 1.200 and 1.215 give 15.
                        maxMeasVal = alcLoggerTest(-0.5);
                        base.IncrementProgress();

                        measVal = (alcLoggerTest(-0.55) - maxMeasVal) * 1000;

                        // Compare the Datum to the Limits
                        if (!compareDatumToLimits(datIndex, measVal, dataElementName))
                            passed = PrimaryOutcome.Fail;

                        // Check the flags and if necessary pause
                        checkFlagsAndPause(datIndex, measVal, dataElementName, out doTest, out runAgain, out abortFlag);

                    } while (doTest);

                    // Add A Test Result
                    addTestResult(datIndex, measVal, dataElementName);
                }

                base.IncrementProgress();

                datIndex = 1;
                // Mid Base
                if (!runAgain && !AbortRequested)
                {
                    do
                    {
                        // Sets the Data Element Name
                        dataElementName = "ALC Logger Mid Delta";

                        setModLatches(STDC_MOD_REF_DAC_MID, MOAB_MOD_GAIN_DAC_MID, STDC_MOD_OFFSET_DAC_MID);
                        // Same scheme at -0.1 and -0.11; midMeasVal is used only for this delta.
                        midMeasVal = alcLoggerTest(-0.1);
                        base.IncrementProgress();

                        measVal = (alcLoggerTest(-0.11) - midMeasVal) * 1000;

                        // Compare the Datum to the Limits
                        if (!compareDatumToLimits(datIndex, measVal, dataElementName))
                            passed = PrimaryOutcome.Fail;

                        // Check the flags and if necessary pause
                        checkFlagsAndPause(datIndex, measVal, dataElementName, out doTest, out runAgain, out abortFlag);

                    } while (doTest);

                    // Add A Test Result
                    addTestResult(datIndex, measVal, dataElementName);
                }

                base.IncrementProgress();

                datIndex = 2;
                // Low Base
                if (!runAgain && !AbortRequested)
                {
                    do
                    {
                        // Sets the Data Element Name
                        dataElementName = "ALC Logger Low Delta";

                        setModLatches(STDC_MOD_REF_DAC_MIN, MOAB_MOD_GAIN_DAC_MIN, STDC_MOD_OFFSET_DAC_MIN);
                        // minMeasVal, the base reading at -0.02, also feeds the High-Low step.
                        minMeasVal = alcLoggerTest(-0.02);
                        base.IncrementProgress();

                        measVal = (alcLoggerTest(-0.03) - minMeasVal) * 1000;

                        // Compare the Datum to the Limits
                        if (!compareDatumToLimits(datIndex, measVal, dataElementName))
                            passed = PrimaryOutcome.Fail;

                        // Check the flags and if necessary pause
                        checkFlagsAndPause(datIndex, measVal, dataElementName, out doTest, out runAgain, out abortFlag);

                    } while (doTest);

                    // Add A Test Result
                    addTestResult(datIndex, measVal, dataElementName);
                }

                base.IncrementProgress();

                datIndex = 3;
                // High-Low Delta
                if (!runAgain && !AbortRequested)
                {
                    do
                    {
                        // Sets the Data Element Name
                        dataElementName = "ALC Logger High-Low Delta";

                        // Uses maxMeasVal and minMeasVal from the latest repeats of steps 0 and 2.
                        // Unlike the three deltas, it is not multiplied by 1000.
                        measVal = maxMeasVal - minMeasVal;

                        // Compare the Datum to the Limits
                        if (!compareDatumToLimits(datIndex, measVal, dataElementName))
                            passed = PrimaryOutcome.Fail;

                        // Check the flags and if necessary pause
                        checkFlagsAndPause(datIndex, measVal, dataElementName, out doTest, out runAgain, out abortFlag);

                    } while (doTest);

                    // Add A Test Result
                    addTestResult(datIndex, measVal, dataElementName);
                }

                base.IncrementProgress();

                if (AbortRequested)
                    passed = PrimaryOutcome.Aborted;

                // Check for Errors
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, passed);

            } while (runAgain);
            // Frequency and latches are restored once, after the final pass, not between passes.
            Dut.Frequency_MHz = savedFrequency;

            SelfTestUtils.recallLatches(latchList, latchValues);

            return passed;
        }

        /// <summary>
        /// Sets CalTest Latches 
        /// </summary>
        /// <param name="refDac"></param>
        /// <param name="gainDac"></param>
        /// <param name="offsetDac"></param>
        private void setModLatches(int refDac, int gainDac, int offsetDac)
        {
            // Writes the reference, gain and offset DACs, then blocks in detSettled until the ALC
            // detector reading stops changing, so the alcLoggerTest calls that follow see a
            // settled detector.
            Dut.WriteLatch("RF: ALC_REF_DAC", refDac);
            Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", gainDac);
            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", offsetDac);
            detSettled();
        }

        /// <summary>
        /// Determines and notifies user if ALC detector has not settled  
        /// </summary>
        private void detSettled()
        {
            // A first reading of 0 makes the ratio infinite or NaN, which never passes the ±0.6
            // check, so in that case only the counter ends the loop.
            double preSettleDetVal = 0;
            int detCounter = 0;
            bool detStatus = true;

            // Each attempt reads the detector, waits, reads again and turns the change into a
            // percent of the first reading. For example, 2.000 then 2.010 gives 0.5, which is
            // inside ±0.6, so the loop ends.
            do
            {
                // Read ALC Detector Voltage
                preSettleDetVal = Dut.ReadAbus("RF: ALC_DET", 256, 20, 0);

                MiscUtils.sleep(100);

                //Compare the readding after a delay and calculate percent diffrence
                preSettleDetVal = (Dut.ReadAbus("RF: ALC_DET", 256, 20, 0) - preSettleDetVal) / preSettleDetVal * 100;

                string message = string.Format("ALC detector settled within {0} % after 100ms.", preSettleDetVal);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);

                // detCounter > 30 first holds on the 31st attempt, so at most 31 attempts run,
                // each with a 100 sleep.
                detCounter++;
                //Retry until detector settled or 3 seconds passed
                if (((preSettleDetVal < .6) && (preSettleDetVal > -.6)) || detCounter > 30)
                    detStatus = false;
            } while (detStatus);

            // A further wait runs after the loop, whether it ended by settling or by the counter.
            MiscUtils.sleep(50);

        }
    }
}
