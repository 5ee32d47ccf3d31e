/*
 * Runs the ALC detector self test: it saves the DUT frequency and the RF latches, then measures a
 * detector reading at 100 MHz, 1000 MHz and, with option 506, 5000 MHz. Each band gets a "Min"
 * reading, a "High" reading and their difference, and each value goes through
 * compareDatumToLimits, checkFlagsAndPause and addTestResult, with index choosing the limit.
 * alcDetectorTest sets the frequency, writes the DAC and loop latches, waits and reads the "RF:
 * ALC_DET" analog bus. It calls detSettled only for reference DAC values above 3200. Frequency and
 * latches are restored once after the outer repeat loop ends.
 */
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	/// <summary>
	/// Class representing a self test for the ALC detector.
	/// </summary>
	[CalTestAlgorithm(407, "ALC Detector Test", OperationTypeEnum.Other, OperationRecoverTypeEnum.RepairTestDefault)]
	[DesignerCategory("Code")]
	internal class MoabAlcDetector : MxgSelfTestBase
	{
		#region fields
		/// <summary>
		/// RF latches captured by saveLatches before the test and written back by recallLatches at
		/// the end.
		/// </summary>
		private static string[] latchList = { "RF: ATTEN", "RF: RF_BAND_SEL", "RF: ALC_AM_ENABLE", "RF: ALC_BLANK_L",
											   "RF: ALC_MOD_LIN_DAC", "RF: ALC_TC_ADJ_DAC", "RF: ALC_MOD_OFFSET_DAC",
											   "RF: ALC_MOD_GAIN_DAC", "RF: ALC_HI_DIST_DAC", "RF: ALC_LO_DIST_DAC",
											   "RF: ALC_DIST_ADJ_HI_DAC", "RF: ALC_DIST_ADJ_LO_DAC", "RF: ALC_MOD_LIN_DAC",
											   "RF: ALC_BULK_R_DAC", "RF: ALC_AM_INPUT_GAIN_DAC", "RF: ALC_REF_DAC",
											   "RF: ALC_DETECTOR_OFFSET_DAC", "RF: ALC_DET_BW_SEL", "RF: ALC_INT_GATE_HOLD_L",
											   "RF: ALC_HOLD_MUX", "RF: ALC_INT_BW_CTL", "RF: ALC_MOD_DRV_CTL",
											   "RF: ALC_OPEN_LOOP_H", "RF: ALC_RF_OFF_L", "RF: RF_PULSE_MOD_MUX",
											   "RF: BURST_PULSE_MUX", "RF: MOD_PATH_LATCH", "RF: ALC_POWER_LIMIT_DAC" };
		/// <summary>
		/// Sized to match latchList and filled by position. Both arrays are static, so every
		/// instance shares the saved values.
		/// </summary>
		private static uint[] latchValues = new uint[latchList.Length];
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="MoabAlcDetector"/> class.
		/// </summary>
		/// <param name="container">The container.</param>
		public MoabAlcDetector(System.ComponentModel.IContainer container) : base(container) { }
		public MoabAlcDetector() { }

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

			// Hold the two readings of the current band so the following delta step can subtract
			// them; each band overwrites them.
			double hetMin = 0.0;
			double hetHigh = 0.0;

			// save old freq to reset at end of test
			double saveFreq = Dut.Frequency_MHz;

			// save states of latches used in test
			SelfTestUtils.saveLatches(latchList, latchValues);

			double measurementDatum = 0.0;
			PrimaryOutcome outcome;
			// The whole sequence reruns while checkFlagsAndPause sets testRepeat. outcome is reset
			// to Pass on each pass, so only the last pass's outcome is returned.
			do
			{
				MxgCalUtils.writeLogfileHeader(this);

				MxgCalUtils.checkInstErrors(Dut);

				outcome = PrimaryOutcome.Pass;
				testRepeat = false;

				// The analog bus reading is scaled by 100 to degrees C, so a reading of 0.25 logs
				// 25 C. The value is only logged and never compared to limits.
				double boxTemp = 100 * Dut.ReadAbus("RF: ALC_TC", 0x80, 20.0, 0);
				string tempMsg = string.Format("Measured box temperature is {0} C.", boxTemp);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, tempMsg);

				index = 0;
				// Once testRepeat is set or an abort is requested, this and every later step are
				// skipped, which ends the current pass.
				if (!(testRepeat | AbortRequested))
				{
					// A retry repeats only this measurement, and addTestResult records only the
					// final attempt. outcome is never set back to Pass, so a failed earlier
					// attempt stays a Fail.
					do
					{
						label = "ALC Detector HET Min";
						// Reference and bias DAC at 0 with offset 4095 at 100 MHz; refDac 0 is not
						// above 3200, so alcDetectorTest uses the fixed 150 ms wait.
						measurementDatum = alcDetectorTest(0, 0, 4095, 100.0);
						hetMin = measurementDatum;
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
						label = "ALC Detector HET High";
						// Reference DAC 48000 exceeds 3200, so alcDetectorTest waits through
						// detSettled instead of a fixed delay.
						measurementDatum = alcDetectorTest(48000, 2048, 1550, 100.0);
						hetHigh = measurementDatum;
						if (!compareDatumToLimits(index, measurementDatum, label))
							outcome = PrimaryOutcome.Fail;

						checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
					}
					while (retry);
					addTestResult(index, measurementDatum, label);
				}

				index = 2;
				if (!(testRepeat | AbortRequested))
				{
					do
					{
						label = "ALC Detector Delta HET";
						// Min minus High for the 100 MHz band, e.g. readings of 2.0 and 0.5 give
						// 1.5.
						measurementDatum = (hetMin - hetHigh);
						if (!compareDatumToLimits(index, measurementDatum, label))
							outcome = PrimaryOutcome.Fail;

						checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
					}
					while (retry);
					addTestResult(index, measurementDatum, label);
				}

				index = 3;
				if (!(testRepeat | AbortRequested))
				{
					do
					{
						label = "ALC Detector Lowband Min";
						// Same settings as the first step but at 1000 MHz. hetMin is overwritten,
						// so the delta at index 5 uses only this band's pair.
						measurementDatum = alcDetectorTest(0, 0, 4095, 1000.0);
						hetMin = measurementDatum;
						if (!compareDatumToLimits(index, measurementDatum, label))
							outcome = PrimaryOutcome.Fail;

						checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
					}
					while (retry);
					addTestResult(index, measurementDatum, label);
				}

				index = 4;
				if (!(testRepeat | AbortRequested))
				{
					do
					{
						label = "ALC Detector Lowband High";
						// The offset DAC value differs per band: 1550 at 100 MHz, 1900 here and
						// 1295 at 5000 MHz.
						measurementDatum = alcDetectorTest(48000, 2048, 1900, 1000.0);
						hetHigh = measurementDatum;
						if (!compareDatumToLimits(index, measurementDatum, label))
							outcome = PrimaryOutcome.Fail;

						checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
					}
					while (retry);
					addTestResult(index, measurementDatum, label);
				}

				index = 5;
				if (!(testRepeat | AbortRequested))
				{
					do
					{
						label = "ALC Detector Delta Lowband";
						measurementDatum = (hetMin - hetHigh);
						if (!compareDatumToLimits(index, measurementDatum, label))
							outcome = PrimaryOutcome.Fail;

						checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
					}
					while (retry);
					addTestResult(index, measurementDatum, label);
				}

				// Indices 6 to 8 run only when option 506 is present; without it, no results are
				// added for them.
				if (Dut.OptionPresent("506"))// high band option
				{
					index = 6;
					if (!(testRepeat | AbortRequested))
					{
						do
						{
							label = "ALC Detector Highband Min";
							measurementDatum = alcDetectorTest(0, 0, 4095, 5000.0);
							hetMin = measurementDatum;
							if (!compareDatumToLimits(index, measurementDatum, label))
								outcome = PrimaryOutcome.Fail;

							checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
						}
						while (retry);
						addTestResult(index, measurementDatum, label);
					}

					index = 7;
					if (!(testRepeat | AbortRequested))
					{
						do
						{
							label = "ALC Detector Highband High";
							measurementDatum = alcDetectorTest(48000, 2048, 1295, 5000.0);
							hetHigh = measurementDatum;
							if (!compareDatumToLimits(index, measurementDatum, label))
								outcome = PrimaryOutcome.Fail;

							checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
						}
						while (retry);
						addTestResult(index, measurementDatum, label);
					}

					index = 8;
					if (!(testRepeat | AbortRequested))
					{
						do
						{
							label = "ALC Detector Delta Highband";
							measurementDatum = (hetMin - hetHigh);
							if (!compareDatumToLimits(index, measurementDatum, label))
								outcome = PrimaryOutcome.Fail;

							checkFlagsAndPause(index, measurementDatum, label, out retry, out testRepeat, out abortFlag);
						}
						while (retry);
						addTestResult(index, measurementDatum, label);
					}
				}

				// An abort replaces Pass or Fail with Skipped.
				if (AbortRequested)
					outcome = PrimaryOutcome.Skipped;

				MxgCalUtils.checkInstErrors(Dut);

				MxgCalUtils.writeLogfileFooter(this, outcome);
			}
			while (testRepeat);

			// Every alcDetectorTest call changes the frequency, so the value saved before the loop
			// is written back here.
			Dut.Frequency_MHz = saveFreq;

			SelfTestUtils.recallLatches(latchList, latchValues);

			return outcome;
		}

		/// <summary>
		/// Perform the ALC detector test.
		/// </summary>
		/// <param name="refDac">Reference DAC value.</param>
		/// <param name="biasDac">Bias DAC value.</param>
		/// <param name="offsetDac">Offset DAC value.</param>
		/// <param name="freqMhz">Frequency in MHz.</param>
		/// <returns>ALC detector reading.</returns>
		private double alcDetectorTest(int refDac, int biasDac, int offsetDac, double freqMhz)
		{
			// Frequency is set and initOutput called before any latch is written for this step.
			Dut.Frequency_MHz = freqMhz;
			SelfTestUtils.initOutput();

			// On this path the reference DAC goes to "MW: ALC_LVL_DAC", the open-loop and RF-off
			// latches are the MW ones, and "MW: LOB_MOD_EN_L" is cleared. Bias, offset and burst
			// mux stay on RF latches in both branches.
			if (Dut.IsuWave)
			{
				Dut.WriteLatch("MW: ALC_LVL_DAC", refDac);
				Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", biasDac);
				Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", offsetDac);
				Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1.0);
				Dut.WriteLatch("MW: ALC_RF_OFF_L", 1.0);
				Dut.WriteLatch("MW: LOB_MOD_EN_L", 0.0);
				Dut.WriteLatch("RF: BURST_PULSE_MUX", 1.0);
			}
			else
			{
				Dut.WriteLatch("RF: ALC_REF_DAC", refDac);
				Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", biasDac);
				Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", offsetDac);
				Dut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1.0);
				Dut.WriteLatch("RF: ALC_RF_OFF_L", 1.0);
				Dut.WriteLatch("RF: BURST_PULSE_MUX", 1.0);
			}

			string msg = string.Format("\nRF Frequency set to {0:g} MHz", freqMhz);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, msg);
			// Logs the DAC settings next to the frequency so each reading in the log can be
			// matched to its setup.
			msg = string.Format("bias DAC = {0:d}; offset DAC = {1:d}; ref DAC = {2:d}", biasDac, offsetDac, refDac);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, msg);

			// settling time checking
			if (refDac > 3200)
				detSettled();
			else
				MiscUtils.sleep(150); // 75ms is norminally enough (set to 150 for margin)

			// HET measurement
			return Dut.ReadAbus("RF: ALC_DET", 0x0100, 20, 0);
		}

		/// <summary>
		/// See if detector settled for high power level.
		/// </summary>
		private void detSettled()
		{
			// Polls until two "RF: ALC_DET" readings taken 100 ms apart differ by less than 1
			// percent of the first. For example, 2.00 then 2.01 gives 0.5 percent and stops the
			// loop. A first reading of 0 gives an infinite or NaN ratio, which never passes the 1
			// percent test, so only the pass limit ends the loop.
			double measurementDatum1 = 0.0;
			int delayTime = 0;
			bool settling = true;

			do
			{
				// measure ALC detector
				measurementDatum1 = Dut.ReadAbus("RF: ALC_DET", 0x0100, 20, 0);
				MiscUtils.sleep(100);
				// measure again after settling time
				double measurementDatum2 = Dut.ReadAbus("RF: ALC_DET", 0x0100, 20, 0);

				// measurementDatum1 is reused to hold the percent change rather than a reading.
				measurementDatum1 = (measurementDatum2 - measurementDatum1) / measurementDatum1 * 100;
				string tempStr = string.Format("ALC detector settled within {0} % after 100ms.", measurementDatum1);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, tempStr);

				delayTime++;
				// The loop stops once the change is strictly inside ±1 percent, or after the 31st
				// pass, which adds about 3.1 s of sleeps.
				if (((measurementDatum1 < 1.0) && (measurementDatum1 > -1.0)) || (delayTime > 30))
					settling = false;
			}
			while (settling);

			// A final 50 ms wait comes after the loop, whichever condition ended it.
			MiscUtils.sleep(50);//just to be sure it has settled
		}
	}
}
