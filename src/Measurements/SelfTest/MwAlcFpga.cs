/*
 * Runs self-test 1102, which checks communication with the microwave ALC FPGA by passing a set of
 * bit patterns for MW: TEST_REGISTER through SelfTestUtils.testLatch, reporting 1.0 when every
 * pattern passes and 0.0 otherwise. The register is saved before the test and recalled after the
 * redo loop, since the test works on that register.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.CalTest.Common.Sequencer;
using Agilent.CalTest.Common.ExceptionHandling;
using Agilent.CalTest.Common.DataAccess.CalTestDataObject;
using Agilent.CalTest.Common.DataAccess.CalTestDataObject.Corrections;

using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;


namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	// TestID 1102: Mw ALC FPGA Communication Test
	[CalTestAlgorithm( 1102, "Mw Alc Fpga Test", OperationTypeEnum.General, OperationRecoverTypeEnum.None)]
	[DesignerCategory("Code")]
	internal class MwAlcFpga : MxgSelfTestBase
	{
		#region Constructors

		public MwAlcFpga(IContainer container) : base(container) {}
		public MwAlcFpga() : base() {}

		#endregion

		#region Member Variables
		/// <summary>
		/// latchValues is sized from this count rather than from latchList, so the two have to be
		/// kept equal when a register is added.
		/// </summary>
		private static int numLatches = 1;
		private static string[] latchList = {
			"MW: TEST_REGISTER"
		};
		private static uint[] latchValues = new uint[numLatches];
		#endregion

		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			initSelfTestUtils();

			bool redo = false;
			bool redoTest = false;
			bool clearTestFlag = false;

			int opNum = OperationNumber;

			// Save the latch states.
			SelfTestUtils.saveLatches(latchList, latchValues);

			string tdString;
			double datum;
			PrimaryOutcome outcome;

			do
			{
				MxgCalUtils.writeLogfileHeader(this);
				MxgCalUtils.checkInstErrors(Dut);

				outcome = PrimaryOutcome.Pass;
				redo = false;
				int curTest = 0;
				if (!redo && !AbortRequested)
				{
					do
					{
						// test description string
						tdString = "MW Alc FPGA Comm";

						// measure the datum
						datum = fpgaComm() ? 1.0 : 0.0;

						// The pass/fail flag is logged as a number because it is compared with the
						// test limits like any measured value.
						string logMsg = String.Format("  ** DATUM value = {0}",datum);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose, logMsg);
												
						// compare measurement with limits
						if (!compareDatumToLimits(curTest, datum, tdString))
							outcome = PrimaryOutcome.Fail;

						// check pause and redo flags, pause if needed, update calcmachine
						checkFlagsAndPause(curTest, datum, tdString,
															 out redoTest, out redo, out clearTestFlag);

					} while (redoTest);
					
					// Records the result of the last attempt of the retry loop.
					addTestResult(curTest, datum, tdString);
				}


				// Check for abort and perform any cleanup or resets...
				if (this.AbortRequested)
					outcome = PrimaryOutcome.Abort;

                // Check for leftover instrument errors before restoring to previous state
				MxgCalUtils.checkInstErrors(Dut);
				MxgCalUtils.writeLogfileFooter(this, outcome);
			} while (redo);

			// Back original state
			SelfTestUtils.recallLatches(latchList, latchValues);

			// Pass, Fail or Abort from the last redo pass, since outcome is reset to Pass at the
			// start of each one.
			return outcome;

		}
		/// <summary>
		/// Each pattern is followed by its bitwise complement, stepping from all bits through 16-,
		/// 8-, 4-, 2- and 1-bit alternating groups, so every bit takes both values several times.
		/// </summary>
		private bool fpgaComm()
		{
			string regName = "MW: TEST_REGISTER";
			bool result = true;

			// &= on bool evaluates its right side even after a failure, so every pattern is still
			// tested and result is true only if all twelve calls return true.
			result &= SelfTestUtils.testLatch(regName, 0x00000000, 32);
			result &= SelfTestUtils.testLatch(regName, 0xFFFFFFFF, 32);
			result &= SelfTestUtils.testLatch(regName, 0x0000FFFF, 32);
			result &= SelfTestUtils.testLatch(regName, 0xFFFF0000, 32);
			result &= SelfTestUtils.testLatch(regName, 0x00FF00FF, 32);
			result &= SelfTestUtils.testLatch(regName, 0xFF00FF00, 32);
			result &= SelfTestUtils.testLatch(regName, 0x0F0F0F0F, 32);
			result &= SelfTestUtils.testLatch(regName, 0xF0F0F0F0, 32);
			result &= SelfTestUtils.testLatch(regName, 0x33333333, 32);
			result &= SelfTestUtils.testLatch(regName, 0xCCCCCCCC, 32);
			result &= SelfTestUtils.testLatch(regName, 0x55555555, 32);
			result &= SelfTestUtils.testLatch(regName, 0xAAAAAAAA, 32);

			return result;
		}
	}
}
