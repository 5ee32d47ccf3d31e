/*
 * Two self-test operations, each run through UserRun, which saves a list of latches, runs numbered
 * measurement steps, checks each against limits, records it, and then puts the latches back. The
 * prelevel test first sets the baseband to a fixed state. It then drives a reference DAC to its
 * lowest, middle and highest codes and reads analog-bus nodes at each code. The ARB FPGA test
 * writes bit patterns to a 16-bit latch and reduces them to a single 1-or-0 datum. In both tests,
 * checkFlagsAndPause decides whether one step repeats or the whole sequence restarts, and an abort
 * request skips the steps that remain.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon.Drivers;

using Agilent.CalTest.Common;
using Agilent.Apa.MfgTools;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MxgUtils;

using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Measurements.RfControlModules;
using Agilent.CalTest.Modules.MxgCalibration.Measurements.BbControlModules;
using Agilent.CalTest.Modules.MxgCalibration.Measurements.DacModules;
using Agilent.CalTest.Modules.MxgCalibration.Measurements.LevelModules;
using Agilent.CalTest.Modules.MxgCalibration.Measurements.PolModDataModules;
using Agilent.CalTest.Modules.MxgCalibration.Measurements.SettlingModules;
using Agilent.CalTest.Modules.MxgCalibration.Measurements.StepAttenuatorModules;

using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
  #region Hardware Diagnostics 

  /// <summary>
  /// Runs thirteen readings, test numbers 0 to 12: an amplifier-bias check, then four readings at
  /// each of three reference DAC codes. Later readings depend on the DAC code written by an earlier
  /// step, so the step order matters.
  /// </summary>
  [CalTestAlgorithm(901, "Prelevel DAC Test", OperationTypeEnum.ADJUSTMENT, OperationRecoverTypeEnum.RESTART_OPERATION)]
  [DesignerCategory("Code")]
  class CarronadePrelevel : MxgSelfTestBase
  {
    #region Constructors
    public CarronadePrelevel(IContainer container)
      : base(container)
    {
    }
    public CarronadePrelevel()
    {
    }
    #endregion
    #region Public Methods

    //------------------------------
    // UserRun
    //------------------------------
    public override PrimaryOutcome UserRun(object[] passParameters)
    {
      // Called before the first SelfTestUtils call below.
      initSelfTestUtils();
      bool isRetry = false;
      bool doRetry;
      bool doStopOnFail;
      int iOp = OperationNumber;

      // save the switch and latch states
      SelfTestUtils.saveLatches(latchList, latchValues);

      string failureMode;
      double datum;
      int testNumber;
      PrimaryOutcome outcome;

      // Kept because initBox changes the frequency to 1000 MHz; it is written back once, after the
      // outer loop ends.
      double frequency_MHz = Dut.Frequency_MHz;

      // Each iteration is one full pass over the steps. The pass repeats when a step's
      // checkFlagsAndPause leaves isRetry true, and each pass writes its own log header and
      // footer.
      do
      {
        MxgCalUtils.writeLogfileHeader(this);
        MxgCalUtils.checkInstErrors(Dut);
        // Reset on every pass so that a FAIL from an earlier pass does not carry over into a
        // restarted one.
        outcome = PrimaryOutcome.PASS;
        isRetry = false;

        // Redone on each pass so that a restarted sequence starts again from the same baseband
        // settings.
        initBox();
        testNumber = 0;
        // preliminary range test of Prelevel Amp Bias
        if (!isRetry && !AbortRequested)
        {
          // Step pattern used throughout: the inner loop repeats only this reading while doRetry
          // is set, and addTestResult records the last datum once. If isRetry comes back true,
          // every later guarded step is skipped and the outer loop restarts from test 0.
          do
          {
            failureMode = "Prelevel Amp Bias";
            // No DAC is written before this reading, so it sees whatever state initBox and any
            // earlier latch writes left behind.
            datum = Dut.ReadAbus("BB: ABUS_LO_AMP2_VCC", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 1;

        // Prelevel Ref Min
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "Prelevel Ref Min";
            // Code 0 is the bottom of the 0 to 65535 range. Tests 2 to 4 read with this code still
            // applied, so they must stay after this step.
            Dut.WriteLatch("BB: PRE_LEVEL_REF_DAC", 0.0);
            // Gives a pause between the DAC write and the readback so that the reading follows the
            // new code.
            MiscUtils.sleep(50);
            datum = Dut.ReadAbus("BB: ABUS_PRE_LEVEL_REF", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 2;

        // LO Mod Drive Min
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "LO Mod Drive Min";
            // No write happens here; the reading is taken with the reference DAC still at code 0
            // from test 1.
            datum = Dut.ReadAbus("BB: ABUS_LO_MOD_DRIVE", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 3;

        // Prelevel Modulators Min
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "Prelevel Modulators Min";
            datum = Dut.ReadAbus("BB: ABUS_LO_DET", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 4;

        // Prelevel Detector Min
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "Prelevel Detector Min";
            datum = Dut.ReadAbus("BB: ABUS_PRE_LEVEL_DET", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 5;

        // Prelevel Ref Mid
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "Prelevel Ref Mid";
            // 32768 is 0x8000, halfway through the 16-bit code range. Tests 6 to 8 are read at
            // this setting.
            Dut.WriteLatch("BB: PRE_LEVEL_REF_DAC", 32768.0);
            MiscUtils.sleep(50);
            datum = Dut.ReadAbus("BB: ABUS_PRE_LEVEL_REF", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 6;

        // LO Mod Drive Mid
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "LO Mod Drive Mid";
            datum = Dut.ReadAbus("BB: ABUS_LO_MOD_DRIVE", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 7;

        // Prelevel Modulators Mid
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "Prelevel Modulators Mid";
            datum = Dut.ReadAbus("BB: ABUS_LO_DET", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 8;

        // Prelevel Detector Mid
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "Prelevel Detector Mid";
            datum = Dut.ReadAbus("BB: ABUS_PRE_LEVEL_DET", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 9;

        // Prelevel Ref Max
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "Prelevel Ref Max";
            // 65535 is 0xFFFF, the top 16-bit code. Tests 10 to 12 are read at this setting.
            Dut.WriteLatch("BB: PRE_LEVEL_REF_DAC", 65535.0);
            MiscUtils.sleep(50);
            datum = Dut.ReadAbus("BB: ABUS_PRE_LEVEL_REF", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 10;

        // LO Mod Drive Max
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "LO Mod Drive Max";
            datum = Dut.ReadAbus("BB: ABUS_LO_MOD_DRIVE", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 11;

        // Prelevel Modulators Max
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "Prelevel Modulators Max";
            datum = Dut.ReadAbus("BB: ABUS_LO_DET", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }
        testNumber = 12;

        // Prelevel Detector Max
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "Prelevel Detector Max";
            datum = Dut.ReadAbus("BB: ABUS_PRE_LEVEL_DET", 20, 20.0, 0.0);
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }

        // ABORT replaces PASS or FAIL. The check comes after all steps, so an aborted pass reports
        // ABORT even if an earlier step failed.
        if (AbortRequested)
          outcome = PrimaryOutcome.ABORT;
          
        MxgCalUtils.checkInstErrors(Dut);
        MxgCalUtils.writeLogfileFooter(this, outcome);

      } while (isRetry);

      // Runs only after the last pass, so a retried pass keeps the 1000 MHz from initBox.
      Dut.Frequency_MHz = frequency_MHz;

      // restore the switch and latch states
      SelfTestUtils.recallLatches(latchList, latchValues);

      // Only the outcome of the final pass is returned; the outcomes of earlier restarted passes
      // are already in their log footers.
      return outcome;
    }

    #endregion
    #region Private Methods

    /// <summary>
    /// Sets 1000 MHz and calls rfBypass(false). It writes 0x0A to the ARB routing control, zeros
    /// the ARB I/Q data and IQ gain and offset DACs, sets the SPIT offset DACs and QUAD_DAC to
    /// 0x8000, and writes 1 to both modulation-disable latches. Every latch written here also
    /// appears in latchList, so recallLatches undoes these writes.
    /// </summary>
    void initBox()
    {
      Dut.Frequency_MHz = 1000.0;
      SelfTestUtils.rfBypass(false);

      Dut.WriteLatch("BB: ARB_ROUTING_CNTL", 0x0A);
      Dut.WriteLatch("BB: ARB_I_DATA", 0);
      Dut.WriteLatch("BB: IQ_I_GAIN_DAC", 0);
      Dut.WriteLatch("BB: IQ_I_OFFSET_DAC", 0);
      Dut.WriteLatch("BB: ARB_Q_DATA", 0);
      Dut.WriteLatch("BB: IQ_Q_GAIN_DAC", 0);
      Dut.WriteLatch("BB: IQ_Q_OFFSET_DAC", 0);
      Dut.WriteLatch("BB: SPIT_I_OFFSET_DAC", 0x8000);
      Dut.WriteLatch("BB: SPIT_Q_OFFSET_DAC", 0x8000);
      Dut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1);
      Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
      Dut.WriteLatch("BB: QUAD_DAC", 0x8000);
    }

    #endregion
    #region Private Fields

    /// <summary>
    /// Latches saved before and restored after the run. They are matched to latchValues by index,
    /// and the list adds RF_BAND_SEL and PRE_LEVEL_REF_DAC to those that initBox writes.
    /// </summary>
    static string[] latchList =
    {
      "RF: RF_BAND_SEL",
      "BB: ARB_ROUTING_CNTL",
      "BB: ARB_I_DATA",
      "BB: IQ_I_GAIN_DAC",
      "BB: IQ_I_OFFSET_DAC",
      "BB: SPIT_I_OFFSET_DAC",
      "BB: ARB_Q_DATA",
      "BB: IQ_Q_GAIN_DAC",
      "BB: IQ_Q_OFFSET_DAC",
      "BB: SPIT_Q_OFFSET_DAC",
      "BB: IQ_ARB_MOD_DISABLE",
      "BB: IQ_EXT_IN_MOD_DISABLE",
      "BB: PRE_LEVEL_REF_DAC",
      "BB: QUAD_DAC"
    };
    /// <summary>
    /// Sized from latchList so the two arrays stay the same length. Because it is static, every
    /// instance of this class shares the same saved values.
    /// </summary>
    static UInt32[] latchValues = new UInt32[latchList.Length];

    #endregion

  } // CarronadePrelevel
  #endregion // Hardware Diagnostics

  /// <summary>
  /// Runs a single step, test 0, whose datum is 1 when every FPGA latch pattern checks out and 0
  /// otherwise; the limits for test 0 then decide pass or fail.
  /// </summary>
  [CalTestAlgorithm(705, "ARB FPGA Test", OperationTypeEnum.ADJUSTMENT, OperationRecoverTypeEnum.RESTART_OPERATION)]
  [DesignerCategory("Code")]
  class CarronadeArbFpga : MxgSelfTestBase
  {
    #region Constructors
    public CarronadeArbFpga(IContainer container)
      : base(container)
    {
    }
    public CarronadeArbFpga()
    {
    }
    #endregion
    #region Public Methods

    //------------------------------
    // UserRun
    //------------------------------
    public override PrimaryOutcome UserRun(object[] passParameters)
    {
      initSelfTestUtils();
      bool isRetry = false;
      bool doRetry;
      bool doStopOnFail;
      int iOp = OperationNumber;

      // save the switch and latch states
      SelfTestUtils.saveLatches(latchList, latchValues);

      string failureMode;
      double datum;
      int testNumber;
      PrimaryOutcome outcome;

      do
      {
        MxgCalUtils.writeLogfileHeader(this);
        MxgCalUtils.checkInstErrors(Dut);
        outcome = PrimaryOutcome.PASS;
        isRetry = false;

        testNumber = 0;
        // ***************** ARB FPGA communication *********************
        if (!isRetry && !AbortRequested)
        {
          do
          {
            failureMode = "ARB FPGA communication";
            // Turns the boolean into a number so that the shared compareDatumToLimits and
            // addTestResult path can handle it like an analog reading.
            datum = fpgaComm() ? 1 : 0;
            // check the test against the limits
            if (!compareDatumToLimits(testNumber, datum, failureMode)) outcome = PrimaryOutcome.FAIL;
            checkFlagsAndPause(testNumber, datum, failureMode, out doRetry, out isRetry, out doStopOnFail);
          } while (doRetry);
          addTestResult(testNumber, datum, failureMode);
        }

        // ABORT replaces the outcome when an abort was requested during the pass.
        if (AbortRequested)
          outcome = PrimaryOutcome.ABORT;

        MxgCalUtils.checkInstErrors(Dut);
        MxgCalUtils.writeLogfileFooter(this, outcome);
      } while (isRetry);

      // restore the switch and latch states
      SelfTestUtils.recallLatches(latchList, latchValues);

      return outcome;
    }
    #endregion
    #region Private Methods

    /// <summary>
    /// Sends ten 16-bit patterns through testLatch: all zeros and all ones, then complementary
    /// pairs split by byte (0x00FF/0xFF00), nibble (0x0F0F/0xF0F0), bit pair (0x3333/0xCCCC) and
    /// single bit (0x5555/0xAAAA). Each pair drives every bit both high and low. The &amp;=
    /// operator does not short-circuit, so all ten patterns run even after one fails, and the
    /// result is true only if every pattern passed.
    /// </summary>
    bool fpgaComm()
    {
      bool pass = true;

      pass &= SelfTestUtils.testLatch("BB: ARB_LEDS",     0x00, 16);
      pass &= SelfTestUtils.testLatch("BB: ARB_LEDS", 0xFFFF , 16);
      pass &= SelfTestUtils.testLatch("BB: ARB_LEDS",   0x00FF, 16);
      pass &= SelfTestUtils.testLatch("BB: ARB_LEDS",   0xFF00, 16);
      pass &= SelfTestUtils.testLatch("BB: ARB_LEDS",   0x0F0F, 16);
      pass &= SelfTestUtils.testLatch("BB: ARB_LEDS",   0xF0F0, 16);
      pass &= SelfTestUtils.testLatch("BB: ARB_LEDS",   0x3333, 16);
      pass &= SelfTestUtils.testLatch("BB: ARB_LEDS",   0xCCCC, 16);
      pass &= SelfTestUtils.testLatch("BB: ARB_LEDS",   0x5555, 16);
      pass &= SelfTestUtils.testLatch("BB: ARB_LEDS",   0xAAAA, 16);

      return pass;
    }

    #endregion
    #region Private Fields

    /// <summary>
    /// Only ARB_LEDS is saved and restored, because fpgaComm writes no other latch.
    /// </summary>
    static string[] latchList =
    {
      "BB: ARB_LEDS"
    };
    /// <summary>
    /// Same length as latchList and static, so all instances of this class share it.
    /// </summary>
    static UInt32[] latchValues = new UInt32[latchList.Length];

    #endregion

  } // CarronadeArbFpga
}
