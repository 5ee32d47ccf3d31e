using System;
using System.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.MxgSelfTest.Measurements;
using Agilent.CalTest.Modules.MxgSelfTest.MxgSelfTestCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	/// <summary>
	/// Moab Trigger test.
	/// The purpose of this test is to verify correct operation of the Moab digital trigger hardware.
	/// 
	/// The test operates by cycling each trigger output between high and low states and reading the 
	/// level of the trigger input pin.
	/// 
	/// Description of the relevant ACIs can be found in the Moab Self-Test Specification.
	/// </summary>
	[DesignerCategory("Code")]		// To allow drag and drop in the designer
	[CalTestAlgorithm(106, "Trigger Test", OperationTypeEnum.CalibrationAndVerification,
		OperationRecoverTypeEnum.RestartCurrentRangeOfTest)]
	internal class MoabDigitalTrigger : MxgSelfTestBase
	{
		/// <summary>
		/// testTrigger rewrites every latch in this list. UserRun saves them before the first test
		/// and recalls them after the outer loop ends, so any latch added to testTrigger must be
		/// listed here as well.
		/// </summary>
		private static string[] latchList = new string[] { "RF: SER_TRIGGER_MASK", 
			"RF: TRIG1_IN_POL", "RF: TRIG1_OUT_BNC_MUX", "RF: TRIG1_OUT_EN_H", "RF: TRIG1_OUT_POL", 
			"RF: TRIG2_IN_POL", "RF: TRIG2_OUT_BNC_MUX", "RF: TRIG2_OUT_EN_H", "RF: TRIG2_OUT_POL" };

		/// <summary>
		/// Holds one saved value per entry of latchList. It is static, so every instance of this
		/// test shares the same buffer.
		/// </summary>
		private static uint[] latchValues = new uint[latchList.Length];

		/// <summary>
		/// The numeric values match the bit read back from RF: PCI_INT_CONDITION, where 0 is Low
		/// and 1 is High.
		/// </summary>
		enum TriggerLevel
		{
			Low = 0,
			High = 1
		};

		public MoabDigitalTrigger()
			: base()
		{
		}

		public MoabDigitalTrigger(IContainer container)
			: base(container)
		{
		}

		/// <summary>
		/// Runs four checks in a fixed order (trigger 1 low and high, then trigger 2 low and high)
		/// and returns Pass, Failure or Abort.
		/// </summary>
		public override PrimaryOutcome UserRun(params object[] passParameters)
		{
            initSelfTestUtils();
			// Declare variables.
			bool testRepeat = false;		// measComplete == true means that there are no more limits to be tested.
			bool abortFlag;			// Used by CheckForRepeatMeasurement() to indicate that the
											// user is requesting to run this measurement again.??
			int currentMeasCount = OperationNumber;
			
			// Saved once, before any test changes them. They are not restored between passes of
			// the outer loop, only after it exits.
			SelfTestUtils.saveLatches(latchList, latchValues);
			
			// define local variables
			String testName = "";
			bool condRepeat = false;		// Indicates whether Acquisition data passed or failed.
			double datumValue = 0.0;		// Datum collected during the tests.??
			int testNum = 0;				// testNum is a counter used to indicate which limit is currently being tested.
			PrimaryOutcome status;

			// ----Start of measurement loop. Measurements are performed in a do-while loop----
			do
			{
				MxgCalUtils.writeLogfileHeader(this);
				MxgCalUtils.checkInstErrors(Dut);

				// Reset on every pass of the outer loop, so only the last pass decides the
				// returned outcome.
				status = PrimaryOutcome.Pass;
				testRepeat = false;

				// testRepeat was just cleared, so this first block always runs unless an abort is
				// pending.
				if (!testRepeat && !AbortRequested)
				{
					testNum = 0;
					do
					{
						testName = "Trigger 1 Low";

						// Returns 1 when the read-back level equals the driven level and 0
						// otherwise; the limits for testNum 0 judge that number.
						datumValue = testTrigger(1, TriggerLevel.Low);

						// Compare measured calibration value to limits and round for presentation purposes.
						// Check to see if the cal constant passed.
						if (!compareDatumToLimits(testNum, datumValue, testName))
						{
							status = PrimaryOutcome.Failure;
						}

						// Checks for acquisition statements like "abort", "pause", "verbosity", and "restart".
						// Checks to see if the user chose to retry the measurement.??
						checkFlagsAndPause(testNum, datumValue, testName, out condRepeat, out testRepeat,
							out abortFlag);

					} while (condRepeat);

					// Format and add this limit's results to the test results string to display later.
					// Add a line of information describing each limit to the summary of test results.
					// Pass (and retries) results.
					addTestResult((int) testNum, datumValue, testName);
				} // End if !measComplete and !AbortRequested

				// Once checkFlagsAndPause sets testRepeat, every remaining block is skipped and
				// the outer loop restarts from Trigger 1 Low.
				testNum = 1;
				if (!testRepeat && !AbortRequested)
				{
					do
					{
						testName = "Trigger 1 High";

						datumValue = testTrigger(1, TriggerLevel.High);

						// Compare measured calibration value to limits and round for presentation purposes.
						// Check to see if the cal constant passed.
						if (!compareDatumToLimits(testNum, datumValue, testName))
						{
							status = PrimaryOutcome.Failure;
						}

						// Checks for acquisition statements like "abort", "pause", "verbosity", and "restart".
						// Checks to see if the user chose to retry the measurement.??
						checkFlagsAndPause(testNum, datumValue, testName, out condRepeat, out testRepeat,
							out abortFlag);

					} while (condRepeat);

					// Format and add this limit's results to the test results string to display later.
					// Add a line of information describing each limit to the summary of test results.
					// Pass (and retries) results.
					addTestResult((int) testNum, datumValue, testName);
				} // End if !measComplete and !AbortRequested

				testNum = 2;
				if (!testRepeat && !AbortRequested)
				{
					do
					{
						testName = "Trigger 2 Low";

						datumValue = testTrigger(2, TriggerLevel.Low);

						// Compare measured calibration value to limits and round for presentation purposes.
						// Check to see if the cal constant passed.
						if (!compareDatumToLimits(testNum, datumValue, testName))
						{
							status = PrimaryOutcome.Failure;
						}

						// Checks for acquisition statements like "abort", "pause", "verbosity", and "restart".
						// Checks to see if the user chose to retry the measurement.??
						checkFlagsAndPause(testNum, datumValue, testName, out condRepeat, out testRepeat,
							out abortFlag);

					} while (condRepeat);

					// Format and add this limit's results to the test results string to display later.
					// Add a line of information describing each limit to the summary of test results.
					// Pass (and retries) results.
					addTestResult((int) testNum, datumValue, testName);
				} // End if !measComplete and !AbortRequested

				testNum = 3;
				if (!testRepeat && !AbortRequested)
				{
					do
					{
						testName = "Trigger 2 High";

						datumValue = testTrigger(2, TriggerLevel.High);

						// Compare measured calibration value to limits and round for presentation purposes.
						// Check to see if the cal constant passed.
						if (!compareDatumToLimits(testNum, datumValue, testName))
						{
							status = PrimaryOutcome.Failure;
						}

						// Checks for acquisition statements like "abort", "pause", "verbosity", and "restart".
						// Checks to see if the user chose to retry the measurement.??
						checkFlagsAndPause(testNum, datumValue, testName, out condRepeat, out testRepeat,
							out abortFlag);

					} while (condRepeat);

					// Format and add this limit's results to the test results string to display later.
					// Add a line of information describing each limit to the summary of test results.
					// Pass (and retries) results.
					addTestResult((int) testNum, datumValue, testName);
				} // End if !measComplete and !AbortRequested


				// An abort overrides any Pass or Failure gathered on this pass.
				if (AbortRequested)
					status = PrimaryOutcome.Abort;

				MxgCalUtils.checkInstErrors(Dut);
				MxgCalUtils.writeLogfileFooter(this, status);

			} while (testRepeat);


			// This is the only restore. An exception thrown earlier, such as the ArgumentException
			// from testTrigger, leaves the trigger latches as last written.
			SelfTestUtils.recallLatches(latchList, latchValues);
			return status;
		}


		/// <summary>
		/// Test digital trigger function by driving trigger out value high or low
		/// and reading back the pin value.
		/// </summary>
		/// <param name="trigSel">Which trigger to test, 1 or 2.</param>
		/// <param name="outLevel">The level of the output trigger, Low or High.</param>
		/// <returns>1 if the input level matches the output level, otherwise 0.</returns>
		private double testTrigger(int trigSel, TriggerLevel outLevel)
		{
			// Only triggers 1 and 2 have a bit position and a mask value below.
			if ((trigSel < 1) || (trigSel > 2))
			{
				throw new ArgumentException(
					"Exception occurred in MoabDigitalTrigger.testTrigger.  The 'trigSel' parameter needs to be either 1 or 2.",
					"trigSel");
			}
			int trigLevel = (outLevel == TriggerLevel.Low) ? 0 : 1;
			// Trigger 1 input is read from bit 19 of RF: PCI_INT_CONDITION and trigger 2 from bit
			// 20.
			int pciIntBit = (trigSel == 1) ? 19 : 20;
			// Written to RF: SER_TRIGGER_MASK: 0x01 for trigger 1, 0x02 for trigger 2.
			int serialBit = (trigSel == 1) ? 0x01 : 0x02;

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium,
				string.Format("Setting Trig {0} out to {1}", trigSel, outLevel.ToString()));

			((ISourceAdjustment) Dut).WriteLatch("RF: SER_TRIGGER_MASK", serialBit);
			((ISourceAdjustment) Dut).WriteLatch(string.Format("RF: TRIG{0}_OUT_EN_H", trigSel), 0);
			((ISourceAdjustment) Dut).WriteLatch(string.Format("RF: TRIG{0}_IN_POL", trigSel), 0);
			((ISourceAdjustment) Dut).WriteLatch(string.Format("RF: TRIG{0}_OUT_POL", trigSel), 0);
			((ISourceAdjustment) Dut).WriteLatch(string.Format("RF: TRIG{0}_OUT_BNC_MUX", trigSel), trigLevel);
			((ISourceAdjustment) Dut).WriteLatch(string.Format("RF: TRIG{0}_OUT_EN_H", trigSel), 1);

			// Short pause so the driven level reaches the input before the condition register is
			// read.
			MiscUtils.sleep(5);

			int intCondition = (int) ((ISourceAdjustment) Dut).ReadLatch("RF: PCI_INT_CONDITION");
			// For example, with trigger 1 and intCondition 0x00080000, shifting right by 19 and
			// masking leaves 1, so the input reads High.
			int inputLevel = (intCondition >> pciIntBit) & 1;
			TriggerLevel inLevel = (inputLevel == 0) ? TriggerLevel.Low : TriggerLevel.High;

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium,
				string.Format("Reading of Trig {0} input is {1}", trigSel, inLevel.ToString()));

			// Boolean algebra, do not want to embed in NI align test stand, so return numerical result
			if ((outLevel == TriggerLevel.Low && inLevel == TriggerLevel.Low) ||
				(outLevel == TriggerLevel.High && inLevel == TriggerLevel.High))
				return 1;
			else
				return 0;
		}
	}
}
