/*
 * Runs self-test 1401, which reads ABUS nodes on the 40 GHz doubler bias board and checks each
 * against the test limits with a temperature-based offset. The front-panel frequency is moved to
 * 4000 MHz and the MW: FORTY_DOUBLER latch is saved before measuring, and both are put back after
 * the redo loop ends. The box temperature is read once, before that loop, so every retry and redo
 * reuses the same correction. Voltage entries are read directly, while current entries are
 * computed from voltages already stored in datumArray, so the order of testsToRun is part of the
 * calculation.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;


using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Sequencer;
using Agilent.CalTest.Common.ExceptionHandling;
using Agilent.CalTest.Common.DataAccess.CalTestDataObject;
using Agilent.CalTest.Common.DataAccess.CalTestDataObject.Corrections;

using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	// TestID 1401: Mw 40GHz Doubler Bias Board Voltages
	[CalTestAlgorithm(1401, "Mw 40GHz Doubler Bias Board Voltages Test", OperationTypeEnum.General, OperationRecoverTypeEnum.None)]
	[DesignerCategory("Code")]
	internal class Mw40GHzDoublerBiasBoardVoltages : MxgSelfTestBase
	{
		#region Member Variables
		/// <summary>
		/// The single latch that testsToRun entries drive; its saved value in latchValues is
		/// recalled after the run.
		/// </summary>
		private static string[] latchList = { "MW: FORTY_DOUBLER"
												};
		private static uint[] latchValues = new uint[latchList.Length];
		#endregion

		#region Constructors

		public Mw40GHzDoublerBiasBoardVoltages(IContainer container) : base(container) {}
		public Mw40GHzDoublerBiasBoardVoltages() : base() {}

		#endregion

		/// <summary>
		///  A structure which combines various test parameters
		///	 into a single data type to hold for each test.
		/// </summary>
		public struct testParams
		{
			public string testConditionName;
			/// <summary>
			/// Per-test scale in the temperature correction: multiplied by (amb_temp_C - 38.6) and
			/// divided by 55.0, so 0.0 gives no correction.
			/// </summary>
			public double tempScaleFactor;
			/// <summary>
			/// Multiplies the correction; every entry in testsToRun uses 1.
			/// </summary>
			public int tempScaleSign;
			/// <summary>
			/// ABUS node read for voltage entries; current entries only log it, since their value
			/// is computed.
			/// </summary>
			public string abusNodeName;
			/// <summary>
			/// Written to MW: FORTY_DOUBLER before measuring; 0.0 means no write, so the latch
			/// keeps whatever an earlier entry set.
			/// </summary>
			public double fortyDoublerCtrl;
				
			public testParams(string condName,
							  double scaleFactor,
							  int scaleSign,
							  string node,
							  double control)
			{
				this.testConditionName = condName;
				this.tempScaleFactor = scaleFactor;
				this.tempScaleSign = scaleSign;
				this.abusNodeName = node;
				this.fortyDoublerCtrl = control;
			}

		}

		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			initSelfTestUtils();

			bool redo = false;
			bool redoTest = false;
			bool clearTestFlag = false;
			double datum = 0.0;

			// Divisors that turn a voltage difference into milliamps for the current entries; VDD5
			// uses its own.
			double tempConversionFactor = 1.666666666667;
			double vdd5_ConversionFactor = 1.2347;

			// Save the user's front panel frequency.
			double user_freq_mhz = Dut.Frequency_MHz;

			// One slot per entry in testsToRun, indexed by curTest; current entries read earlier
			// slots, so it must be at least as long as the list.
			double[] datumArray = new double[15];

			int curTest;

			int opNum = OperationNumber;

			// Save the latch states.
			SelfTestUtils.saveLatches(latchList, latchValues);

			// Matches the 15 entries; IncrementProgress is called once per entry.
			base.SetProgressBarTotalSteps(15);

			// Get a measured temperature value
			double amb_temp_C;
			string logString;

			// Create an array of testParams. Each struct corresponds to a single
			// test, defining five test parameters.  An array of these structures
			// must then be initialized in the following way.
			testParams[] testsToRun = 
				{	new testParams("-6VREG", 
								   0.0496,
								   1,
								   "MW: DBL40_0",
								   0.0),
					new testParams("+906SW (Off)",
								   0.0,
								   1,
								   "MW: DBL40_2",
								   247.0),
					new testParams("+906SW (On)",
								   0.111,
								   1,
								   "MW: DBL40_2",
								   8.0),
					new testParams("VDD1 Bias Voltage",
								   0.103,
								   1,
								   "MW: DBL40_4",
								   0.0),
					new testParams("VDD2 Bias Voltage",
								   0.1021,
								   1,
								   "MW: DBL40_5",
								   0.0),
					new testParams("VDD3 Bias Voltage",
								   0.1014,
								   1,
								   "MW: DBL40_6",
								   0.0),
					new testParams("VDD4 Bias Voltage",
								   0.1025,
								   1,
								   "MW: DBL40_7",
								   0.0),
					new testParams("VDD5 Bias Voltage",
								   0.1076,
								   1,
								   "MW: DBL40_1",
								   0.0),
					new testParams("VDD1 Bias Current (mA)",
								   4.1346,
								   1,
								   "MW: DBL40_4",
								   0.0),
					new testParams("VDD2 Bias Current (mA)",
								   4.6893,
								   1,
								   "MW: DBL40_5",
								   0.0),
					new testParams("VDD3 Bias Current (mA)",
								   5.2256,
								   1,
								   "MW: DBL40_6",
								   0.0),
					new testParams("VDD4 Bias Current (mA)",
								   4.4123,
								   1,
								   "MW: DBL40_7",
								   0.0),
					new testParams("VDD5 Bias Current (mA)",
								   1.505,
								   1,
								   "MW: DBL40_1",
								   0.0),
					new testParams("Doubler Bias Off",
								   0.0,
								   1,
								   "MW: DBL40_3",
								   0.0),
					new testParams("Doubler Bias On",
								   0.4302,
								   1,
								   "MW: DBL40_3",
								   124.0)
				};

			// Fixed measurement frequency; the user's value was saved above and is restored after
			// the redo loop.
			Dut.Frequency_MHz = 4000.0;

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose,
				 "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz");

			Dut.WriteDevice("diag:fmwr:test 3103,0,4,''");

			// The ALC_TC reading times 100 gives degrees C, e.g. 0.35 gives 35 C.
			amb_temp_C = Dut.ReadAbus("RF: ALC_TC", 128, 20, 0.0) * 100.0;

			logString = String.Format("Measured box temperature is {0} C.\n",amb_temp_C);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose, logString);

			PrimaryOutcome outcome;

			do
			{
				// pretest
				MxgCalUtils.writeLogfileHeader(this);
				MxgCalUtils.checkInstErrors(Dut);

				outcome = PrimaryOutcome.Pass;
				redo = false;
				// redo was just cleared, so this only skips the measurements when an abort is
				// pending.
				if (!redo && !AbortRequested)
				{
					for (curTest = 0; curTest < testsToRun.Length; curTest++)
					{
						// Write out the test condition parameters.
						logString = String.Format("Test Condition: {0}",
															testsToRun[curTest].testConditionName);

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose,
							 logString);

						logString = String.Format("  ABUS Name: {0}.",
															testsToRun[curTest].abusNodeName);

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose,
							 logString);

						logString = String.Format("  Temperature Scale Value: {0}.",
							testsToRun[curTest].tempScaleFactor);

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose,
							 logString);

						logString = String.Format("  Temperature Scale Sign: {0}.",
							testsToRun[curTest].tempScaleSign);

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose,
							 logString);

						logString = String.Format("  Forty Doubler Control: {0}.",
							testsToRun[curTest].fortyDoublerCtrl);

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose,
							 logString);

						// Calculate temperature limit modifier from corrections.
						double tempCorrection = testsToRun[curTest].tempScaleSign *
							((amb_temp_C - 38.6) *
							testsToRun[curTest].tempScaleFactor/
							55.0);

						// With amb_temp_C = 48.6 and tempScaleFactor 0.0496, the correction is 1 *
						// (10.0 * 0.0496 / 55.0) ≈ 0.00902; at 38.6 C it is zero for every entry.
						logString = String.Format("  Temperature Correction: {0}",
																		  tempCorrection);

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose,
							 logString);

						// checkFlagsAndPause sets redoTest to repeat this entry with the same
						// tempCorrection.
						do
						{
							// Always set the doubler to a known state.
							if (testsToRun[curTest].fortyDoublerCtrl != 0.0)
							{
								// Only nonzero controls are written, each followed by a 200 ms
								// wait before measuring.
								Dut.WriteLatch(latchList[0], 
									testsToRun[curTest].fortyDoublerCtrl);

								MiscUtils.sleep(200);
							}

							// The name text chooses the path, so renaming an entry changes how it
							// is measured.
							if (testsToRun[curTest].testConditionName.Contains("Current"))
							{
								// The current is (datumArray[2] - datumArray[curTest - 5]) /
								// divisor * 1000: the "+906SW (On)" reading minus the matching
								// bias voltage five entries earlier. For VDD1 (curTest 8) with 5.0
								// and 4.0: 1.0 / 1.666666666667 * 1000 = 600. Moving an entry
								// breaks this pairing.
								double currentConversion = tempConversionFactor;
								
								if (testsToRun[curTest].testConditionName.Contains("VDD5"))
									currentConversion = vdd5_ConversionFactor;

								// Calculate current. VDD5 uses a difference conversion factor.
								datumArray[curTest] = (datumArray[2] -
													   datumArray[curTest - 5]) /
													   currentConversion * 1000.0;

								// Factor in the temperature error.
								datum = datumArray[curTest]  + tempCorrection;

								logString = String.Format(
									"  ** DATUM value + temp correction = {0}", datum);

								LoggingUtils.WriteTextBasedOnVerbosity(
									LogVerbosityEnum.LogMathSummaryVerbose, logString);

							}
							else // Do a direct ABUS read.
							{
								// Read the test condition.
								datumArray[curTest] =
									Dut.ReadAbus(testsToRun[curTest].abusNodeName,
												 1024,
												 20.0,
												 0.0);

								// The array keeps the raw reading without tempCorrection, so
								// current entries use uncorrected voltages.
								datum = datumArray[curTest]  + tempCorrection;

								logString = String.Format(
									"  ** DATUM value + temp correction = {0}", datum);

								LoggingUtils.WriteTextBasedOnVerbosity(
									LogVerbosityEnum.LogMathSummaryVerbose, logString);
							}

							// compare measurement with limits
							if (!compareDatumToLimits(curTest, datum,
								testsToRun[curTest].testConditionName))
								outcome = PrimaryOutcome.Fail;

							// check pause and redo flags, pause if needed, update calcmachine
							checkFlagsAndPause(curTest, datum,
								testsToRun[curTest].testConditionName,
								out redoTest, out redo, out clearTestFlag);

						} while (redoTest);
					
						// Records the datum from the last attempt of the retry loop.
						addTestResult(curTest, datum, testsToRun[curTest].testConditionName);

						base.IncrementProgress();
						
					}
				}


				// Check for abort and perform any cleanup or resets...
				if (this.AbortRequested)
					outcome = PrimaryOutcome.Abort;

				// Check for leftover instrument errors before restoring to previous state
				MxgCalUtils.checkInstErrors(Dut);
				MxgCalUtils.writeLogfileFooter(this, outcome);
			} while (redo);

			// Restore the front panel frequency.
			Dut.Frequency_MHz = user_freq_mhz;

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose,
				"Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz");

			// Back original state
			SelfTestUtils.recallLatches(latchList,latchValues);

			// outcome is reset to Pass at the start of each redo pass, so this reflects only the
			// last pass.
			return outcome;
		}

		 
	}

}
