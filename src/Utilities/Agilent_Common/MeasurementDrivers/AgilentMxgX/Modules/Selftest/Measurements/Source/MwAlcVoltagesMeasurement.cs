/*
 * Runs a microwave ALC board self-test that reads 22 ABUS voltage and temperature nodes, corrects
 * each reading for box temperature and checks it against its limits. The front panel frequency is
 * first set to 22000 MHz on models whose maximum frequency is above 20 GHz, and to 4000 MHz
 * otherwise. The box temperature is read once, before any pass, and is shared by every test
 * condition. Each pass walks the parameter table in order, compares, pauses and records each
 * corrected datum under its index. The pass repeats while checkFlagsAndPause requests a retest,
 * and the original frequency is restored at the end.
 */
using System;
using System.ComponentModel;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Modules;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Measurements.MTh;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.InstrumentIO;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.CalTest.Modules.MxgSelfTest.Utilities;


namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// CalTest Module for MW ALC voltages self-test
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1101, "Mw Alc Voltages Test", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    internal class MwAlcVoltages : MxgSelfTestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MwAlcVoltages"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        public MwAlcVoltages(System.ComponentModel.IContainer container) : base(container)
        {
        }

        public MwAlcVoltages()
        {
        }

        #region Test Properties
        /// <summary>
        /// One row of the test table: the ABUS node to read, plus the factor and sign that scale
        /// the box-temperature correction for that node.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            /// <summary>
            /// For most rows this factor is divided by 55 before use, and zero disables the
            /// correction. The -9VPTAT row uses it per degree without the divisor. The FPGA TEMP
            /// row uses 55, so its correction reduces to sign * (box temperature - 38.6).
            /// </summary>
            public double tempScaleFactor;
            public int tempScaleSign;
            public string abusName;
            public testParams(string condName, double scaleFactor, int scaleSign, string abusNode)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
                abusName = abusNode;
            }
        }
        #endregion //  Test Properties

        /// <summary>
        /// Starts the MwAlcVoltages self-test module.
        /// </summary>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(Object[] passParameters)
        {
            initSelfTestUtils();

            bool retest = false;
            bool loop = false;
            bool passParamsPresent = false;
            double averageDatumValue = 0;
            // Volts added to the +5VF datum only on models above 20 GHz, after the temperature
            // correction.
            double doublerOffset = 0.21;
            double boxTemperature;
            double temperatureCorrection;
            // Both originals are captured before the frequency is changed. The front panel value
            // is written back before returning, and the maximum frequency selects the test
            // frequency and the +5VF doubler offset.
            double origFrontPanelFreq = Dut.Frequency_MHz;
            double origMaxFreq = mDut.MaxFrequency_MHz;
            // Indexed by table position, so this array must be at least as long as testParamsList.
            double[] measList = new double[22];
            int index = 0;
            int operationNumber = this.OperationNumber;

            // One step per table row, to match the single IncrementProgress call made for each
            // condition.
            base.SetProgressBarTotalSteps(22);

            string sMessage;

            // Init status variable
            PrimaryOutcome finalOutcome;

            // Testcondition Name, temp Scale Factor, temp Scale sign, ABUS node
            // Note testcondition name must have standard spec parameter naming for oop spec tracking.  Ie.. loLevel=0 or Loss=3.3
            testParams[] testParamsList = 
            {   
                new testParams("ALC +12VF", 0.0412, 1, "MW: +12VF"),
                new testParams("ALC -12VF", 0.0168, 1, "MW: -12VF"),
                new testParams("ALC +12VA", 0.0761, 1, "MW: +12VA"),
                new testParams("ALC +5VF", 0.0184, 1, "MW: +5VF"),
                new testParams("ALC -9VPTAT @25C Ambient", 0.0300, 1, "MW: -9VPTAT"),
                new testParams("ALC +8VA", 0.0044, 1, "MW: +8VA"),
                new testParams("ALC -5VA", 0.0433, -1, "MW: -5VA"),
                new testParams("ALC +10VF", 0.0180, 1, "MW: +10VF"),
                new testParams("ALC -10VF", 0.0175, -1, "MW: -10VF"),
                new testParams("ALC +2.5V ADC Reference", 0, 1, "MW: +2.5V_REF_48"),
                new testParams("ALC ACOM", 0, 1, "MW: ACOM_56"),
                new testParams("ALC FPGA TEMP", 55, -1, "MW: FPGA_TEMP"),
                new testParams("ALC VCCINT +1.0V", 0, 1, "MW: VCCINT_1V0"),
                new testParams("ALC ACCAUX +2.5V", 0, 1, "MW: VCCAUX_2V5"),
                new testParams("ALC VREFP +2.5V", 0, 1, "MW: VREFP_2V5"),
                new testParams("ALC VREFN 0V", 0, 1, "MW: VREFN_0V"),
                new testParams("ALC MGT AVCC PLL +1.2V", 0, 1, "MW: MGT_AVCC_PLL_1V2"),
                new testParams("ALC MGT AVTT +1.2V", 0, 1, "MW: MGT_AVTT_1V2"),
                new testParams("ALC MGT AVCC +1.0V", 0.0011, 1, "MW: MGT_AVCC_1V0"),
                new testParams("ALC +12VD", 0.0072, 1, "MW: +12VD"),
                new testParams("ALC +5VD", 0.0022, -1, "MW: +5VD"),
                new testParams("ALC +3.3VD", 0, 1, "MW: +3.3VD"),
            };

            // do self test
            if (origMaxFreq > 20E03)
            {
                // 20E03 MHz is the 20 GHz boundary, and the same test gates the +5VF doubler
                // offset below.
                Dut.Frequency_MHz = 22000; //RF switch off, corrective level offset
            }
            else
            {
                Dut.Frequency_MHz = 4000;
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz");

            // The ALC_TC reading is scaled by 100 to give degrees C. A reading of 0.386 gives 38.6
            // C, the reference point at which every temperature correction is zero.
            boxTemperature = Dut.ReadAbus("RF: ALC_TC", 1024, 20.0, 0) * 100;
            sMessage = String.Format("Measured box temperature is {0} C.\n", boxTemperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

            // if the measurement loop needs to be repeated, because of the pause, loop = True.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);

                MxgCalUtils.checkInstErrors(Dut);

                // Reset at the start of every pass, so a failure from an earlier pass does not
                // carry into a retest.
                finalOutcome = PrimaryOutcome.Pass;

                // and the retest is not required anymore
                retest = false;

                // retest was just cleared, so only checkFlagsAndPause within this pass can request
                // another pass.
                if (!retest) // don't repeat the measurement if retest is enabled
                {
                    if (!AbortRequested) // abort the measurement, if abort is requested
                    {
                        for (int i = 0; i < testParamsList.Length; i++)
                        {
                            // Copied so the limit check, pause handling and result recording all
                            // refer to the same spec row.
                            index = i;//record index for compareDatumToLimits function

                            // print some info to the display and protocol file
                            sMessage = String.Format("Test Condition: {0}", testParamsList[i].testConditionName);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            sMessage = String.Format("  ABUS Node: {0}", testParamsList[i].abusName);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            sMessage = String.Format("  Temperature Scale Value: {0}", testParamsList[i].tempScaleFactor);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            sMessage = String.Format("  Temperature Scale Sign: {0}", testParamsList[i].tempScaleSign);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            // make the temperature correction
                            temperatureCorrection = testParamsList[i].tempScaleSign * ((boxTemperature - 38.6) * testParamsList[i].tempScaleFactor / 55);
                            // The correction above is sign * (boxTemperature - 38.6) * factor /
                            // 55. For example, at 49.6 C the +12VA row gives 11 * 0.0761 / 55 ≈
                            // 0.0152 V added to the reading.
                            sMessage = String.Format("  Temperature Correction: {0}", temperatureCorrection);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            // Re-reads the same node for as long as checkFlagsAndPause returns
                            // loop = true. Each re-read is corrected and limit-checked again.
                            do
                            {
                                // The -9VPTAT row ignores the sign and the divided correction and
                                // adds (boxTemperature - 38.6) * 0.03 directly. For example, at
                                // 48.6 C this adds 0.30 V to the measured value.
                                if (testParamsList[i].testConditionName.Equals("ALC -9VPTAT @25C Ambient"))
                                {
                                    measList[i] = Dut.ReadAbus(testParamsList[i].abusName, 1024, 20.0, 0);
                                    sMessage = String.Format("Measured -9VPTAT voltage is {0}V.", measList[i]);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);
                                    // measList[i] is overwritten with the corrected value here,
                                    // unlike the other branch, which keeps the raw reading.
                                    measList[i] = measList[i] + ((boxTemperature - 38.6) * testParamsList[i].tempScaleFactor);
                                    averageDatumValue = measList[i];
                                    sMessage = String.Format("  ** DATUM value + temp correction = {0}", averageDatumValue);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);
                                }
                                else
                                {
                                    measList[i] = Dut.ReadAbus(testParamsList[i].abusName, 1024, 20.0, 0);
                                    // For the other rows the raw reading stays in measList, and
                                    // only the datum carries the correction.
                                    averageDatumValue = measList[i] + temperatureCorrection;
                                    sMessage = String.Format("  ** DATUM value + temp correction = {0}", averageDatumValue);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);
                                    sMessage = String.Format("Measured voltage for {0} is {1}V.", testParamsList[i].testConditionName, averageDatumValue);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);
                                }

                                // Additional correction for 20-26.5GHz models
                                if (testParamsList[i].testConditionName.Equals("ALC +5VF"))
                                {
                                    // Applies only to the +5VF row and only on models above 20
                                    // GHz. The datum at that point already includes the
                                    // temperature correction.
                                    if (origMaxFreq > 20E03)
                                    {
                                        averageDatumValue = averageDatumValue + doublerOffset;
                                        sMessage = String.Format("  ** DATUM value + temp correction + 40 Doubler correction = {0}", averageDatumValue);
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);
                                    }
                                }

                                // Any failing reading, including one taken on a repeated loop,
                                // sets the pass outcome to Fail. A later passing reading does not
                                // clear it.
                                if (!compareDatumToLimits(index, averageDatumValue, testParamsList[i].testConditionName))
                                    finalOutcome = PrimaryOutcome.Fail;

                                // loop repeats this condition, and retest repeats the whole pass
                                // after the footer is written.
                                checkFlagsAndPause(index,
                                                    averageDatumValue,
                                                    testParamsList[i].testConditionName,
                                                    out loop,
                                                    out retest,
                                                    out passParamsPresent);
                            } while (loop);

                            // Only the last datum from the inner loop is recorded for this
                            // condition.
                            addTestResult(index, averageDatumValue, testParamsList[i].testConditionName);

                            IncrementProgress();
                        } // for index
                    } // if (!AbortRequested)
                } // if

                // abort the measurement if abort is requested
                if (AbortRequested)
                    finalOutcome = PrimaryOutcome.Abort;

                // The instrument error check and the footer run once per pass, including an
                // aborted pass, using that pass's outcome.
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, finalOutcome);
            } while (retest); // do as long as retest is required

            // Restored once, after the last pass, so any retest passes run at the test frequency.
            Dut.Frequency_MHz = origFrontPanelFreq;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, "Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz");
            return finalOutcome;
        } // UserRun(object[] passParameters)
    } // class
} // namespace
