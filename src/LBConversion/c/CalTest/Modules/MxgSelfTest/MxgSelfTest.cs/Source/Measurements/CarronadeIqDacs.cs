using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	/// <summary>
	/// Registers the class with the CalTest framework as algorithm 802 named "IQ DACs Test", with
	/// both enum arguments cast from 0.
	/// </summary>
	[CalTestAlgorithm(802,
		"IQ DACs Test",
		(OperationTypeEnum)0,
		(OperationRecoverTypeEnum)0)]
	[DesignerCategory("Code")]
	internal class CarronadeIqDacs : MxgSelfTestBase
	{
		/// <summary>
		/// The 23 latches saved before the test and written back after it. latchValues is sized
		/// from this array, so each name pairs with the value at the same position in both
		/// SelfTestUtils calls. A latch the test writes is put back afterwards only if it is named
		/// here.
		/// </summary>
		private static string[] latchList = new string[]
		{
			"BB: ARB_INTERRUPT_MASK",
			"RF: RF_BAND_SEL",
			"BB: IQ_DAC_REG_0C",
			"BB: IQ_DAC_REG_10",
			"BB: IQ_DAC_REG_0E",
			"BB: IQ_DAC_REG_12",
			"BB: ARB_ROUTING_CNTL",
			"BB: ARB_I_DATA",
			"BB: IQ_I_GAIN_DAC",
			"BB: IQ_I_OFFSET_DAC",
			"BB: IQ_I_OFFSET_POLARITY",
			"BB: SPIT_I_OFFSET_DAC",
			"BB: ARB_Q_DATA",
			"BB: IQ_Q_GAIN_DAC",
			"BB: IQ_Q_OFFSET_DAC",
			"BB: IQ_Q_OFFSET_POLARITY",
			"BB: SPIT_Q_OFFSET_DAC",
			"BB: ARB_MULT_COEFF_A",
			"BB: ARB_MULT_COEFF_B",
			"BB: ARB_MULT_COEFF_C",
			"BB: ARB_MULT_COEFF_D",
			"BB: IQ_ARB_MOD_DISABLE",
			"BB: IQ_EXT_IN_MOD_DISABLE"
		};

		/// <summary>
		/// Static, so one buffer is shared by all instances. Static initializers run in textual
		/// order, so latchList must stay declared above this line; otherwise latchList.Length would
		/// be read while latchList is still null and type initialization would throw.
		/// </summary>
		private static uint[] latchValues = new uint[latchList.Length];

		/// <summary>
		/// Designer-style constructor that passes the container to MxgSelfTestBase.
		/// </summary>
		public CarronadeIqDacs(System.ComponentModel.IContainer container)
			: base(container)
		{
		}

		/// <summary>
		/// Parameterless constructor for use without a component container.
		/// </summary>
		public CarronadeIqDacs()
			: base()
		{
		}

		/// <summary>
		/// Returns the outcome of the final pass of the outer loop; passParameters is not read. A
		/// pass runs the log header, an error check, initBox and every step that is still
		/// reachable. The outer do-while starts a new pass only when checkFlagsAndPause has set
		/// loopTest during the current one.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			// Called before the SelfTestUtils calls that follow, the latch save here and rfBypass
			// inside initBox.
			initSelfTestUtils();
			bool loopTest = false;
			bool retryMeasurement = false;
			bool abortFlag = false;
			int operationNumber = OperationNumber;
			// Saved once, outside the outer loop. Later passes therefore cannot replace the saved
			// copy with values this test wrote itself, and recallLatches after the loop puts back
			// the values from before the first pass.
			SelfTestUtils.saveLatches(latchList, latchValues);
			PrimaryOutcome primaryOutcome;
			do
			{
				// Header and footer are written inside the loop, so a looped run logs one block
				// per pass.
				MxgCalUtils.writeLogfileHeader(this);
				// Instrument errors are checked before and after the steps of every pass.
				MxgCalUtils.checkInstErrors(Dut);
				// Outcome starts each pass at 3. An out-of-limit reading replaces it with 4 and an
				// abort replaces it with 7, so the returned value reflects only the last pass.
				primaryOutcome = (PrimaryOutcome)3;
				// Cleared at the start of each pass, so only a request made by checkFlagsAndPause
				// during this pass can start another one.
				loopTest = false;
				((ISourceAdjustment)Dut).WriteLatch("BB: ARB_INTERRUPT_MASK", 0.0);
				// Resets the baseband latches on every pass, so each pass starts from the same
				// state no matter where the previous pass stopped.
				initBox();
				// The same index goes to compareDatumToLimits, checkFlagsAndPause and
				// addTestResult, so a step's limits, flags and recorded result all share one
				// number. The steps run from 0 to 27 in this order.
				int testIndex = 0;
				double measurement;
				string testName;
				// Every step has this guard. Once checkFlagsAndPause sets loopTest or an abort is
				// requested, all later steps of the pass are skipped and control drops to the
				// end-of-pass code.
				if (!loopTest && !base.AbortRequested)
				{
					// Repeats the step while checkFlagsAndPause sets retryMeasurement. The latch
					// writes sit inside the loop, so every attempt reapplies them before reading.
					do
					{
						testName = "I Main DAC Mid";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 0.0);
						// Every step pauses for 50 between its latch writes and its read.
						MiscUtils.sleep(50);
						// All readings in the test use the same three arguments after the bus
						// point name; only the point name changes between steps.
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I", 20, 20.0, 0.0);
						// A failed comparison sets the outcome to 4. Nothing later in the pass
						// sets it back, even if a retry of the same step then passes.
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						// Uses the reading to decide whether to repeat this step, to end the pass
						// and loop, or to carry on.
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					// Recorded once, after the retry loop, so only the reading from the last
					// attempt is kept.
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 1;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Same data code 0 as step 0, read instead at the ADC_INT_I_BAR point.
						testName = "I Main DAC Bar Mid";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I_BAR", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 2;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// 32767 is 0x7FFF, the largest positive 16-bit two's-complement code.
						testName = "I Main DAC +MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 32767.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 3;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Same 32767 code as step 2, read at ADC_INT_I_BAR.
						testName = "I Main DAC Bar +MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 32767.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I_BAR", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 4;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// 32768 is 0x8000, the bit pattern of the most negative 16-bit
						// two's-complement code, passed as a positive double.
						testName = "I Main DAC -MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 32768.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 5;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Same 0x8000 code as step 4, read at ADC_INT_I_BAR.
						testName = "I Main DAC Bar -MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 32768.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I_BAR", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 6;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						testName = "I DAC Gain Scaling Min (CM)";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_GAIN_DAC", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I_CM", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 7;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Gain stays at 0 from step 6, but it is written again so a retry or any
						// reordering still sees it.
						testName = "I DAC Gain Scaling Min";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 32767.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_GAIN_DAC", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 8;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Gain 1023 with data 0, read on the common-mode point.
						testName = "I DAC Gain Scaling Max (CM)";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_GAIN_DAC", 1023.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I_CM", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 9;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						testName = "I DAC Gain Scaling Max";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 32767.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_GAIN_DAC", 1023.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 10;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						testName = "I Aux DAC +MIN";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_GAIN_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_POLARITY", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 11;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Offset 1023 with polarity 0.
						testName = "I Aux DAC +MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_GAIN_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_DAC", 1023.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_POLARITY", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 12;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Offset 0 with polarity 1.
						testName = "I Aux DAC -MIN";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_GAIN_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_POLARITY", 1.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 13;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						testName = "I Aux DAC -MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_GAIN_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_DAC", 1023.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_POLARITY", 1.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_I", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 14;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						testName = "Q Main DAC Mid";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 15;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Same code 0 as step 14, read at ADC_INT_Q_BAR.
						testName = "Q Main DAC Bar Mid";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q_BAR", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 16;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// 0x7FFF, the largest positive code, on the Q main DAC.
						testName = "Q Main DAC +MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 32767.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 17;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Same 32767 code as step 16, read at ADC_INT_Q_BAR.
						testName = "Q Main DAC Bar +MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 32767.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q_BAR", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 18;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// 0x8000, the most negative code's bit pattern, on the Q main DAC.
						testName = "Q Main DAC -MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 32768.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 19;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Same 0x8000 code as step 18, read at ADC_INT_Q_BAR.
						testName = "Q Main DAC Bar -MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 32768.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q_BAR", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 20;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Q gain DAC at 0 with data 0, read on the Q common-mode point. This is
						// the Q counterpart of step 6.
						testName = "Q DAC Gain Scaling Min (CM)";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_GAIN_DAC", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q_CM", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 21;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Data 32767 with Q gain 0, read at ADC_INT_Q.
						testName = "Q DAC Gain Scaling Min";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 32767.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_GAIN_DAC", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 22;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Q gain 1023 with data 0, read on the common-mode point.
						testName = "Q DAC Gain Scaling Max (CM)";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_GAIN_DAC", 1023.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q_CM", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 23;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// After this step the Q gain stays at 1023 until step 24 writes 0.
						testName = "Q DAC Gain Scaling Max";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 32767.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_GAIN_DAC", 1023.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 24;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						testName = "Q Aux DAC +MIN";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_GAIN_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_POLARITY", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 25;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Offset 1023 with polarity 0.
						testName = "Q Aux DAC +MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_GAIN_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_DAC", 1023.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_POLARITY", 0.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 26;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Offset 0 with polarity 1.
						testName = "Q Aux DAC -MIN";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_GAIN_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_POLARITY", 1.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				testIndex = 27;
				if (!loopTest && !base.AbortRequested)
				{
					do
					{
						// Offset 1023 with polarity 1, the last step of the pass.
						testName = "Q Aux DAC -MAX";
						((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_GAIN_DAC", 0.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_DAC", 1023.0);
						((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_POLARITY", 1.0);
						MiscUtils.sleep(50);
						measurement = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_INT_Q", 20, 20.0, 0.0);
						if (!compareDatumToLimits(testIndex, measurement, testName))
						{
							primaryOutcome = (PrimaryOutcome)4;
						}
						checkFlagsAndPause(testIndex, measurement, testName, out retryMeasurement, out loopTest, out abortFlag);
					}
					while (retryMeasurement);
					addTestResult(testIndex, measurement, testName);
				}
				// Checked after all steps, so an abort at any point in the pass, including one
				// that skipped steps, replaces 3 or 4 with 7.
				if (AbortRequested)
				{
					primaryOutcome = (PrimaryOutcome)7;
				}
				MxgCalUtils.checkInstErrors(Dut);
				// The footer receives this pass's final outcome, after any abort override.
				MxgCalUtils.writeLogfileFooter(this, primaryOutcome);
			}
			while (loopTest);
			// Runs once after the last pass, writing every value saved before the loop back to its
			// latch in latchList order.
			SelfTestUtils.recallLatches(latchList, latchValues);
			return primaryOutcome;
		}

		/// <summary>
		/// Sets the baseband latches to the starting state used by every pass. Both gain DACs go to
		/// 512, the middle of the 0 to 1023 range the gain steps use. Offsets go to 0 with polarity
		/// 0. Coefficients A and D get 16384 and B and C get 0. Both SPIT offsets get 32768, half
		/// of 65536. ARB modulation disable is 0, external-input modulation disable is 1, and
		/// IQ_EXT_IN_ENABLE is 0.
		/// </summary>
		private void initBox()
		{
			// The RF bypass is set through SelfTestUtils before any baseband latch is written.
			SelfTestUtils.rfBypass(bypass: true);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_DAC_REG_0C", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_DAC_REG_10", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_DAC_REG_0E", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_DAC_REG_12", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: ARB_ROUTING_CNTL", 10.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_GAIN_DAC", 512.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_GAIN_DAC", 512.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_DAC", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_POLARITY", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_DAC", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_POLARITY", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: ARB_MULT_COEFF_A", 16384.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: ARB_MULT_COEFF_B", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: ARB_MULT_COEFF_C", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: ARB_MULT_COEFF_D", 16384.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: SPIT_I_OFFSET_DAC", 32768.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: SPIT_Q_OFFSET_DAC", 32768.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1.0);
			((ISourceAdjustment)Dut).WriteLatch("BB: IQ_EXT_IN_ENABLE", 0.0);
		}
	}
}
