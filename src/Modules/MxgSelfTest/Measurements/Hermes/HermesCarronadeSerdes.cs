using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	/// <summary>
	/// Class representing a self test for the Hermes Carronade serdes.
	/// </summary>
	[CalTestAlgorithm(1509, "RT - BB Serdes Alignment Test", OperationTypeEnum.Other, OperationRecoverTypeEnum.RepairTestDefault)]
	[DesignerCategory("Code")]
	internal class HermesCarronadeSerdes : MxgSelfTestBase
	{
		#region fields
		private string mFxFpgaFilename = "v4_fx_stream_even_mta.bit";
		/// <summary>
		/// Baseband latches saved before and restored after the test. Each position matches
		/// latchValues.
		/// </summary>
		private static string[] latchList = { "BB: ARB_HG2_ALIGN_CONTROL", "BB: ARB_HG2_TRAIN_PATTERN_0_TO_15",
                                              "BB: ARB_HG2_TRAIN_PATTERN_16_TO_31", "BB: ARB_HG2_TRAIN_PATTERN_32_TO_35",
                                              "BB: ARB_FELDSPAR_BURST_INPUT_CNTL" };

		private static uint[] latchValues = new uint[latchList.Length];

		/// <summary>
		/// The FX-side latches are kept in their own list because they are saved and restored
		/// through the Hermes helpers, not the baseband ones.
		/// </summary>
		private static string[] hermesLatchList = { "FX1: FX_RESET_CNTRL", "FX1: FX_SERDES_RESET_L", "FX1: FX_TO_BB1_SEL",
                                              "FX1: FX_TRAIN_PAT[31:0]", "FX1: FX_TRAIN_PAT[43:32]", "FX1: FX_DRQ_IC_BB1_SEL",
                                              "FX1: FX_USE_BITSLIP", "FX1: FX_DIAG_LATCH" };

		private static uint[] hermesLatchValues = new uint[hermesLatchList.Length];
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="HermesCarronadeSerdes"/> class.
		/// </summary>
		/// <param name="container">The container.</param>
		public HermesCarronadeSerdes(System.ComponentModel.IContainer container) : base(container) { }
		public HermesCarronadeSerdes() { }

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
			bool fpgaDownloaded = false;

			int index = OperationNumber;

			// save states of latches used in test
			SelfTestUtils.saveLatches(latchList, latchValues);
			// Both saves happen before the FPGA is programmed, so the restored values are the ones
			// from before this test.
			SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);

			string label;
			double measurementDatum;
			PrimaryOutcome outcome;
			do
			{
				MxgCalUtils.writeLogfileHeader(this);

				MxgCalUtils.checkInstErrors(Dut);

				outcome = PrimaryOutcome.Pass;
				testRepeat = false;

				// The FX image is programmed on every pass of the repeat loop, before either
				// alignment, so a repeated test starts from a freshly loaded image. The |= keeps
				// fpgaDownloaded true once any pass has reported a download.
				fpgaDownloaded |= SelfTestUtils.programHermesFpga(1, mFxFpgaFilename, true);

				// perform alignment from BB to RT
				index = 0;
				if (!(testRepeat | AbortRequested))
				{
					do
					{
						label = "Baseband to Real Time";
						// The first argument is the source side and the second the destination
						// side. The step at index 1 swaps them for the opposite direction.
						measurementDatum = SelfTestUtils.performHermesAlignment("BB", "FX") ? 1 : 0;
						if (!compareDatumToLimits(index, measurementDatum, label))
							outcome = PrimaryOutcome.Fail;

						checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
					}
					while (retry);
					addTestResult(index, measurementDatum, label);
				}

				// perform alignment from RT to BB
				index = 1;
				// This step is skipped if the first step's pause asked for a repeat or an abort.
				// On a repeat, the outer loop starts again from the FPGA programming.
				if (!(testRepeat | AbortRequested))
				{
					do
					{
						label = "Real Time to Baseband";
						measurementDatum = SelfTestUtils.performHermesAlignment("FX", "BB") ? 1 : 0;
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

			// The latches are restored in the reverse order of saving: the FX latches first, then
			// the baseband ones.
			SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);
			SelfTestUtils.recallLatches(latchList, latchValues);

			return outcome;
		}

	}
}
