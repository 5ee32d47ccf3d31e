/*
 * Checks the ALC modulation-drive path. It sets the offset and reference DACs to low, mid and high
 * codes, reads ALC_MOD_DRIVE with ReadAbus, and scales each reading by a factor derived from an
 * ALC_TC reading. UserRun saves the RF latch list, logs a temperature, and sets up output and ALC
 * latches for an IsuWave unit or for the other kind. It then runs three offset measurements on
 * every unit and three reference measurements only when IsuWave is false. testModOffset and
 * testReference each write one DAC, wait, read and return the scaled value, and the latches are
 * recalled once after the retest loop.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute( 405, "ALC Mod Drive Test",
                               OperationTypeEnum.CommonPerUut,
                               OperationRecoverTypeEnum.AlwaysRestartProcess)]
    class MoabAlcModDrive : MxgSelfTestBase
    {
        public MoabAlcModDrive(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public MoabAlcModDrive()
        {
        }

        /// <summary>
        /// The outcome is Pass unless a reading falls outside its limit, which gives Fail, or an
        /// abort is requested, which replaces Fail with Abort.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool doRetest = false;
            bool okToRetest = false;
            bool abortFlag = false;
            int measurementIndex = OperationNumber;
            double value = 0;
            SelfTestUtils.saveLatches(latchList, latchValues);
            string limit;
            PrimaryOutcome outcome;
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;
                doRetest = false;

                // Perform any pre-processing necessary, for example programming an FPGA, measuring a temperature

                double Tb_actual = DutAs<ISourceAdjustment>().ReadAbus("RF: ALC_TC", 128, 20, 0) * 100;
                limit = string.Format("Measured box temperature is {0} C.", Tb_actual);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, limit);

                // Output and ALC latches are set once per pass, before any measurement, so each
                // retest pass starts from the same setup. The IsuWave branch writes MW: latches
                // and the other branch writes RF: latches.
                SelfTestUtils.initOutput();
                DutAs<ISourceAdjustment>().WriteLatch("RF: RF_PULSE_MOD_MUX", 0);
                if (Dut.IsuWave)
                {
                    DutAs<ISourceAdjustment>().WriteLatch("MW: ALC_RF_OFF_L", 1);
                    DutAs<ISourceAdjustment>().WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
                    DutAs<ISourceAdjustment>().WriteLatch("MW: ALC_AM_ENABLE_L", 1);
                    DutAs<ISourceAdjustment>().WriteLatch("MW: LOB_MOD_EN_L", 0);
                }
                else
                {
                    DutAs<ISourceAdjustment>().WriteLatch("RF: ALC_RF_OFF_L", 1);
                    DutAs<ISourceAdjustment>().WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
                }

                int measurementSelector = 0;
                if (!doRetest & !AbortRequested)
                {
                    do
                    {
                        limit = "ALC Mod Offset Low";
                        // These DAC writes sit only in the loop of selector 0. Selectors 1 and 2
                        // therefore run with the level or reference setting left here, and only
                        // the offset DAC changes.
                        if (Dut.IsuWave)
                        {
                            DutAs<ISourceAdjustment>().WriteLatch("MW: ALC_LVL_DAC", 58500);
                            DutAs<ISourceAdjustment>().WriteLatch("MW: ALC_MOD_OFFSET_DAC", 2090);
                        }
                        else
                            DutAs<ISourceAdjustment>().WriteLatch("RF: ALC_REF_DAC", 65535);
                        value = testModOffset(0);
                        if(!compareDatumToLimits(measurementSelector, value, limit))
                            outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(measurementSelector, value, limit, out okToRetest, out doRetest, out abortFlag);
                    } while (okToRetest);
                    addTestResult(measurementSelector, value, limit);
                }

                // Each block below follows one pattern. It is skipped if a whole-pass retest or an
                // abort is pending; otherwise it repeats the reading while okToRetest is set and
                // records only the last value.
                measurementSelector = 1;
                if (!doRetest & !AbortRequested)
                {
                    do
                    {
                        limit = "ALC Mod Offset Mid";
                        value = testModOffset(2048);
                        if (!compareDatumToLimits(measurementSelector, value, limit))
                            outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(measurementSelector, value, limit, out okToRetest, out doRetest, out abortFlag);
                    } while (okToRetest);
                    addTestResult(measurementSelector, value, limit);
                }

                measurementSelector = 2;
                if (!doRetest & !AbortRequested)
                {
                    do
                    {
                        limit = "ALC Mod Offset High";
                        value = testModOffset(4095);
                        if (!compareDatumToLimits(measurementSelector, value, limit))
                            outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(measurementSelector, value, limit, out okToRetest, out doRetest, out abortFlag);
                    } while (okToRetest);
                    addTestResult(measurementSelector, value, limit);
                }

                // Selectors 3 to 5 exist only when IsuWave is false. On IsuWave units the last
                // selector used is 2.
                if (!Dut.IsuWave)
                {
                    measurementSelector = 3;
                    if (!doRetest & !AbortRequested)
                    {
                        do
                        {
                            limit = "ALC Reference Min";
                            // The offset DAC is zeroed only inside the loop of selector 3.
                            // Selectors 4 and 5 keep it at 0 while only the reference DAC changes.
                            DutAs<ISourceAdjustment>().WriteLatch("RF: ALC_MOD_OFFSET_DAC", 0);
                            value = testReference(0);
                            if(!compareDatumToLimits(measurementSelector, value, limit))
                                outcome = PrimaryOutcome.Fail;
                            checkFlagsAndPause(measurementSelector, value, limit, out okToRetest, out doRetest, out abortFlag);
                        } while (okToRetest);
                        addTestResult(measurementSelector, value, limit);
                    }

                    measurementSelector = 4;
                    if (!doRetest & !AbortRequested)
                    {
                        do
                        {
                            limit = "ALC Reference Mid";
                            value = testReference(32768);
                            if(!compareDatumToLimits(measurementSelector, value, limit))
                                outcome = PrimaryOutcome.Fail;
                            checkFlagsAndPause(measurementSelector, value, limit, out okToRetest, out doRetest, out abortFlag);
                        } while (okToRetest);
                        addTestResult(measurementSelector, value, limit);
                    }

                    measurementSelector = 5;
                    if (!doRetest & !AbortRequested)
                    {
                        do
                        {
                            limit = "ALC Reference Max";
                            value = testReference(65535);
                            if(!compareDatumToLimits(measurementSelector, value, limit))
                                outcome = PrimaryOutcome.Fail;
                            checkFlagsAndPause(measurementSelector, value, limit, out okToRetest, out doRetest, out abortFlag);
                        } while (okToRetest);
                        addTestResult(measurementSelector, value, limit);
                    }
                }

                if (AbortRequested)
                    outcome = PrimaryOutcome.Abort;
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (doRetest);

            SelfTestUtils.recallLatches(latchList, latchValues);

            return outcome;
        }

        /// <summary>
        /// Writes latchValue to the offset DAC and calls MiscUtils.sleep(100) before reading
        /// ALC_MOD_DRIVE. It returns that reading times tempFactor, which is computed from a new
        /// ALC_TC reading on every call.
        /// </summary>
        private double testModOffset(double latchValue)
        {
            DutAs<ISourceAdjustment>().WriteLatch("RF: ALC_MOD_OFFSET_DAC", latchValue);
            MiscUtils.sleep(100);
			string s;
            double value = DutAs<ISourceAdjustment>().ReadAbus("RF: ALC_MOD_DRIVE", 256, 20, 0);
            s = string.Format("\nALC_MOD_OFFSET_DAC at {0}:\nMeasured ALC_MOD_DRIVE is {1}", latchValue, value);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);

            double tempFactor;
            // Both branches use the same resistor values and formula, so tempFactor comes out the
            // same for either kind of unit.
            if (Dut.IsuWave)
            {
                // resistors based on isuWave schematic
                double R3 = 40200; // R3 = resistor to ALC_MOD_OFFSET_DAC_nosw nosw
                double R9 = 11000; // R9 = B resistor to ALC_TC_ADJ_nosw
                double DACVnom = DutAs<ISourceAdjustment>().ReadAbus("RF: ALC_TC", 256, 20, 0);
                s = "Measured box temperature is " + DACVnom * 100;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);
                // tempFactor is the share of 10/R3 in the sum 10/R3 + DACVnom/R9. For DACVnom 0.25
                // it is 2.4876e-4 / (2.4876e-4 + 2.2727e-5), about 0.916, so a reading of 1.0
                // returns about 0.916. DACVnom 0 gives exactly 1, and a larger DACVnom gives a
                // smaller factor.
                tempFactor = (10 / R3) / ((10 / R3) + (DACVnom / R9));
                s = "Scaling factor is " + tempFactor;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);
            }
            else
            {
                // resistors based on carronade schematic
                double R3 = 40200; // R3 = resistor to ALC_MOD_OFFSET_DAC_nosw nosw
                double R9 = 11000; // R9 = B resistor to ALC_TC_ADJ_nosw
                double DACVnom = DutAs<ISourceAdjustment>().ReadAbus("RF: ALC_TC", 256, 20, 0);
                s = "Measured box temperature is " + DACVnom * 100;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);
                tempFactor = (10 / R3) / ((10 / R3) + (DACVnom / R9));
                s = "Scaling factor is " + tempFactor;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);
            }
            return value * tempFactor;
        }

        /// <summary>
        /// Same steps as testModOffset, but it writes ALC_REF_DAC, whose codes run from 0 to 65535
        /// in UserRun. ALC_TC is read again on each call, so each result is scaled by the reading
        /// taken at that moment.
        /// </summary>
        private double testReference(double latchValue)
        {
            double R3 = 40200; // R3 = resistor to ALC_MOD_OFFSET_DAC_nosw
            double R9 = 11000; // R9 = B resistor to ALC_TC_ADJ_nosw
            DutAs<ISourceAdjustment>().WriteLatch("RF: ALC_REF_DAC", latchValue);
            MiscUtils.sleep(100);
			string s;
            double value = DutAs<ISourceAdjustment>().ReadAbus("RF: ALC_MOD_DRIVE", 256, 20, 0);
            s = string.Format("\nALC_REF_DAC at {0}:\nMeasured ALC_MOD_DRIVE is {1}", latchValue, value);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);
            double DACVnom = DutAs<ISourceAdjustment>().ReadAbus("RF: ALC_TC", 256, 20, 0);
            s = "Measured box temperature is " + DACVnom * 100;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);
            double tempFactor = (10 / R3) / ((10 / R3) + (DACVnom / R9));
            s = "Scaling factor is " + tempFactor;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);
            return value*tempFactor;
        }

        /// <summary>
        /// Saved before and recalled after the retest loop. latchValues is sized from this list and
        /// must stay declared after it, because static initializers run in text order. Both arrays
        /// are static, so all instances share them.
        /// </summary>
        private static string[] latchList = new string[] {
            "RF: ATTEN",
            "RF: RF_BAND_SEL",
            "RF: ALC_AM_ENABLE",
            "RF: ALC_BLANK_L",
            "RF: ALC_MOD_LIN_DAC",
            "RF: ALC_TC_ADJ_DAC",
            "RF: ALC_MOD_OFFSET_DAC",
            "RF: ALC_MOD_GAIN_DAC",
            "RF: ALC_HI_DIST_DAC",
            "RF: ALC_LO_DIST_DAC",
            "RF: ALC_DIST_ADJ_HI_DAC",
            "RF: ALC_DIST_ADJ_LO_DAC",
            "RF: ALC_MOD_LIN_DAC",
            "RF: ALC_BULK_R_DAC",
            "RF: ALC_AM_INPUT_GAIN_DAC",
            "RF: ALC_REF_DAC",
            "RF: ALC_DETECTOR_OFFSET_DAC",
            "RF: ALC_DET_BW_SEL",
            "RF: ALC_INT_GATE_HOLD_L",
            "RF: ALC_HOLD_MUX",
            "RF: ALC_INT_BW_CTL",
            "RF: ALC_MOD_DRV_CTL",
            "RF: ALC_OPEN_LOOP_H",
            "RF: ALC_RF_OFF_L",
            "RF: RF_PULSE_MOD_MUX",
            "RF: MOD_PATH_LATCH", "RF: ALC_POWER_LIMIT_DAC"
        };
        private static UInt32[] latchValues = new UInt32[latchList.Length];
    }
}
