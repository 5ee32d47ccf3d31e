using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	/// <summary>
	/// Class representing a self test for the ALC detector heater voltage.
	/// </summary>
	[CalTestAlgorithm(402, "ALC Detector Heater Voltage Test", OperationTypeEnum.Other, OperationRecoverTypeEnum.RepairTestDefault)]
	[DesignerCategory("Code")]
	internal class MoabAlcDetectorHeaterVoltage : MxgSelfTestBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MoabAlcDetectorHeaterVoltage"/> class.
		/// </summary>
		/// <param name="container">The container.</param>
		public MoabAlcDetectorHeaterVoltage(System.ComponentModel.IContainer container) : base(container) { }
		public MoabAlcDetectorHeaterVoltage() { }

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

			string label;
			double measurementDatum;
			double calcHeaterVoltage;
			// The correction adds 1.75 for every 55 C of box temperature above 38.6 C. For
			// example, a box at 49.6 C and a reading of 1.00 give 1.00 + 11 × 1.75 / 55 = 1.35.
			double nominalVoltageAt38_6 = 1.75;

			PrimaryOutcome outcome;
			do
			{
				MxgCalUtils.writeLogfileHeader(this);

				MxgCalUtils.checkInstErrors(Dut);

				outcome = PrimaryOutcome.Pass;
				testRepeat = false;

				// The box temperature is read once per pass, before the steps, so both the logged
				// value and the heater correction use the same reading.
				double boxTemp = 100 * Dut.ReadAbus("RF: ALC_TC", 0x80, 20.0, 1);
				string tempMsg = string.Format("\nBox temp is {0} C.", boxTemp);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, tempMsg);

				index = 0;
				if (!(testRepeat | AbortRequested))
				{
					do
					{
						label = "ALC Detector Heater Status";
						int alcLatch = (int)Dut.ReadLatch("RF: INT_CONDITION");
						// Bit 2 is masked and shifted down to give 0 or 1; for example, a latch
						// value of 0x6 gives 1.
						measurementDatum = (alcLatch & 0x4) >> 2; //bit is on when heater has failed
						if (!compareDatumToLimits(index, measurementDatum, label))
							outcome = PrimaryOutcome.Fail;
						checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
					}
					while (retry);
					addTestResult(index, measurementDatum, label);
				}

				index = 1;
				if (!(testRepeat | AbortRequested))
				{
					do
					{
						label = "ALC Detector Heater Voltage";
						measurementDatum = Dut.ReadAbus("RF: ALC_DET_HEATER", 0x80, 20.0, 1);
						// 1.75 counts per 55 deg C delta Temp
						calcHeaterVoltage = measurementDatum + ((boxTemp - 38.6) * nominalVoltageAt38_6) / 55.0;
						// The limits, the pause and the recorded result all use the
						// temperature-corrected value. The raw heater reading is never recorded.
						if (!compareDatumToLimits(index, calcHeaterVoltage, label))
							outcome = PrimaryOutcome.Fail;
						checkFlagsAndPause(index, calcHeaterVoltage, label, out retry, out testRepeat, out abortFlag);
					}
					while (retry);
					addTestResult(index, calcHeaterVoltage, label);
				}

				if (AbortRequested)
					outcome = PrimaryOutcome.Skipped;

				MxgCalUtils.checkInstErrors(Dut);

				MxgCalUtils.writeLogfileFooter(this, outcome);
			}
			while (testRepeat);

			return outcome;
		}
	}
}
