using System;
using System.Diagnostics ;
using System.ComponentModel;
using System.Windows.Forms ;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common ;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.LimitsManager;
using Agilent.CalTest.ModuleCommon.Utilities;
using Agilent.CalTest.ModuleCommon.CommonSettings;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Modules.MxgCalibration.Measurements ;
using Agilent.CalTest.Modules.MxgCalibration.Utilities ;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities ;
using Agilent.CalTest.Common.CommonTypes ;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	/// <summary>
	/// Summary description for MoabAlcPowerLimit.
	/// </summary>
	[DesignerCategory("Code"), CalTestAlgorithm(413,"ALC Power Limit Test", 
		OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
	internal class MoabAlcPowerLimit : MxgSelfTestBase
	{
        #region Constructors
		public MoabAlcPowerLimit(System.ComponentModel.IContainer container) : base(container) {}
        public MoabAlcPowerLimit() { }
        #endregion

        #region Variables

		/// <summary>
		/// These three are rebuilt by initializeTest, and setAlcDet uses them. initializeTest must
		/// run before any setAlcDet call.
		/// </summary>
		private DacSetting mModOffsetDacSettingObj ;

		private AbusMeas mAlcDetMeasObj ;

		private MinimizeOffsetIteration mMinimizeOffsetIterationObj ;

		/// <summary>
		/// False unless the serial-number check below finds a serial under 1131.
		/// </summary>
		private bool mIsMoabProto = false ;

		/// <summary>
		/// Every latch this class writes must be in this list, or it is not restored after the
		/// test. Names pair by index with latchValues.
		/// </summary>
		private static string[] latchList = new string[] 
		{"RF: ATTEN",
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
		 "RF: BURST_PULSE_MUX",
		 "RF: MOD_PATH_LATCH",
		 "RF: ALC_POWER_LIMIT_DAC"} ;

		/// <summary>
		/// Sized from latchList so that saveLatches and recallLatches pair name i with value i. It
		/// is filled at the start of each UserRun.
		/// </summary>
		private static uint[] latchValues = new uint[latchList.Length] ;

        #endregion // Variables

		#region User Methods
		/// <summary>
		/// Runs twelve power-limit steps at 1000 MHz, and twelve more at 5000 MHz when option 506
		/// is present, with opIndex 0 to 23 choosing the limits. Each power-limit code (50, 500,
		/// 1000, 1500) is tested in three steps: Clamp Max, Clamp Min, then Error. A requested
		/// abort replaces any limit failure with FailUserAbort. The frequency and every latch in
		/// latchList are restored after the retry loop ends.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] passParameters) 
		{
			// Call base class to initialize reference. 
			//
			initSelfTestUtils() ;


			// Initialize local variables.
			//
			
			PrimaryOutcome toReturn ;

			bool doRetry = false ; 

			bool userPause = false ; 

			bool abortFlag = false ; 

			int localOperationNumber = OperationNumber ; 

			string currentLimitName ;

			double currentDatum = 0.0 ;
			
			int opIndex = 0 ;
			
			// This holds the code from the most recent Clamp Max step. The matching Clamp Min step
			// computes its target from it.
			int powerLimitDac = 0 ;
			
			double alcDetPowerLimitCalculated = 0.0 ;
			
			// This carries the search result from each Clamp Min step to the Error step that
			// follows it.
			bool alcDetSetOk = false ;
			
			
			// Save latches which will be modified in this test module.
			//
			SelfTestUtils.saveLatches(latchList, latchValues) ;

			// This is saved once, before any change, and restored only after the retry loop ends.
			// Each retry pass sets 1000 MHz itself.
			double savedFrequency = ((ISourceAdjustment)Dut).Frequency_MHz; // save starting freq.


			// Read part serial number and check if prototype, if so invert ALC_DET.
			//
			try
			{
				// Characters 2 to 5 of the RF board serial number are parsed as an integer. If the
				// serial is shorter than six characters or those characters are not digits, the
				// exception is swallowed. mIsMoabProto then keeps its prior value, which is false
				// on a new instance.
				int serialNumber = Convert.ToInt32((MxgUtilities.getBoardSerialNumber(Dut,"RF")).Substring(2,4));
			
				// A serial below 1131 counts as a prototype. In this class its only effect is the
				// ALC_MOD_GAIN_DAC value chosen by initializeTest: 750 instead of 1650.
				mIsMoabProto = ((serialNumber < 1131) ? true : false);
			}
			catch
			{
			}


			// Start of outer doRetry loop.
			//
			do
			{
				MxgCalUtils.writeLogfileHeader(this) ;

				MxgCalUtils.checkInstErrors(Dut);

				// These are reset on every pass, so the returned outcome reflects only the last
				// pass of the retry loop.
				toReturn = PrimaryOutcome.Pass;
				doRetry = false;


				// Set progress bar total size.
				//
				if (((ISourceAdjustment)Dut).OptionPresent("506")==true)
					SetProgressBarTotalSteps(24);
				else
					SetProgressBarTotalSteps(12);


				// Set frequency for lo-band ALC_PWR_LIMIT.
				((ISourceAdjustment)Dut).Frequency_MHz = 1000.0 ;

				// Set up output for this portion of the test.
				//
				SelfTestUtils.initOutput() ;


				// Write latches needed for this test.
				//
				initializeTest(1000) ;


				// ---------
				// Test # - PL LB At 50 Clamp Max
				//
				if (doRetry == false && AbortRequested == false)
				{
					opIndex = 0 ;
					// The step repeats while checkFlagsAndPause reports userPause, and only the
					// last attempt's datum is reported. A limit failure on any attempt stays in
					// toReturn even if a repeat passes.
					do
					{
						currentLimitName = "PL LB At 50 Clamp Max";
						// The following Clamp Min step has no code of its own and uses this value
						// of powerLimitDac.
						powerLimitDac = 50 ;
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 0);
						// Waits 100 ms after the two latch writes before sampling ALC_DET. Clamp
						// Max reads with the offset DAC at 0.
						MiscUtils.sleep(100);
                        double tempDatum1 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                        currentDatum = tempDatum1;

						  // Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; alllow user skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				// Progress advances once per step even when the step is skipped. The twelve
				// lo-band and twelve hi-band calls therefore match the 12 or 24 total set above.
				IncrementProgress();


				// ---------
				// Test # - PL LB At 50 Clamp Min
				// 
				opIndex = 1 ;
				// Once checkFlagsAndPause sets doRetry, or an abort is requested, every later step
				// is skipped. On retry the outer loop restarts from the log header.
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						// The offset is set back to 2048 and the power limit raised to 4095 before
						// the offset search. The limit goes back to powerLimitDac only after
						// setAlcDet reports success.
						currentLimitName = "PL LB At 50 Clamp Min";
						// Make adjustment and do any pre-measurement setup.
						//
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048);
                        ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", 4095);

						// Compute ALC detector level corresponding to power limit value.
						//
						alcDetPowerLimitCalculated = computeAlcDetGivenPowerLimit(powerLimitDac);

						// The target is 0.05 below the computed level; for code 50 that is -0.0468
						// - 0.05 = -0.0968. The failure log prints the same expression, so change
						// both together.
						alcDetSetOk = setAlcDet(alcDetPowerLimitCalculated - 0.05);

						// The limit DAC is put back to powerLimitDac and ALC_DET is read only when
						// the search succeeded. On failure the limit DAC stays at 4095 and the
						// next Error step records -999 without reading.
						if (alcDetSetOk == true)
						{
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
							MiscUtils.sleep(100);
                            double tempDatum2 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                            currentDatum = tempDatum2;
						}
						else
						{
							LoggingUtils.WriteTextBasedOnVerbosity
								(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
								alcDetPowerLimitCalculated - 0.05));
							// -999 stands in as the datum, so compareDatumToLimits and the report
							// still get an entry for this step.
							currentDatum = -999 ;
						}

						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; allow user skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// ---------
				// Test # - PL LB At 50 Error Min
				//
				opIndex = 2 ;
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						currentLimitName = "PL LB At 50 Error Min";

						// This step does no setup of its own. It reads ALC_PWR_LIMIT in the state
						// the preceding Clamp Min step left, and uses that step's alcDetSetOk.
						// Nothing may be written to the Dut between the two steps.
						if (alcDetSetOk == true)
						{
							currentDatum = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_PWR_LIMIT", 1024, 20, 10);
						}
						else
						{
							LoggingUtils.WriteTextBasedOnVerbosity
								(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
								alcDetPowerLimitCalculated - 0.05));
							currentDatum = -999 ;
						}

						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// ---------
				// Test # - PL LB At 500 Clamp Max
				//
				opIndex = 3 ;
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						currentLimitName = "PL LB At 500 Clamp Max";
						powerLimitDac = 500 ;
						// Make adjustment and do any pre-measurement setup.
						//
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 0);
						MiscUtils.sleep(100);
                        double tempDatum3 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                        currentDatum = tempDatum3;

						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; alllow user skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// ---------
				// Test # - PL LB At 500 Clamp Min
				//
				opIndex = 4 ;
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						currentLimitName = "PL LB At 500 Clamp Min";
						// Make adjustment and do any pre-measurement setup.
						//
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048);
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", 4095);

						// Compute ALC detector level corresponding to power limit value.
						//
						alcDetPowerLimitCalculated = computeAlcDetGivenPowerLimit(powerLimitDac);

						alcDetSetOk = setAlcDet(alcDetPowerLimitCalculated - 0.05);

						if (alcDetSetOk == true)
						{
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
							MiscUtils.sleep(100);
                            double tempDatum4 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                            currentDatum = tempDatum4;
						}
						else
						{
							LoggingUtils.WriteTextBasedOnVerbosity
								(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
								alcDetPowerLimitCalculated - 0.05));
							currentDatum = -999 ;
						}

						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; allow user to skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// ---------
				// Test # - PL LB At 500 Error
				//
				opIndex = 5 ;
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						currentLimitName = "PL LB At 500 Error";

						if (alcDetSetOk==true)
						{
							currentDatum = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_PWR_LIMIT", 1024, 20, 10);
						}
						else
						{
							LoggingUtils.WriteTextBasedOnVerbosity
								(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
								alcDetPowerLimitCalculated - 0.05));
							currentDatum = -999 ;
						}

						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; allow user skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// ---------
				// Test # - PL LB At 1000 Clamp Max
				//
				opIndex = 6 ;
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						currentLimitName = "PL LB At 1000 Clamp Max";
						powerLimitDac = 1000 ;
						// Make adjustment and do any pre-measurement setup.
						//
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 0);
						MiscUtils.sleep(100);
                        double tempDatum5 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                        currentDatum = tempDatum5;

						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; alllow user skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// ---------
				// Test # - PL LB At 1000 Clamp Min
				//
				opIndex = 7 ;
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						currentLimitName = "PL LB At 1000 Clamp Min";
						// Make adjustment and do any pre-measurement setup.
						//
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048);
                        ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", 4095);

						// Compute ALC detector level corresponding to power limit value.
						//
						alcDetPowerLimitCalculated = computeAlcDetGivenPowerLimit(powerLimitDac);

						alcDetSetOk = setAlcDet(alcDetPowerLimitCalculated - 0.05);

						if (alcDetSetOk == true)
						{
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
							MiscUtils.sleep(100);
                            double tempDatum6 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                            currentDatum = tempDatum6;
						}
						else
						{
							LoggingUtils.WriteTextBasedOnVerbosity
								(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
								alcDetPowerLimitCalculated - 0.05));
							currentDatum = -999 ;
						}

						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; allow user to skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// ---------
				// Test # - PL LB At 1000 Error
				//
				opIndex = 8 ;
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						currentLimitName = "PL LB At 1000 Error";

						if (alcDetSetOk==true)
						{
							currentDatum = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_PWR_LIMIT", 1024, 20, 10);
						}
						else
						{
							LoggingUtils.WriteTextBasedOnVerbosity
								(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
								alcDetPowerLimitCalculated - 0.05));
							currentDatum = -999 ;
						}
   
						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; allow user skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// ---------
				// Test # - PL LB At 1500 Clamp Max
				//
				opIndex = 9 ;
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						currentLimitName = "PL LB At 1500 Clamp Max";
						powerLimitDac = 1500 ;
						// Make adjustment and do any pre-measurement setup.
						//
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
						((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 0);
						MiscUtils.sleep(100);
                        double tempDatum7 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                        currentDatum = tempDatum7;

						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; alllow user to skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// ---------
				// Test # - PL LB At 1500 Clamp Min
				// 
				opIndex = 10 ;
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						currentLimitName = "PL LB At 1500 Clamp Min";
						// Make adjustment and do any pre-measurement setup.
						//
                        ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", 4095);

						// Compute ALC detector level corresponding to power limit value.
						//
						alcDetPowerLimitCalculated = computeAlcDetGivenPowerLimit(powerLimitDac);

						// Unlike the other Clamp Min steps, ALC_MOD_OFFSET_DAC is not rewritten to
						// 2048 before this search. It holds whatever the 1500 Clamp Max step left,
						// which is 0.
						alcDetSetOk = setAlcDet(alcDetPowerLimitCalculated - 0.05);

						if (alcDetSetOk == true)
						{
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
							MiscUtils.sleep(100);
                            double tempDatum8 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                            currentDatum = tempDatum8;
						}
						else
						{
							LoggingUtils.WriteTextBasedOnVerbosity
								(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
								alcDetPowerLimitCalculated - 0.05));
							currentDatum = -999 ;
						}

						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; allow user skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// ---------
				// Test # - PL LB At 1500 Error
				// 
				opIndex = 11 ;
				if (doRetry == false && AbortRequested == false)
				{
					do
					{
						currentLimitName = "PL LB At 1500 Error";

						if (alcDetSetOk==true)
						{
							currentDatum = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_PWR_LIMIT", 1024, 20, 10);
						}
						else
						{
							LoggingUtils.WriteTextBasedOnVerbosity
								(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
								alcDetPowerLimitCalculated - 0.05));
							currentDatum = -999 ;
						}
   
						// Compare obtained datum to limits.  
						//
						if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
							toReturn = PrimaryOutcome.FailLimitChk; 
						
						// Check flags and pause; allow user skip or retry.
						//
						checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
					} while (userPause);

					// Add most recent result to the result report.
					//
					addTestResult(opIndex, currentDatum, currentLimitName);
				}
				IncrementProgress();


				// Do hi-band ALC pwr limit test only if the hardware is present.
				if (((ISourceAdjustment)Dut).OptionPresent("506")==true)
				{
					// Set frequency for hi-band ALC_PWR_LIMIT.
					((ISourceAdjustment)Dut).Frequency_MHz = 5000.0 ;

					// Set up output for this portion of the test.
					//
					SelfTestUtils.initOutput() ;

					// Write latches needed for this test.
					//
					initializeTest(0) ;    // Note that this uses MOD_LIN(0), whereas lo-band uses MOD_LIN(1000).


					// ---------
					// Test # - PL HB At 50 Clamp Max
					//
					opIndex = 12 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 50 Clamp Max";
							powerLimitDac = 50 ;
							// Make adjustment and do any pre-measurement setup.
							//
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 0);
							MiscUtils.sleep(100);
                            double tempDatum9 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                            currentDatum = tempDatum9;

							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; alllow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();


					// ---------
					// Test # - PL HB At 50 Clamp Min
					// 
					opIndex = 13 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 50 Clamp Min";
							// Make adjustment and do any pre-measurement setup.
							//
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048);
                            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", 4095);

							// Compute ALC detector level corresponding to power limit value.
							//
							alcDetPowerLimitCalculated = computeAlcDetGivenPowerLimit(powerLimitDac);

							alcDetSetOk = setAlcDet(alcDetPowerLimitCalculated - 0.05);

							if (alcDetSetOk == true)
							{
								((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
								MiscUtils.sleep(100);
                                double tempDatum10 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                                currentDatum = tempDatum10;
							}
							else
							{
								LoggingUtils.WriteTextBasedOnVerbosity
									(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
									alcDetPowerLimitCalculated - 0.05));
								currentDatum = -999 ;
							}

							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; allow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();


					// ---------
					// Test # - PL HB At 50 Error Min
					//
					opIndex = 14 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 50 Error Min";

							if (alcDetSetOk == true)
							{
								currentDatum = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_PWR_LIMIT", 1024, 20, 10);
							}
							else
							{
								LoggingUtils.WriteTextBasedOnVerbosity
									(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
									alcDetPowerLimitCalculated - 0.05));
								currentDatum = -999 ;
							}

							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause;
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();


					// ---------
					// Test # - PL HB At 500 Clamp Max
					//
					opIndex = 15 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 500 Clamp Max";
							powerLimitDac = 500 ;
							// Make adjustment and do any pre-measurement setup.
							//
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 0);
							MiscUtils.sleep(100);
                            double tempDatum11 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                            currentDatum = tempDatum11;

							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; alllow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();


					// ---------
					// Test # - PL HB At 500 Clamp Min
					// 
					opIndex = 16 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 500 Clamp Min";
							// Make adjustment and do any pre-measurement setup.
							//
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048);
                            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", 4095);

							// Compute ALC detector level corresponding to power limit value.
							//
							alcDetPowerLimitCalculated = computeAlcDetGivenPowerLimit(powerLimitDac);

							alcDetSetOk = setAlcDet(alcDetPowerLimitCalculated - 0.05);

							if (alcDetSetOk == true)
							{
								((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
								MiscUtils.sleep(100);
                                double tempDatum12 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                                currentDatum = tempDatum12;
							}
							else
							{
								LoggingUtils.WriteTextBasedOnVerbosity
									(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
									alcDetPowerLimitCalculated - 0.05));
								currentDatum = -999 ;
							}

							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; allow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();


					// ---------
					// Test # - PL HB At 500 Error
					//
					opIndex = 17 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 500 Error";

							if (alcDetSetOk==true)
							{
								currentDatum = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_PWR_LIMIT", 1024, 20, 10);
							}
							else
							{
								LoggingUtils.WriteTextBasedOnVerbosity
									(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
									alcDetPowerLimitCalculated - 0.05));
								currentDatum = -999 ;
							}
   
							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; allow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();


					// ---------
					// Test # - PL HB At 1000 Clamp Max
					// 
					opIndex = 18 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 1000 Clamp Max";
							powerLimitDac = 1000 ;
							// Make adjustment and do any pre-measurement setup.
							//
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 0);
							MiscUtils.sleep(100);
                            double tempDatum13 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                            currentDatum = tempDatum13;

							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; alllow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();


					// ---------
					// Test # - PL HB At 1000 Clamp Min
					// 
					opIndex = 19 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 1000 Clamp Min";
							// Make adjustment and do any pre-measurement setup.
							//
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048);
                            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", 4095);

							// Compute ALC detector level corresponding to power limit value.
							//
							alcDetPowerLimitCalculated = computeAlcDetGivenPowerLimit(powerLimitDac);

							alcDetSetOk = setAlcDet(alcDetPowerLimitCalculated - 0.05);

							if (alcDetSetOk == true)
							{
								((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
								MiscUtils.sleep(100);
                                double tempDatum14 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                                currentDatum = tempDatum14;
							}
							else
							{
								LoggingUtils.WriteTextBasedOnVerbosity
									(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
									alcDetPowerLimitCalculated - 0.05));
								currentDatum = -999 ;
							}

							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; allow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();



					// ---------
					// Test # - PL HB At 1000 Error
					//
					opIndex = 20 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 1000 Error";


							if (alcDetSetOk==true)
							{
								currentDatum = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_PWR_LIMIT", 1024, 20, 10);
							}
							else
							{
								LoggingUtils.WriteTextBasedOnVerbosity
									(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
									alcDetPowerLimitCalculated - 0.05));
								currentDatum = -999 ;
							}

							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; allow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();


					// ---------
					// Test # - PL HB At 1500 Clamp Max
					//
					opIndex = 21 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 1500 Clamp Max";
							powerLimitDac = 1500 ;
							// Make adjustment and do any pre-measurement setup.
							//
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
							((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 0);
							MiscUtils.sleep(100);
                            double tempDatum15 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                            currentDatum = tempDatum15;

							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; alllow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();


					// ---------
					// Test # - PL HB At 1500 Clamp Min
					// 
					opIndex = 22 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 1500 Clamp Min";
							// Make adjustment and do any pre-measurement setup.
							//
                            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", 4095);

							// Compute ALC detector level corresponding to power limit value.
							//
							alcDetPowerLimitCalculated = computeAlcDetGivenPowerLimit(powerLimitDac);

							// As in the lo-band 1500 step, ALC_MOD_OFFSET_DAC is not reset to 2048
							// here. It holds the 0 written by the Clamp Max step.
							alcDetSetOk = setAlcDet(alcDetPowerLimitCalculated - 0.05);

							if (alcDetSetOk == true)
							{
								((ISourceAdjustment)Dut).WriteLatch("RF: ALC_POWER_LIMIT_DAC", powerLimitDac);
								MiscUtils.sleep(100);
                                double tempDatum16 = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_DET", 1024, 20, 10);
                                currentDatum = tempDatum16;
							}
							else
							{
								LoggingUtils.WriteTextBasedOnVerbosity
									(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
									alcDetPowerLimitCalculated - 0.05));
								currentDatum = -999 ;
							}

							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; allow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();


					// ---------
					// Test # - PL HB At 1500 Error
					// 
					opIndex = 23 ;
					if (doRetry == false && AbortRequested == false)
					{
						do
						{
							currentLimitName = "PL HB At 1500 Error";

							if (alcDetSetOk == true)
							{
								currentDatum = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_PWR_LIMIT", 1024, 20, 10);
							}
							else
							{
								LoggingUtils.WriteTextBasedOnVerbosity
									(LogVerbosityEnum.Debug, String.Format("Unable to set the ALC detector to {0}.  Setting datum to -999.", 
									alcDetPowerLimitCalculated - 0.05));
								currentDatum = -999 ;
							}
   
							// Compare obtained datum to limits.  
							//
							if (!compareDatumToLimits(opIndex, currentDatum, currentLimitName) )
								toReturn = PrimaryOutcome.FailLimitChk; 
						
							// Check flags and pause; allow user skip or retry.
							//
							checkFlagsAndPause(opIndex, currentDatum, currentLimitName, out userPause, out doRetry, out abortFlag);
						} while (userPause);

						// Add most recent result to the result report.
						//
						addTestResult(opIndex, currentDatum, currentLimitName);
					}
					IncrementProgress();
				}


				// If required, abort operation.
				//
				if (AbortRequested == true)
					toReturn = PrimaryOutcome.FailUserAbort ;

				
				// Instrument errors are checked again after all steps and before the footer, so
				// errors raised during the steps are caught in this pass.
				MxgCalUtils.checkInstErrors(Dut);
				
				MxgCalUtils.writeLogfileFooter(this, toReturn);
			} while(doRetry == true);


			// Recall starting frequency.
			//
			((ISourceAdjustment)Dut).Frequency_MHz = savedFrequency;

			// Recall latches modified by this measurement class.
			//
			SelfTestUtils.recallLatches(latchList, latchValues);


			// Return final outcome to the calling program.
			//
			return toReturn;

		}

		#endregion



		// Private method to do necessary initialization.
		private void initializeTest(int modLinDacValue)
		{
			// Set non-standard latches needed for this test.
			//

			if (mIsMoabProto==true)   // If a prototype, neg filter is in detector path.
				((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_GAIN_DAC", 750);
			else
				((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_GAIN_DAC", 1650);

			((ISourceAdjustment)Dut).WriteLatch("RF: ALC_REF_DAC", 32768);
			((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048);
			((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_LIN_DAC", modLinDacValue);
			((ISourceAdjustment)Dut).WriteLatch("RF: ALC_OPEN_LOOP_H", 0x1);
			((ISourceAdjustment)Dut).WriteLatch("RF: ALC_RF_OFF_L",  0x1);
			((ISourceAdjustment)Dut).WriteLatch("RF: BURST_PULSE_MUX", 0x1);


			// Get initial value for ALC_MOD_OFFSET_DAC.
			double oldOffset = ((ISourceAdjustment)Dut).ReadLatch("RF: ALC_MOD_OFFSET_DAC") ;


			// The objects are rebuilt on each call, once per band. The hi-band call passes MOD_LIN
			// 0 where the lo-band call passes 1000. By the argument labels, the search starts at
			// 2048, aims within 0.0001 of DesiredMeas and stops after at most 35 tries.
			mModOffsetDacSettingObj = new DacSetting((ISourceAdjustment)Dut, "RF: ALC_MOD_OFFSET_DAC",
				2048, 0, 4095, 1) ;
			
			// By its argument labels, ALC_DET is measured in volts. setAlcDet targets are given on
			// the same scale.
			mAlcDetMeasObj = new AbusMeas((ISourceAdjustment)Dut, "RF: ALC_DET",
				0/*units of volts*/, 400/*ms*/, 20/*timeout*/, 1024/*bins*/) ;
			
			mMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteraton - RF: ALC_MOD_OFFSET_DAC",
				mModOffsetDacSettingObj, mAlcDetMeasObj, 2048/*guess*/, 0/*min*/, 0/*max*/, 0.0001/*tolerance*/, 
				0/*reiterations*/, 35/*maxcount*/) ;

		}


		// Method to compute ALC power limit.
		//
		private double computeAlcDetGivenPowerLimit(int powerLimitDac)
		{
			// Returns the ALC_DET level expected for a power-limit code. It is negative and
			// proportional to the code: 50, 500, 1000 and 1500 give about -0.0468, -0.4682,
			// -0.9364 and -1.4046.
			double spec = 1960.0 ;
			double minVal = 1960.0 ;
			double maxVal = 5110.0 ;
			// Dividing by 4096.0 keeps the ratio in floating point. With integer division every
			// code below 4096 would give 0. Example: code 500 gives 500/4096*10 = 1.2207.
			double theDacVoltage = (powerLimitDac/4096.0) * 10.0 ;

			double retVal ;

			// The branch depends on the Dut's current frequency, so Frequency_MHz must be set
			// before calling. Lo-band steps at 1000 MHz take the first branch and hi-band steps at
			// 5000 MHz take the second. While spec and minVal are both 1960, the two branches give
			// the same value, for example -(1960/5110)*1.2207 = -0.4682 for code 500.
			if (((ISourceAdjustment)Dut).Frequency_MHz <= 3000.0)
				retVal = (-minVal /maxVal)   * theDacVoltage ;
			else 
				retVal = (-spec  /maxVal)    * theDacVoltage ;

			return(retVal) ;
		}


		// Out local method to compute appropriate ALC_DET to get desired power limit.
		//
		private bool setAlcDet(double value)
		{
			// The target stays in the iteration object until the next call. count and status are
			// discarded, so the caller sees only the success flag.
			mMinimizeOffsetIterationObj.DesiredMeas = value ;
			int count;
			int status;
			return IterationRoutines.minimizeOffset(mMinimizeOffsetIterationObj, out count, out status);
		}

	}

}
