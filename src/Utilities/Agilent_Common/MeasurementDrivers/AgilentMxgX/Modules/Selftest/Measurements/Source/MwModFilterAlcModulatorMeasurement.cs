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
    /// Measures MW modulator current at a low and a high ALC detector level and reports their
    /// difference, after first setting up the 20 multiplier detectors. Every latch it writes is
    /// saved first and recalled at the end.
    /// </summary>
    [CalTestAlgorithm(1302, "Mw Mod Filter Alc Modulator Test", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    internal class MwModFilterAlcModulator : MxgSelfTestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MwModFilterAlcModulator"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        public MwModFilterAlcModulator(System.ComponentModel.IContainer container) : base(container)
        {
        }

        public MwModFilterAlcModulator()
        {
        }

        /// <summary>
        /// Every latch this test writes. The list drives both the save and the recall.
        /// </summary>
        private static string[] latchList = 
        {
                                                "MW: ALC_MOD_OFFSET_DAC",
                                                "MW: ALC_OPEN_LOOP_H",
                                                "MW: ALC_RF_OFF_L",
                                                "MW: MOD_OUT_OPEN_H",
                                                "MW: MULT20_ATTEN1",
                                                "MW: MULT20_ATTEN2",
                                                "MW: MULT20_GAIN_DAC",
                                                "MW: MULT20_SW"
        };

        /// <summary>
        /// Must stay declared after latchList. Static field initializers run in textual order, so
        /// moving this line up would read latchList before it is set and fail at type
        /// initialization. Because it is static, the buffer is shared by all instances.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        #region Test Properties

        /// <summary>
        /// mult20corr is a nominal value that is scaled by the measured multiplier deviation to
        /// give the MW: HIBx10 target. detOutputVal is passed through as the first argument of
        /// setAlcDetOut.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double tempScaleFactor;
            public int tempScaleSign;
            public double mult20corr;
            public double detOutputVal;

            public testParams(string condName, double scaleFactor, int scaleSign, double mult20, double detOutput)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
                mult20corr = mult20;
                detOutputVal = detOutput;
            }
        }
        #endregion //  Test Properties

        /// <summary>
        /// Starts the Mw ALC Modulator Test self-test module.
        /// </summary>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(Object[] passParameters)
        {
            initSelfTestUtils();

            bool retest = false;
            bool loop = false;
            bool passParamsPresent = false;
            // Starts at -999 so that rows skipped because the multiplier setup failed report -999
            // to the limits check.
            double averageDatumValue = -999;
            double overallMult20corr = 0;
            double mult20corr = 0;
            double boxTemperature;
            double temperatureCorrection;
            double origFrontPanelFreq = Dut.Frequency_MHz;
            // Element 0 holds the low power current and element 1 the high power current. The
            // Delta row reads both, so it must stay after them in testParamsList.
            double[] meas1List = new double[3];
            int index = 0;
            int operationNumber = this.OperationNumber;

            // Save latches
            SelfTestUtils.saveLatches(latchList, latchValues);

            //main measurement 
            base.SetProgressBarTotalSteps(3);

            string sMessage;

            PrimaryOutcome finalOutcome;

            // Testcondition Name, temp Scale Factor, temp Scale sign, 20multcorr, Det Output Value
            // Note testcondition name must have standard spec parameter naming for oop spec tracking.  Ie.. loLevel=0 or Loss=3.3
            testParams[] testParamsList = 
            {   
                new testParams("Modulator Current, Low Pwr", 0, 1, -0.02, 33500),
                new testParams("Modulator Current, High Pwr", 0.013, 1, -1.2, 43500),
                new testParams("Modulator Current, Delta", 0, 1, 0 ,0),
            };

            // do self test
            Dut.Frequency_MHz = 4000; //required for Ilim2, for fine reading

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz");
            SelfTestUtils.initOutput();

            // prepare the instrument (manually pull up 20M doubler relay)
            Dut.WriteDevice("diag:fmwr:test 3103,0,4,''");

            // set 20M multiplier detector level and read box temperature 
            mult20corr = set20MultDetLvl(0.5654250000000001, -1.73754, 46, 57, 2048);
            // set20MultDetLvl has just run and returns -999 when either detector iteration fails;
            // every row below then skips its measurement. The ALC_TC reading times 100 gives
            // degrees C.
            boxTemperature = Dut.ReadAbus("RF: ALC_TC", 1024, 20.0, 0) * 100;

            sMessage = String.Format("Measured box temperature is {0} C.\n", boxTemperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

            // if the measurement loop needs to be repeated, because of the pause, loop = True.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                finalOutcome = PrimaryOutcome.Pass;
                // and the retest is not required anymore
                retest = false;

                if (!retest) // don't repeat the measurement if retest is enabled
                {
                    if (!AbortRequested) // abort the measurement, if abort is requested
                    {
                        for (int tcCtr = 0; tcCtr < testParamsList.Length; tcCtr++)
                        {
                            //record index for compareDatumToLimits function
                            index = tcCtr;

                            // print some info to the display and protocol file
                            sMessage = String.Format("Test Condition: {0}", testParamsList[tcCtr].testConditionName);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            sMessage = String.Format("  Temperature Scale Value: {0}", testParamsList[tcCtr].tempScaleFactor);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            sMessage = String.Format("  Temperature Scale Sign: {0}", testParamsList[tcCtr].tempScaleSign);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            sMessage = String.Format("  20 Multiplier Correction: {0}", testParamsList[tcCtr].mult20corr);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            sMessage = String.Format("  Detector Output Value: {0}", testParamsList[tcCtr].detOutputVal);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            // make the temperature correction
                            temperatureCorrection = testParamsList[tcCtr].tempScaleSign * ((boxTemperature - 38.6) * testParamsList[tcCtr].tempScaleFactor / 55);
                            sMessage = String.Format("  Temperature Correction: {0}", temperatureCorrection);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);

                            do
                            {
                                //Apply delta spec by passing through
                                if (testParamsList[tcCtr].testConditionName.Contains("Delta"))
                                {
                                    //skip if setting the 20M multiplier detector level failed
                                    if (mult20corr != -999)
                                    {
                                        // Low power current minus high power current. The Delta
                                        // row has factor 0, so its temperature correction is
                                        // always zero. Example: 12.0 and 30.0 give -18.0.
                                        averageDatumValue = meas1List[0] - meas1List[1] + temperatureCorrection;
                                        sMessage = String.Format("  ** DATUM value + temp correction = {0}", averageDatumValue);
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);
                                    }
                                }
                                else
                                {
                                    //skip if setting the 20M multiplier detector level failed
                                    if (mult20corr != -999)
                                    {
                                        // Dividing by exp(-0.31 x) is the same as multiplying by
                                        // exp(0.31 x). With a multiplier deviation of 0.1, the
                                        // high power target becomes -1.2 * exp(0.031) ≈ -1.238 V;
                                        // with a deviation of 0 it stays at the nominal value.
                                        overallMult20corr = testParamsList[tcCtr].mult20corr * (1 / Math.Exp(mult20corr * -0.31));

                                        // Returns the MOD_CURRENT reading, or -999 when the offset
                                        // DAC iteration fails. The stored value also feeds the
                                        // Delta row.
                                        meas1List[tcCtr] = setAlcDetOut(testParamsList[tcCtr].detOutputVal, overallMult20corr);
                                        averageDatumValue = (meas1List[tcCtr] + temperatureCorrection);

                                        sMessage = String.Format("  ** DATUM value + temp correction = {0}", averageDatumValue);
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, sMessage);
                                    }
                                }

                                if (!compareDatumToLimits(index, averageDatumValue, testParamsList[tcCtr].testConditionName))
                                    finalOutcome = PrimaryOutcome.Fail;

                                checkFlagsAndPause(index,
                                                    averageDatumValue,
                                                    testParamsList[tcCtr].testConditionName,
                                                    out loop,
                                                    out retest,
                                                    out passParamsPresent);
                            } while (loop);

                            addTestResult(index, averageDatumValue, testParamsList[tcCtr].testConditionName);

                            IncrementProgress();
                        } // for correction data
                    }
                } // if

                // abort the measurement if abort is requested
                if (AbortRequested)
                    finalOutcome = PrimaryOutcome.Abort;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, finalOutcome);
            } while (retest); // do as long as retest is required
            
            Dut.Frequency_MHz = origFrontPanelFreq;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, "Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz");

            //Restore Latches
            SelfTestUtils.recallLatches(latchList, latchValues);

            return finalOutcome;
        }

        #region Module Specific Functions
        /// <summary>
        /// Set calculated ALC Detector Output, taking feedback error from mod current into account
        /// </summary>
        /// <param name="levelDac">The leveling DAC.</param>
        /// <returns></returns>
        private double setAlcDetOut(double levelDac, double desiredDetV)
        {
            // Opens the ALC loop, starts the offset DAC at 2000, then iterates the DAC until MW:
            // HIBx10 is at desiredDetV. Returns MW: MOD_CURRENT in mA at the level reached, or
            // -999 after 35 unsuccessful iterations.
            int setting = 2000;

            Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
            Dut.WriteLatch("MW: ALC_RF_OFF_L", 1);
            Dut.WriteLatch("MW: ALC_MOD_OFFSET_DAC", setting);
            SelfTestUtils.detSettled("MW: HIBx10", 0.7, 40, 150);

            string message;

            // The DAC is bounded to 100 through 4050 here, given in the same argument positions as
            // 0 through testSettingUpperLimit in MultDetSet.
            DacSetting testSetting = new DacSetting(Dut, "MW: ALC_MOD_OFFSET_DAC", setting, 100, 4050);

            /* Initialize meas array, used for passing ABUS measurements to iteration algorithm. */
            double[] meas = { 0 };

            AbusMeas outputMeas = new AbusMeas(Dut, "MW: HIBx10", meas[0], 750, 50, 200);
            meas[0] = outputMeas.MakeMeas();

            // A tighter value than the 0.01 used for the multiplier detectors. The iteration gives
            // up after 35 steps.
            double minDesiredN = 0.001;
            double minDelta = 0;
            int numberOfIterations = 35;

            /* Create minimizeOffsetIteration object,
             * required for "minimizeOffset()" method call. */
            MinimizeOffsetIteration iterExample = new MinimizeOffsetIteration(
               "MinimizeOffset Iteration - MW: ALC_MOD_OFFSET_DAC",
               testSetting,
               outputMeas,
               setting,
               meas[0],
               desiredDetV,
               minDesiredN,
               minDelta,
               numberOfIterations);

            /* Define returned iteration variables.. */
            int w = 0;
            int errorFlagReturnValue;
            message = String.Format("Moving MW: ALC_MOD_OFFSET_DAC such that MW: HIBx10 is at {0}V.", desiredDetV);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, message);

            /* Begin actual iteration, if it fails after the specified number of
             * iterations, just return a failed reading. */
            if (!IterationRoutines.minimizeOffset(iterExample, out w, out errorFlagReturnValue))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "Iteration failed....\nSetting MW: ALC_MOD_OFFSET_DAC to 4095 and returning -999 as delta detector level.");
                // On failure the DAC is parked at 4095, outside the 100 to 4050 range the
                // iteration uses.
                Dut.WriteLatch("MW: ALC_MOD_OFFSET_DAC", 4095);
                return -999.0;
            }
            else
            {
                double val = 0.0;
                AbusMeas myMeas = new AbusMeas(Dut, "MW: MOD_CURRENT", val, 250, 100, 200);
                val = myMeas.MakeMeas();
                message = String.Format("Measured MW: MOD_CURRENT is {0}mA.", val);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, message);

                return val;
            }
        }

        /// <summary>
        /// set 20M multiplier detector level
        /// </summary>
        /// <param name="inputDet">The selected detector output value corresponding to a specific RF input power, at the multiplier input</param>
        /// <param name="outputDet">The selected detector output value corresponding to a specific RF output power, at the multiplier output</param>
        /// <param name="atten1">The initial attenuation for the multiplier input power </param>
        /// <param name="atten2">The initial attenuation for the multiplier output power</param>
        /// <param name="gainDac">The final Gain DAC value</param>
        /// <returns></returns>
        private double set20MultDetLvl(double inputDet, double outputDet, int atten1, int atten2, int gainDac)
        {
            // Returns MULT20_OUTP minus outputDet, or -999 when either detector iteration fails.
            // The early returns leave MOD_OUT_OPEN_H and MULT20_SW as set here; UserRun recalls
            // both together with the other saved latches.
            double switchSetting = 0;

            Dut.WriteLatch("MW: MOD_OUT_OPEN_H", 1);
            Dut.WriteLatch("MW: MULT20_GAIN_DAC", gainDac);
            Dut.WriteLatch("MW: MULT20_ATTEN1", atten1);
            Dut.WriteLatch("MW: MULT20_ATTEN2", atten2);

            // set sw circuit
            switchSetting = Dut.ReadLatch("MW: MULT20_SW");
            Dut.WriteLatch("MW: MULT20_SW", 3);
            // Gives the switch 250 ms before the input detector is read.
            MiscUtils.sleep(250);

            // set input detector to value for power at 20M doubler (Eyeballed)
            if (!MultDetSet("MW: MULT20_ATTEN1", "MW: MULT20_INP", inputDet, atten1))
            {
                return -999.0;
            }
            // The input detector must be set with the switch at 3, and the switch restored before
            // the output detector is iterated.
            Dut.WriteLatch("MW: MULT20_SW", switchSetting);
            SelfTestUtils.detSettled("MW: HIBx10", 0.7, 40, 150);

            if (!MultDetSet("MW: MULT20_ATTEN2", "MW: MULT20_OUTP", outputDet, atten2))
            {
                return -999.0;
            }

            // Calculate Delta M20 Correction
            double val = Dut.ReadAbus("MW: MULT20_OUTP", 1024, 20.0, 0);
            // Example: a reading of -1.70 against the target -1.73754 gives 0.03754, which UserRun
            // then scales by exp(0.31 * 0.03754).
            val = val - outputDet;

            Dut.WriteLatch("MW: MOD_OUT_OPEN_H", 0);

            return val;
        }

        /// <summary>
        /// Iterate detector level (This is a common function for 20x mult iteration)
        /// </summary>
        /// <param name="latchName"></param>
        /// <param name="abusName"></param>
        /// <param name="desiredDetV"></param>
        /// <param name="setting"></param>
        /// <returns> </returns>
        private bool MultDetSet(string latchName, string abusName, double desiredDetV, int setting)
        {
            // prepare variables for min offset iteration
            int testSettingUpperLimit = 63;
            string message;

            // The attenuator setting is kept between 0 and 63.
            DacSetting testSetting = new DacSetting(Dut, latchName, setting, 0, testSettingUpperLimit);

            /* Initialize meas array, used for passing ABUS measurements to iteration algorithm. */
            double[] meas = { 0 };

            AbusMeas outputMeas = new AbusMeas(Dut, abusName, meas[0], 300, 50, 50);
            meas[0] = outputMeas.MakeMeas();

            double minDesiredN = 0.01;
            double minDelta = 0;
            int numberOfIterations = 35;

            /* Create minimizeOffsetIteration object,
             * required for "minimizeOffset()" method call. */
            string iterationName = "MinimizeOffset Iteration - " + latchName;
            MinimizeOffsetIteration iterExample = new MinimizeOffsetIteration(
               iterationName,
               testSetting,
               outputMeas,
               setting,
               meas[0],
               desiredDetV,
               minDesiredN,
               minDelta,
               numberOfIterations);

            /* Define returned iteration variables.. */
            int w = 0;
            int errorFlagReturnValue;
            message = String.Format("Moving {0} such that {1} is at {2}V.", latchName, abusName, desiredDetV);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, message);

            /* Begin actual iteration, if it fails after the specified number of
             * iterations, just return a failed reading. */
            if (!IterationRoutines.minimizeOffset(iterExample, out w, out errorFlagReturnValue))
            {
                // A failed iteration is still accepted unless the reading is under 45% of the
                // target magnitude or the error flag is 2, 3 or 4. Example: for the input target
                // 0.565425, a reading below about 0.2544 fails.
                if ((Math.Abs(Dut.ReadAbus(abusName, 1024, 20.0, 0)) < Math.Abs(desiredDetV) * 0.45)
                    || errorFlagReturnValue.Equals(4)
                    || errorFlagReturnValue.Equals(3)
                    || errorFlagReturnValue.Equals(2))
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Coarse, "Iteration failed....\nError Flag: " +
                        errorFlagReturnValue + "\nSetting " + latchName + " at 0 and returning -999 as detector level.");
                    // The attenuator is set to 0 on a hard failure. The caller, not this method,
                    // returns -999.
                    Dut.WriteLatch(latchName, 0);
                    return false;
                }
            }
            return true;
        }
        #endregion  //Module Specific Functions
    } //class
} //namespace
