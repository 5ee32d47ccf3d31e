using System;
using System.Windows.Forms;
using System.ComponentModel;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Sequencer;
using Agilent.CalTest.Common.ExceptionHandling;
using Agilent.CalTest.Common.DataAccess.CalTestDataObject;
using Agilent.CalTest.Common.DataAccess.CalTestDataObject.Corrections;

using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	// TestID 201: Ref Voltages Test
	[CalTestAlgorithm(201, "Reference Voltages Test", OperationTypeEnum.General, OperationRecoverTypeEnum.None)]
	[DesignerCategory("Code")]
	internal class MoabReferenceVoltages : MxgSelfTestBase
	{
		#region Constructors

		public MoabReferenceVoltages(IContainer container) : base(container) {}
		public MoabReferenceVoltages() : base() {}

		#endregion

		/// <summary>
		/// Reads three ABUS nodes in order. No latches are written, so none are saved or restored.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			initSelfTestUtils();

			bool redo = false;
			bool redoTest = false;
			bool clearTestFlag = false;

			int opNum = OperationNumber;

			// Array of Tests -- this array is ordered assuming each test
			// has a corresponding element in the datum array.
			string[] testsToRun = {
								  "Reference Ground",					// Index 0
								  "+32V Reference Voltage",				// Index 1
								  "+8.2V Regulator Voltage",			// Index 2
								  };

			// Abus names to read.
			string[] abusToRead = {
								  "RF: REF_GND",						// Index 0
								  "RF: POS_32VAF",						// Index 1
								  "RF: POS_8V2_VREG",					// Index 2
								  };

			double datum;
			PrimaryOutcome outcome;

			do
			{
				MxgCalUtils.writeLogfileHeader(this);
				MxgCalUtils.checkInstErrors(Dut);

				outcome = PrimaryOutcome.Pass;
				redo = false;
				int curTest;

				// curTest indexes testsToRun, abusToRead and the limits together. The two arrays
				// must therefore stay the same length and in the same order.
				for (curTest = 0; curTest < testsToRun.Length; curTest++)
				{
					// Once a redo is requested or an abort arrives, the remaining tests in this
					// pass are skipped. A redo then restarts from the first test.
					if (!redo && !AbortRequested)
					{
						do
						{
							// measure the datum
							datum = mDut.ReadAbus(abusToRead[curTest], 128, 20.0, 1.0);

							// compare measurement with limits
							if (!compareDatumToLimits(curTest, datum,
								testsToRun[curTest]))
								outcome = PrimaryOutcome.Fail;

							// check pause and redo flags, pause if needed, update calcmachine
							checkFlagsAndPause(curTest, datum,
								testsToRun[curTest],
								out redoTest, out redo, out clearTestFlag);

						} while (redoTest);
					
						// Only the datum from the last repetition of the redoTest loop is
						// recorded.
						addTestResult(curTest, datum, testsToRun[curTest]);
					}
				}

				// Check for abort and perform any cleanup or resets...
				if (this.AbortRequested)
					outcome = PrimaryOutcome.Abort;

				// check for leftover instrument errors before restoring to previous state
				MxgCalUtils.checkInstErrors(Dut);
				MxgCalUtils.writeLogfileFooter(this, outcome);
			} while (redo);

			
			return outcome;
		}
		 
	}
}
