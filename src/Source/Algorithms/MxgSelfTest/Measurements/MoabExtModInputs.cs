/*
 * Checks the two external modulation inputs by routing a calibration setting onto each channel
 * through RF: MOD_PATH_LATCH and measuring the result both on the ABUS and through the channel's
 * raw calibration data. For each channel UserRun records the offset differential voltage, the
 * common-mode voltage from those same readings, the averaged raw EXTn_CAL_DATA at zero offset, the
 * open-input gain differential voltage, and the gain raw data read with the negated offset reading
 * applied. Sub-results 0–4 belong to channel 1 and 11–15 to channel 2. testCalSignals writes the
 * path latch and returns EXTn_POS minus EXTn_NEG, while readAdc writes EXTn_CAL_OFFSET and
 * averages ten CAL_DATA reads. posVolt, negVolt and calSignalOffset carry values from one step to
 * the next, so the steps depend on their order, and every latch written is in latchList and
 * restored at the end.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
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
    [CalTestAlgorithmAttribute(506,"External Modulation Inputs Test",OperationTypeEnum.NA, OperationRecoverTypeEnum.RepeatOperation)]

    class MoabExtModInputs : MxgSelfTestBase
    {
        /// <summary>
        /// Static, so latchValues is shared by all instances and holds the most recent save.
        /// </summary>
        static string[] latchList = { "RF: EXT1_CAL_SCALE", "RF: EXT1_CAL_OFFSET", "RF: EXT2_CAL_SCALE", "RF: EXT2_CAL_OFFSET", "RF: MOD_PATH_LATCH", "RF: SYNTH_PRESTO_00"};
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Set from the RF board serial; when false, testCalSignals writes the 16-bit complement of
        /// the path latch value.
        /// </summary>
        bool mIsMoabProto = false;

        /// <summary>
        /// Chooses between the single offset setting and a gain setting picked by InputResistance
        /// in testCalSignals.
        /// </summary>
        private enum CalMode
        {
            OFFSET = 0,
            GAIN = 1
        };

        /// <summary>
        /// Only consulted in GAIN mode; UserRun passes OPEN every time, and any unlisted value also
        /// falls to the open-gain setting.
        /// </summary>
        private enum InputResistance
        {
            _50_OHMS = 0,
            _600_OHMS = 1,
            _1_MOHMS = 2,
            OPEN = 3
        };

        public MoabExtModInputs(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public MoabExtModInputs()
            : base()
        {
        }

        /// <summary>
        /// Runs all ten sub-tests, repeating the whole pass while a forced repeat is requested, and
        /// returns Pass, Fail or Abort.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool forceRepeat = false;
            bool abortFlag = false;
            bool condRepeat;

            int operationID = OperationNumber;

            string text; 
            double meas;
            double posVolt = 0.0;
            // posVolt and negVolt carry the ABUS readings from each offset step to the following
            // common-mode step.
            double negVolt = 0.0;

            // Holds the negated, rounded offset ADC average that readAdc applies in the gain ADC
            // step.
            int calSignalOffset = 0;

            // Preserve the state of these latch settings
            SelfTestUtils.saveLatches(latchList, latchValues);

            int boardNum;
            try
            {
                // Characters 2 to 5 of the RF serial are read as a number, and values below 1131
                // mark a prototype; a short or non-numeric serial throws and leaves mIsMoabProto
                // unchanged.
                boardNum = Convert.ToInt32(MxgUtilities.getBoardSerialNumber(Dut, "RF").Substring(2, 4));
                mIsMoabProto = (boardNum < 1131)?true:false;
            } catch { }

            int srNumber;
            PrimaryOutcome retVal;
            do
            {
                // Each pass resets retVal to Pass and clears forceRepeat before measuring.
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                retVal = (PrimaryOutcome)Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
                forceRepeat = false;

                // Both channels get scale 0x7FFF and offset 0 before any calibration data is read;
                // readAdc rewrites the offset in each ADC step.
                Dut.WriteLatch("RF: EXT1_CAL_SCALE", 0x7FFF);
                Dut.WriteLatch("RF: EXT1_CAL_OFFSET", 0x0000);

                Dut.WriteLatch("RF: EXT2_CAL_SCALE", 0x7FFF);
                Dut.WriteLatch("RF: EXT2_CAL_OFFSET", 0x0000);


                // 13878 is 0x3636, the same base pattern testCalSignals builds its latch values
                // from.
                Dut.WriteLatch("RF: MOD_PATH_LATCH", 13878); // Offset for both channels is open
 
                // The mask 0xFFE7 clears bits 3 and 4 of SYNTH_PRESTO_00 and keeps the rest; the
                // saved value comes back through recallLatches.
                int ref_presto = (int)Dut.ReadLatch("RF: SYNTH_PRESTO_00");
                Dut.WriteLatch("RF: SYNTH_PRESTO_00", ref_presto & 0xFFE7); // Disable preamp and presto

                srNumber = 0;

                #region EXT 1

                // Every step has this guard, so once checkFlagsAndPause sets forceRepeat the
                // remaining steps of the pass are skipped and the whole pass starts over.
                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ext 1 Offset Cal Signal";
                        // Also fills posVolt and negVolt for the next step; the calSignalOffset
                        // set here is replaced by the ADC step before it is ever read.
                        meas = testCalSignals(1, CalMode.OFFSET, InputResistance.OPEN, out posVolt, out negVolt);
                        calSignalOffset = - (int)Math.Round(meas);
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    // Only the last reading of the condRepeat loop is recorded.
                    addTestResult(srNumber, meas, text);

                }

                srNumber = 1;
                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ext 1 Offset Cal Signal CM";
                        // Mean of the step 0 ABUS readings, e.g. 0.52 V and 0.48 V give 0.50 V;
                        // nothing is measured again, so a condRepeat retry gives the same value.
                        meas = (posVolt + negVolt) / 2;
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);

                }

                srNumber = 2;

                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ext 1 Offset Cal Signal ADC";
                        // Raw average with zero offset; its negation, rounded, is the offset for
                        // the gain ADC step, so an average of 12.4 gives calSignalOffset -12.
                        meas = readAdc(1, 0);
                        calSignalOffset = -(int)Math.Round(meas);
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);
                }

                srNumber = 3;
                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ext 1 Gain Cal Open";
                         // Gain mode overwrites posVolt and negVolt with the gain readings.
                         meas = testCalSignals(1, CalMode.GAIN, InputResistance.OPEN, out posVolt, out negVolt);
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);

                }

                srNumber = 4;
                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ext 1 Gain Cal Open ADC";
                        // Writes calSignalOffset from step 2 to EXT1_CAL_OFFSET and then averages
                        // CAL_DATA.
                        meas = readAdc(1, calSignalOffset);
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);

                }
                #endregion

                // Channel 2 repeats the channel 1 sequence as sub-results 11 to 15, reusing the
                // same carry-over variables.
                srNumber = 11;
                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ext 2 Offset Cal Signal";
                        meas = testCalSignals(2, CalMode.OFFSET, InputResistance.OPEN, out posVolt, out negVolt);
                        calSignalOffset = -(int)Math.Round(meas);
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);

                }

                srNumber = 12;
                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ext 2 Offset Cal Signal CM";
                        meas = (posVolt + negVolt) / 2;
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);

                }


                srNumber = 13;
                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ext 2 Offset Cal Signal ADC";
                        meas = readAdc(2, 0);
                        calSignalOffset = -(int)Math.Round(meas);
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);
                }

                srNumber = 14;
                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ext 2 Gain Cal Open";
                        meas = testCalSignals(2, CalMode.GAIN, InputResistance.OPEN, out posVolt, out negVolt);
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);

                }

                srNumber = 15;
                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ext 2 Gain Cal Open ADC";
                        meas = readAdc(2, calSignalOffset);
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

            // Recall the state of the latch settings
            SelfTestUtils.recallLatches(latchList, latchValues);


            return retVal;
        }

        /// <summary>
        /// Writes the path latch, waits 250 ms, reads EXTn_POS and EXTn_NEG from the ABUS and
        /// returns POS minus NEG; both raw readings also go back through the out parameters.
        /// </summary>
        private double testCalSignals(int channel, CalMode calMode, InputResistance impedance, out double posAbus, out double negAbus)
        {
            // Both bytes start as 0x36; only the byte belonging to the channel under test is
            // replaced.
            int latchAll = 0x3636; // Offset for both channels is open

            int calSetting = 0x1e;
            int latchMask = 0xFF00;
            string calText = "";
            // Settings are defined for channel 1 in the low byte: offset uses 0x1C, and gain uses
            // 0x26, 0x25, 0x24 or 0x2C depending on input resistance.
            if (calMode == CalMode.GAIN)
            {
                switch (impedance)
                {
                    case InputResistance._50_OHMS:
                        calText = "50 ohm gain";
                        calSetting = 0x26;
                        break;

                    case InputResistance._600_OHMS:
                        calText = "600 ohm gain";
                        calSetting = 0x25;
                        break;

                    case InputResistance._1_MOHMS:
                        calText = "1 Mohm gain";
                        calSetting = 0x24;
                        break;

                    case InputResistance.OPEN:
                    default:
                        calText = "open gain";
                        calSetting = 0x2C;
                        break;
                }
            }
            else
            {
                calText = "offset";
                calSetting = 0x1C;
            }

            // For channel 2 the setting moves to the high byte and the mask becomes 0x00FF, so
            // channel 1's byte keeps 0x36.
            if (channel == 2)
            {
                calSetting <<= 8;
                latchMask >>= 8;
            }

            // Examples: channel 1 offset gives (0x3636 & 0xFF00) | 0x1C = 0x361C, and channel 2
            // open gain gives (0x3636 & 0x00FF) | 0x2C00 = 0x2C36.
            int latchVal = (latchAll & latchMask) | calSetting;

            // On non-prototype boards every bit is inverted within 16 bits, so 0x361C is written
            // as 0xC9E3.
            if (!mIsMoabProto) 
                latchVal = ((~latchVal) & 0xFFFF);

            Dut.WriteLatch("RF: MOD_PATH_LATCH", latchVal );
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, String.Format("Testing {0} on channel {1}.  Setting 'RF: MOD_PATH_LATCH' to 0x{2:X4}", calText, channel, latchVal));

            MiscUtils.sleep(250);
            // ABUS signal names are built from the channel number, e.g. "RF: EXT2_POS".
            posAbus = Dut.ReadAbus("RF: EXT" + channel +  "_POS", 256, 20, 0);
            negAbus = Dut.ReadAbus("RF: EXT" + channel + "_NEG", 256, 20, 0);

            double Vdiff = posAbus - negAbus;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, String.Format("   EXT{0}_POS = {1} V.\n   EXT{0}_NEG = {2} V.\n   Vdiff = {3} V.", channel, posAbus, negAbus, Vdiff));
           
            return Vdiff;
        }

        /// <summary>
        /// Applies offset to EXTn_CAL_OFFSET, then reads EXTn_CAL_DATA ten times about 1 ms apart
        /// and returns the signed mean.
        /// </summary>
        private double readAdc(int channel, int offset)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, String.Format("Reading the EXT{0}_CAL_DATA...", channel));
            
            // Negative offsets are written as 16-bit two's complement: -12 becomes 65524 (0xFFF4).
            if (offset < 0) offset += 0x10000;
            Dut.WriteLatch("RF: EXT" + channel + "_CAL_OFFSET", offset);

            double cumSum = 0;
            for (int i = 0; i < 10; i++)
            {
                MiscUtils.sleep(1);

                int measVal = (int) Dut.ReadLatch("RF: EXT" + channel + "_CAL_DATA");
                // CAL_DATA is treated as a signed 16-bit value: 0xFFFE becomes -2, while 0x7FFF
                // stays 32767.
                if (measVal >= 0x8000) 
                    measVal -= 0x10000;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, String.Format("   {0}:  {1}", i, measVal));
                cumSum += measVal;
            }

            // Always divides by 10, matching the fixed number of reads.
            double meas = cumSum / 10;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, "Average raw data is " + meas);
            return meas;
        }
    }
}
