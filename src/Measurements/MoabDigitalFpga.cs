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

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	/// <summary>
	/// Three read-back checks, one each on the PCI bridge, analog and reference FPGAs. Each reports
	/// 1 for pass and 0 for fail.
	/// </summary>
	[DesignerCategory("Code")] // To allow drag and drop in the designer
	[CalTestAlgorithm(101, "Digital FPGA Test", OperationTypeEnum.CalibrationAndVerification,
		OperationRecoverTypeEnum.RestartCurrentRangeOfTest)]

	internal class MoabDigitalFpga : MxgSelfTestBase
	{
		/// <summary>
		/// numLatches must equal latchList's length, since latchValues is sized from it rather than
		/// from the list.
		/// </summary>
		private static int numLatches = 3;
		private static string[] latchList = new string[] { "RF: PCI_TEST_REGISTER", "RF: TEST_LATCH", "RF: REF_TEST_LATCH"};
		private static uint[] latchValues = new uint[numLatches];

		public MoabDigitalFpga(IContainer container) : base(container)
		{
		}

		public MoabDigitalFpga() : base()
		{
		}


		public override PrimaryOutcome UserRun(params object[] passParameters)
		{

            initSelfTestUtils();
			// Declare variables.
			bool testRepeat = false;				// measComplete == true means that there are no more limits to be tested.
			bool abortFlag;					// Used by CheckForRepeatMeasurement() to indicate that the
													// user is requesting to run this measurement again.??
			int currentMeasCount = OperationNumber;

			SelfTestUtils.saveLatches(latchList, latchValues);

			// define local variables
			String testName = "";
			bool condRepeat = false;				// Indicates whether Acquisition data passed or failed.
			double datumValue = 0.0;					// Datum collected during the tests.??
			int testNum = 0;							// testNum is a counter used to indicate which limit is currently being tested.
			PrimaryOutcome status;

			// ----Start of measurement loop. Measurements are performed in a do-while loop----
			do
			{
				MxgCalUtils.writeLogfileHeader(this);
				MxgCalUtils.checkInstErrors(Dut);

                status = PrimaryOutcome.Pass;
				testRepeat = false;

				//These tests are done only once.
				if (!testRepeat && !AbortRequested)
				{
					testNum = 0;
					do
					{
						testName = "PCI Bridge FPGA Comm";

						// The bool result is turned into 1 or 0 so it can be checked against
						// numeric limits.
						datumValue = fpgaComm(0) ? 1 : 0;

						// Compare measured calibration value to limits and round for presentation purposes.
						// Check to see if the cal constant passed.
						if (!compareDatumToLimits(testNum, datumValue, testName))
						{
							status = PrimaryOutcome.Failure;
						}

						// Checks for acquisition statements like "abort", "pause", "verbosity", and "restart".
						// Checks to see if the user chose to retry the measurement.??
						checkFlagsAndPause(testNum, datumValue, testName, out condRepeat, out testRepeat, out abortFlag);

					} while (condRepeat);

					// Format and add this limit's results to the test results string to display later.
					// Add a line of information describing each limit to the summary of test results.
					// Pass (and retries) results.
					addTestResult(testNum, datumValue, testName);
				} // End if (!measComplete && !AbortRequested);


				// From here testNum is set outside the guard. A skipped step still advances the
				// index.
				testNum = 1;
				if (!testRepeat && !AbortRequested)
				{
					do
					{

						testName = "Analog FPGA comm";

						datumValue = fpgaComm(1) ? 1 : 0;

						// Compare measured calibration value to limits and round for presentation purposes.
						// Check to see if the cal constant passed.
						if (!compareDatumToLimits(testNum, datumValue, testName))
						{
							status = PrimaryOutcome.Failure;
						}

						// Checks for acquisition statements like "abort", "pause", "verbosity", and "restart".
						// Checks to see if the user chose to retry the measurement.??
						checkFlagsAndPause(testNum, datumValue, testName, out condRepeat, out testRepeat, out abortFlag);

					} while (condRepeat);

					// Format and add this limit's results to the test results string to display later.
					// Add a line of information describing each limit to the summary of test results.
					// Pass (and retries) results.
					addTestResult(testNum, datumValue, testName);
				} // End if (!measComplete && !AbortRequested);


				testNum = 2;
				if (!testRepeat && !AbortRequested)
				{
					do
					{

						testName = "Reference FPGA comm";

						datumValue = refFpgaComm() ? 1 : 0;

						// Compare measured calibration value to limits and round for presentation purposes.
						// Check to see if the cal constant passed.
						if (!compareDatumToLimits(testNum, datumValue, testName))
						{
							status = PrimaryOutcome.Failure;
						}

						// Checks for acquisition statements like "abort", "pause", "verbosity", and "restart".
						// Checks to see if the user chose to retry the measurement.??
						checkFlagsAndPause(testNum, datumValue, testName, out condRepeat, out testRepeat, out abortFlag);

					} while (condRepeat);

					// Format and add this limit's results to the test results string to display later.
					// Add a line of information describing each limit to the summary of test results.
					// Pass (and retries) results.
					addTestResult(testNum, datumValue, testName);
				} // End if (!measComplete && !AbortRequested);


				if (AbortRequested)
					status = PrimaryOutcome.Abort;

				MxgCalUtils.checkInstErrors(Dut);
				MxgCalUtils.writeLogfileFooter(this, status);

			} while (testRepeat);


			// This restores all three test registers, overwriting whatever pattern the last
			// read-back check left in them.
			SelfTestUtils.recallLatches(latchList, latchValues);
			return status;
		}


		/// <summary>
		/// Attempts to communicate with the selected FPGA by writing bit patterns and reading back.
		/// Passes if the reads are the same as the writes.
		/// </summary>
		/// <param name="fpgaSel">0 for PCI Bridge FPGA, 1 for Analog FPGA</param>
		/// <returns>True if the communication test passes.</returns>
		private bool fpgaComm(int fpgaSel)
		{

			string fpgaLabel;
			bool passed = true;

			// Any fpgaSel other than 0 selects TEST_LATCH.
			if (fpgaSel == 0)
				fpgaLabel = "RF: PCI_TEST_REGISTER";
			else
				fpgaLabel = "RF: TEST_LATCH";

			// Each pattern is followed by its complement, from halves down to single alternating
			// bits. That way every bit is driven both ways and neighbouring bits are set to
			// opposite values. &= on bool does not short-circuit, so every pattern is written even
			// after a failure.
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0x00000000, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0xffffffff, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0x0000ffff, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0xffff0000, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0x00ff00ff, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0xff00ff00, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0x0f0f0f0f, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0xf0f0f0f0, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0x33333333, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0xcccccccc, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0x55555555, 32);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0xaaaaaaaa, 32);

			return passed;
		}

		/// <summary>
		/// Attempts to communicate with REF FPGA(s) by writing a bit pattern and reading back.
		/// Passes if the reads are the same as the writes.
		/// </summary>
		/// <returns>True if the communication test passes.</returns>
		private bool refFpgaComm()
		{

			string fpgaLabel;
			bool passed = true;

			fpgaLabel = "RF: REF_TEST_LATCH";

			// The same complementary pattern pairs are used here, cut to the 8-bit width of the
			// REF test latch.
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0x00, 8);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0xff, 8);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0x0f, 8);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0xf0, 8);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0x33, 8);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0xcc, 8);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0x55, 8);
			passed &= SelfTestUtils.testLatch(fpgaLabel, 0xaa, 8);

			return passed;
		}
	}
}
