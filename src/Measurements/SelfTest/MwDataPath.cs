using System;
using System.ComponentModel;
using System.IO;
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
	[CalTestAlgorithm(708, "Data Path CRC Test", OperationTypeEnum.General, OperationRecoverTypeEnum.None)]
	[DesignerCategory("Code")]
	class CarronadeDataPath : MxgSelfTestBase
	{
		#region Member Variables
		/// <summary>
		/// This test changes no latches, so save and recall work on empty arrays.
		/// </summary>
		private static string[] latchList = { };
		private static uint[] latchValues = new uint[latchList.Length];
		#endregion

		#region Constructors
		public CarronadeDataPath(IContainer container) : base(container) {}
		public CarronadeDataPath() : base() {}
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
				// pretest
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
						tdString = "Data Path Without Resampler";
						
						// measure the datum
						datum = dataPathTest(0);

						// compare measurement with limits
						if (!compareDatumToLimits(curTest, datum, tdString))
							outcome = PrimaryOutcome.Fail;

						// check pause and redo flags, pause if needed, update calcmachine
						checkFlagsAndPause(curTest, datum, tdString,
															 out redoTest, out redo, out clearTestFlag);

					} while (redoTest);
					
					addTestResult(curTest, datum, tdString);
				}

				curTest = 1;
				if (!redo && !AbortRequested)
				{
					do
					{
						// test description string
						tdString = "Data Path With Resampler";
						
						// measure the datum
						datum = dataPathTest(1);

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

				MxgCalUtils.checkInstErrors(Dut);
				MxgCalUtils.writeLogfileFooter(this, outcome);
			} while (redo);

			// Back original state
			SelfTestUtils.recallLatches(latchList,latchValues);

			return outcome;
		}

		/// <summary>
		/// A pathSelect of 0 runs the path without the resampler and 1 runs it with it; the value
		/// goes straight into the instrument query. Returns 1.0 when the instrument reports no
		/// failures, else 0.0.
		/// </summary>
		private double dataPathTest(int pathSelect)
		{
			double arbRate;
			string commandString;
			int cidx;	// command token index - used to extract response items
			string trespStr;	// working variable - lots of individual string conversions to int and
			                                        // unsigned int
			int ndatums;
			uint badBits;
			uint badBitMask;
			// Number of runs requested from the instrument in one query.
			uint noOfTests = 1000;				// number of tests corresponding to FY08-09 non-binning requirements
			string feldspar;
			if (pathSelect == 0)
				feldspar = "without Feldspar";
			else
				feldspar = "with Feldspar";

			// Options are checked from the fastest card down, so if several are reported the
			// highest rate wins. With none of them the rate falls back to 75 MHz.
			if (Dut.OptionPresent("657"))	// 200MHz card
			{
				arbRate = 200e6;
				commandString = "Will perform data path test " + feldspar +
					" with ARB rate set to 200 MHz (option 657)";
			}
			else if (Dut.OptionPresent("655"))	// 150MHz card
			{
				arbRate = 150e6;
				commandString = "Will perform data path test " + feldspar +
					" with ARB rate set to 150 MHz (option 655)";
			}
			else if (Dut.OptionPresent("656"))	// 100MHz card
			{
				arbRate = 100e6;
				commandString = "Will perform data path test " + feldspar +
					" with ARB rate set to 100 MHz (option 656)";
			}
			else if (Dut.OptionPresent("653"))	// 75MHz card
			{
				arbRate = 75e6;
				commandString = "Will perform data path test " + feldspar +
					" with ARB rate set to 75 MHz (option 653)";
			}
			else  // option not valid - probably not installed - default to 75MHz
			{
				arbRate = 75e6;
				commandString = "Will perform data path test " + feldspar +
					" with ARB rate set to 75 MHz (Unknown BBG option)";
			}

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose, commandString);
			// Set BBG card clock rate
			commandString = ":RAD:ARB:SCL:RATE " + arbRate;
			Dut.WriteDevice(commandString);
			// Issue test command, read results
			commandString = ":DIAG:BBG:TEST:DPATH? " + noOfTests + "," + pathSelect;
			Dut.WriteDevice(commandString);
			commandString = Dut.ReadDevice();
			// The reply is expected as "failures,badbits". With no comma, IndexOf returns -1 and
			// Substring throws. A non-numeric field makes Convert throw FormatException.
			cidx = commandString.IndexOf(',');
			trespStr = commandString.Substring(0, cidx);
			ndatums = Convert.ToInt32(trespStr);
			trespStr = commandString.Substring(cidx + 1);
			badBits = Convert.ToUInt32(trespStr);

			commandString = "Executed data path test " + feldspar + ":  " + ndatums +
				" failures / " + noOfTests + " runs";
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose, commandString);

			
			// if any failures: parse bad bits
			if (ndatums != 0)
			{
				// parse the bad bits, write a line for each to the logfile
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose, "Bad bit(s):");
				for (int i = 0; i < 16; i++)
				{
					// For i = 15 the shift reaches bit 31, which is negative as an int. The cast
					// to uint keeps the bit pattern.
					badBitMask = (uint)(0x10000 << i);
					if ((badBits & badBitMask) != 0)
					{
						commandString = "I data bit " + i;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose, commandString);
					}
				}

				for (int i = 0; i < 16; i++)
				{
					badBitMask = (uint)(0x00000001 << i);
					if ((badBits & badBitMask) != 0)
					{
						commandString = "Q data bit " + i;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMathSummaryVerbose, commandString);
					}
				}
				// Any nonzero failure count fails the test, whichever bits are flagged.
				return 0.0;  // Indicates test is a fail
			}

			else
				return 1.0;  // Indicates test is a pass

		}
	}
}
