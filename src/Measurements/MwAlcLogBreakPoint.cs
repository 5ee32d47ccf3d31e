using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules.MxgSelfTest.Measurements;
using Agilent.CalTest.Modules.MxgSelfTest.MxgSelfTestCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;


namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	[DesignerCategory("Code")] // To allow drag and drop in the designer
	[CalTestAlgorithm(1110, "Mw Alc Log BreakPoint Test", OperationTypeEnum.CalibrationAndVerification,
		OperationRecoverTypeEnum.RestartCurrentRangeOfTest)]
	internal class MwAlcLogBreakPoint : MxgSelfTestBase
	{
		
        // define structure
        public struct testParams 
        { 
            /// <summary>
            /// One test condition: its name, plus the factor and sign used for the box temperature
            /// correction.
            /// </summary>
            public string testConditionName;
            public double tempScaleFactor;
            public int tempScaleSign;

            public testParams(string condName, double scaleFactor, int scaleSign)
            {
            testConditionName = condName;
            tempScaleFactor = scaleFactor;
            tempScaleSign = scaleSign;
            }
        }

		/// <summary>
		/// Covers every latch written by UserRun and by loggerV, so recallLatches can undo all of
		/// them after the loop.
		/// </summary>
		private static string[] latchList = new string[]
		{
			"RF: ALC_MOD_GAIN_DAC", "RF: ALC_MOD_OFFSET_DAC", "MW: ALC_BULK_R_DAC", "MW: ALC_LVL_DAC",
			"MW: ALC_OPEN_LOOP_H",  "MW: ALC_RF_OFF_L",      "MW: DET_OFFSET_DAC", "MW: LOG_BREAKPT_DAC"
		};

		private static uint[] latchValues = new uint[latchList.Length];


		public MwAlcLogBreakPoint(IContainer container) : base(container)
		{
		}

		public MwAlcLogBreakPoint() : base()
		{
		}


		public override PrimaryOutcome UserRun(params object[] passParameters)
		{
			initSelfTestUtils();
			// Declare variables.
			bool testRepeat = false;		// measComplete == true means that there are no more limits to be tested.
			bool abortFlag;			// Used by CheckForRepeatMeasurement() to indicate that the
											// user is requesting to run this measurement again.??
			bool condRepeat = false;		// Indicates whether Acquisition data passed or failed.
			double datumValue = 0.0;		// Datum collected during the tests.??
			double boxTemp;					// For measuring box temperature
			double tempCorrection;			// To store box temp correction value based on factor above
			int testNum = 0;				// testNum is a counter used to indicate which limit is currently being tested.
			// Saved before 1000 MHz is forced. It is restored after the loop and before the
			// latches are recalled.
			double  freqSelect = ((ISourceAdjustment)Dut).Frequency_MHz;		// To save frequency selection
			// One slot per testArray entry, indexed by i. Adding a test condition requires a
			// larger array.
			double[] calResult = new double[1];
			int currentMeasCount = OperationNumber;

			SelfTestUtils.saveLatches(latchList, latchValues);

			// define local variables
			String tempString = "";
			PrimaryOutcome status;
            
			 // Initialize our structure array to hold test values			
			testParams[] testArray = new testParams[]
			{
				new testParams ("ALC Log Break Pt Delta", 0.026, 1)
			};

			// setting the frequency on the MXG to some known test condition
			((ISourceAdjustment)Dut).Frequency_MHz = 1000;

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Setting front panel frequency to " + 
				((ISourceAdjustment)Dut).Frequency_MHz + " MHz");		
			
			// Open the log file.
			SelfTestUtils.initOutput();

			// read box temp and store to be compared against when going to cal array file and reading baselined temp.
			boxTemp = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_TC", 1024, 20d, 0)*100;

			// The ALC_TC reading times 100 is logged as degrees C; for example, 0.4 becomes 40 C.
			// It is read once, so every pass and retry uses the same correction.
			tempString = string.Format( "Measured box temperature is {0} C.\n", boxTemp);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, tempString);

			// ----Start of measurement loop. Measurements are performed in a do-while loop----
			do
			{
				MxgCalUtils.writeLogfileHeader(this);
				MxgCalUtils.checkInstErrors(Dut);

				status = PrimaryOutcome.Pass;
				testRepeat = false;
			
				// These tests are done only once.
				if (!(testRepeat) && !AbortRequested)
				{
					for (int i=0; i<testArray.Length; i++)
					{
						testNum = i;
						tempString = string.Format("Test Condition: {0}", testArray[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, tempString);

						// Make measurements.
						// Code forces a single measurement.
						tempString = string.Format("  Temperature Scale Value: {0}", testArray[i].tempScaleFactor);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, tempString);
						tempString = string.Format("  Temperature Scale Sign: {0}", testArray[i].tempScaleSign);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, tempString);

						// Temp corr = (+/-) K*(T-Room_Temp)
						// see documentation for calculation.
						tempCorrection = testArray[i].tempScaleSign * (((boxTemp-38.6) * testArray[i].tempScaleFactor)/55.0);

						// Example: at 49.6 C with factor 0.026 and sign 1, the correction is (49.6
						// - 38.6) * 0.026 / 55 = 0.0052. At 38.6 C it is zero.
						tempString = string.Format("  Temperature Correction: {0}", tempCorrection);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, tempString);

						// Every latch is rewritten on each retry, so a retry starts from these
						// values rather than from what loggerV and the previous attempt left.
						do
						{
							// Write to MW: ALC_BULK_R_DAC and MW: DET_OFFSET_DAC and MW: ALC_OPEN_LOOP_H and MW: ALC_RF_OFF_L.
							((ISourceAdjustment)Dut).WriteLatch("MW: ALC_BULK_R_DAC",	0);

							((ISourceAdjustment)Dut).WriteLatch("MW: DET_OFFSET_DAC",	2048);

							((ISourceAdjustment)Dut).WriteLatch("MW: ALC_OPEN_LOOP_H",	1);

							((ISourceAdjustment)Dut).WriteLatch("MW: ALC_RF_OFF_L",		1);

							// Write to RF: ALC_MOD_GAIN_DAC and MW: ALC_LVL_DAC and RF: ALC_MOD_OFFSET_DAC and MW: LOG_BREAKPT_DAC.
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_GAIN_DAC", 1500);		// maximum modulator gain

							((ISourceAdjustment)Dut).WriteLatch("MW: ALC_LVL_DAC",		22000);

							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC",		2048);

							((ISourceAdjustment)Dut).WriteLatch("MW: LOG_BREAKPT_DAC",	0);

							// Waits for the logger detector to settle before the offset iteration
							// starts moving DACs.
							SelfTestUtils.detSettled("MW: LOBx10", 0.7, 30, 100);



							// MW: DET_LVL with the log break point at 0 is the reference; the
							// reading at break point 4095 is subtracted from it below. If loggerV
							// returns -999, the datum becomes the DET_LVL reading plus 999.
							double loggerOffsetV = loggerV(-.4, "MW: LOBx10");


							((ISourceAdjustment)Dut).WriteLatch("MW: LOG_BREAKPT_DAC", 4095);		// maximum log break point

							// Give the detector 250ms to settle after changing the break point.
							MiscUtils.sleep(250);

							tempString = string.Format( "Log Break Point DAC being set to max 4095");
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, tempString);

							// Read and store DATUM
							calResult[i] = ((ISourceAdjustment)Dut).ReadAbus("MW: DET_LVL", 1024, 10d, 0) - loggerOffsetV;

							// calResult keeps the uncorrected delta. Only datumValue carries the
							// temperature correction.
							datumValue = calResult[i] + tempCorrection;

							tempString = string.Format( "  ** DATUM value + temp correction = {0}", datumValue);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, tempString);


							// Compare measured calibration value to limits and round for presentation purposes.
							// Check to see if the cal constant passed.
							if (!compareDatumToLimits((int) testNum, datumValue, testArray[i].testConditionName))
								status = PrimaryOutcome.Failure;

							// Checks for acquisition statements like "abort", "pause", "verbosity", and "restart".
							// Checks to see if the user chose to retry the measurement.??
							checkFlagsAndPause((int) testNum, datumValue, testArray[i].testConditionName, 
								out condRepeat, out testRepeat, out abortFlag);

						} while (condRepeat);

						// Format and add this limit's results to the test results string to display later.
						// Add a line of information describing each limit to the summary of test results.
						// Pass (and retries) results.
						addTestResult((int) testNum, datumValue, testArray[i].testConditionName);

					}
				}
                            
				// An abort overrides any Pass or Failure from this pass.
				if (AbortRequested)
					status = PrimaryOutcome.Abort;

				MxgCalUtils.checkInstErrors(Dut);
				MxgCalUtils.writeLogfileFooter(this, status);

			} while (testRepeat);

			((ISourceAdjustment)Dut).Frequency_MHz = freqSelect;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Setting front panel frequency back to " + 
				((ISourceAdjustment)Dut).Frequency_MHz + " MHz");		

			SelfTestUtils.recallLatches(latchList, latchValues);
			return status;
		}


		/// <summary>
		/// Iterates RF: ALC_MOD_OFFSET_DAC (within 10 mV) and then MW: ALC_LVL_DAC (within 0.1 mV)
		/// until the given detector reads the desired voltage, then returns the MW: DET_LVL reading.
		/// If either iteration fails, it returns (-999).
		/// </summary>
		/// <param name="vDesiredDetVoltage">The offset value (in Volts) desired for the detector</param>
		/// <param name="detector">Identifies the detector. Choices include MW: LOBx10(logger)</param>
		/// <returns>Returns the MW: DET_LVL reading, or (-999) if an iteration fails</returns>
		private double loggerV(double vDesiredDetVoltage, string detector)
		{
			// Runs two passes. The first moves the coarse offset DAC into a 10 mV window, then the
			// second moves the level DAC into a 0.1 mV window. The second pass starts from
			// wherever the first left the detector.
			string strMsg;
			double detVoltage = 0;
			double detReadBack = 0;
			// Iteration starts from the latch's current value, which UserRun has just set to 2048.
			double dac = ((ISourceAdjustment)Dut).ReadLatch("RF: ALC_MOD_OFFSET_DAC");
			
			DacSetting alcOffsetDacSetting = new DacSetting((ISourceAdjustment)Dut, "RF: ALC_MOD_OFFSET_DAC", dac, 500d, 4095d, 1.0);
			AbusMeas datumMeas = new AbusMeas((ISourceAdjustment)Dut, detector, detVoltage, 500, 20, 1024);
			// This reading is the starting point the offset iteration works from.
			detVoltage = datumMeas.MakeMeas();

			double vDesiredDet = 0;							// desired Det Voltage value
			double detTol = 0.010;							// tolerance in detector voltage, in V. 
			int maxRetry = 35;								// Maximum number of iterations is 35 to "hit" 10mV window

			MinimizeOffsetIteration minimizeOffsetIteration = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC", 
																	alcOffsetDacSetting, 
																	datumMeas, 
																	dac, 
																	detVoltage, 
																	vDesiredDetVoltage, 
																	detTol, 
																	vDesiredDet, 
																	maxRetry);
			int measCount = 0;
			int iterations = 0;

			strMsg = string.Format( "Moving RF: ALC_MOD_OFFSET_DAC such that {0} detector is at {1} volts.", 
					detector, vDesiredDetVoltage);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, strMsg);
			if (!IterationRoutines.minimizeOffset(minimizeOffsetIteration, out measCount, out iterations))
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, 
					"Iteration failed....\nSetting RF: ALC_MOD_OFFSET_DAC at 4095 and returning -999 as Logger voltage.");
				((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095);
				return -999;
			}

			// Read after the first pass, so the level iteration starts from the value UserRun
			// wrote (22000) unless something changed it.
			dac = ((ISourceAdjustment)Dut).ReadLatch("MW: ALC_LVL_DAC");
			DacSetting algLvlDacSetting = new DacSetting((ISourceAdjustment)Dut, "MW: ALC_LVL_DAC", dac, 0d, 40000d, 1.0);
			detVoltage = 0;
			// A fresh reading is needed because the offset iteration moved the detector voltage.
			detVoltage = datumMeas.MakeMeas();

			vDesiredDet = 0;						// desired value
			detTol = 0.0001;						// tolerance in detector voltage, in V. 
			maxRetry = 35;					// Maximum number of iterations is 35

			minimizeOffsetIteration = new MinimizeOffsetIteration("MinimizeOffset Iteration - MW: ALC_LVL_DAC", 
		        													algLvlDacSetting, 
																	datumMeas, 
																	dac, 
																	detVoltage, 
																	vDesiredDetVoltage, 
																	detTol, 
																	vDesiredDet, 
																	maxRetry);
            measCount = 0;
			iterations = 0;

			strMsg = string.Format( "Moving MW: ALC_LVL_DAC such that {0} detector is at {1} volts.",
					detector, vDesiredDetVoltage);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, strMsg);
			if (!IterationRoutines.minimizeOffset(minimizeOffsetIteration, out measCount, out iterations))
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, 
					"Iteration failed....\nSetting MW: ALC_LVL_DAC at 0 and returning -999 as Logger voltage.");
				((ISourceAdjustment)Dut).WriteLatch("MW: ALC_LVL_DAC", 0);
				return -999;
			}
			MiscUtils.sleep(250);

			// Returns MW: DET_LVL, not the logger detector that was iterated on. The caller uses
			// it as the break-point-0 reference.
			detReadBack = ((ISourceAdjustment)Dut).ReadAbus("MW: DET_LVL", 1024, 10, 0);
		
			return detReadBack;
		}
	}
}
