/*
 * Measures how far the ALC log detector voltage moves when ALC_BULK_R_DAC is swept from 0 to 4095
 * with the ALC loop held open. UserRun saves every latch in latchList and the current frequency,
 * decides from the RF board serial number whether the board is a prototype, sets 1000 MHz and
 * calls bulkRTest once per pass. bulkRTest forces a fixed ALC state and waits in detSettled for
 * ALC_DET to stop drifting. It then iterates ALC_MOD_OFFSET_DAC until ALC_DET sits at -1.0 V and
 * takes the two log detector readings. Every latch bulkRTest writes is in latchList, so the final
 * recallLatches undoes all of them.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgSelfTest.Measurements;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(410,"ALC Bulk R Test",OperationTypeEnum.NA, OperationRecoverTypeEnum.RepeatOperation)]

    class MoabAlcBulkR : MxgSelfTestBase
    {
        /// <summary>
        /// Latches saved before the run and restored after it; being static, these arrays are
        /// shared by every instance of the class and hold whatever the most recent save stored.
        /// </summary>
        static string[] latchList = { "RF: ATTEN", "RF: RF_BAND_SEL", "RF: ALC_AM_ENABLE", "RF: ALC_BLANK_L", "RF: ALC_MOD_LIN_DAC", "RF: ALC_TC_ADJ_DAC", 
             "RF: ALC_MOD_OFFSET_DAC", "RF: ALC_MOD_GAIN_DAC",
             "RF: ALC_HI_DIST_DAC", "RF: ALC_LO_DIST_DAC", "RF: ALC_DIST_ADJ_HI_DAC", "RF: ALC_DIST_ADJ_LO_DAC", 
             "RF: ALC_MOD_LIN_DAC", "RF: ALC_BULK_R_DAC", "RF: ALC_AM_INPUT_GAIN_DAC", "RF: ALC_REF_DAC", "RF: ALC_DETECTOR_OFFSET_DAC",
             "RF: ALC_DET_BW_SEL", "RF: ALC_INT_GATE_HOLD_L", "RF: ALC_HOLD_MUX", "RF: ALC_INT_BW_CTL", "RF: ALC_MOD_DRV_CTL", 
             "RF: ALC_OPEN_LOOP_H", "RF: ALC_RF_OFF_L", "RF: RF_PULSE_MOD_MUX", "RF: BURST_PULSE_MUX", "RF: MOD_PATH_LATCH", "RF: ALC_POWER_LIMIT_DAC"};
        /// <summary>
        /// Sized from latchList so there is one slot per listed latch.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Set in UserRun from the RF board serial number and used by bulkRTest to pick the
        /// ALC_MOD_GAIN_DAC value; stays false when the serial cannot be parsed.
        /// </summary>
        bool mIsMoabProto = false;

        public MoabAlcBulkR(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public MoabAlcBulkR()
            : base()
        {
        }

        /// <summary>
        /// Runs the full test pass, repeating the whole pass while checkFlagsAndPause asks for a
        /// forced repeat, and returns Pass, Fail or Abort.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool forceRepeat = false;
            bool abortFlag = false;
            bool condRepeat;


            int operationID = OperationNumber;

            string text; 
            double meas = 0;

            // Preserve the state of these latch settings
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Preserve Current Frequency because we don't want to change it.
            double preFreq = Dut.Frequency_MHz;

            try
            {
                // Characters 2 to 5 of the RF serial are read as a number, and values below 1131
                // mark a prototype; for example 1042 gives true and 1200 gives false. A short or
                // non-numeric serial throws, and the empty catch leaves mIsMoabProto unchanged.
                int boardNum = Convert.ToInt32(MxgUtilities.getBoardSerialNumber(Dut, "RF").Substring(2, 4));
                mIsMoabProto = (boardNum < 1131)?true:false;
            } catch { }

            int srNumber;
            PrimaryOutcome retVal;
            // Each pass rewrites the log header and resets retVal and forceRepeat, so a forced
            // repeat starts again from Pass.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                retVal = (PrimaryOutcome)Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
                forceRepeat = false;

                // The test runs at a fixed 1000 MHz; frequency is not a latch, so preFreq is put
                // back separately after the loop.
                Dut.Frequency_MHz = 1000;
                SelfTestUtils.initOutput();

                srNumber = 0;

                // forceRepeat was just cleared, so in practice only an abort request skips the
                // measurement.
                if (!forceRepeat && !base.AbortRequested)
                {

                    // Repeats while checkFlagsAndPause reports condRepeat; only the final reading
                    // reaches addTestResult, and a Fail set by an earlier try is not cleared by a
                    // later in-limit retry.
                    do
                    {
                        text = "ALC Bulk R Delta";
                        // A failed offset iteration makes bulkRTest return -999, which is then
                        // checked against the limits like any other reading.
                        meas = bulkRTest();
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);

                }


                // Abort overrides both Pass and Fail.
                if (this.AbortRequested) retVal = PrimaryOutcome.Abort;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, retVal);

            } while (forceRepeat);

            //Back to the old frequency
            Dut.Frequency_MHz = preFreq;


            // Recall the state of the latch settings
            SelfTestUtils.recallLatches(latchList, latchValues);


            return retVal;
        }

        /// <summary>
        /// Algorithm that calculates the change in log detector voltage when varying BULK_R_DAC
        /// </summary>
        /// <returns></returns>
        private double bulkRTest()
        {
            // It's okay if we redundantly write other latches that other tests already calibrated the value of.

            double logval1 = 0, logval2 = 0;

            // Puts the ALC into a fixed open-loop state before measuring; prototype boards get
            // ALC_MOD_GAIN_DAC 1200 and all others 2048.
            Dut.WriteLatch("RF: ALC_REF_DAC", 0x8000);
            if (mIsMoabProto)
                Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 1200); // NOMINAL for PROTO
            else
                Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 2048);
            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 0x800);
            Dut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
            Dut.WriteLatch("RF: ALC_RF_OFF_L", 1);
            Dut.WriteLatch("RF: BURST_PULSE_MUX", 1);
            Dut.WriteLatch("RF: ALC_DETECTOR_OFFSET_DAC", 2048);  //ALC_DETECTOR_OFFSET_DAC = TracOffset. Set to 0x800 in ScalInit.bat
            
            // Wait until the detector has settled
            detSettled();


            // bulkR holds the current ALC_MOD_OFFSET_DAC reading (the 0x800 just written), not
            // ALC_BULK_R_DAC; it is the iteration's start value, bounded to 0..4095 in steps of 1.
            double bulkR = Dut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            DacSetting dac = new DacSetting(Dut, "RF: ALC_MOD_OFFSET_DAC", bulkR, 0, 4095, 1);

            double meas1 = 0;
            AbusMeas measurement = new AbusMeas(Dut, "RF: ALC_DET", meas1, 400, 20, 1024);

            // ALC_DET reading at the starting DAC value, handed to the iteration as its first
            // measurement.
            meas1 = measurement.MakeMeas();

            double measTarget = -1.0;                 // target measurement value
            double tolerance = 0.001;                 // accepted error in measurement
            double initEstimate = 0;                  // initial estimate of up slope, (use 0.0 if no estimate available)
            int maxNumIterations = 35;                // max number of iterations before giving up
            // Moves ALC_MOD_OFFSET_DAC until ALC_DET is within 0.001 V of -1.0 V, giving up after
            // 35 iterations.
            MinimizeOffsetIteration iteration = new MinimizeOffsetIteration("MinimizeOffset Iteraton - RF: ALC_MOD_OFFSET_DAC",
             dac, measurement, bulkR, meas1, measTarget,
                tolerance, initEstimate, maxNumIterations);

            int numIterationsTaken = 0;
            int exitState = 0;

            string text = String.Format("Moving ALC_MOD_OFFSET_DAC such that ALC_DET is at {0} V.", measTarget);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, text);

            // numIterationsTaken and exitState are filled in by minimizeOffset but not used here;
            // only success decides the path.
            bool success = IterationRoutines.minimizeOffset(iteration, out numIterationsTaken, out exitState);
            // On failure the offset DAC is driven to 4095 and -999 is returned as the result, so
            // the bulk R sweep is skipped.
            if (!success)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, "Iteration failed....\nSetting ALC_MOD_OFFSET_DAC at 4095 and returning -999 as delta Log Detector.");
                Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095);
                return -999;
            }

            // With the offset set, ALC_BULK_R_DAC is stepped to each end of its range, waiting 250
            // ms before each log detector read; for example 0.40 V at 0 and 0.65 V at 4095 give a
            // delta of 0.25.
            Dut.WriteLatch("RF: ALC_BULK_R_DAC", 0);
            MiscUtils.sleep(250);
            logval1 = Dut.ReadAbus("RF: ALC_LOG_DET", 256, 20, 0);
            text = String.Format("ALC_BULK_R_DAC at 0:     Measured ALC_LOG_DET is {0}", logval1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, text);

            Dut.WriteLatch("RF: ALC_BULK_R_DAC", 4095);
            MiscUtils.sleep(250);
            logval2 = Dut.ReadAbus("RF: ALC_LOG_DET", 256, 20, 0);
            text = String.Format("ALC_BULK_R_DAC at 4095:  Measured ALC_LOG_DET is {0}", logval2);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, text);

            text = String.Format("Delta is {0}\n", logval2 - logval1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, text);

            // ALC_BULK_R_DAC is left at 4095 here; recallLatches in UserRun puts it back.
            return logval2 - logval1;
        }

        /// <summary>
        /// Polls ALC_DET until two reads 100 ms apart differ by less than 1 % of the first, or 31
        /// passes have run, then waits a further 50 ms.
        /// </summary>
        private void detSettled()
        {
            double prev_det, delta;
            prev_det = 0;
            int count = 0;
            bool check = true;
            do
            {
                prev_det = Dut.ReadAbus("RF: ALC_DET", 256, 20, 0);
                MiscUtils.sleep(100);
                // Percent change against the first read, either sign: 0.500 V then 0.503 V gives
                // 0.6 % and ends the loop. A first read of exactly 0 gives an infinite or NaN
                // delta that never passes the test, so only the count can end the loop.
                delta = ((Dut.ReadAbus("RF: ALC_DET", 256, 20, 0) - prev_det) / prev_det) * 100;
                string text = String.Format("ALC detector settled within {0} % after 100ms.", delta);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, text);
                count = count + 1;
                if ((delta < 1 && delta > -1) || count > 30)
                {
                    check = false;
                }

            } while (check);
            MiscUtils.sleep(50);
        }
    }
}
