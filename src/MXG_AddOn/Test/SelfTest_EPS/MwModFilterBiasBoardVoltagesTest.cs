/*
 * Runs a self-test on the microwave modulation filter bias board: it reads ABUS nodes, adds a
 * temperature correction to each value and checks it against limits. UserRun saves the MOD_FILTER
 * latch, sets the source to 4000 MHz and reads the box temperature once. It then walks an 18-row
 * table and picks how to measure each row from substrings of its name. Raw readings are kept in
 * measuredDatums by row index so the later Bias Current rows can be computed from them, which
 * makes the table order part of the logic. Afterwards the frequency and latch are restored.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon; 
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.Common.CommonInterfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.TmSite;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute((ushort)1301, "Mw Mod Filter Bias Board Voltages Test", OperationTypeEnum.AcceptanceTest, OperationRecoverTypeEnum.MustRun)]
    internal class MwModFilterBiasBoardVoltages : MxgSelfTestBase
    {
        /// <summary>
        /// One row of the test table. tempScaleFactor and tempScaleSign feed the temperature
        /// correction, and abusNodeName is the node read. modFilterCtrl means something different
        /// per row: a mask for the (Off)/(On) latch rows, a frequency in MHz for the SW_Fault rows,
        /// and 0 where it is not used.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double tempScaleFactor;
            public int tempScaleSign;
            public string abusNodeName;
            public double modFilterCtrl;

            public testParams(string condName,
                double scaleFactor, int scaleSign,
                string node, double control)
            {
                this.testConditionName = condName;
                this.tempScaleFactor = scaleFactor;
                this.tempScaleSign = scaleSign;
                this.abusNodeName = node;
                this.modFilterCtrl = control;
            }
        };


        /// <summary>
        /// Both constructors only forward to MxgSelfTestBase and do no setup of their own.
        /// </summary>
        public MwModFilterBiasBoardVoltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }


        public MwModFilterBiasBoardVoltages()
            : base()
        {
        }

        /// <summary>
        /// These fields are static, so the latch names and the values saved from them are shared by
        /// every instance. latchValues is sized from latchList, filled by saveLatches and written
        /// back by recallLatches.
        /// </summary>
        private static string[] latchList = new string[] { "MW: MOD_FILTER" };
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        public override PrimaryOutcome UserRun(System.Object[] passParameters)
        {
            initSelfTestUtils();
            bool condRepeat = false;
            bool abortFlag = false;
            bool testRepeat = false;
            double averageDatum = 0.0;

            double boxTemperature;
            double temperatureCorrection;

            // These are the divisors for the bias current rows: VD1 current divides by
            // powerMeterInput, and VD2 to VD4 divide by ps1Voltage.
            double powerMeterInput = 3.025; // pin 3 measurement
            double ps1Voltage = 2.000;

            // The frequency is captured before it is changed so it can be restored after the
            // repeat loop. instMaxFreq decides which SW_Fault rows are run.
            double originalFrequencyMHz = ((ISourceAdjustment)mDut).Frequency_MHz;
            double instMaxFreq = mDut.MaxFrequency_MHz;

            // Holds the uncorrected reading of each row at its table index. Only the Bias Current
            // rows read earlier entries back.
            double[] measuredDatums = new double[18];

            int filterIndex;

            int operationNumber = this.OperationNumber;
            string textString;

            string modFilterLatchName = latchList[0]; // "MW: MOD_FILTER"

            // The latch is saved before any latch write so that recallLatches at the end can undo
            // the (Off)/(On) rows.
            SelfTestUtils.saveLatches(latchList, latchValues);

            PrimaryOutcome testOutcome = PrimaryOutcome.Pass;

            // There is one step per table row. SW_Fault rows skipped above the instrument maximum
            // never call IncrementProgress, so the bar can stop short of 18.
            SetProgressBarTotalSteps(18);

            // Row order matters. Bias Current rows use measuredDatums[2] (+12VSW On), [4] (+9VSW
            // On) and [5] to [8] (VD1 to VD4 Bias Voltage), so those rows must come first. Each
            // switch's (Off) row comes before its (On) row.
            testParams[] testConditions = new testParams[]
                { 
                    new testParams("MODF -15VF1", 0.0772, (-1), "MW: MODF_6", 0 ),
                    new testParams("+12VSW (Off)", 0.0000, (+1), "MW: MODF_0", 183 ),
                    new testParams("+12VSW (On)", 0.1554, (+1), "MW: MODF_0", 64 ),
                    new testParams("+9VSW (Off)", 0.000, (+1), "MW: MODF_5", 183 ),
                    new testParams("+9VSW (On)", 0.0196, (+1), "MW: MODF_5", 64 ),
                    new testParams("VD1 Bias Voltage", 0.0165, (+1), "MW: MODF_1", 0 ),
                    new testParams("VD2 Bias Voltage", 0.1270, (+1), "MW: MODF_2", 0 ),
                    new testParams("VD3 Bias Voltage", 0.1270, (+1), "MW: MODF_3", 0 ),
                    new testParams("VD4 Bias Voltage", 0.1270, (+1), "MW: MODF_4", 0 ),
                    new testParams("VD1 Bias Current (mA)", 1.0280, (+1), "MW: MODF_1", 0 ),
                    new testParams("VD2 Bias Current (mA)", 4.467, (+1), "MW: MODF_2", 0 ),
                    new testParams("VD3 Bias Current (mA)", 5.009, (+1), "MW: MODF_3", 0 ),
                    new testParams("VD4 Bias Current (mA)", 4.726, (+1), "MW: MODF_4", 0 ),
                    new testParams("SW_Fault @ 4GHz", 0.0399, (-1), "MW: MODF_7", 4000 ),
                    new testParams("SW_Fault @ 6GHz", 0.0399, (-1), "MW: MODF_7", 6000 ),
                    new testParams("SW_Fault @ 9GHz", 0.0399, (-1), "MW: MODF_7", 9000 ),
                    new testParams("SW_Fault @ 16GHz", 0.0399, (-1), "MW: MODF_7", 16000 ),
                    new testParams("SW_Fault @ 22GHz", 0.0399, (-1), "MW: MODF_7", 22000 )
                };


            ((ISourceAdjustment)Dut).Frequency_MHz = 4000.0;
            // The source was just set to 4000 MHz, and this logs the value read back from the
            // instrument.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Setting front panel frequency to " + ((ISourceAdjustment)Dut).Frequency_MHz + " MHz");

            Dut.WriteDevice("diag:fmwr:test 3103,0,4,''");

            // The ABUS reading is scaled by 100 to give degrees C. For example, a reading of 0.386
            // gives 38.6 C, the temperature at which every correction below is zero.
            boxTemperature = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_TC", 128, 20.0, 0.0) * 100.0;

            textString = String.Format("Measured box temperature is {0} C.\n", boxTemperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);


            // This loop repeats the whole test while checkFlagsAndPause reports testRepeat. Each
            // pass resets the outcome to Pass and writes a fresh log header.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);


                testOutcome = PrimaryOutcome.Pass;
                testRepeat = false;

                if (!testRepeat && !AbortRequested)
                {
                    // This loop covers rows 0 to 15. Rows 16 and 17, the two highest SW_Fault
                    // frequencies, are handled by the second loop below.
                    for (filterIndex = 0; filterIndex < 16; filterIndex++)
                    {
                        textString = String.Format("Test Condition: {0}", testConditions[filterIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        textString = String.Format("  ABUS Name: {0}.", testConditions[filterIndex].abusNodeName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        textString = String.Format("  Temperature Scale Value: {0}.", testConditions[filterIndex].tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        textString = String.Format("  Temperature Scale Sign: {0}", testConditions[filterIndex].tempScaleSign);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        textString = String.Format("  Mod Filter Control: {0}.", testConditions[filterIndex].modFilterCtrl);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        // The correction is linear from the 38.6 C reference: sign * (T - 38.6) *
                        // factor / 55. For example, at T = 48.6 C the MODF -15VF1 row gives -1 *
                        // 10 * 0.0772 / 55, about -0.0140.
                        temperatureCorrection = testConditions[filterIndex].tempScaleSign * ((boxTemperature - 38.6) *
                            testConditions[filterIndex].tempScaleFactor / 55.0);

                        textString = String.Format("  Temperature Correction: {0}", temperatureCorrection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                        // SW_Fault rows whose frequency is above the instrument maximum are
                        // skipped with no measurement, no result and no progress step.
                        if (testConditions[filterIndex].testConditionName.Contains("SW_Fault") &&
                            testConditions[filterIndex].modFilterCtrl > instMaxFreq)
                            continue;

                        // This inner loop repeats the measurement while checkFlagsAndPause sets
                        // condRepeat. The else-if chain tests name substrings in order: SW_Fault
                        // and Bias names are matched before (Off)/(On), and any other name, such
                        // as MODF -15VF1, falls to the plain read at the end.
                        do //  (userResponseOK);
                        {
                            if (testConditions[filterIndex].testConditionName.Contains("SW_Fault"))
                            {
                                // The source is tuned to the row's frequency in MHz, with a 10 ms
                                // wait before reading. This reading is not stored in
                                // measuredDatums.
                                if (testConditions[filterIndex].modFilterCtrl <= instMaxFreq)
                                {
                                    ((ISourceAdjustment)Dut).Frequency_MHz = testConditions[filterIndex].modFilterCtrl;
                                    MiscUtils.sleep(10);
                                    averageDatum = ((ISourceAdjustment)Dut).ReadAbus(testConditions[filterIndex].abusNodeName,
                                            1024, 20.0, 0.0) + temperatureCorrection;

                                    textString = String.Format("  ** DATUM value + temp correction = {0}", averageDatum);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);
                                }
                            }
                            else if (testConditions[filterIndex].testConditionName.Contains("Bias Current"))
                            {
                                // Each current is a voltage drop divided by a divisor and scaled
                                // by 1000 to give mA, using readings stored earlier in this pass.
                                // For example, if row 2 read 12.000 and row 6 read 11.990, VD2
                                // gives (0.010 / 2.000) * 1000 = 5 mA. A name not listed leaves
                                // its entry unchanged.
                                switch (testConditions[filterIndex].testConditionName)
                                {
                                    case "VD1 Bias Current (mA)":
                                        measuredDatums[filterIndex] = ((measuredDatums[4] - measuredDatums[5]) / powerMeterInput) * 1000.0;
                                        break;
                                    case "VD2 Bias Current (mA)":
                                        measuredDatums[filterIndex] = ((measuredDatums[2] - measuredDatums[6]) / ps1Voltage) * 1000.0;
                                        break;
                                    case "VD3 Bias Current (mA)":
                                        measuredDatums[filterIndex] = ((measuredDatums[2] - measuredDatums[7]) / ps1Voltage) * 1000.0;
                                        break;
                                    case "VD4 Bias Current (mA)":
                                        measuredDatums[filterIndex] = ((measuredDatums[2] - measuredDatums[8]) / ps1Voltage) * 1000.0; ;
                                        break;
                                    default:
                                        break;
                                }
                                // The correction is added only after the current is computed, so
                                // the stored currents stay uncorrected.
                                averageDatum = measuredDatums[filterIndex] + temperatureCorrection;

                                textString = String.Format("  ** DATUM value + temp correction = {0}", averageDatum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);
                            }
                            else if (testConditions[filterIndex].testConditionName.Contains("Bias Voltage"))
                            {
                                measuredDatums[filterIndex] = ((ISourceAdjustment)Dut).ReadAbus(testConditions[filterIndex].abusNodeName,
                                                                1024, 20.0, 0.0);
                                averageDatum = measuredDatums[filterIndex] + temperatureCorrection;

                                textString = String.Format("  ** DATUM value + temp correction = {0}", averageDatum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);
                            }
                            else if (testConditions[filterIndex].testConditionName.Contains("(Off)"))
                            {
                                // ANDing with 183 (binary 10110111) clears bits 3 and 6 of the
                                // current latch value and keeps the rest. The read follows a 350
                                // ms wait.
                                int originalVal = (int)((ISourceAdjustment)Dut).ReadLatch(modFilterLatchName);
                                ((ISourceAdjustment)Dut).WriteLatch(modFilterLatchName,
                                        originalVal & (int)testConditions[filterIndex].modFilterCtrl);
                                MiscUtils.sleep(350);
                                measuredDatums[filterIndex] = ((ISourceAdjustment)Dut).ReadAbus(testConditions[filterIndex].abusNodeName,
                                                                1024, 20.0, 0.0);
                                averageDatum = measuredDatums[filterIndex] + temperatureCorrection;

                                textString = String.Format("  ** DATUM value + temp correction = {0}", averageDatum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                            }
                            else if (testConditions[filterIndex].testConditionName.Contains("(On)"))
                            {
                                // ORing with 64 sets only bit 6, so bit 3, cleared by the
                                // preceding (Off) row, stays cleared. The read follows a 100 ms
                                // wait.
                                int originalVal = (int)((ISourceAdjustment)Dut).ReadLatch(modFilterLatchName);
                                ((ISourceAdjustment)Dut).WriteLatch(modFilterLatchName,
                                        originalVal | (int)testConditions[filterIndex].modFilterCtrl);
                                MiscUtils.sleep(100);
                                measuredDatums[filterIndex] = ((ISourceAdjustment)Dut).ReadAbus(testConditions[filterIndex].abusNodeName,
                                                                1024, 20.0, 0.0);
                                averageDatum = measuredDatums[filterIndex] + temperatureCorrection;

                                textString = String.Format("  ** DATUM value + temp correction = {0}", averageDatum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);
                            }
                            else
                            {
                                // Rows with no mask or frequency step are read directly and stored
                                // uncorrected.
                                measuredDatums[filterIndex] = ((ISourceAdjustment)Dut).ReadAbus(testConditions[filterIndex].abusNodeName,
                                                                1024, 20.0, 0.0);
                                averageDatum = measuredDatums[filterIndex] + temperatureCorrection;

                                textString = String.Format("  ** DATUM value + temp correction = {0}", averageDatum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);
                            }

                            // A failure marks the whole test failed, but the remaining rows still
                            // run.
                            if (!compareDatumToLimits(filterIndex, averageDatum, testConditions[filterIndex].testConditionName))
                                testOutcome = PrimaryOutcome.Fail;

                                                        
                            // The condRepeat and testRepeat outputs drive the per-row and
                            // whole-test repeat loops.
                            checkFlagsAndPause(filterIndex, averageDatum,
                                testConditions[filterIndex].testConditionName,
                                out condRepeat, out testRepeat, out abortFlag);

                        } while (condRepeat);

                        // The result is recorded once per row, after any repeats, using the last
                        // value measured.
                        addTestResult(filterIndex, averageDatum, testConditions[filterIndex].testConditionName);

                        IncrementProgress();
                    }

                    // This loop handles rows 16 and 17 and runs each only when its frequency is
                    // within Dut.MaxFrequency_MHz.
                    for (filterIndex = 16; filterIndex < testConditions.Length; filterIndex++)
                    {
                        if (testConditions[filterIndex].modFilterCtrl <= Dut.MaxFrequency_MHz)
                        {
                            textString = String.Format("Test Condition: {0}", testConditions[filterIndex].testConditionName);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                            textString = String.Format("  ABUS Name: {0}.", testConditions[filterIndex].abusNodeName);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                            textString = String.Format("  Temperature Scale Value: {0}.", testConditions[filterIndex].tempScaleFactor);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                            textString = String.Format("  Temperature Scale Sign: {0}", testConditions[filterIndex].tempScaleSign);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                            textString = String.Format("  Mod Filter Control: {0}.", testConditions[filterIndex].modFilterCtrl);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                            // The sign is taken from row 17. Both rows handled here have sign -1.
                            temperatureCorrection = testConditions[17].tempScaleSign * ((boxTemperature - 38.6) *
                                testConditions[filterIndex].tempScaleFactor / 55.0);

                            textString = String.Format("  Temperature Correction: {0}", temperatureCorrection);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                            ((ISourceAdjustment)Dut).Frequency_MHz = testConditions[filterIndex].modFilterCtrl;
                            // Tuning to the row's frequency happens once, before the repeat loop,
                            // followed by a 10 ms wait.
                            MiscUtils.sleep(10);

                            do //(userResponseOK);
                            {
                                // The corrected reading is used directly and is not stored in
                                // measuredDatums.
                                averageDatum = ((ISourceAdjustment)Dut).ReadAbus(testConditions[filterIndex].abusNodeName,
                                                1024, 20.0, 0.0) + temperatureCorrection;

                                textString = String.Format("  ** DATUM value + temp correction = {0}", averageDatum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, textString);

                                if (!compareDatumToLimits(filterIndex, averageDatum, testConditions[filterIndex].testConditionName))
                                    testOutcome = PrimaryOutcome.Fail;

                                checkFlagsAndPause(filterIndex, averageDatum,
                                    testConditions[filterIndex].testConditionName,
                                    out condRepeat, out testRepeat, out abortFlag);

                                addTestResult(filterIndex, averageDatum, testConditions[filterIndex].testConditionName);

                                IncrementProgress();

                            } while (condRepeat);
                        }
                    }
                }

                // An abort request replaces Pass or Fail with SystemError for this pass.
                if (AbortRequested)
                    testOutcome = PrimaryOutcome.SystemError;


                // Checks instrument errors again and closes the log section with this pass's
                // outcome.
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome); 

            } while (testRepeat);

            ((ISourceAdjustment)Dut).Frequency_MHz = originalFrequencyMHz;
            // The frequency is restored once after all passes and read back for the log.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Setting front panel frequency back to " + ((ISourceAdjustment)Dut).Frequency_MHz + " MHz");

            // Writes back the latch value saved at the start, which undoes the (Off)/(On) latch
            // writes.
            SelfTestUtils.recallLatches(latchList, latchValues);

            // The result is Pass only if no row failed its limits in the last pass and no abort
            // was requested.
            return testOutcome;
        }
    }
}
