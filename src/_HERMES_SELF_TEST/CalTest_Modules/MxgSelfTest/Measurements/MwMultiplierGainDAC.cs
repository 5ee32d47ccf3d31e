/*
 * Runs a microwave multiplier gain DAC self-test at 10100 MHz with both MULT20 attenuators written
 * to 47 and a box temperature read once up front. The three latches touched are saved first and
 * restored at the end, along with the original frequency. For each of three test conditions, the
 * code either writes the gain DAC and reads the settled MULT20_OUTP detector, or, for the Delta
 * condition, subtracts the two earlier raw readings. It adds a temperature correction to that
 * datum, checks it against limits and records it. The whole pass repeats while checkFlagsAndPause
 * asks for a retest.
 */
using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.Common;

using Agilent.Apa.MfgTools;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Security;
using Agilent.CalTest.ModuleCommon;

using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Test number 1205 supports retest and recalibration, so UserRun may repeat its outer loop,
    /// re-reading every condition each time.
    /// </summary>
    [CalTestAlgorithm(1205, "Mw Multiplier Gain DAC Test", OperationTypeEnum.All, OperationRecoverTypeEnum.RetestAndRecal)]
    [DesignerCategory("Code")]
    class MwMultiplierGainDAC : MxgSelfTestBase
    {
        #region "public MwMultiplierGainDAC(IContainer container)"
        /// <summary>
        /// Required for Automatic Operations. Maintains overhead of CalTest when algorithmic language is used
        /// </summary>
        /// <param name="container">IContainer</param>
        public MwMultiplierGainDAC(IContainer container)
            : base(container)
        {
        }
        #endregion

        #region "public MwMultiplierGainDAC()"
        /// <summary>
        /// Required for Automatic Operations and Standard Instantiation. Maintains overhead of CalTest when algorithmic language is used
        /// Also called by Standard Instantiation.
        /// </summary>
        public MwMultiplierGainDAC()
        {
        }
        #endregion

        static string[] latchList = new string[] { "MW: MULT20_ATTEN1", "MW: MULT20_ATTEN2", "MW: MULT20_GAIN_DAC" };
        /// <summary>
        /// Static and sized from latchList, so the saved values stay in step with the latch names;
        /// UserRun passes both arrays to saveLatches at the start and recallLatches at the end.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// The fields hold one condition's name, scale factor, sign and DAC value. The sign and
        /// scale factor feed the temperature correction; the Delta condition ignores its DAC value.
        /// </summary>
        public struct testParams // definition of data structure for unique testID    
        {
            public string testConditionName;
            public double tempScaleFactor;
            public int tempScaleSign;
            public int gainDACValue;

            // constructor 
            public testParams(string condName, double scaleFactor, int scaleSign, int dacVal)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
                gainDACValue = dacVal;
            }
        }  

        #region "public override PrimaryOutcome UserRun(object[] passParameters)"
        /// <summary>
        /// This performs a single step of an operation for this measurement
        /// </summary>
        /// <param name="passParameters">object. By default, this is null</param>
        /// <returns>Measurement Pass/Fail status</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool retest = false;
            bool abort = false;
            bool condRepeat = false; //individual test fail
            double measVal = 0;

            double boxTemperature;
            // Captured before the frequency is forced to 10100 MHz, so the front panel setting can
            // be put back after all passes finish.
            double currentFrequency = Dut.Frequency_MHz;
            // Holds raw detector readings by condition index, without temperature correction, so
            // the Delta condition subtracts uncorrected values.
            double[] multTestDatum = new double [3];
            int testNum;
            string screenText;
            int j;
            PrimaryOutcome status;
        
            //This testID is the operation number that the algorithm should fail if the quick step fails
            int testID = OperationNumber;

            SelfTestUtils.saveLatches(latchList,latchValues);
            
             // Order matters: Delta must come third, because it reads multTestDatum[j-1] and
             // multTestDatum[j-2], giving maximum minus minimum.
             testParams[] testConds = new testParams[]
            {
                new testParams("Gain DAC Minimum",0.3452,-1,0),
                new testParams("Gain DAC Maximum",1.7800,-1,4095),
                new testParams("Gain DAC Delta",1.4225, -1, 0)
            }; 

            // One progress step per condition, matching the three IncrementProgress calls in a
            // pass.
            base.SetProgressBarTotalSteps(3);

            //Set the source frequency
            Dut.Frequency_MHz= 10100;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz");

            //Set the attenuators
            Dut.WriteLatch("MW: MULT20_ATTEN1", 47);
            Dut.WriteLatch("MW: MULT20_ATTEN2", 47);

            Dut.WriteDevice("diag:fmwr:test 3103,0,4,''");

            //Figure out the box temperature
            boxTemperature = Dut.ReadAbus("RF: ALC_TC", 128, 20, 0) * 100;

            // The ALC_TC reading is multiplied by 100 and treated as degrees C; it is measured
            // once and reused by every pass and condition.
            screenText = String.Format("Measured box temperature is {0} C.\n", boxTemperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, screenText);

            //Perform test, begin repeat test loop
            do
            {
                //Write Logfile header
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                //Assume test will pass
                status = PrimaryOutcome.Pass;

                // Cleared each pass, so only a retest request raised during this pass repeats the
                // outer loop.
                retest = false;

                if (!retest && !AbortRequested)
                {
                    for (j = 0; j < testConds.Length; j++)
                    {
                        // The condition index doubles as the limit and result index for
                        // compareDatumToLimits, checkFlagsAndPause and addTestResult.
                        testNum = j;
                        screenText = String.Format("Test Condition: {0}", testConds[j].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, screenText);
                        screenText = String.Format("  Temperature Scale Value: {0}", testConds[j].tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, screenText);
                        screenText = String.Format("  Temperature Scale Sign: {0}", testConds[j].tempScaleSign);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, screenText);
                        screenText = String.Format("  Gain DAC Value: {0}", testConds[j].gainDACValue);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, screenText);
                        
                        //Calculate the temperature correction
                        double tempCorrection = testConds[j].tempScaleSign * ((boxTemperature - 38.6) * testConds[j].tempScaleFactor / 55);
                        // Example: at 48.6 C the minimum condition gives -1 * ((48.6 - 38.6) *
                        // 0.3452 / 55) ≈ -0.0628; at 38.6 C every correction is zero.
                        screenText = String.Format("  Temperature Correction: {0}", tempCorrection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, screenText);

                        do
                        {
                            // The condition is chosen by name, so any condition whose name
                            // contains "Delta" is computed from stored readings rather than
                            // measured.
                            if (testConds[j].testConditionName.Contains("Delta")) {
                                multTestDatum[j] = multTestDatum[j-1] - multTestDatum[j-2];
                                measVal = multTestDatum[j] + tempCorrection;
                                
                                screenText = String.Format("  ** DATUM value + temp correction = {0}", measVal);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, screenText);

                            } else {
                                //Set the gain DAC
                                Dut.WriteLatch("MW: MULT20_GAIN_DAC", testConds[j].gainDACValue);

                                //Compute the gain correction
                                //Loop until readback matches the value we just sent       
                                SelfTestUtils.detSettled("MW: MULT20_OUTP", 0.3, 30, 100);
                                // Reads the detector only after detSettled has waited on the same
                                // line, so the stored value reflects the new DAC setting.
                                multTestDatum[j] = Dut.ReadAbus("MW: MULT20_OUTP", 1024, 20, 0); //read the return power from self test module
                                measVal = multTestDatum[j] + tempCorrection;
                                
                                screenText = String.Format("  ** DATUM value + temp correction = {0}", measVal);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, screenText);

                            }

                            // A failing condition sets status to Fail for the rest of this pass;
                            // status is only reset to Pass when a new pass begins.
                            if (!compareDatumToLimits(testNum, measVal, testConds[j].testConditionName))
                                status = PrimaryOutcome.Fail;

                            // If condRepeat comes back set, the same condition runs again:
                            // measured conditions rewrite the DAC and reread, while Delta
                            // recomputes from the stored readings.
                            checkFlagsAndPause(testNum, measVal, testConds[j].testConditionName, out condRepeat, out retest, out abort);
                        }
                        while (condRepeat);
                        // Only the measVal from the final repetition of this condition is
                        // recorded.
                        addTestResult(testNum, measVal, testConds[j].testConditionName);                    
                        base.IncrementProgress();
                    }               
                }

                // An abort request overrides both Pass and Fail for this pass, even though the
                // conditions already recorded stay logged.
                if (AbortRequested) status = PrimaryOutcome.Abort;

                // Check instrument errors
                MxgCalUtils.checkInstErrors(Dut);

                MxgCalUtils.writeLogfileFooter(this, status);
            } while (retest);

            //restore operating frequency
            Dut.Frequency_MHz = currentFrequency;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz");

            //needed to recover any disorders run with another uut
            SelfTestUtils.recallLatches(latchList,latchValues);

            // Returns the status of the last pass only; outcomes from earlier retested passes are
            // discarded.
            return status;
        }
        #endregion
    }
}
