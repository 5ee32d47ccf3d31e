using System;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.Components;
using Agilent.CalTest.Common;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	#region *** The Mw ALC Level class declaration ***
	/// <summary>
	/// Summary description for 
	/// Microwave ALC Level
	/// </summary>
	[CalTestAlgorithm(1103, "Mw Alc Level Test",
	OperationTypeEnum.Test, OperationRecoverTypeEnum.AutomaticallyReverifyAllTestsPriorToThisOperation)]
	[DesignerCategory("Code")]
	internal class MwAlcLevel : MxgSelfTestBase
	{
		#region --- Constructor ---

		public MwAlcLevel(System.ComponentModel.IContainer container)
			: base(container)
		{
		}

		public MwAlcLevel()
			: base()
		{
		}

		#endregion

		#region --- Test Process ---
        /// <summary>
        /// The struct contains all test parameters
        /// </summary>
        public struct testParams
        {
            /// <summary>
            /// The name of the test condition
            /// </summary>
            public string testConditionName;

            /// <summary>
            /// The temperature multiplier for this test condition
            /// </summary>
            public double tempScaleFactor;

            /// <summary>
            /// The sign of the temperatrue multiplier for this test condition
            /// </summary>
            public int tempScaleSign;
            
            /// <summary>
            /// The ALC reference level DAC for this test
            /// </summary>
            public double alcLvlRefDac;


            /// <summary>
            /// A struct constructor has to assign every field before returning.
            /// </summary>
            public testParams(string condName, double scaleFactor, int scaleSign,double alcRefDac)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
                alcLvlRefDac = alcRefDac;
            }
        }

        /// <summary>
		/// This is an optional entry point for the component that can be called by the modular sequencing system.
		/// </summary>
		/// <param name="passParameters"></param>
		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			#region ---- initialisation -----
            // pull in framework access references

            initSelfTestUtils();

            bool repeat = false;
            bool abortFlag = false;
            bool condRepeat = false;
            double resultValue = 0;
            double tempLog;
            double alcRefLogTemp;
            // The original frequency is kept so it can be restored after the test forces 1000 MHz.
            double freqLog = Dut.Frequency_MHz;
            double[] resultArray = new double[7];
            int currTestIndex = 0;
            string outMsg;




            // let's record the initial values of the following latches, so we can get back to them later
            // this includes: CXR DAC,offset, gain, RF: RF_PULSE_MUX, MW:ALC_ENABLE_L,ALC_LVL_DAC
            SelfTestUtils.saveLatches(latchList, latchValues);

            // One progress step per test condition.
            base.SetProgressBarTotalSteps(7);

            // VERY IMPORTANT!!! These tests don't do the standard OFFSET, GAIN, SLOPE
            // tests.
			
			#region  *** Get Test Parameters ***			
			
			testParams[] tests = new testParams[7];

			// The order of this array is relied on. The index is the limit index passed to
			// compareDatumToLimits and addTestResult, Delta reads indices 0 and 2, and the AM
			// conditions depend on latch state left by the conditions before them. Keep the size
			// equal to resultArray and the progress step count.
			tests[0] = new testParams("ALC Level DAC Min", 5.9E-3, 1 , 0);
			tests[1] = new testParams("ALC Level DAC Mid", 7.2E-3, 1 , 32768);
			tests[2] = new testParams("ALC Level DAC Max", 7.4E-3, 1 , 65535);
			tests[3] = new testParams("ALC Level DAC Delta", 1.5E-3, 1 , 0);
			tests[4] = new testParams("ALC Level AM+ Exp AM Verify", 0.9256, -1 , 0);
			tests[5] = new testParams("ALC Level AM+ Exp AM Disable", 0.0087, 1 , 0);
			tests[6] = new testParams("ALC Level AM+ Exp AM Enable", 1.1858, -1 , 0);

			#endregion
            // set freq to nominal test frequency
            Dut.Frequency_MHz = 1000;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz");

            
            // init output
            SelfTestUtils.initOutput();

            // read back the temperature from the board
            tempLog = Dut.ReadAbus("RF: ALC_TC", 1024, 20, 0) * 100;

            // The temperature is read once, before the loop, so every condition and every
            // whole-test repeat uses this same value.
            outMsg = String.Format("Measured box temperature is {0} C.\n", tempLog);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);

            PrimaryOutcome primaryOutcome;

            // Each pass runs the whole test, and header, error checks, footer and the outcome
            // reset happen on every pass. Another pass runs only when checkFlagsAndPause sets
            // repeat.
            do
            {

                MxgCalUtils.writeLogfileHeader(this);
                #region *** Check Instrument Errors ***
                MxgCalUtils.checkInstErrors(Dut);
                #endregion

                primaryOutcome = PrimaryOutcome.Pass;

                // let's assume we'll do this once and repeat this or not. User can repeat it if they like ("Test repeat" button)
                repeat = false;
                // Skips every condition when an abort was requested before the pass started.
                if (repeat == false && this.AbortRequested == false)
                {
                    int testNumCounter;

                    for (testNumCounter = 0; testNumCounter < tests.Length; testNumCounter++)
                    {
                        currTestIndex = testNumCounter;
                        // log out the condition name for the logger
                        outMsg = String.Format("Test Condition: {0}", tests[testNumCounter].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);
                        
                        
                        // get the sign and scale parameter, calculate temperature
                        outMsg = String.Format("  Temperature Scale Value: {0}", tests[testNumCounter].tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);
                        outMsg = String.Format("  Temperature Scale Sign: {0}", tests[testNumCounter].tempScaleSign);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);
                        outMsg = String.Format("  ALC Reference Level DAC: {0}", tests[testNumCounter].alcLvlRefDac);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);

                        // Every datum gets this temperature correction added. It is zero when the
                        // reading is 38.6 and grows linearly with the difference, scaled by the
                        // condition's factor over 55 and flipped by its sign. Example: tempLog
                        // 48.6, factor 5.9E-3, sign 1 gives 10 * 0.0059 / 55 ≈ 0.00107.
                        alcRefLogTemp = tests[testNumCounter].tempScaleSign * (((tempLog - 38.6) * tests[testNumCounter].tempScaleFactor) / 55);
                        outMsg = String.Format("  Temperature Correction: {0}", alcRefLogTemp);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);
                        
                        // do while loop written to allow us to repeat this test

                            do
                            {

                                // This prefix matches Min, Mid and Max but not Delta. Renaming a
                                // condition changes which branch measures it.
                                if (tests[testNumCounter].testConditionName.Contains("ALC Level DAC M"))
                                {
                                    // take reading for the ALC reference at the given level DAC
                                    resultArray[testNumCounter] = alcRefTest(tests[testNumCounter].alcLvlRefDac);
                                    resultValue = resultArray[testNumCounter] + alcRefLogTemp;
                                    outMsg = String.Format("  ** DATUM value + temp correction = {0}", resultValue);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);
                                }
                                else if (tests[testNumCounter].testConditionName.Equals("ALC Level DAC Delta"))
                                {
                                    // Takes the raw readings of Max (index 2) and Min (index 0),
                                    // without their temperature corrections, so both must run
                                    // before this condition. Repeating Delta reuses the stored
                                    // readings and does not measure again.
                                    resultArray[testNumCounter] = resultArray[2] - resultArray[0];
                                    resultValue = resultArray[testNumCounter] + alcRefLogTemp;

                                    outMsg = String.Format("  ** DATUM value + temp correction = {0}", resultValue);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);
                                }
                                else if (tests[testNumCounter].testConditionName.Equals("ALC Level AM+ Exp AM Verify"))
                                {
                                    // make sure the alc_lvl_dac is write-protected
                                    Dut.WriteLatch("MW: ALC_LVL_DAC", 0x829D);

                                    // set the AM_CAL_SCALE to 0
                                    Dut.WriteLatch("RF: AM_CAL_SCALE", 0x0000);

                                    // set the AM_CAL_OFFSET to 0x7fff = 32767
                                    Dut.WriteLatch("RF: AM_CAL_OFFSET", 32767);

                                    // set the am input gain to max
                                    Dut.WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 4095);

                                    // then measure for mw:am fdbk
                                    resultArray[testNumCounter] = Dut.ReadAbus("MW: AM", 1024, 20, 0);
                                    resultValue = resultArray[testNumCounter] + alcRefLogTemp;


                                    outMsg = String.Format("  ** DATUM value + temp correction = {0}", resultValue);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);
                                }
                                else if (tests[testNumCounter].testConditionName.Equals("ALC Level AM+ Exp AM Disable"))
                                {
                                    // No latches are written here. The reading depends on the
                                    // state left by Verify and by the last alcRefTest call.
                                    resultArray[testNumCounter] = Dut.ReadAbus("MW: ALC_REF", 1024, 20, 0);
                                    resultValue = resultArray[testNumCounter] + alcRefLogTemp;

                                    outMsg = String.Format("  ** DATUM value + temp correction = {0}", resultValue);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);
                                }
                                else
                                {
                                    // we expect that the ALC system is still using the ALC_LVL_DAC for regulating amplitude, so don't do w/e we did before!

                                    // now the ALC AM enabled... and measure mw:alc_ref
                                    Dut.WriteLatch("MW: ALC_AM_ENABLE_L", 0);
                                    // ALC_AM_ENABLE_L was just cleared, and every other latch
                                    // keeps the value written by the Verify condition, so Enable
                                    // must run after Verify.
                                    resultArray[testNumCounter] = Dut.ReadAbus("MW: ALC_REF", 1024, 20, 0);

                                    resultValue = resultArray[testNumCounter] + alcRefLogTemp;
                                    outMsg = String.Format("  ** DATUM value + temp correction = {0}", resultValue);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, outMsg);
                                }

                                // compare the result with the values expected
                                if (!compareDatumToLimits(testNumCounter, resultValue, tests[testNumCounter].testConditionName))
                                {
                                    // Once set within a pass, Fail stays even if a repeated
                                    // attempt of the same condition passes. Only the next pass
                                    // resets it.
                                    primaryOutcome = PrimaryOutcome.Fail;
                                }

                                // checkFlagsAndPause reports whether this test condition or the whole test is to be repeated
                                checkFlagsAndPause(testNumCounter, resultValue, tests[testNumCounter].testConditionName, out condRepeat, out repeat, out abortFlag);
                            
                            } while (condRepeat == true);// close the do loop for allowing repetition


                        // For a repeated condition, only the last attempt is recorded.
                        addTestResult(testNumCounter, resultValue, tests[testNumCounter].testConditionName);

                        base.IncrementProgress();

                    }// close the test condition for loop
                }

                // Abort takes precedence over Pass or Fail for the pass.
                if (this.AbortRequested)
                {
                    primaryOutcome = PrimaryOutcome.Abort;
                }

                #region *** Check Instrument Errors ***
                MxgCalUtils.checkInstErrors(Dut);
                #endregion

                MxgCalUtils.writeLogfileFooter(this, primaryOutcome);

            } while (repeat == true);// repeat this test or not? 
            
            #endregion


            
            // set freq back to the original value
            Dut.Frequency_MHz = freqLog;
            
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugPlus, "Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz");
            
           	// set instrument back to original settings before the test was run
            SelfTestUtils.recallLatches(latchList, latchValues);

            // Frequency and the latches in latchList have been restored by this point, so every
            // latch this test writes has to be in that list.
            return primaryOutcome;

		}	
        
   
      /// <summary>
		/// Microwave doescribe routine to measure CXR ALC. .
		/// </summary>
        /// <param name="refDac">Reference ALC Level DAC.</param>
		/// <returns>Reference ALC measurement</returns>
        private double alcRefTest(double refDac)
        {
            // Sets the latches for the reference reading with ALC_LVL_DAC at refDac, then returns
            // ALC_REF normalised by the -9VPTAT reading. The latches stay changed after return,
            // and the caller restores them.
            double mw_alcRefMeasurement = 0;
            double tempMeasurement = 0;
            string outMsg;

            // the following are shared latches
            Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0);

            // ensure that the ALC mod is writable
            // ensure that the offset is applied, no gain during the CXR test
            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095);
            Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 0);

            // now modify the latch for the ALC DAC
            Dut.WriteLatch("MW: ALC_LVL_DAC", refDac);

            // and put the am mux back so we can measure alc level for range changes
            Dut.WriteLatch("MW: ALC_AM_ENABLE_L", 1);

            // and turn on the ALC
            Dut.WriteLatch("RF: ALC_RF_OFF_L", 1);

            tempMeasurement = Dut.ReadAbus("MW: -9VPTAT", 1024, 10, 0);
            outMsg = String.Format("Measured -9VPTAT temperture is {0}", tempMeasurement);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, outMsg);

            // and read back the value
            mw_alcRefMeasurement = Dut.ReadAbus("MW: ALC_REF", 1024, 10, 0);
            outMsg = String.Format("With ALC_LVL_DAC at {0}, the measured ALC_REF is {1}", refDac, mw_alcRefMeasurement);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, outMsg);


            // Scales ALC_REF by -9.5 over the -9VPTAT reading. A reading of -9.5 leaves it
            // unchanged, and -9.0 turns 1.0 into about 1.056. A zero reading gives infinity or
            // NaN, not an exception.
            return (mw_alcRefMeasurement * (-9.5 / tempMeasurement));

        }

        // list of latches that will vary when this test is run, so we can recall them at the end
        static string[] latchList = {
            "RF: AM_CAL_SCALE",
            "RF: AM_CAL_OFFSET",
            "RF: ALC_AM_INPUT_GAIN_DAC",
            "RF: ALC_MOD_GAIN_DAC",
            "RF: ALC_MOD_OFFSET_DAC",
            "RF: ALC_RF_OFF_L",
            "RF: RF_PULSE_MOD_MUX",
            "MW: ALC_AM_ENABLE_L",
            "MW: ALC_LVL_DAC" };

        // array for storing the latch values we'll recall at the end to recall the original settings
        static uint[] latchValues = new uint[latchList.Length];
        
        #endregion
    }
	#endregion
}
