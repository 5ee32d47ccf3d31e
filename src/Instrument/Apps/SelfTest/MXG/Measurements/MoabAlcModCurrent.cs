/*
 * Runs the ALC modulator current self-test. It puts the ALC DAC latches into set combinations,
 * reads the ALC_MOD_I analog-bus voltage, converts it to milliamps and checks each reading against
 * the limit row chosen by a step index. UserRun saves the listed latches once, picks DAC reference
 * values from the RF board serial number and the microwave flag, then runs 12 or 16 steps inside a
 * pass loop that starts over when a rerun is requested. setModLatches and setDistortionDacs set
 * the hardware state, and readModCurrent waits and samples. The later steps report the change from
 * a reference reading taken just before them, and the saved latches are written back after the
 * last pass.
 */
using System;
using System.ComponentModel;
using System.Linq;
using CommonTypes = Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Registered as algorithm 406. compareDatumToLimits, checkFlagsAndPause, addTestResult,
    /// displayMessage, Dut and AbortRequested are not defined in this class, so they come through
    /// MxgSelfTestBase.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(406, "ALC Mod Current Test")]
    internal class MoabAlcModCurrent : MxgSelfTestBase
    {
        #region Public Methods

        /// <summary>
        /// Constructor for the class.
        /// </summary>
        /// <param name="container">Container for this instance</param>
        public MoabAlcModCurrent(IContainer container)
            : base(container)
        {
        }

        public MoabAlcModCurrent()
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
            double measured_modI = 0.0;
            int i;
            string temperatureText;

            // Reference DAC values for the delta steps 8 to 11, and the amount added to one of
            // them per step. For example, the gain delta writes 1100 + 200 = 1300 to the gain DAC
            // while ref, offset and lin stay at 32768, 500 and 0.
            int refdac_value = 32768;
            int gaindac_value = 1100;
            int offsetdac_value = 500;
            int lindac_value = 0;
            int refdac_offset = 1600;
            int gaindac_offset = 200;
            int offsetdac_offset = 100;
            int lindac_offset = 4095;
            // Holds the latest reference current in mA. It is set twice, once before steps 8 to 11
            // and again before steps 12 to 15, and is subtracted from every delta reading.
            double nominal_modI = 0.0;

            // Done once, before the pass loop, so a rerun does not save latch values that the
            // previous pass already changed.
            SelfTestUtils.saveLatches(latchList, latchValues);
            PrimaryOutcome outcome;

            // MOAB 2 and later use a slightly different set of DACs.
            // RF: ALC_MOD_DRV_CTL_RANGE must be set=1 for serial numbers 1131 or greater.
            //     Its state is indeterminate for serial numbers less than 1131.
            try
            {
               // Substring(2, 4) takes the four characters after the first two of the RF board
               // serial string. For example, "ab1200cd" gives 1200, which is not below 1131, so
               // the board is not treated as proto. A string shorter than six characters, or one
               // with non-digits there, throws; the empty catch then leaves mIsMoabProto at its
               // current value.
               int serialNum = Convert.ToInt32 (MxgUtilities.getBoardSerialNumber (Dut, "RF").Substring (2, 4));
               mIsMoabProto = (serialNum < 1131) ? true : false;
            }
            catch{}
            // Proto boards use a gain reference of 500 and a step of 100 instead of 1100 and 200,
            // so their gain delta step writes 600 rather than 1300.
            if (mIsMoabProto)
            {
               // The RF board in MOAB proto units is slightly different.
               gaindac_value = 500;
               gaindac_offset = 100;
            }

            // Uwave ref DAC test is different.
            if (Dut.IsuWave)
            {
               // On microwave units the reference delta writes 24576 + 1600 = 26176 instead of
               // 32768 + 1600 = 34368. setModLatches sends this value to MW: ALC_LVL_DAC on these
               // units.
               refdac_value = 24576;
            }

            // One pass per iteration. Once checkFlagsAndPause sets rerun, every later step's guard
            // skips it, the footer is written, and the sequence starts again with a new header.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                // Reset at the start of each pass so a failure from an earlier pass does not carry
                // into a rerun. Below this point, outcome only moves to Fail or Abort, never back
                // to Pass.
                outcome = PrimaryOutcome.Pass;

                // Clear the rerun flag.
                // Note:  This must be done after MxgCalUtils.writeLogfileHeader() is used.
                rerun = false;

                // Get the current High Stability Frequency Ref box temperature
                double hsf_boxTemp = Dut.ReadAbus("RF: ALC_TC", 128, 20, 0) * 100;
                // The scaled reading is only logged and does not affect the outcome. For example,
                // a bus reading of 0.35 is reported as 35 C.
                temperatureText = string.Format("Measured box temperature is {0} C.", hsf_boxTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, temperatureText);

                // Init Attenuators, mfc switches and open loop,mod off,alof on,Amptd off,100khz deviation, external Am
                SelfTestUtils.initOutput();
                // Writes ALC_RF_OFF_L and ALC_OPEN_LOOP_H as 1 on the MW board for microwave
                // units, otherwise on the RF board. Microwave units also get ALC_AM_ENABLE_L = 1
                // and LOB_MOD_EN_L = 0. setModLatches repeats these writes on every call.
                Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0);
                if (Dut.IsuWave)
                {
                   Dut.WriteLatch("MW: ALC_RF_OFF_L", 1);
                   Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
                   Dut.WriteLatch("MW: ALC_AM_ENABLE_L", 1);
                   Dut.WriteLatch("MW: LOB_MOD_EN_L", 0);
               }
               else
               {
                   Dut.WriteLatch("RF: ALC_RF_OFF_L", 1);
                   Dut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
               }

                // The step index i selects the limit row in compareDatumToLimits and labels the
                // result in addTestResult, so each index must stay matched to its limits. Indices
                // 0 to 3 are low band, 4 to 7 high band, 8 to 11 DAC deltas and 12 to 15
                // distortion deltas.
                i = 0;
                // Every step has the same shape. A reread repeats the measurement without
                // recording it, and addTestResult runs once, with the last reading, after reread
                // clears.
                if (!rerun && !AbortRequested)
                {
                    // mod Low range
                    do
                    {
                        mName = "ALC Mod I LB Min";
                        // Only step 0 sets 1000 MHz and reinitialises the output. Steps 1 to 3
                        // change just the drive range and the DACs, so they rely on the state left
                        // here.
                        Dut.Frequency_MHz = 1000;
                        SelfTestUtils.initOutput();
                        // Minimum-current setting: ref, gain and lin at 0, with offset at 4095.
                        setModLatches(0, 0, 4095, 0);

                        measured_modI = readModCurrent();

                        // check to see if modI is in range
                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        // Sets reread to repeat this step, or rerun to skip the rest of the pass
                        // and start a new one.
                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }
                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // mod Low range max MID DRV
                i = 1;
                if (!rerun && !AbortRequested)
                {
                    // Start of modI test Low range
                    do
                    {
                        mName = "ALC Mod I LB Max (Low Range)";
                        // Steps 1, 2 and 3 write the drive range as 0, 1 and 3, each with ref
                        // 65535, gain 4095, offset 0 and lin 0.
                        Dut.WriteLatch("RF: ALC_MOD_DRV_CTL_RANGE", 0);

                        setModLatches(65535, 4095, 0, 0);

                        measured_modI = readModCurrent();

                        // check to see if modI is in range
                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }
                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // mod Low range
                i = 2;
                if (!rerun && !AbortRequested)
                {
                    do
                    {
                        mName = "ALC Mod I LB Max (Mid Range)";
                        Dut.WriteLatch("RF: ALC_MOD_DRV_CTL_RANGE", 1);

                        setModLatches(65535, 4095, 0, 0);

                        measured_modI = readModCurrent();

                        // check to see if modI is in range
                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }
                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // mod Low range
                i = 3;
                if (!rerun && !AbortRequested)
                {
                    do
                    {
                        mName = "ALC Mod I LB Max (High Range)";
                        Dut.WriteLatch("RF: ALC_MOD_DRV_CTL_RANGE", 3);

                        setModLatches(65535, 4095, 0, 0);

                        measured_modI = readModCurrent();

                        // check to see if modI is in range
                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }
                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }
                
                // High-band steps 4 to 7 run only when the instrument reports option "506".
                // Without it, no results are added for indices 4 to 7, and the next index recorded
                // is 8.
                if (Dut.OptionPresent("506"))
                {
                    // mod High range 
                    i = 4;
                    if (!rerun && !AbortRequested)
                    {
                        do
                        {
                            mName = "ALC Mod I HB Min";
                            // Steps 5 to 7 reuse the 5000 MHz and initOutput state set here and
                            // change only the drive range and DACs.
                            Dut.Frequency_MHz = 5000;
                            SelfTestUtils.initOutput();
                            setModLatches(0, 0, 4095, 0);

                            measured_modI = readModCurrent();

                            // check to see if modI is in range
                            if (!compareDatumToLimits(i, measured_modI, mName))
                            {
                                outcome = PrimaryOutcome.Fail;
                            }

                            checkFlagsAndPause(i, measured_modI, mName,
                                               out reread, out rerun, out abortFlag);
                        }
                        while (reread == true);
                        addTestResult(i, measured_modI, mName);
                    }

                    // mod High range
                    i = 5;
                    if (!rerun && !AbortRequested)
                    {
                        do
                        {
                            mName = "ALC Mod I HB Max (Low Range)";
                            Dut.WriteLatch("RF: ALC_MOD_DRV_CTL_RANGE", 0);

                            setModLatches(65535, 4095, 0, 0);

                            measured_modI = readModCurrent();

                            // check to see if modI is in range
                            if (!compareDatumToLimits(i, measured_modI, mName))
                            {
                                outcome = PrimaryOutcome.Fail;
                            }

                            checkFlagsAndPause(i, measured_modI, mName,
                                               out reread, out rerun, out abortFlag);
                        }
                        while (reread == true);
                        addTestResult(i, measured_modI, mName);
                    }

                    // mod High range
                    i = 6;
                    if (!rerun && !AbortRequested)
                    {
                        do
                        {
                            mName = "ALC Mod I HB Max (Mid Range)";
                            Dut.WriteLatch("RF: ALC_MOD_DRV_CTL_RANGE", 1);

                            setModLatches(65535, 4095, 0, 0);

                            measured_modI = readModCurrent();

                            // check to see if modI is in range
                            if (!compareDatumToLimits(i, measured_modI, mName))
                            {
                                outcome = PrimaryOutcome.Fail;
                            }

                            checkFlagsAndPause(i, measured_modI, mName,
                                               out reread, out rerun, out abortFlag);
                        }
                        while (reread == true);
                        addTestResult(i, measured_modI, mName);
                    }

                    // mod High range
                    i = 7;
                    if (!rerun && !AbortRequested)
                    {
                        do
                        {
                            mName = "ALC Mod I HB Max (High Range)";
                            Dut.WriteLatch("RF: ALC_MOD_DRV_CTL_RANGE", 3);

                            setModLatches(65535, 4095, 0, 0);

                            measured_modI = readModCurrent();

                            // check to see if modI is in range
                            if (!compareDatumToLimits(i, measured_modI, mName))
                            {
                                outcome = PrimaryOutcome.Fail;
                            }

                            checkFlagsAndPause(i, measured_modI, mName,
                                               out reread, out rerun, out abortFlag);
                        }
                        while (reread == true);
                        addTestResult(i, measured_modI, mName);
                    }
                }

                // First reference: returns to 1000 MHz after the high-band steps, reinitialises
                // the output, then writes the reference DAC values. The extra 500 ms sleep plus
                // the 750 ms inside readModCurrent makes this reading wait 1250 ms after the latch
                // writes.
                if (!rerun && !AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,
                                                           "\n\n***** Reference measurement for the gain, " +
                                                           "offset, ref, and lin delta to follow *****");
                    Dut.Frequency_MHz = 1000;
                    SelfTestUtils.initOutput();
                    setModLatches(refdac_value, gaindac_value, offsetdac_value, lindac_value);
                    MiscUtils.sleep(500);
                    nominal_modI = readModCurrent();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "************" +
                                                           "************************************" +
                                                           "************************************");
                    // With PAUSE_ON_ADJUSTS selected, the reference current is also passed to
                    // displayMessage, so the deltas that follow can be related to it.
                    if (mInteractiveFlag == CommonTypes.DiagnosticFlagsEnum.PAUSE_ON_ADJUSTS)
                    {
                        string referenceMessage = string.Format("Reference current for gain, offset, ref, " +
                                                                "and lin delta measurments to " +
                                                                "follow is:\nALC_MOD_I = {0} mA",
                                                                nominal_modI);
                        displayMessage(referenceMessage);
                    }
                }

                // ALC mod gain delta
                i = 8;
                if (!rerun && !AbortRequested)
                {
                    do
                    {
                        mName = "ALC Mod Gain Delta";
                        // Only the gain DAC is moved off its reference. Rewriting all four values
                        // also undoes whatever the previous step changed. For example, a 10.0 mA
                        // reference and a 12.5 mA reading give a delta of 2.5 mA, checked against
                        // row 8.
                        setModLatches(refdac_value, gaindac_value + gaindac_offset, 
                                     offsetdac_value, lindac_value);

                        measured_modI = readModCurrent() - nominal_modI;

                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }

                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // ALC mod offset delta
                i = 9;
                if (!rerun && !AbortRequested)
                {
                    do
                    {
                        mName = "ALC Mod Offset Delta";
                        // Offset DAC goes to 500 + 100 = 600, with ref, gain and lin at their
                        // reference values.
                        setModLatches(refdac_value, gaindac_value, offsetdac_value + offsetdac_offset, 
                                      lindac_value);

                        measured_modI = readModCurrent() - nominal_modI;

                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }

                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // ALC ref delta
                i = 10;
                if (!rerun && !AbortRequested)
                {
                    do
                    {
                        mName = "ALC Reference Delta";
                        // Ref DAC goes to 32768 + 1600 = 34368, or 26176 on microwave units; the
                        // other three stay at reference.
                        setModLatches(refdac_value + refdac_offset, gaindac_value, 
                                      offsetdac_value, lindac_value);

                        measured_modI = readModCurrent() - nominal_modI;

                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }

                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // ALC lin offset delta
                i = 11;
                if (!rerun && !AbortRequested)
                {
                    do
                    {
                        mName = "ALC Mod Lin Delta";
                        // Lin DAC goes from 0 to 4095 here; this is the last mod DAC change before
                        // the second reference.
                        setModLatches(refdac_value, gaindac_value, 
                                      offsetdac_value, lindac_value + lindac_offset);

                        measured_modI = readModCurrent() - nominal_modI;

                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }

                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // Second reference: the mod DACs return to reference, undoing the lin step, and
                // all four distortion DACs are zeroed explicitly, which the first reference did
                // not do. nominal_modI is overwritten, so steps 12 to 15 are measured against this
                // value, not the one used by steps 8 to 11.
                if (!rerun && !AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,
                                                           "\n\n***** Reference measurement " +
                                                           "for the Distortion measurments *****");
                    setModLatches(refdac_value, gaindac_value, offsetdac_value, lindac_value);
                    setDistortionDacs(0, 0, 0, 0);
                    MiscUtils.sleep(500);
                    nominal_modI = readModCurrent();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "************" +
                                                           "************************************" +
                                                           "*********************");
                    if (mInteractiveFlag == CommonTypes.DiagnosticFlagsEnum.PAUSE_ON_ADJUSTS)
                    {
                        string referenceMessage = string.Format("Reference current for " +
                                                                "distortion measurments to follow is:" +
                                                                "\nALC_MOD_I = {0} mA", nominal_modI);
                        displayMessage(referenceMessage);
                    }
                }

                // ALC hi dist DAC delta
                i = 12;
                if (!rerun && !AbortRequested)
                {
                    do
                    {
                        mName = "ALC Hi Dist DAC Delta";
                        // Each distortion step writes all four distortion DACs, so exactly one is
                        // at 4095 and the rest go back to 0. The mod DACs stay at the values
                        // written for the second reference.
                        setDistortionDacs(4095, 0, 0, 0);

                        measured_modI = readModCurrent() - nominal_modI;

                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }

                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // ALC adj hi DAC delta
                i = 13;
                if (!rerun && !AbortRequested)
                {
                    do
                    {
                        mName = "ALC Dist Adj Hi Delta";
                        setDistortionDacs(0, 4095, 0, 0);

                        measured_modI = readModCurrent() - nominal_modI;

                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }

                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // ALC lo dist DAC delta
                i = 14;
                if (!rerun && !AbortRequested)
                {
                    do
                    {
                        mName = "ALC Lo Dist DAC Delta";
                        setDistortionDacs(0, 0, 4095, 0);

                        measured_modI = readModCurrent() - nominal_modI;

                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }

                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // ALC adj lo DAC delta
                i = 15;
                if (!rerun && !AbortRequested)
                {
                    do
                    {
                        mName = "ALC Dist Adj Lo Delta";
                        setDistortionDacs(0, 0, 0, 4095);

                        measured_modI = readModCurrent() - nominal_modI;

                        if (!compareDatumToLimits(i, measured_modI, mName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, measured_modI, mName,
                                           out reread, out rerun, out abortFlag);
                    }

                    while (reread == true);
                    addTestResult(i, measured_modI, mName);
                }

                // An abort request replaces Pass or Fail for this pass. Steps after the request
                // were already skipped by their guards.
                if (AbortRequested)
                    outcome = PrimaryOutcome.Abort;

                // Check for instrument errors
                MxgCalUtils.checkInstErrors(Dut);

                // close the log COMMAND and lxi report
                MxgCalUtils.writeLogfileFooter(this, outcome);
            }
            while (rerun == true);

            // Runs once, after the last pass, writing back the values saved before the first pass.
            SelfTestUtils.recallLatches(latchList, latchValues);
            return (outcome);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Writes the four modulator DACs together with the pulse-mod mux, open-loop and RF-off
        /// latches, so every step starts from a fully stated DAC setting. On microwave units the
        /// ref value and the loop latches go to the MW board, while gain, offset and lin stay on
        /// the RF board. Otherwise everything goes to RF latches.
        /// </summary>
        private void setModLatches(int refDac, int gainDac, int offsetDac, int linDac)
        {
           if (Dut.IsuWave == true)
           {
               Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0);
               Dut.WriteLatch("MW: ALC_LVL_DAC", refDac);
               Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", gainDac);
               Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", offsetDac);
               Dut.WriteLatch("RF: ALC_MOD_LIN_DAC", linDac);
               Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
               Dut.WriteLatch("MW: ALC_RF_OFF_L", 1);
               Dut.WriteLatch("MW: LOB_MOD_EN_L", 0);
           }
           else
           {
               Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0);
               Dut.WriteLatch("RF: ALC_REF_DAC", refDac);
               Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", gainDac);
               Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", offsetDac);
               Dut.WriteLatch("RF: ALC_MOD_LIN_DAC", linDac);
               Dut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
               Dut.WriteLatch("RF: ALC_RF_OFF_L", 1);
           }
        }

        /// <summary>
        /// Writes all four distortion DACs at once. Callers pass exactly one nonzero value for a
        /// delta step, or all zeros for the reference.
        /// </summary>
        private void setDistortionDacs(int distHiDac, int distAdjHi, int distLoDac, int distAdjLo)
        {
            Dut.WriteLatch("RF: ALC_HI_DIST_DAC", distHiDac);
            Dut.WriteLatch("RF: ALC_DIST_ADJ_HI_DAC", distAdjHi);
            Dut.WriteLatch("RF: ALC_LO_DIST_DAC", distLoDac);
            Dut.WriteLatch("RF: ALC_DIST_ADJ_LO_DAC", distAdjLo);
        }

        /// <summary>
        /// Waits 750 ms after the preceding latch writes, reads the ALC_MOD_I bus voltage and
        /// scales it to mA. For example, 0.5 V / 50 * 1000 = 10 mA. Every reference and step
        /// reading goes through here, so each includes the same wait.
        /// </summary>
        private double readModCurrent()
        {
            double mod_V = 0.0;
            double mod_I = 0.0;
            MiscUtils.sleep(750);
            mod_V = Dut.ReadAbus("RF: ALC_MOD_I", 1024, 20, 0);
            mod_I = mod_V / 50.0 * 1000.0;  // voltage across 50 ohms, converted to mA
            string modIText = string.Format("Measured ALC_MOD_I is {0} V.  This translates to {1} mA",
                                       mod_V, mod_I);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, modIText);
            return mod_I;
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
            "RF: ALC_RF_OFF_L", "RF: RF_PULSE_MOD_MUX", "RF: MOD_PATH_LATCH", "RF: ALC_POWER_LIMIT_DAC" };
        /// <summary>
        /// Static, so one array is shared by every instance of this class, and each UserRun's
        /// saveLatches overwrites it. It is sized from latchList, with one slot per name in the
        /// same order.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
        /// <summary>
        /// Set from the RF board serial number at the start of UserRun. It starts false and keeps
        /// its last value when the serial cannot be parsed.
        /// </summary>
        private bool mIsMoabProto = false;
        #endregion
    }
}
