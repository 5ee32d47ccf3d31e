using System;
using System.Windows.Forms;
using System.Globalization;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;

using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.MxgSelfTest.Utilities
{
    /// <summary>
    /// This static class contains general utilies unique to the Self Test module
    /// </summary>
    static class SelfTestUtils
    {
        /// <summary>
        /// Every method goes through this one static instance, so Dut must be set before any call.
        /// There is no getter, and every caller in the process shares the same value.
        /// </summary>
        private static IMxgAdjustment sDut;
        public static IMxgAdjustment Dut
        {
            set { sDut = value; }
        }

        /// <summary>
        /// Store a list of latches
        /// </summary>
        /// <param name="latchList">Latches to store</param>
        /// <param name="latchValues">Stored latch values</param>
        public static void saveLatches(string[] latchList, UInt32[] latchValues)
        {
            // latchValues must be at least as long as latchList, and entry i holds the value of
            // latch i.
            for (int i = 0; i < latchList.Length; i++)
            {
                latchValues[i] = Convert.ToUInt32(((ISourceAdjustment)sDut).ReadLatch(latchList[i]));
            }
        }

        /// <summary>
        /// Store a list of Hermes latches
        /// </summary>
        /// <param name="latchList">Latches to store</param>
        /// <param name="latchValues">Stored latch values</param>
        public static void saveHermesLatches(string[] latchList, UInt32[] latchValues)
        {
            for (int i = 0; i < latchList.Length; i++)
            {
                latchValues[i] = Convert.ToUInt32(sDut.ReadHermesLatch(latchList[i]));
            }
        }

        /// <summary>
        /// Recall a list of latches
        /// </summary>
        /// <param name="latchList">Latches to recall</param>
        /// <param name="latchValues">Stored latch values</param>
        public static void recallLatches(string[] latchList, UInt32[] latchValues)
        {
            // Latches are written back in the reverse of the order they were saved, so the first
            // one in the list is written last. An empty list writes nothing.
            for (int i = latchList.Length - 1; i >= 0; i--)
            {
                ((ISourceAdjustment)sDut).WriteLatch(latchList[i], (double)latchValues[i]);
            }
        }

        /// <summary>
        /// Recall a list of Hermes latches
        /// </summary>
        /// <param name="latchList">Latches to recall</param>
        /// <param name="latchValues">Stored latch values</param>
        public static void recallHermesLatches(string[] latchList, UInt32[] latchValues)
        {
            for (int i = latchList.Length - 1; i >= 0; i--)
            {
                sDut.WriteHermesLatch(latchList[i], (double)latchValues[i]);
            }
        }

        /// <summary>
        /// Make sure a latch will hold a specified pattern.
        /// </summary>
        /// <param name="latchName">Name of latch to test</param>
        /// <param name="pattern">Pattern to use</param>
        /// <returns>true if test passes, false otherwise</returns>
        public static bool testLatch(string latchName, UInt32 pattern, int numBits)
        {
            UInt32 readVal;
            string msg;
            string msgfmt = "";
            // The hex width is numBits rounded up to whole nibbles: 12 bits gives 3 digits and 14
            // bits gives 4. The compare below uses the full 32-bit values; numBits only shapes the
            // log text.
            int numHexDigits = (int)System.Math.Ceiling((double)numBits / 4.0);

            ((ISourceAdjustment)sDut).WriteLatch(latchName, (double)pattern);
            // There is a 50 ms wait between the write and the readback.
            MiscUtils.sleep(50);
            readVal = Convert.ToUInt32(((ISourceAdjustment)sDut).ReadLatch(latchName));
            msgfmt = "   Wrote {0:X" + numHexDigits.ToString()
                        + "} to \"{1}\" --- Readback {2:X" + numHexDigits.ToString() + "}";
            msg = String.Format(msgfmt, pattern, latchName, readVal);
            if (pattern != readVal)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg + "   FAIL");
                return false;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg);
                return true;
            }
        }

        /// <summary>
        /// Make sure a Hermes latch will hold a specified pattern.
        /// </summary>
        /// <param name="latchName">Name of latch to test</param>
        /// <param name="pattern">Pattern to use</param>
        /// <returns>true if test passes, false otherwise</returns>
        public static bool testHermesLatch(string latchName, UInt32 pattern, int numBits)
        {
            UInt32 readVal;
            string msg;
            string msgfmt = "";
            int numHexDigits = (int)System.Math.Ceiling((double)numBits / 4.0);

            // This is the same check as testLatch, done through the Hermes latch interface.
            sDut.WriteHermesLatch(latchName, (double)pattern);
            MiscUtils.sleep(50);
            readVal = Convert.ToUInt32(sDut.ReadHermesLatch(latchName));
            msgfmt = "   Wrote {0:X" + numHexDigits.ToString()
                + "} to \"{1}\" --- Readback {2:X" + numHexDigits.ToString() + "}";
            msg = String.Format(msgfmt, pattern, latchName, readVal);
            if (pattern != readVal)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg + "   FAIL");
                return false;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg);
                return true;
            }
        }

        /// <summary>
        /// Read the current diagnostics reference N factor value from the Source
        /// </summary>
        public static double getRefNf()
        {
            sDut.WriteDevice(":DIAG:REF:NF?");
            // The invariant culture makes the reply parse with '.' as the decimal point whatever
            // the host's locale.
            return Convert.ToDouble(sDut.ReadDevice(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Write the specified diagnostics reference N factor value to the Source
        /// </summary>
        public static void setRefNf(double nf)
        {
            // The value is formatted with the invariant culture so the command always uses '.' as
            // the decimal point.
            sDut.WriteDevice(":DIAG:REF:NF " + nf.ToString(CultureInfo.InvariantCulture));        // REF_PLL_GAIN_BW is set based on N factor
        }

        /// <summary>
        /// Initialize the reference to the proper reference N Factor, ref DAC,
        /// and any other needed unclassified settings
        /// </summary>
        public static void initReference()
        {
            ((ISourceAdjustment)sDut).WriteLatch("RF: REF_DIVIDER", (double)3);     // By default the Source sets this as the xtal divided by 40
            
            // New Higgs/Butler (with internal reference)
            if (sDut.IsuWave && sDut.IsSingleLoop)
            {
                ((ISourceAdjustment)sDut).WriteLatch("RF: REF_CTL", (double)22);
            }
            else
            {
                ((ISourceAdjustment)sDut).WriteLatch("RF: REF_CTL", (double)7);
            }
            
            // setRefNf notes that REF_PLL_GAIN_BW is set from the N factor, so the explicit gain
            // write has to follow the NF command.
            sDut.WriteDevice(":DIAG:REF:NF 40");                                    // set NF to 40
            ((ISourceAdjustment)sDut).WriteLatch("RF: REF_PLL_GAIN_BW", (double)155);

            // Zero the MUAT tune voltage
            ((ISourceAdjustment)sDut).WriteLatch("RF: REF_INT_REF_OSC_TUNE_DAC", (double)32768);
        }

        /// <summary>
        /// Sets the REF_INT_REF_OSC_TUNE_DAC to the value that gives a MUAT tune voltage of 0;
        /// </summary>
        public static bool zeroMuatTune(ref int intRefOscTuneDac)
        {
            // The incoming value of the ref argument is ignored and replaced by the current latch,
            // which becomes the iteration's start point. On exit it holds the result, or 32768 on
            // either failure.
            intRefOscTuneDac = (int)((ISourceAdjustment)sDut).ReadLatch("RF: REF_INT_REF_OSC_TUNE_DAC");

            // create the DacSetting instance to perform the setting
            DacSetting setting = new DacSetting(
                (ISourceAdjustment)sDut, "RF: REF_INT_REF_OSC_TUNE_DAC",
                intRefOscTuneDac, 0, 65535, 1
            );

            // The meas instance will waitfor some time before reading abus
            AbusMeas meas = new AbusMeas((ISourceAdjustment)sDut,
                "RF: MUAT_TUNE_VOLT", 0, 100, 20, 1024);

            // Find the upper and lower limits for foffset range
            int i = 0;
            double readVal;
            // The coarse scan runs from 0 upward in steps of 1024, 64 points from 0 to 64512. It
            // stops at the first setting whose MUAT_TUNE_VOLT reads above -5. If none does, i ends
            // at 65536, which the check below treats as failure.
            for (i = 0; i < (1<<16); i+= (1<<10))
            {
                setting.ApplySetting(i);
                readVal = meas.MakeMeas();
                if (readVal > -5)
                {
                    break;
                }
            }
            // The matching scan runs down from 65535 in steps of 1024 (65535, 64511, down to
            // 1023). It stops at the first reading below 5; if there is none, high ends at -1.
            int high = (1<<16)-1;
            for (; high > 0; high -= (1<<10))
            {
                setting.ApplySetting(high);
                readVal = meas.MakeMeas();
                if (readVal < 5)
                {
                    break;
                }
            }
            // On failure only the returned value is set to midscale, 32768. Nothing writes the
            // latch here, so the tune DAC keeps whatever the scans left.
            if ((i >= (1<<16)) || (high <= 0))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors,
                    "Failed to find REF_INT_REF_OSC_TUNE_DAC that yields a MUAT tune voltage of 0.");
                intRefOscTuneDac = (int)(1 << 15);
                return false;
            }

            // The fine search is bounded between the lowest setting reading above -5 and the
            // highest reading below 5.
            setting.SettingLowerLimit = i;
            setting.SettingUpperLimit = high;

            // Do the minimizeOffset iteration
            MinimizeOffsetIteration minOffsetIter = new MinimizeOffsetIteration(
                "Zero MUAT Tune", setting, meas,
                intRefOscTuneDac, 0.0, 0.0, 0.01, 10.0, 25);

            int iter, status;
            // Only the boolean decides success; the iteration count and status are not examined.
            bool minOffsetRet = IterationRoutines.minimizeOffset(minOffsetIter, out iter, out status);

            if (!minOffsetRet)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors,
                    "Failed to find REF_INT_REF_OSC_TUNE_DAC that yields a MUAT tune voltage of 0.");
                intRefOscTuneDac = (int)(1<<15);
                return false;
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults,
                "MUAT tune voltage zeroed at REF_INT_REF_OSC_TUNE_DAC value of " + (int)setting.SettingValue + ".");

            intRefOscTuneDac = (int)setting.SettingValue;
            return true;
        }

        /// <summary>
        /// Initialize some settings for an output test.
        /// </summary>
        public static void initOutput()
        {
            if (sDut.IsuWave)
            {
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_AM_ENABLE", (double)0);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", (double)1200);          // will be zeroed after this
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_GAIN_DAC", (double)1900);            // just a good guess
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_HI_DIST_DAC", (double)0);                // disable high end of the distortion compensation
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_LO_DIST_DAC", (double)0);                // disable low end of the distortion compensation
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_DIST_ADJ_HI_DAC", (double)2048);         // set to default value
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_DIST_ADJ_LO_DAC", (double)2048);         // set to default value
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_LIN_DAC", (double)0);                // zero the modulator linearity loop
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", (double)0);          // no AM input gain
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_DET_BW_SEL", (double)7);                 // set detector bandwidth control
                ((ISourceAdjustment)sDut).WriteLatch("RF: RF_PULSE_MOD_MUX", (double)1);               // analog pulse modulation is OFF
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_DRV_CTL.LPF1", (double)7);          // LPF in modulataor linearization loop set to 100kHz to disable it
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_DRV_CTL.LPF2", (double)7);          // LPF in modulataor linearization loop set to 100kHz to disable it
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_DRV_CTL_RANGE", (double)1);         // mod linearization RANGE1 used
                ((ISourceAdjustment)sDut).WriteLatch("RF: MOD_PATH_LATCH", (double)0);                // make sure all paths are turned off (DM, pulse, AM, etc.)
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", (double)4095);        // power limit DAC to max
                ((ISourceAdjustment)sDut).WriteLatch("MW: ATTEN", (double)31);                        // max atten
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_AM_ENABLE_L", (double)0);               // make sure modulator is turned off
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_BLANK_L", (double)1);                   // Turn power on
                ((ISourceAdjustment)sDut).WriteLatch("MW: LOG_BREAKPT_DAC", (double)2048);            // set log amp to typical set point
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_MOD_OFFSET_DAC", (double)2048);         // set offset to typical value;
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_MODGAIN", (double)90);                  // a good guess at an initial setting
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_MOD_LIN_DAC", (double)2048);            // central value
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_BULK_R_DAC", (double)2048);             // central value
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_HOLD_L", (double)1);
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_LVL_DAC", (double)33000);               // "set low to keep RF off"
                ((ISourceAdjustment)sDut).WriteLatch("MW: DET_OFFSET_DAC", (double)2048);
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_OPEN_LOOP_H", (double)0);
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_RF_OFF_L", (double)0);
                ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_SPEEDUP_L", (double)0);                 // make sure the power controls are correct
                ((ISourceAdjustment)sDut).WriteLatch("MW: DETLVL_X11_L", (double)1);
                ((ISourceAdjustment)sDut).WriteLatch("MW: POWER_LIMIT_DAC", (double)4095);            // do power limit max
                ((ISourceAdjustment)sDut).WriteLatch("MW: POWER_LIMIT_SEL", (double)0);               // do power limit max
                ((ISourceAdjustment)sDut).WriteLatch("MW: MOD_OUT_OFF_L", (double)1);                 // default 
                ((ISourceAdjustment)sDut).WriteLatch("MW: MOD_OUT_OPEN_H", (double)0);                // default
            }
            else     // cAlpha
            {
                // Digital units turn modulation off by command; others clear bit 2 of RF_BAND_SEL
                // through rfBypass(true).
                if (((ISourceAdjustment)sDut).IsDigital)
                    sDut.WriteDevice(":DM:STAT OFF");
                else
                    rfBypass(true);

                ((ISourceAdjustment)sDut).WriteLatch("RF: ATTEN", (double)1);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_AM_ENABLE", (double)0);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_BLANK_L", (double)1);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_TC_ADJ_DAC", (double)1992);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", (double)2048);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_GAIN_DAC", (double)2048);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_HI_DIST_DAC", (double)0);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_LO_DIST_DAC", (double)0);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_DIST_ADJ_HI_DAC", (double)2048);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_DIST_ADJ_LO_DAC", (double)2048);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_LIN_DAC", (double)0);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_BULK_R_DAC", (double)2048);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", (double)0);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_REF_DAC", (double)(1 << 15));
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_DETECTOR_OFFSET_DAC", (double)(1 << 11));
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_DET_BW_SEL", (double)7);     // set detector bandwidth control   
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_INT_GATE_HOLD_L", (double)1);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_HOLD_MUX", (double)1);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_INT_BW_CTL", (double)4);

                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_DRV_CTL.LPF1", (double)7);     // LPF in modulataor linearization loop set to 100kHz to disable it   
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_DRV_CTL.LPF2", (double)7);     // LPF in modulataor linearization loop set to 100kHz to disable it 
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_DRV_CTL_RANGE", (double)1);    // mod linearization RANGE1 used

                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_OPEN_LOOP_H", (double)0);
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_RF_OFF_L", (double)0);

                ((ISourceAdjustment)sDut).WriteLatch("RF: RF_PULSE_MOD_MUX", (double)1);
                ((ISourceAdjustment)sDut).WriteLatch("RF: MOD_PATH_LATCH", (double)0);   // make sure all paths are turned off (DM, pulse, AM, etc.)

                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", (double)4095);    // power limit DAC to max
            }

        }

        /// <summary>
        /// This will tune the OffsetLoop.  This function *should not* move
        /// NbFrac, Presto, or MuAt off their default states.  All of these
        /// loops work just fine at default states.
        /// </summary>
        /// <param name="initOfsPretune">Initial value for the pretune DAC.  Uses an initial coarse
        /// search to zero the tune voltage.  Large errors in this could cause the coarse
        /// search to fail.</param>
        /// <param name="pdInvert">True to invert pretune voltage, otherwise false</param>
        /// <param name="if187_5M">True sets the IF to 187.5MHz (suited for power test), false sets IF 31.25MHz</param>
        /// <param name="finalPretuneDac">Final value for pretune DAC</param>
        public static bool lockOfsPll(int initOfsPretune, bool pdInvert, bool if187_5M, out int finalPretuneDac)
        {
            // The pretune DAC span is 14 bits, 0 to 16383 (0x3FFF), and the scan below narrows
            // these bounds.
            int rangeLowPretuneDac = 0;
            int rangeHighPretuneDac = 16383;

            int incDecrement = 1;
            int dacVal;

            // servoVal starts at 0x00A3. pdInvert sets bit 6, giving 0x00E3, and if187_5M clears
            // bit 7, giving 0x0023 or 0x0063. It is written only after the fixed 0x03A3 setup and
            // the first 25 ms wait.
            int servoVal = 0x00A3;
            if (pdInvert)
                servoVal = servoVal | 0x0040;                // Turn pt_sum out of force mode and pdinvert
            if (if187_5M)
                servoVal = servoVal & 0x007F;                // Set IF to 187.5MHz
            ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_CTL", (double)0x03A3);    // Turn pt_sum out of force mode and pdinvert
            ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", (double)1);
            ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_PT_WIDE_BW_H", (double)1);
            ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_DAC", (double)initOfsPretune);
            // The pretune DAC is set while the integrator bypass and wide bandwidth are on. The
            // wait lets it settle before the servo word and the bypass release are applied.
            MiscUtils.sleep(25);
            ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_CTL", (double)servoVal);
            ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", (double)0);
            MiscUtils.sleep(25);

            // Determine the range of DAC values over which varying the pretune DAC
            // will affect whether or not the offset loop locks or unlocks.
            double pllError = ((ISourceAdjustment)sDut).ReadAbus("RF: OFFSET_VCO_TUNE",
                1024, 20, 1);

            // The sign of the first error fixes the direction. A non-negative error makes the
            // start the low bound and steps up; a negative one makes it the high bound and steps
            // down. The other bound stays at its rail until the sign flips.
            if (pllError >= 0)
            {
                rangeLowPretuneDac = initOfsPretune;
            }
            else
            {
                rangeHighPretuneDac = initOfsPretune;
                incDecrement = -1;
            }

            dacVal = initOfsPretune;
            // Each pass sets the bypass, moves the DAC 100 counts, waits 25 ms, releases the
            // bypass and waits again before reading. From one end the scan needs at most about 164
            // passes (16383 / 100) to reach a rail.
            while (true)
            {
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 1.0);
                dacVal = dacVal + 100 * incDecrement;
                // Reaching a rail ends the scan without a further reading and clamps that bound to
                // 0 or 0x3FFF.
                if (dacVal <= 0x00)
                {
                    rangeLowPretuneDac = 0x00;
                    break;
                }
                else if (dacVal >= 0x3FFF)
                {
                    rangeHighPretuneDac = 0x3FFF;
                    break;
                }

                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_DAC", dacVal);
                MiscUtils.sleep(25);
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 0.0);
                MiscUtils.sleep(25);
                pllError = ((ISourceAdjustment)sDut).ReadAbus("RF: OFFSET_VCO_TUNE",
                    1024, 20, 1);
                // A sign change marks the edge. Stepping up, the first negative error sets the
                // high bound; stepping down, the first non-negative error sets the low bound. For
                // example, a start of 8000 with a positive error that first turns negative at 8400
                // gives the range 8000 to 8400.
                if ((incDecrement == 1 && pllError < 0) ||
                    (incDecrement == -1 && pllError >= 0))
                {
                    if (incDecrement == 1)
                        rangeHighPretuneDac = dacVal;
                    else
                        rangeLowPretuneDac = dacVal;
                    break;                                       // have determined the range of acceptable DAC values.
                }
            }     // while, determine range of DACs for locking
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail,
                String.Format("Pretune DAC range will be from {0} to {1}",
                rangeLowPretuneDac, rangeHighPretuneDac));

            // Now that the range has been established, do the minimizeOffset thing to find
            // the ideal pretune DAC value.
            DacSetting setting = new DacSetting(
                (ISourceAdjustment)sDut, "RF: SYNTH_OFFSET_DAC", 
                dacVal, rangeLowPretuneDac, rangeHighPretuneDac, 1);

            AbusMeas abus = new AbusMeas((ISourceAdjustment)sDut, "RF: OFFSET_VCO_TUNE",
                0.0, 25, 20, 1024);
            MinimizeOffsetIteration iter = new MinimizeOffsetIteration(
                "Find Pretune value", setting, abus, dacVal, 0.0, 0.0, 0.01, 0.0, 25);
            int status, minsyncIters;

            // Only the boolean result is used; the iteration count and status are not examined.
            bool foundIdealPretuneDac = IterationRoutines.minimizeOffset(iter, out minsyncIters, out status);
            if (!foundIdealPretuneDac)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors,
                    "Failed to find pretune value that yields an error voltage of 0.");
                // On failure the caller's start value is reported back, not what the iteration
                // left in the latch.
                finalPretuneDac = initOfsPretune;
                return false;
            }

            finalPretuneDac = (int)setting.SettingValue;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults,
                "Offset loop locked with a pretune DAC value of " + finalPretuneDac + ".");
            return true;
        }

        /// <summary>
        /// Sets the offset frequency
        /// </summary>
        /// <param name="ofsFreq">Desired offset frequency in Hz</param>
        public static void setOfsFreq(double ofsFreq)
        {
            // Valid offset frequencies run from 2.9375 to 6.0625 GHz in 125 MHz steps, 26 values
            // in all. Both limits lie on the grid, so a clamped value needs no rounding.
            const double maxOfsFreq = 6062500000.0;
            const double minOfsFreq = 2937500000.0;
            double actualOfsFreq;
            double fpFreq;

            // Validate value of offsetFreq and modify to valid setting if necessary
            if (ofsFreq < minOfsFreq)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors,
                    String.Format("ERROR!  Desired offset frequency ({0:g} GHz) too low.  Setting to minimum 2.9375 GHz",
                        ofsFreq / 1e9));
                ofsFreq = minOfsFreq;
            }
            else if (ofsFreq > maxOfsFreq)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors,
                    String.Format("ERROR!  Desired offset frequency ({0:g} GHz) too high.  Setting to maximum 6.0625 GHz",
                        ofsFreq / 1e9));
                ofsFreq = maxOfsFreq;
            }
            else if (((ofsFreq - minOfsFreq) % 125000000.0) != 0.0)
            {
                actualOfsFreq = 125000000.0 * ((long)(ofsFreq - minOfsFreq) / 125000000) + minOfsFreq;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors,
                    String.Format("ERROR!  Invalid offset frequency ({0:g} GHz).  Setting to closest lower value of {1:g} GHz",
                        ofsFreq / 1e9, actualOfsFreq / 1e9));
                ofsFreq = actualOfsFreq;
            }

            // Now we know that we have a valid offset frequency.
            if (ofsFreq < 5937500000.0)
                fpFreq = System.Math.Ceiling((ofsFreq + 62500000) / 8 / 1e3) * 1e3;
            else // (ofsFreq >= (5937500000))
                fpFreq = System.Math.Ceiling((ofsFreq - 125000000) / 8 / 1e3) * 1e3;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults,
                String.Format("Setting offset frequency to {0:g} GHz by setting the front panel frequency to {1:g} GHz.",
                    ofsFreq / 1e9, fpFreq / 1e9));
            ((ISourceAdjustment)sDut).Frequency_MHz = fpFreq / 1e6;

            // The pretune check runs after the frequency write. Its boolean result is dropped, so
            // an out-of-range search shows only in the log.
            adjustOfsPretuneForLock();
        }

        /// <summary>
        /// Adjust offset pretune value to guarantee the offset loop remains locked for the required
        /// phase offset of a 180-degree sidepeak.
        /// </summary>
        public static bool adjustOfsPretuneForLock()
        {
            // Single-loop units return true without reading or writing anything.
            if (sDut.IsSingleLoop)              // Never used for Higgs cAlpha psuedo-single loop
                return true;

            // The search steps 250 DAC counts at a time. The sign is flipped below when the first
            // error is negative, so the search then walks downward.
            int adjCount = 250,
                origInitPretuneDac,
                tmpDac;

            double maxLoopErr = 2.5,
                   lastLoopErr = 0;

            origInitPretuneDac = (int)((ISourceAdjustment)sDut).ReadLatch("RF: SYNTH_OFFSET_DAC");
            tmpDac = origInitPretuneDac;

            double loopError = ((ISourceAdjustment)sDut).ReadAbus("RF: OFFSET_VCO_TUNE",
                                        1024, 20, 10);

            if (loopError < 0)                  // sub-optimal loopError
            {
                adjCount = -adjCount;           // search in reverse order if was not -
            }
            while (System.Math.Abs(loopError) > maxLoopErr)
            {
                lastLoopErr = loopError;
                tmpDac += adjCount;             // adjust the Pretune to achieve a lower current error meas
                // 2 * 2^13 - 1 is 16383, the same 14-bit span as in lockOfsPll. Leaving the span
                // returns false with the latch holding the last in-range step rather than the
                // original value.
                if ((tmpDac < 0) || (tmpDac > (2.0 * System.Math.Pow(2, 13) - 1)))
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults,
                        "Out-of-range while adjusting offset pretune for guaranteed lock.");
                    return false;
                }

                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_DAC", (double)tmpDac);
                MiscUtils.sleep(10);

                loopError = ((ISourceAdjustment)sDut).ReadAbus("RF: OFFSET_VCO_TUNE",
                                1024, 20, 10);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail,
                    String.Format("P: searching for good ofs pretune: Pretune = {0}   Pretune Error = {1}",
                                 tmpDac, loopError));
                // A sign change ends the search. Of the two readings on either side of zero, the
                // one with the smaller magnitude is kept, and on a tie the newer one.
                if ((lastLoopErr * loopError) < 0)    // if have crossed 0
                {
                    if (System.Math.Abs(lastLoopErr) < System.Math.Abs(loopError))
                    {
                        // if last good measurement was better, use that
                        tmpDac -= adjCount;
                    }
                    break;
                }
            }     // while(System.Math.Abs(loopError) > maxLoopErr)

            // This is 0 when the first error was already within 2.5, since the loop then never
            // ran.
            int ofsShiftDac = tmpDac - origInitPretuneDac;

            // Check to see if adjustment required is more than 1000 DAC counts.  If
            // so, try the other way (search for minimum error loop) to see if one
            // can find a settings more than 1000 counts away
            if (Math.Abs(ofsShiftDac) > 1000)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail,
                    "First adjustment is too far.  Will try the other way.");
                // The second search restarts from the original value in the opposite direction.
                // Its first zero crossing is passed over and only a second one ends it, unless the
                // error falls within 2.5 first.
                tmpDac = origInitPretuneDac;
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_DAC", (double)tmpDac);
                MiscUtils.sleep(10);
                loopError = ((ISourceAdjustment)sDut).ReadAbus("RF: OFFSET_VCO_TUNE",
                                1024, 20, 10);
                adjCount = -adjCount;
                bool crossedZero = false;
                while (System.Math.Abs(loopError) > maxLoopErr)
                {
                    lastLoopErr = loopError;
                    tmpDac += adjCount;             // adjust the Pretune to achieve a lower current error meas
                    if ((tmpDac < 0) || (tmpDac > (2.0 * Math.Pow(2, 13) - 1)))
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults,
                            "Out-of-range while adjusting offset pretune for guaranteed lock.");
                        return false;
                    }
                    ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_DAC", (double)tmpDac);
                    MiscUtils.sleep(10);
                    loopError = ((ISourceAdjustment)sDut).ReadAbus("RF: OFFSET_VCO_TUNE",
                                1024, 20, 10);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail,
                        String.Format("P: searching for good ofs pretune: Pretune = {0}   Pretune Error = {1}",
                                    tmpDac, loopError));
                    if ((lastLoopErr * loopError) < 0)    // if have crossed 0
                    {
                        if (!crossedZero)                 // if first time crossing
                        {
                            crossedZero = !crossedZero;   // discount this 0 crossing somehow
                        }
                        else
                        {                                 // else double crossing which is not in spec broken units
                            if (System.Math.Abs(lastLoopErr) < System.Math.Abs(loopError))
                            {
                                // if last good measurement was better, use that
                                tmpDac -= adjCount;
                            }
                            break;
                        }
                    }
                }     // while(System.Math.Abs(loopError) > maxLoopErr)

                int newOfsShiftDac = tmpDac - origInitPretuneDac;

                // The first result is kept only when it is strictly closer to the original value;
                // with equal distances the second result stands.
                if (Math.Abs(ofsShiftDac) < Math.Abs(newOfsShiftDac))
                {
                    // If first way is at least as close to hardware construction as the
                    // second way, then use the first way.
                    tmpDac = ofsShiftDac + origInitPretuneDac;
                }
            }

            ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_OFFSET_DAC", (double)tmpDac);

            return true;        // end of offset tune search
        }

        /// <summary>
        /// This method adjusts the sum pretune DAC to guarantee lock/unlock traits.
        /// It is called after the sum loop has been locked with any pretune value.
        /// </summary>
        public static bool adjustSumPretuneForLock()
        {
            // The important thing here is to make sure that when the sum loop locks,
            // that the Z-in does not end up negative.  If the Z-in does end up negative,
            // we will miss a 180-degree sidepeak.  Sum tune is 15MHz per volt, so at
            // high loop frequecies (6GHz), a change in tune voltage of +2V still
            // keeps the loop in lock, yielding about a 2V error (30MHz error in the
            // loop frequency).  We won't notice the error since there is a 2V buffer
            // of being locked in the positive direction before the Z-in goes negative.

            // Start out by locking the sumloop at the sumloop settings for 6GHz.
            int sumPretuneDac = (int)((ISourceAdjustment)sDut).ReadLatch("RF: SYNTH_SUM_PRETUNE_DAC");
            // An INT_SUM2 reading above 22 is handled by relocking from a pretune 500 counts lower
            // and then restoring the original pretune. Below 1, the loop is only opened and closed
            // again. Readings from 1 to 22 are left alone, and each step waits 10 ms.
            double sumTuneVolts = ((ISourceAdjustment)sDut).ReadAbus("RF: INT_SUM2",
                1024, 20, 10);

            if (sumTuneVolts > 22)            // If its too positive, toggle lock to make it more realistic.
            {
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", (double)(sumPretuneDac - 500));
                MiscUtils.sleep(10);
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", (double)0);
                MiscUtils.sleep(10);
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", (double)1);
                MiscUtils.sleep(10);
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", (double)sumPretuneDac);
                MiscUtils.sleep(10);
            }
            else if (sumTuneVolts < 1)         // If its too negative due to noise in tune...
            {
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", (double)0);
                MiscUtils.sleep(10);
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", (double)1);
                MiscUtils.sleep(10);
            }

            // zeroSumInt runs in every case, and its result is this method's result.
            return zeroSumInt();
        }

        /// <summary>
        /// This will kickstart the fracN by toggling the dither reset latch
        /// and toggling between low frequency (1GHz) to high frequency (1.05GHz).
        /// An algorithm is written to detect whether or not the FracN VCO tune
        /// is currently on a rail.  The kickstart attempts to boot the loop
        /// onto the high GHz band.  If there are 10 unsuccessful attempts, give
        /// up.
        /// </summary>
        public static void kickStartFracN()
        {
            // Highest frequency limit flips for FracN tune in LOW band
            ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_PRESTO_DITH_RST_L", (double)1);
            // The loop is parked at 1 GHz with dither reset high for 250 ms. Each of up to 10
            // attempts pulses the reset low at 1.05 GHz and then high again back at 1 GHz, taking
            // 500 ms. A FRACN_VCO_TUNE reading strictly between 0 and 20 ends it early.
            sDut.WriteDevice("diag:fracn:freq 1e9");
            MiscUtils.sleep(250);
            for (int i = 0; i < 10; i++)
            {
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_PRESTO_DITH_RST_L", (double)0);
                sDut.WriteDevice("diag:fracn:freq 1.05e9");
                MiscUtils.sleep(250);
                ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_PRESTO_DITH_RST_L", (double)1);
                sDut.WriteDevice("diag:fracn:freq 1e9");
                MiscUtils.sleep(250);
                double readVal = ((ISourceAdjustment)sDut).ReadAbus("RF: FRACN_VCO_TUNE",
                    128, 20, 1);
                if ((readVal > 0) && (readVal < 20))
                {
                    return;
                }
            }
            // After ten misses the method ends here with nothing logged or returned. The sleeps
            // alone add up to 5.25 s.
            return;
        }

        /// <summary>
        /// Determine the correct tuning frequencies for sum, offset, and fracN VCOS.
        /// </summary>
        /// <param name="fpFreq">Front panel frequency setting</param>
        /// <param name="sumFreq">Frequency at which the sum loop tunes</param>
        /// <param name="ofsFreq">Frequency at which the offset loop tunes</param>
        /// <param name="fnFreq"> Frequency at which the fracN loop tunes</param>
        public static void calcSynthFreqs(double fpFreq, out double sumFreq, out double ofsFreq, out double fnFreq)
        {
            // Determine the sum VCO frequency based on the front panel freqeuncy setting.
            // This is from the FPL in the "Hardware Engineering Notebook" on page 1-116.
            if ((fpFreq >= 5e6) && (fpFreq < 250e6))
                sumFreq = (fpFreq + 1e9) * 4;
            else if ((fpFreq >= 250e6) && (fpFreq < 375e6))
                sumFreq = fpFreq * 16;
            else if ((fpFreq >= 375e6) && (fpFreq < 750e6))
                sumFreq = fpFreq * 8;
            else if ((fpFreq >= 750e6) && (fpFreq < 1500e6))
                sumFreq = fpFreq * 4;
            else if ((fpFreq >= 1500e6) && (fpFreq < /* 3e9 */3.000001e9))
                sumFreq = fpFreq * 2;
            else      /* fpFreq >= 3e9 */
                sumFreq = fpFreq;

            // Determine the offset VCO frequency based on the front panel frequency setting
            // This is from the FPL in the "Hardware Engineering Notebook" on page 1-115.
            // Note that this is a backdoor; normally the ofsFreq would actually be calculated
            // from the sumVcoFreq instead of fpFreq.
            int sumVcoInt = (int)((sumFreq - 3.0e9) / 62.5e6);
            // For example, a 1 GHz front panel gives a 4 GHz sum VCO and sumVcoInt 16, which is
            // even. The offset is then 2937.5 + 8 * 125 = 3937.5 MHz and fN is 62.5 MHz * 16 = 1
            // GHz. An odd sumVcoInt starts from 3187.5 MHz instead. Exactly 3 GHz is doubled to 6
            // GHz, and front-panel values below 5 MHz also fall into the last branch, so sumFreq
            // equals fpFreq there.
            ofsFreq = (((sumVcoInt % 2) == 0) ? (2937.5e6) : (3187.5e6)) + (125.0e6 * (sumVcoInt / 2));

            // The point of this whole exercise is to pick a fN frequency such that it isn't
            // in a harmonic; it doesn't really matter what the frequency is; 
            // the measurement and bookkeeping systems already know the real-world answer.
            // The fnVcoL must always be lower than the fN, otherwise it would lock to a
            // different offset VCO multiple.
            fnFreq = Math.Abs(sumFreq - ofsFreq) * 16.0;
        }

        /// <summary>
        /// Tune the sum loop integrator to 0V by toggling OPEN_LOOP_L!!  This will *NEVER*
        /// move some hot loop things like NbFrac, Presto, or MuAt off their defaults.
        /// </summary>
        public static bool zeroSumInt()
        {
            // make sure sum loop is locked before zeroSumInt
            ((ISourceAdjustment)sDut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 1.0);

            // The sum pretune DAC is 12 bits, 0 to 4095. This search measures RF: INT_SUM, while
            // adjustSumPretuneForLock judges RF: INT_SUM2.
            int sumPretuneDac = (int)((ISourceAdjustment)sDut).ReadLatch("RF: SYNTH_SUM_PRETUNE_DAC");

            // set up translator to adjust sum pretune
            DacSetting setting = new DacSetting(
                (ISourceAdjustment)sDut, "RF: SYNTH_SUM_PRETUNE_DAC",
                sumPretuneDac, 0, (1 << 12) - 1, 1);

            AbusMeas meas = new AbusMeas((ISourceAdjustment)sDut, "RF: INT_SUM",
                0, 25, 20, 1024);

            MinimizeOffsetIteration iter = new MinimizeOffsetIteration(
                "Find Sum Pretune value", setting, meas,
                sumPretuneDac, 0, 0, 0.01, 0, 25);
            int status, minsyncIters;

            bool foundIdealPretuneDac = IterationRoutines.minimizeOffset(iter, out minsyncIters, out status);
            if (!foundIdealPretuneDac)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors,
                    "Failed to find sum pretune value that yields an error voltage of 0.");
                return false;
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults,
                "Sum loop locked with a pretune DAC value of " + (int)setting.SettingValue + ".");
            return true;
        }

        /// <summary>
        /// Zero the loop integrator by adjusting the modulator offset.  Expect the tune
        /// voltage to be within a few fraction of a volts if not very near zero.
        /// </summary>
        /// <param name="modOffsetDac">New value for MOD_OFFSET_DAC</param>
        /// <param name="loopInt">New meas value</param>
        public static bool zeroLoopInt(out int modOffsetDac, out double loopInt)
        {
            // Do a asynchronous gain and save loop setting to make sure that it isn't
            // the loop integrator adjusting the value over top of a minimizeOffset
            // process.
            int loopSetting = (int)((ISourceAdjustment)sDut).ReadLatch("RF: ALC_INT_BW_CTL");
            ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_INT_BW_CTL", 4);

            // The search range is 600 to 4095. The bandwidth is forced to 4 for the search and put
            // back only on the success path below.
            double modOffsetInit = ((ISourceAdjustment)sDut).ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            // fails if mod offset DAC is NEAR limit.

            DacSetting setting = new DacSetting((ISourceAdjustment)sDut,
                "RF: ALC_MOD_OFFSET_DAC", modOffsetInit, 600, 4095, 1);

            string busName;
            // uWave units read the MW integrator output, and others read the RF ALC loop
            // integrator. The same name appears in the log and failure messages.
            if (sDut.IsuWave)
            {
                busName = "MW: INT_OUT";
            }
            else
            {
                busName = "RF: ALC_LOOP_INT";
            }
            // The measurement is built with 0, and the first real reading, taken next, seeds the
            // iteration.
            double readVal = 0.0;  //will get set to initila read below before building meas function
            AbusMeas meas = new AbusMeas((ISourceAdjustment)sDut,
                busName, readVal, 1000, 20, 2048);
            readVal = meas.MakeMeas();

            MinimizeOffsetIteration iter = new MinimizeOffsetIteration(
                "MinimizeOffset Iteraton - RF: ALC_MOD_OFFSET_DAC",
                setting, meas, modOffsetInit, readVal, 0, 0.005, 0, 35);

            int iteration = 0, returnStatus;
            string msg;
            msg = String.Format("Moving RF: ALC_MOD_OFFSET_DAC such that {0} is at 0V.", busName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg);
            if (!IterationRoutines.minimizeOffset(iter, out iteration, out returnStatus))
            {
                msg = "Iteration failed....\nSetting RF: ALC_MOD_OFFSET_DAC at 4095 and returning -15 as the "
                    + busName + ".";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg);
                // On failure the DAC is forced to 4095 and loopInt is reported as -15, as the
                // message states. This exit comes before ALC_INT_BW_CTL is restored, so it stays
                // at 4.
                modOffsetDac = 4095;
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", modOffsetDac);
                loopInt = -15;
                return false;
            }
            modOffsetDac = (int)((ISourceAdjustment)sDut).ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            loopInt = ((ISourceAdjustment)sDut).ReadAbus(busName,
                256, 20, 0);
            // Make sure to set gain setting back to what it was before this method call
            ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_INT_BW_CTL", loopSetting);

            // True needs both a successful minimizeOffset and a returnStatus of 0. A successful
            // run with a nonzero status still returns false, after the outputs and bandwidth are
            // set.
            if (returnStatus == 0) return true;
            return false;
        }

        /// <summary>
        /// Zero the loop integrator by adjusting the modulator offset.  Expect the tune
        /// voltage to be within a few fraction of a volts if not very near zero.
        /// </summary>
        /// <param name="modOffsetDac">New value for MOD_OFFSET_DAC</param>
        /// <param name="loopInt">New meas value</param>
        public static bool zeroMwLoopInt(out int modOffsetDac, out double loopInt)
        {
            // Do a asynchronous gain and save loop setting to make sure that it isn't
            // the loop integrator adjusting the value over top of a minimizeOffset
            // process.
            int loopSetting = (int)((ISourceAdjustment)sDut).ReadLatch("MW: ALC_INT_BW_CNTL");
            int loopSetting2 = (int)((ISourceAdjustment)sDut).ReadLatch("MW: ALC_OPEN_LOOP_H");
            ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_INT_BW_CNTL", 1.0);
            ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_OPEN_LOOP_H", 0.0);

            // The DAC adjusted is the RF: one, while the bus measured is MW: INT_OUT.
            double modOffsetInit = ((ISourceAdjustment)sDut).ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            // fails if is mod offset DAC NEAR limit.

            DacSetting setting = new DacSetting((ISourceAdjustment)sDut,
                "RF: ALC_MOD_OFFSET_DAC", modOffsetInit, 600, 4095, 1);

            string busName;
            busName = "MW: INT_OUT";

            double readVal = 0.0;  //will get set to initila read below before building meas function
            AbusMeas meas = new AbusMeas((ISourceAdjustment)sDut,
                busName, readVal, 1000, 20, 2048);
            readVal = meas.MakeMeas();

            MinimizeOffsetIteration iter = new MinimizeOffsetIteration(
                "MinimizeOffset Iteraton - RF: ALC_MOD_OFFSET_DAC",
                setting, meas, modOffsetInit, readVal, 0, 0.005, 0, 35);

            int iteration = 0, returnStatus;
            string msg;
            msg = String.Format("Moving RF: ALC_MOD_OFFSET_DAC such that {0} is at 0V.", busName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg);
            if (!IterationRoutines.minimizeOffset(iter, out iteration, out returnStatus))
            {
                msg = "Iteration failed....\nSetting RF: ALC_MOD_OFFSET_DAC at 4095 and returning -15 as the "
                    + busName + ".";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg);
                // On this failure exit MW: ALC_OPEN_LOOP_H and MW: ALC_INT_BW_CNTL are not
                // restored, so they stay at 0 and 1.
                modOffsetDac = 4095;
                ((ISourceAdjustment)sDut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", modOffsetDac);
                loopInt = -15;
                return false;
            }
            modOffsetDac = (int)((ISourceAdjustment)sDut).ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            loopInt = ((ISourceAdjustment)sDut).ReadAbus(busName,
                256, 20, 0);
            // Make sure to set gain setting back to what it was before this method call
            ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_OPEN_LOOP_H", loopSetting2);
            ((ISourceAdjustment)sDut).WriteLatch("MW: ALC_INT_BW_CNTL", loopSetting);

            if (returnStatus == 0) return true;
            return false;
        }

        /// <summary>
        /// Used for testing DRAM memories on CAR and BIG BOARD.
        /// 
        /// The destructive memory test will overwrite startAddr through (startAddr + numBytes).
        /// The non-destructing test will test memory and then restore what was orignially in
        /// startAddr through (startAddr + numBytes).
        /// </summary>
        /// <param name="startAddr">Starting address for a memory test</param>
        /// <param name="numBytes">Number of bytes to test</param>
        /// <param name="testWordSize">Size (in bytes) of each word in memory</param>
        /// <param name="nonDestruct">True for a non-destructive test, false to overwrite memory contents</param>
        /// <param name="numFailures">Number of failures detected in the memory.</param>
        public static bool testCarMemory(UInt32 startAddr, int numBytes, int testWordSize, bool nonDestruct,
            out int numFailures)
        {
            string testDramSelfTestTemp;
            UInt16 testType = 0;
            if (nonDestruct)
                testType = 1;

            // For example, startAddr 0x1000, 4096 bytes, 4-byte words and a non-destructive test
            // give ":DIAG:BBG:TEST:SDR #H1000,4096,4,1". The address goes out in hex and the
            // counts in decimal.
            testDramSelfTestTemp = ":DIAG:BBG:TEST:SDR #H{0:X},{1},{2},{3}";
            testDramSelfTestTemp = String.Format(testDramSelfTestTemp, startAddr, numBytes, testWordSize, testType);
            sDut.WriteDevice(testDramSelfTestTemp);
            sDut.WriteDevice(":DIAG:BBG:TEST:SDR?");
            // The reply must be an integer, and anything else throws FormatException. Any nonzero
            // count fails the test.
            numFailures = Convert.ToInt32(sDut.ReadDevice());

            if (numFailures == 0) return true;
            return false;
        }

        /// <summary>
        /// This function is used to adjust the specified offset (SPIT) DAC until the
        /// BB ADC Integrator reads 0V.
        /// </summary>
        /// <param name="channel">The channel to zero (I or Q)</param>
        public static void zeroIQIntOffset(char channel)
        {
            string msg;
            // BB: SPIT_I_OFFSET_DAC corresponds to this translator because the minimizeOffset
            // iteration is only adjusting the BB: SPIT_I_OFFSET_DAC which corresponds to the
            // BBADC_I_INT bus.
            string spitIOffsetDac = "BB: SPIT_" + channel + "_OFFSET_DAC";
            string bbadcIInt = "BB: ADC_INT_" + channel;

            double spitIOffsetDacSetting = ((ISourceAdjustment)sDut).ReadLatch(spitIOffsetDac);

            // Create the translator instance
            DacSetting setting = new DacSetting((ISourceAdjustment)sDut,
                spitIOffsetDac, spitIOffsetDacSetting, 0, (1 << 16) - 1, 1);

            // BB: ADC_INT_I is the naming convention used internally in the Source.
            double readVal = 0.0;  //will get set to initila read below before building meas function
            AbusMeas meas = new AbusMeas((ISourceAdjustment)sDut, bbadcIInt, readVal, 100, 256, 20);

            readVal = meas.MakeMeas();
            MinimizeOffsetIteration iter = new MinimizeOffsetIteration(
                "MinimizeOffset Iteration - " + spitIOffsetDac, setting, meas,
                spitIOffsetDacSetting, readVal, 0, 0.005, 0, 35);

            int accuracy = 0, returnStatus;

            msg = String.Format("Moving {0} such that {1} is at 0V.", spitIOffsetDac, bbadcIInt);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg);
            // On failure the offset DAC is written to 0; on success it keeps what the iteration
            // left. Nothing is returned, so the log is the only record.
            if (!IterationRoutines.minimizeOffset(iter, out accuracy, out returnStatus))
            {
                msg = String.Format("Iteration failed....\nSetting {0} to 0.", spitIOffsetDac);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg);
                ((ISourceAdjustment)sDut).WriteLatch(spitIOffsetDac, 0);
            }
        }

        /// <summary>
        /// This function is the CAR RF half of an interleaved calibration (sequential?)
        /// that first zeroes the spit offset and then minimizes the abus vector board out.
        /// </summary>
        /// <param name="channel">The channel to minimize (I or Q)</param>
        public static void minimizeCarRF(char channel)
        {
            Boolean zeroCrossingUp = false;
            string msg;
            // BB: SPIT_I_OFFSET_DAC corresponds to this translator because the minimizeOffset
            // iteration is only adjusting the BB: SPIT_I_OFFSET_DAC which corresponds to the
            // BBADC_I_INT bus.
            string spitIOffsetDac = String.Format("BB: SPIT_{0}_OFFSET_DAC", channel);
            string abusVectorBrdOut = "BB: ABUS_VECTOR_BRD_OUT";

            double spitIOffsetDacSetting = ((ISourceAdjustment)sDut).ReadLatch(spitIOffsetDac);

            // Create the translator instance
            DacSetting setting = new DacSetting((ISourceAdjustment)sDut,
                spitIOffsetDac, spitIOffsetDacSetting, 0, (1 << 16) - 1, 1);

            // BB: ADC_INT_I is the naming convention used internally in the Source.
            double readVal = 0.0;  //will get set to initila read below before building meas function
            AbusMeas meas = new AbusMeas((ISourceAdjustment)sDut,
                abusVectorBrdOut, readVal, 100, 5, 16);
            readVal = meas.MakeMeas();
            FindMinMaxIteration iter = new FindMinMaxIteration(
                String.Format("FindMinMax Iteration - {0}", spitIOffsetDac), setting, meas,
                spitIOffsetDacSetting, readVal, 0.01, zeroCrossingUp, 35);
            int iterations = 0, returnStatus = 0;

            msg = String.Format("Moving {0} such that {1} is minimized.", spitIOffsetDac, abusVectorBrdOut);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults, msg);
            // The findMinMax result and status are not checked, and the DAC keeps whatever the
            // iteration left.
            IterationRoutines.findMinMax(iter, out iterations, out returnStatus);
        }

        /// <summary>
        /// This little function compares two int arrays by comparing their entries
        /// one by one.
        /// (Note: a module would need to add more comparison functions based on the 
        /// arrays it might need to compare)
        /// </summary>
        public static bool intArrayCmp(int[] array1, int[] array2)
        {
            bool result = true;
            // Arrays of different length compare unequal, and two empty arrays compare equal. A
            // null argument throws NullReferenceException.
            if (array1.Length != array2.Length)
                result = false;
            else
            {
                for (int i = 0; i < array1.Length; i++)
                    result = result && (array1[i] == array2[i]);
            }

            return result;
        }

        /// <summary>
        /// Write the RF_BAND_SEL settings to bypass on/off the broad band amp
        /// </summary>
        /// <param name="bypass">Whether to leave the broad band amp in or out of path.</param>
        public static void rfBypass(Boolean bypass)
        {
            int rfBandSel = (int)((ISourceAdjustment)sDut).ReadLatch("RF: RF_BAND_SEL");

            // bypass clears bit 2 and otherwise sets it. The other low bits are kept, but the 0xFB
            // mask also clears everything above bit 7. For example, 0x0F becomes 0x0B, and 0x0B
            // becomes 0x0F.
            if (bypass)
                rfBandSel &= 0xFB;
            else
                rfBandSel |= (1 << 2);

            ((ISourceAdjustment)sDut).WriteLatch("RF: RF_BAND_SEL", (double)rfBandSel);
        }

        /// <summary>
        /// Write the RF_BAND_SEL settings to set Op-Amp on/off
        /// </summary>
        /// <param name="enable">Whether to enable or disable the Op-Amp</param>
        public static void opampBand(Boolean enable)
        {
            int rfBandSel = (int)((ISourceAdjustment)sDut).ReadLatch("RF: RF_BAND_SEL");

            // enable clears bit 3 and disable sets it; for example, 0x0F becomes 0x07. The 0xF7
            // mask also clears everything above bit 7.
            if (enable)
                rfBandSel &= 0xF7;
            else
                rfBandSel |= (1 << 3);

            ((ISourceAdjustment)sDut).WriteLatch("RF: RF_BAND_SEL", (double)rfBandSel);
        }

        [NonSerializedAttribute()]
        // Track which Hermes FPGA image is in which slot
        private static string[] sCurrentHermesFpgaImage = { "", "", "" };

        /// <summary>
        /// Program the Hermes FPGA on a specified slot of the VXIe mainframe
        /// </summary>
        /// <param name="position">A value 1, 2, or 3 for positions 1, 2, and 3 respectively</param>
        /// <param name="filename">Path and filename of FPGA image to program on Hermes</param>
        /// <param name="force">Forces programming whether or not the filename is different than the last programmed</param>
        public static Boolean programHermesFpga(int position, string filename, bool force)
        {
            // The cache is indexed by position - 1, so only positions 1, 2 and 3 are accepted; any
            // other value throws IndexOutOfRangeException. A repeat call with the same filename
            // skips programming and returns false unless force is set.
            if (force || filename != sCurrentHermesFpgaImage[position-1])
            {
                sDut.programHermesFpga(position, filename);
                // The slot is recorded before the *OPC? handshake, so a failure in that query
                // still leaves the cache naming the new image.
                sCurrentHermesFpgaImage[position-1] = filename;
                // *OPC? followed by a read blocks until the instrument reports that the preceding
                // work has finished. The reply itself is discarded.
                sDut.WriteDevice("*OPC?");
                sDut.ReadDevice();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Perform the Serdes alignment for various links.
        /// </summary>
        /// <param name="tx">Transmit device (BB, FX, or SX)</param>
        /// <param name="rx">Receive device (BB, FX, or SX)</param>
        public static Boolean performHermesAlignment(string tx, string rx)
        {
            UInt64 readData = 0x0;
            bool alignCompletedSuccess = false;
            UInt32 alignData = 0x0, alignBus = 0x0, alignClk = 0x0, readDataReg = 0x0;

            // dataWidth counts hex digits, not bits: 9 digits is 36 bits and 11 digits is 44 bits.
            // It selects the compare mask and also sets the width of the logged hex values.
            int dataWidth = 9, numBits;

            // Default serdes data width is 36, so find out if we need a difference number of bits
            if ((tx.StartsWith("SX") && rx.StartsWith("FX")) || (tx.StartsWith("FX") && rx.StartsWith("FX")))
                dataWidth = 11;

            if (tx == "BB")
            {
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", (double)0x1E);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_TRAIN_PATTERN_0_TO_15", (double)0x6789);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_TRAIN_PATTERN_16_TO_31", (double)0x234D);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_TRAIN_PATTERN_32_TO_35", (double)0xB);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_FELDSPAR_BURST_INPUT_CNTL", (double)0x0080);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", (double)0x0C);
            }
            else if (tx == "FX")
            {
                // The FX reset control goes to 0 and then 3, and the serdes reset is held low
                // while the pattern is loaded. It is released with 0x02 afterwards.
                sDut.WriteHermesLatch("FX1: FX_RESET_CNTRL", (double)0x00);
                sDut.WriteHermesLatch("FX1: FX_RESET_CNTRL", (double)0x03);
                sDut.WriteHermesLatch("FX1: FX_SERDES_RESET_L", (double)0x00);
                if (rx == "BB")
                {
                    sDut.WriteHermesLatch("FX1: FX_TO_BB1_SEL", (double)0x100);
                }
                else if (rx == "SX")
                {
                    sDut.WriteHermesLatch("FX1: FX_TO_SX1_SEL", (double)0x00);
                }
                sDut.WriteHermesLatch("FX1: FX_TRAIN_PAT[31:0]", (double)592275337);
                sDut.WriteHermesLatch("FX1: FX_TRAIN_PAT[43:32]", (double)2539);
                sDut.WriteHermesLatch("FX1: FX_SERDES_RESET_L", (double)0x02);
            }
            else if (tx == "SX")
            {
                UInt32 trainData = 0x000;
                sDut.WriteHermesLatch("BB1: BB_TX_TRAIN_H", (double)trainData);
                sDut.WriteHermesLatch("BB1: BB_TX_TRAIN_L", (double)592275337);
                trainData = 0x9EB;
                sDut.WriteHermesLatch("BB1: BB_TX_TRAIN_H", (double)trainData);
                // Bits 12 and 13 are set one write at a time on top of the 12-bit upper pattern:
                // 0x09EB, then 0x19EB, then 0x39EB. Each write keeps the bits of the one before.
                trainData = (trainData | 0x1000);
                sDut.WriteHermesLatch("BB1: BB_TX_TRAIN_H", (double)trainData);
                trainData = (trainData | 0x2000);
                sDut.WriteHermesLatch("BB1: BB_TX_TRAIN_H", (double)trainData);
            }
            if (rx == "BB")
            {
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", (double)0x1E);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_TRAIN_PATTERN_0_TO_15", (double)0x6789);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_TRAIN_PATTERN_16_TO_31", (double)0x234D);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_TRAIN_PATTERN_32_TO_35", (double)0xB);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", (double)0x1F);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", (double)0x03);
                MiscUtils.sleep(250);
                readDataReg = (UInt32)((ISourceAdjustment)sDut).ReadLatch("BB: ARB_HG2_ALIGN_STATUS");
                alignBus = (readDataReg & 0x1);
                alignClk = (readDataReg & 0x2) >> 1;
                alignData = (readDataReg & 0x4) >> 2;
                // Every rx branch that reads status sets this flag, and the pattern comparison
                // below runs only when it is set.
                alignCompletedSuccess = true;
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", (double)0x1F);
                ((ISourceAdjustment)sDut).WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", (double)0x0B);
                MiscUtils.sleep(10);

                UInt32 alignDiag0 = (UInt32)((ISourceAdjustment)sDut).ReadLatch("BB: ARB_HG2_ALIGN_DIAG_0_TO_15");
                UInt32 alignDiag1 = (UInt32)((ISourceAdjustment)sDut).ReadLatch("BB: ARB_HG2_ALIGN_DIAG_16_TO_31");
                UInt32 alignDiag2 = (UInt32)((ISourceAdjustment)sDut).ReadLatch("BB: ARB_HG2_ALIGN_DIAG_32_TO_35");

                // Shifts bind tighter than |, so the 16-, 16- and 4-bit words land at bits 0, 16
                // and 32. For example, 0x6789, 0x234D and 0xB give 0xB234D6789.
                readData = (UInt64)alignDiag2 << 32 | (UInt64)alignDiag1 << 16 | alignDiag0;   // 36-bit concatenate
            }
            else if (rx == "FX")
            {
                string drqLatch = "", statusLatch = "", diagData0 = "", diagData1 = "";

                UInt32 diagData0Val = 0x0, diagData1Val = 0x0;

                if (tx == "BB")
                {
                    drqLatch = "FX1: FX_DRQ_IC_BB1_SEL";
                    statusLatch = "FX1: FX_RMB0_STATUS";
                    diagData0 = "FX1: FX_RMB0_DATA[31:0]";
                    diagData1 = "FX1: FX_RMB0_DATA[35:32]";
                }
                else if (tx == "SX")
                {
                    drqLatch = "FX1: FX_DRQ_SX1_SEL";
                    statusLatch = "FX1: FX_FROMSX1_STATUS";
                    diagData0 = "FX1: FX_FROMSX1_DATA[31:0]";
                    diagData1 = "FX1: FX_FROMSX1_DATA[43:32]";
                }

                // This is the same reset-and-load order as the FX transmit case, but bitslip is
                // enabled and the serdes is released with 0x01 before the 250 ms wait and the
                // status read.
                sDut.WriteHermesLatch("FX1: FX_RESET_CNTRL", (double)0x00);
                sDut.WriteHermesLatch("FX1: FX_RESET_CNTRL", (double)0x03);
                sDut.WriteHermesLatch("FX1: FX_SERDES_RESET_L", (double)0x00);
                sDut.WriteHermesLatch(drqLatch, (double)0x00);
                sDut.WriteHermesLatch("FX1: FX_TRAIN_PAT[31:0]", (double)592275337);
                sDut.WriteHermesLatch("FX1: FX_TRAIN_PAT[43:32]", (double)2539);
                sDut.WriteHermesLatch("FX1: FX_USE_BITSLIP", (double)0x01);
                sDut.WriteHermesLatch("FX1: FX_SERDES_RESET_L", (double)0x01);
                MiscUtils.sleep(250);
                readDataReg = (UInt32)sDut.ReadHermesLatch(statusLatch);
                alignBus = (readDataReg & 0x1);
                alignClk = (readDataReg & 0x2) >> 1;
                alignData = (readDataReg & 0x4) >> 2;
                alignCompletedSuccess = true;
                sDut.WriteHermesLatch("FX1: FX_DIAG_LATCH", (double)0x00);
                diagData0Val = (UInt32)sDut.ReadHermesLatch(diagData0);
                diagData1Val = (UInt32)sDut.ReadHermesLatch(diagData1);
                // For SX to FX the upper word carries bits 32 to 43, which makes the 44-bit value
                // compared against the 11-digit mask.
                readData = (UInt64)diagData1Val << 32 | diagData0Val;  // 36-bit read + 4 'can-be-zero' bits concatenated
            }
            else if (rx == "SX")
            {
                uint diagDataVal = 0;

                sDut.WriteHermesLatch("BB1: BB_RX_TRAIN_H", (double)diagDataVal);
                sDut.WriteHermesLatch("BB1: BB_RX_TRAIN_L", (double)592275337);
                diagDataVal = 0xB;
                sDut.WriteHermesLatch("BB1: BB_RX_TRAIN_H", (double)diagDataVal);
                // The upper receive word steps through 0xB, 0x5B and 0x7B, each write keeping the
                // bits set by the previous one.
                diagDataVal |= 0x50;
                sDut.WriteHermesLatch("BB1: BB_RX_TRAIN_H", (double)diagDataVal);
                diagDataVal |= 0x20;
                sDut.WriteHermesLatch("BB1: BB_RX_TRAIN_H", (double)diagDataVal);
                MiscUtils.sleep(250);
                // The SX receive status sits in bits 10 to 12 of BB1: STATUS. Masking with 0x1C00
                // and shifting by 10 moves it to bits 0 to 2, so the same bit tests apply as for
                // BB and FX.
                readDataReg = (UInt32)((UInt32)sDut.ReadHermesLatch("BB1: STATUS") & 0x1C00) >> 10;
                alignBus = (readDataReg & 0x1);
                alignClk = (readDataReg & 0x2) >> 1;
                alignData = (readDataReg & 0x4) >> 2;
                alignCompletedSuccess = true;
                UInt32 diagDataLow = (UInt32)sDut.ReadHermesLatch("BB1: BB_RX_DIAG_DATA_L");
                UInt32 diagDataHigh = (UInt32)sDut.ReadHermesLatch("BB1: BB_RX_DIAG_DATA_H");
                readData = (UInt64)diagDataHigh << 32 | diagDataLow;
            }
            // Check serdes alignment
            if ((alignData == 1) && (alignBus == 1) && (alignClk == 0))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults,
                    "   Alignment successful.");

                if (alignCompletedSuccess)
                {
                    UInt64 mask1, mask2;
                    if (dataWidth == 9)
                        mask1 = 0xfffffffff;
                    else
                        mask1 = 0xfffffffffff;

                    // 0x9EB234D6789 is the full 44-bit training pattern written above. 592275337
                    // is 0x234D6789 and 2539 is 0x9EB, and the BB words 0x6789, 0x234D and 0xB
                    // make up its low 36 bits. Masked to 36 bits it is 0xB234D6789, so both
                    // transmit paths send the same pattern.
                    mask2 = 0x9EB234D6789;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults,
                        "   Sent training pattern is 0x" + (mask2 & mask1).ToString("X" + dataWidth.ToString()));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults,
                        "   Readback of pattern is   0x" + readData.ToString("X" + dataWidth.ToString()));
                    if (readData == (mask2 & mask1))
                        return true;
                    else
                        return false;
                }
                else return true;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ActionsAndResults,
                    "   Alignment not successful.\n      Align Data  = " + alignData +
                        "\n      Align Bus   = " + alignBus + "\n      Align Clock = " + alignClk);
                return false;
            }
        }

        /// <summary>
        /// Program BB and SX FPGAs with their "ship" images
        /// </summary>
        public static String bootTs(string tsBootImageFile)
        {
            // The file name is quoted into the command unchanged, so it must not contain a double
            // quote. "OK" is returned without reading any reply.
            sDut.WriteDevice(":diag:ext:rdsp:fpga \"" + tsBootImageFile + "\"");

            return "OK";
        }

        /// <summary>
        /// Wait for detector to settle down to configure percentage
        /// </summary>
        /// <param name="detector">The detector you want to wait on</param>
        /// <param name="percentage">The amount of detector movement seen as it is settling.  This can be used as an offset of as a value to stop waiting for settling</param>
        /// <param name="maxIterations">The number of times the detector should be measured as it is settling</param>
        /// <param name="duration">The time from one measurement to the next</param>
        public static void detSettled(string detector, double percentage, int maxIterations, int duration)
        {
            int counter = 0;
            bool done = true;

            do
            {
                double det_difference = ((ISourceAdjustment)sDut).ReadAbus(detector, 1024, 20, 0);
                MiscUtils.sleep(duration);                          //  Detectors seem to take ~19ms to settle
                // This is the relative change in percent between two readings taken duration ms
                // apart; for example, 2.00 then 2.01 gives 0.5. A first reading of 0 divides by
                // zero and yields infinity or NaN, which never passes the band check.
                det_difference = ((((ISourceAdjustment)sDut).ReadAbus(detector, 1024, 20, 0)) - det_difference) / det_difference * 100;
                // The "settled" line is logged on every pass, including passes outside the band.
                string detector_return = string.Format(" The {0} detector settled to within {1}% after " + duration + "ms.\n", detector, percentage);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, detector_return);
                counter++;
                // && binds tighter than ||, so the loop stops when the change is inside
                // ±percentage or after maxIterations + 1 passes. done being true means keep
                // looping.
                if (det_difference < percentage && det_difference > -percentage || counter > maxIterations)
                {
                    done = false;
                }
            } while (done);
            // There is one more wait after the loop exits.
            MiscUtils.sleep(duration);                             // Allow settling during command sync
        }
    }
}
