using System.ComponentModel;
using System.Windows.Forms;


using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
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
	// TestID 203: Ref Tuning Volt (Int, LBW) Test
	[CalTestAlgorithm(203, "Reference Tuning Voltage Test", OperationTypeEnum.General, OperationRecoverTypeEnum.None)]
	[DesignerCategory("Code")]
	internal class MoabReferenceTuningVoltage : MxgSelfTestBase
	{
		#region Member Variables

		/// <summary>
		/// Every latch named here is read before the test and written back after it. Any latch that
		/// setupAndMeasure writes must therefore be in this list, or it keeps the test's value
		/// afterwards.
		/// </summary>
		private static string[] latchList = { "RF: ATTEN",
												   "RF: REF_DIVIDER",
												   "RF: REF_CTL",
												   "RF: REF_PLL_GAIN_BW",
												   "RF: REF_INT_REF_OSC_TUNE_DAC"
											   };
		/// <summary>
		/// Static, so all instances share one snapshot. It is sized from latchList, so the two
		/// always have the same length.
		/// </summary>
		private static uint[] latchValues = new uint[latchList.Length];
		#endregion

		#region Constructors

		public MoabReferenceTuningVoltage(IContainer container) : base(container) {}
		public MoabReferenceTuningVoltage() : base() {}

		#endregion

		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			initSelfTestUtils();

			bool redo = false;
			bool redoTest = false;
			bool clearTestFlag = false;

			int inst_enable;

			int opNum = OperationNumber;

			// Save the latch states.
			SelfTestUtils.saveLatches(latchList, latchValues);

			string tdString;
			double datum;
			PrimaryOutcome outcome;

			// Save user's reference setup and put it back at the end.
			double user_nf_hz = SelfTestUtils.getRefNf();

			// Each iteration is one full pass. A redo request from checkFlagsAndPause repeats the
			// whole pass, including the INT_ENABLE masking and the reference initialisation.
			do
			{
				// pretest
				MxgCalUtils.writeLogfileHeader(this);
				MxgCalUtils.checkInstErrors(Dut);

				outcome = PrimaryOutcome.Pass;
				redo = false;

				// Mask off the oscillator not used for ID200 and 203 respectively.
				inst_enable = (int)Dut.ReadLatch("RF: INT_ENABLE");
				// INT_ENABLE is not in latchList. It is put back explicitly at the end of each
				// pass, so the read above must come before this write.
				Dut.WriteLatch("RF: INT_ENABLE", inst_enable & 0x367);

				SelfTestUtils.initReference();

				int curTest = 0;
				if (!redo && !AbortRequested)
				{
					// Repeats only this measurement while redoTest is set, and only the last datum
					// is recorded.
					do
					{
						// test description string
						tdString = "Tune Volt (Int, LBW)";
						
						// measure the datum
						datum = setupAndMeasure(0, 0);

						// compare measurement with limits
						if (!compareDatumToLimits(curTest, datum, tdString))
							outcome = PrimaryOutcome.Fail;

						// check pause and redo flags, pause if needed, update calcmachine
						checkFlagsAndPause(curTest, datum, tdString,
															 out redoTest, out redo, out clearTestFlag);

					} while (redoTest);
					
					addTestResult(curTest, datum, tdString);
				}

				// Check for abort and perform any cleanup or resets...
				if (this.AbortRequested)
					outcome = PrimaryOutcome.Abort;

				// Unmask oscillators not used for this test.
				Dut.WriteLatch("RF: INT_ENABLE", inst_enable);

				MxgCalUtils.checkInstErrors(Dut);
				MxgCalUtils.writeLogfileFooter(this, outcome);
			} while (redo);

			// Restore user's reference setup.
			SelfTestUtils.setRefNf(user_nf_hz);

			// Back original state
			SelfTestUtils.recallLatches(latchList,latchValues);

			return outcome;
		}

		/// <summary>
		/// A sourceSelect of 0 picks the internal reference and any other value the external one. A
		/// bw of 0 picks LBW and any other value WBW. After the writes it waits 1 s for lock before
		/// reading the tuning voltage.
		/// </summary>
		private double setupAndMeasure(int sourceSelect, int bw)
		{
			// Set active front panel tuning voltage.
			Dut.WriteLatch("RF: REF_INT_REF_OSC_TUNE_DAC", 32768.0);

			// Select measured source.
			if (sourceSelect == 0) 
			{
				// External vs internal reference.
				// Select internal reference.
				if ((Dut.IsuWave) && (Dut.IsSingleLoop)) 
				{
					// The REF_CTL value for the internal reference depends on the hardware
					// variant.
					Dut.WriteLatch("RF: REF_CTL", 22.0);
				}
				else
				{
					Dut.WriteLatch("RF: REF_CTL", 7.0);
				}
			}
			else 
			{
				// Select external reference.
				Dut.WriteLatch("RF: REF_CTL", 1.0);
			}

			// Select bandwidth.
			if (bw == 0) 
			{
				Dut.WriteLatch("RF: REF_PLL_GAIN_BW", 155);// LBW
			}
			else 
			{
				Dut.WriteLatch("RF: REF_PLL_GAIN_BW", 123);// WBW
			}

			// Wait for reference to lock.
			MiscUtils.sleep(1000);

			// Measure.
			return Dut.ReadAbus("RF: MUAT_TUNE_VOLT", 128, 20.0, 1.0);

		}


	}
}
