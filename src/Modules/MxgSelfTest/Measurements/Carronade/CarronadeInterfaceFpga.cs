using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	/// <summary>
	/// Class representing a self test for the Carronade interface FPGA.
	/// </summary>
	[CalTestAlgorithm(702, "Interface FPGA Test", OperationTypeEnum.Other, OperationRecoverTypeEnum.RepairTestDefault)]
	[DesignerCategory("Code")]
	internal class CarronadeInterfaceFpga : MxgSelfTestBase
	{
		#region fields
		/// <summary>
		/// Every latch this test writes is listed here so it can be saved before the test and
		/// restored after it. fpgaComm only writes the scratchpad.
		/// </summary>
		private static string[] latchList = { "BB: SCRATCHPAD" };

		/// <summary>
		/// Sized from latchList so each saved value lines up by position with its latch name. Being
		/// static, it is shared by all instances of this test.
		/// </summary>
		private static uint[] latchValues = new uint[latchList.Length];
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="CarronadeInterfaceFpga"/> class.
		/// </summary>
		/// <param name="container">The container.</param>
		public CarronadeInterfaceFpga(System.ComponentModel.IContainer container) : base(container) { }
		public CarronadeInterfaceFpga() { }

		/// <summary>
		/// Operation that does the actual hardware or software operation
		/// </summary>
		/// <param name="passParameters">passParameters contains an object array of the 
		/// arguments passed in from a previous operation.</param>
		/// <returns>A primary outcome, also called an operation outcome</returns>
		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			initSelfTestUtils();
			bool abortFlag = false;
			bool retry = false;
			bool testRepeat = false;

			int index = OperationNumber;

			// save states of latches used in test
			SelfTestUtils.saveLatches(latchList, latchValues);

			string label;
			double measurementDatum;
			PrimaryOutcome outcome;
			do
			{
				MxgCalUtils.writeLogfileHeader(this);

				MxgCalUtils.checkInstErrors(Dut);

				outcome = PrimaryOutcome.Pass;
				testRepeat = false;

				index = 0;
				// testRepeat was cleared just above, so only an abort skips this step.
				if (!(testRepeat | AbortRequested))
				{
					do
					{
						label = "IF FPGA communication";
						// The pass/fail result becomes 1 or 0, so the limit table decides the
						// outcome.
						measurementDatum = fpgaComm() ? 1 : 0;

						if (!compareDatumToLimits(index, measurementDatum, label))
							outcome = PrimaryOutcome.Fail;

						checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
					}
					while (retry);
					addTestResult(index, measurementDatum, label);
				}

				if (AbortRequested)
					outcome = PrimaryOutcome.Skipped;

				MxgCalUtils.checkInstErrors(Dut);

				MxgCalUtils.writeLogfileFooter(this, outcome);
			}
			while (testRepeat);

			// The restore runs once after the repeat loop, so the values put back are the ones
			// saved before any pattern was written.
			SelfTestUtils.recallLatches(latchList, latchValues);
			return outcome;
		}

		#region private methods
		private bool fpgaComm()
		{
			bool result = true;

			// The patterns come in complementary pairs (whole word, halves, bytes, nibbles, bit
			// pairs, single bits), so every bit is driven both high and low. Neighbouring bits
			// also get differing values. The &= form writes every pattern even after an earlier
			// one fails.
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0x00000000, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0xFFFFFFFF, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0x0000FFFF, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0xFFFF0000, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0x00FF00FF, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0xFF00FF00, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0x0F0F0F0F, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0xF0F0F0F0, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0x33333333, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0xcccccccc, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0x55555555, 32);
			result &= SelfTestUtils.testLatch("BB: SCRATCHPAD", 0xaaaaaaaa, 32);

			return result;
		}
		#endregion
	}
}
