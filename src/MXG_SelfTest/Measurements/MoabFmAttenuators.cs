namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements {
  using System;
  using System.ComponentModel;

  using Agilent.Etms.MeasurementDrivers.Interfaces;
  using Agilent.TMFramework.ComponentModel;
  using Agilent.Apa.MfgTools.MfgUtils;
  using Agilent.CalTest.Common.CommonTypes;
  using Agilent.CalTest.ModuleCommon;
  using Agilent.CalTest.Modules.MxgCalibration.Utilities;
  using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
  

  #region FM Atten (504)
  /// <summary>
  /// Test algorithm for MoabFmAttenuators.
  /// </summary>
  [CalTestAlgorithm (504, "FM Attenuators Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.NeverUsed)]
  [DesignerCategory("Code")]      
  internal class MoabFmAttenuators : MxgSelfTestBase {
    /// <summary>
    /// Read in UserRun during setup, before any Sum Loop step. testFmAtten moves the pretune DAC
    /// around this value, so it must be set before operation 8.
    /// </summary>
    private int m_origPretune;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="container"></param>
    public MoabFmAttenuators (IContainer container) : base (container) {
    }
    /// <summary>
    /// Constructor.
    /// </summary>
    public MoabFmAttenuators() {
    }

    #region UserRun

    /// <summary>
    /// Performs the processing for this test algorithm.
    /// </summary>
    /// <param name="passParameters">Array of pass information.</param>
    /// <returns>The algorithm pass/fail outcome.</returns>                
    public override PrimaryOutcome UserRun (object[] passParameters) {
      initSelfTestUtils();     // have to wait to do this until we have hardware

      bool abortall = false;            // kill everything flag to shut down properly
      bool testRepeat = false;           // sub pause flag.
      bool retryFlag = false;           // retry this sub step flag.
      int i = this.OperationNumber;     // cal section

      // Saves each latch in latchList into the static latchValues array before anything is
      // written. recallLatches after the rerun loop writes them back once.
      SelfTestUtils.saveLatches (latchList, latchValues);

      PrimaryOutcome iteration;
      // Frequency and latches are restored only after the last rerun, also when the run was
      // cancelled, and not between reruns.
      double oldTune = Dut.Frequency_MHz;
      // tripleLoop gates only the FracN steps 0 to 7. The Sum Loop steps 8 to 15 run on every
      // source.
      bool tripleLoop = Dut.IsTripleLoop;

      do {      // variation loop for reruns
        MxgCalUtils.writeLogfileHeader (this);
        MxgCalUtils.checkInstErrors (Dut);       // check that no error occurs before check

        iteration = PrimaryOutcome.Pass;
        testRepeat = false;
        // The whole test runs at this fixed frequency. The previous frequency comes back from
        // oldTune at the end.
        Dut.Frequency_MHz = 566.40625;

        // Disable the interrupt enable bits in RF_INT_ENABLE before setting any other PNS_PRESTO registers.
        int enable = (int)Dut.ReadLatch("RF: INT_ENABLE");
        // The mask 0x00FFFFC7 clears bits 3 to 5 and the whole top byte and keeps the other bits.
        // It must run before the PRESTO writes below.
        Dut.WriteLatch("RF: INT_ENABLE", enable & 0x00FFFFC7);

        // Step 4 and 5: Frac-N and Sum Loop: Save the Sum Loop Pretune DAC value.
        m_origPretune = (int)Dut.ReadLatch("RF: SYNTH_SUM_PRETUNE_DAC");

        // Step 6: Set PNS_PRESTO_L(34) to 0x400 to cancel all feedback. Required for Triple-Loop Sources Only
        Dut.WriteLatch("RF: SYNTH_PRESTO_34", 1024);

        // Step 7: Set PNS_PRESTO_51 followed by PNS_PRESTO_52 to minimum FracN voltage (3.8797 V)
        Dut.WriteLatch("RF: SYNTH_PRESTO_51", 65535);
        Dut.WriteLatch("RF: SYNTH_PRESTO_52", 0);

        // Step 8: Set PNS_PRESTO_55, and PNS_PRESTO_56 to near max Sum Loop voltage (11.8625V)
        Dut.WriteLatch("RF: SYNTH_PRESTO_55", 65535);
        Dut.WriteLatch("RF: SYNTH_PRESTO_56", 0);

        // Step 9: Set the Frac-N voltage calibration registers to "Do Nothing" values.
        Dut.WriteLatch("RF: FM_CAL_SCALE", 0);
        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0);

        // Step 10: Set the Sum Loop voltage calibration registers to "Do Nothing" values.
        Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);

        // operation is the index passed to limit comparison, pause handling and result recording.
        // Each measurement keeps its fixed number 0 to 15 even when the FracN steps are skipped.
        int operation = 0;
        double testResult;
        string testName;

        // test start, set up
        if (!(testRepeat || AbortRequested) && tripleLoop) {
          // Repeats while checkFlagsAndPause asks for a retry. Only the last attempt's testResult
          // is recorded, but a Fail from any attempt stays in iteration until the next rerun.
          do {    // retry and skip loop.
            testName = "FracN FM Atten at 0 dB";
            // testResult contains the difference between the high and low tuning voltages (low tune subtracted from high tune)
            testResult = testFmAtten (0, 224, 0, "0 dB");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            // When testRepeat is set here, every remaining step in this pass is skipped and the
            // whole sequence starts again from the header.
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        } 
        operation = 1;
        if (!(testRepeat || AbortRequested) && tripleLoop) {
          do {    // retry and skip loop.
            testName = "FracN FM Atten at 6 dB";
            testResult = testFmAtten (0, 225, 0, "6 dB");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 2;
        if (!(testRepeat || AbortRequested) && tripleLoop) {
          do {    // retry and skip loop.
            testName = "FracN FM Atten at 12 dB 1";
            testResult = testFmAtten (0, 226, 0, "12 dB_1");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 3;
        if (!(testRepeat || AbortRequested) && tripleLoop) {
          do {    // retry and skip loop.
            testName = "FracN FM Atten at 12 dB 2";
            testResult = testFmAtten (0, 112, 0, "12 dB_2");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 4;
        if (!(testRepeat || AbortRequested) && tripleLoop) {
          do {    // retry and skip loop.
            testName = "FracN FM Atten at 24 dB 1";
            testResult = testFmAtten (0, 228, 0, "24 dB_1");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 5;
        if (!(testRepeat || AbortRequested) && tripleLoop) {
          do {    // retry and skip loop.
            testName = "FracN FM Atten at 24 dB 2";
            testResult = testFmAtten (0, 232, 0, "24 dB_2");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 6;
        if (!(testRepeat || AbortRequested) && tripleLoop) {
          do {    // retry and skip loop.
            testName = "FracN FM Atten at 24 dB 3";
            testResult = testFmAtten (0, 176, 0, "24 dB_3");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 7;
        if (!(testRepeat || AbortRequested) && tripleLoop) {
          do {    // retry and skip loop.
            testName = "FracN FM Atten at 36 dB";
            testResult = testFmAtten (0, 208, 0, "36 dB");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }

        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0);

        // renable 8004
        Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 1);

        operation = 8;
        // No tripleLoop check here, unlike steps 0 to 7.
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Sum FM Atten at 0 dB";
            testResult = testFmAtten (1, 224, 256, "0 dB");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        } 
        operation = 9;
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Sum FM Atten at 6 dB";
            testResult = testFmAtten (1, 225, 128, "6 dB");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 10;
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Sum FM Atten at 12 dB 1";
            testResult = testFmAtten (1, 226, 64, "12 dB_1");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 11;
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Sum FM Atten at 12 dB 2";
            testResult = testFmAtten (1, 112, 64, "12 dB_2");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 12;
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Sum FM Atten at 24 dB 1";
            testResult = testFmAtten (1, 228, 16, "24 dB_1");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 13;
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Sum FM Atten at 24 dB 2";
            testResult = testFmAtten (1, 232, 16, "24 dB_2");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 14;
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Sum FM Atten at 24 dB 3";
            testResult = testFmAtten (1, 176, 16, "24 dB_3");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        operation = 15;
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Sum FM Atten at 36 dB";
            testResult = testFmAtten (1, 208, 4, "36 dB");
            if (!compareDatumToLimits (operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        // Cancel replaces Pass or Fail whenever an abort was requested during this pass.
        if (AbortRequested) iteration = PrimaryOutcome.Cancel;
        MxgCalUtils.checkInstErrors (Dut);       // check that no error occurs before check
        MxgCalUtils.writeLogfileFooter (this, iteration);// this implements both WriteTestStageFooter and SetTestStageOutcome    
      } while (testRepeat);        // this is looking for retest all test instead of resume.
      Dut.Frequency_MHz = oldTune;
      SelfTestUtils.recallLatches (latchList, latchValues);
      return iteration;
      }// end UserRun

    // source: 0 for FracN, 1 for Sum Loop
    private double testFmAtten (int source, int attenValue, int sumPretuneDelta, string nomAtten) {
      int regVal;
      string sourceStr, reg;
      if (source == 0) {
        // FracN keeps 0xDF00 (57088) in the high byte and adds attenValue into the low byte, e.g.
        // 224 gives 57312 (0xDFE0); an attenValue of 256 or more would carry into the high byte.
        regVal = 57088 + attenValue;
        sourceStr = "FracN";
        reg = "RF: FRACN_VCO_TUNE";
      }
      else {
        // Sum Loop puts attenValue in the high byte and 223 (0xDF) in the low byte, e.g. 224 gives
        // 224*256+223 = 57567 (0xE0DF).
        regVal = attenValue*256 + 223;
        sourceStr = "Sum";
        reg = "RF: INT_SUM2";
      }

      string debugMsg = string.Format ("Testing FM {0} attenuator with atten latch at {1} ({2}):", sourceStr, attenValue, nomAtten);
      LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.HighestQuiet, debugMsg);

      if (source == 1) {
        Dut.WriteLatch ("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
        // The low reading uses the pretune DAC at m_origPretune minus sumPretuneDelta and the high
        // reading uses it plus the delta, so a delta of 256 puts 512 DAC counts between the two
        // readings. Open loop is written 0 before the DAC changes and back to 1 after the offset
        // is set.
        Dut.WriteLatch ("RF: SYNTH_SUM_PRETUNE_DAC", m_origPretune - sumPretuneDelta);
      }

      // Step 13: Set the FM output to mid-scale for the appropriate attenuator
      Dut.WriteLatch ("RF: SYNTH_FM_ATTEN", regVal);             // set the desired FM attenuator

      //Step 14: Set FM_CAL_OFFSET (0x801) to 0x7FFF (Low Output Voltage)
      Dut.WriteLatch ("RF: FM_CAL_OFFSET", 32767);

      // renable
      if (source == 1) {
        Dut.WriteLatch ("RF: SYNTH_SUM_OPEN_LOOP_L", 1);
      }

      // Step 15: Wait at least 200 mSec (Note: No LOs thereafter!).
      MiscUtils.sleep (250);

      // Step 16: Measure the Low Tuning Voltage.
      double lowTuneVolt = Dut.ReadAbus (reg, 2048, 20, 0);
      debugMsg = string.Format ("   FM_CAL_OFFSET at 32767:  {0} is {1}", reg, lowTuneVolt);
      LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.HighestQuiet, debugMsg);
      
      // Only InteractiveDebug2 shows this pause. It shows the low reading before the high half is
      // set up.
      if (this.mInteractiveFlag == DiagnosticFlagsEnum.InteractiveDebug2) {
        string message = "Test is paused...\n\n"
          + "Testing FM {0} attenuator with atten latch at {1} ({2}):\n\n"
          + "Low Tuning Voltage = {3} V";

        displayMessage (string.Format (message, sourceStr, attenValue, nomAtten, lowTuneVolt));
      }

      if (source == 1) {
        Dut.WriteLatch ("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
        // Same open-loop sequence as for the low reading, now with the pretune DAC above the saved
        // value.
        Dut.WriteLatch ("RF: SYNTH_SUM_PRETUNE_DAC", m_origPretune + sumPretuneDelta);
      }

      // Step 18: Set FM_CAL_OFFSET (0x801) to 0x8000 (High Output Voltage)
      Dut.WriteLatch ("RF: SYNTH_FM_ATTEN", regVal);             // set the desired FM attenuator
      Dut.WriteLatch ("RF: FM_CAL_OFFSET", 32768);

      // renable
      if (source == 1) {
        Dut.WriteLatch ("RF: SYNTH_SUM_OPEN_LOOP_L", 1);
      }

      // Step 19: Wait at least 200 mSec (Note: No LOs thereafter!).
      MiscUtils.sleep (250);

      // Step 20: Measure the High Tuning Voltage.
      double highTuneVolt = Dut.ReadAbus (reg, 2048, 20, 0);
      debugMsg = string.Format ("   FM_CAL_OFFSET at 32768:  {0} is {1}", reg, highTuneVolt);
      LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.HighestQuiet, debugMsg);

      if (this.mInteractiveFlag == DiagnosticFlagsEnum.InteractiveDebug2) {
        string message = "Test is paused...\n\n"
          + "Testing FM {0} attenuator with atten latch at {1} ({2}):\n\n"
          + "High Tuning Voltage = {3} V";

        displayMessage(string.Format(message, sourceStr, attenValue, nomAtten, highTuneVolt));
      }

      // Leaves FM_CAL_OFFSET at 0, the step 9 "Do Nothing" value, so the next step starts from it.
      Dut.WriteLatch ("RF: FM_CAL_OFFSET", 0);     // return to default 
      // Positive when the 0x8000 reading is above the 0x7FFF reading, e.g. 6.10 V high and 5.85 V
      // low return 0.25.
      return highTuneVolt-lowTuneVolt;
      }

    /// <summary>
    /// Array of latches. Used for save and recall of these latches.
    /// </summary>
    private static string[] latchList = new string[] {"RF: INT_ENABLE", "RF: SYNTH_PRESTO_34", "RF: SYNTH_PRESTO_51", "RF: SYNTH_PRESTO_52", "RF: SYNTH_PRESTO_55",
                                                      "RF: SYNTH_PRESTO_56", "RF: FM_CAL_OFFSET", "RF: FM_CAL_SCALE"};

    private static uint[] latchValues = new uint[latchList.Length];
    #endregion
    }
  #endregion

  #region RPP Trip (603)
  /// <summary>
  /// RPP trip status test.
  /// </summary>
  [CalTestAlgorithm (603, "RPP Trip Status Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.NeverUsed)]
  [DesignerCategory("Code")]       
  internal class MoabAttenuatorRppTrip : MxgSelfTestBase {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="container"></param>
    public MoabAttenuatorRppTrip (IContainer container) : base (container) {
    }
    /// <summary>
    /// Constructor.
    /// </summary>
    public MoabAttenuatorRppTrip() {
    }

    #region UserRun

    /// <summary>
    /// Performs the processing for this test algorithm.
    /// </summary>
    /// <param name="passParameters">Array of pass information.</param>
    /// <returns>The algorithm pass/fail outcome.</returns>                
    public override PrimaryOutcome UserRun (object[] passParameters) {

      initSelfTestUtils();     // have to wait to do this until we have hardware

      bool abortall = false;            // kill everything flag to shut down properly
      bool testRepeat = false;           // sub pause flag.
      bool retryFlag = false;           // retry this sub step flag.
      int i = this.OperationNumber;     // cal section

      PrimaryOutcome iteration;
      do {      // variation loop for reruns
        MxgCalUtils.writeLogfileHeader (this);
        MxgCalUtils.checkInstErrors (Dut);       // check that no error occurs before check

        iteration = PrimaryOutcome.Pass;
        testRepeat = false;
        int operation = 0;
        double testResult;
        string testName;

        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "RPP Trip Status";
            uint reg = (uint)Dut.ReadLatch("RF: INT_CONDITION");
            // Only bit 0 of INT_CONDITION is used, giving 1 when set and 0 when clear, and the
            // limits decide which value passes. The register is read again on every retry.
            if ((reg & 0x1) == 0x1) testResult = 1;
            else testResult = 0;

            if (!compareDatumToLimits(operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        } 
        if (AbortRequested) iteration = PrimaryOutcome.Cancel;
        MxgCalUtils.checkInstErrors (Dut);       // check that no error occurs before check
        MxgCalUtils.writeLogfileFooter (this, iteration);// this implements both WriteTestStageFooter and SetTestStageOutcome    
      } while (testRepeat);
      return iteration;
      }// end UserRun

    #endregion
    }
  #endregion

  #region Memory (706)
  /// <summary>
  /// Memory Test for Carronade.
  /// </summary>
  [CalTestAlgorithm (706, "Memory Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.NeverUsed)]
  [DesignerCategory("Code")]       
  internal class CarronadeMemory : MxgSelfTestBase {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="container"></param>
    public CarronadeMemory (IContainer container) : base (container) {
    }
    /// <summary>
    /// Constructor.
    /// </summary>
    public CarronadeMemory() {
    }

    #region UserRun

    /// <summary>
    /// Performs the processing for this test algorithm.
    /// </summary>
    /// <param name="passParameters">Array of pass information.</param>
    /// <returns>The algorithm pass/fail outcome.</returns>                
    public override PrimaryOutcome UserRun (object[] passParameters) {

      initSelfTestUtils();     // have to wait to do this until we have hardware

      bool abortall = false;            // kill everything flag to shut down properly
      bool testRepeat = false;           // sub pause flag.
      bool retryFlag = false;           // retry this sub step flag.
      int i = this.OperationNumber;     // cal section

      PrimaryOutcome iteration;
      do {      // variation loop for reruns
        MxgCalUtils.writeLogfileHeader (this);
        MxgCalUtils.checkInstErrors (Dut);       // check that no error occurs before check

        iteration = PrimaryOutcome.Pass;
        testRepeat = false;

        Agilent.CalTest.Common.CommonTypes.DiagnosticFlagsEnum flag;
        string flagString = ConfigurationService.GetFlag("Interactive Debug");
        if (flagString == null)
          flag = DiagnosticFlagsEnum.None;
        else
          flag = (DiagnosticFlagsEnum)Enum.Parse(typeof(DiagnosticFlagsEnum), flagString, true);      


        // Check the max page used in this system
        Dut.WriteDevice("diag:bbg:sdr:page:count?");
        // Convert.ToInt32 throws FormatException if the reply is not a whole number.
        int maxPageCount = Convert.ToInt32(Dut.ReadDevice());

        // for divided pages:
        int max_cnt = 20;   // For waveform and marker, divide all pages by 20 steps
        // Integer division: 1000 pages gives page_cnt 50 and tested pages 1, 51, ..., 951. Below
        // 20 pages page_cnt is 0 and every step tests page 1.
        int page_cnt = maxPageCount/max_cnt;  //Therefore, page_cnt is maxPageCount/20


        int operation = 0;
        double testResult;
        string testName, dbgMsg;
        int numFailures;


        // 41 steps: one for page addressing plus one per page step for waveform memory and one per
        // page step for marker memory.
        SetProgressBarTotalSteps(1 +  max_cnt + max_cnt);


        // Test 0: page addressing non-destructive
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Page Addressing";

            if (pageAddressingTest(true, out numFailures))
              testResult = 1;
            else
              testResult = 0;

            dbgMsg = String.Format("Page Addressing --- {0} failures", numFailures);
            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.HighestQuiet, dbgMsg);

            if (!compareDatumToLimits(operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        } 
        IncrementProgress();



        // Waveform memory Test START and STOP pages parameters
        operation = 1;
        bool waveformTest;
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Waveform Memory";
            testResult = 0;

            waveformTest = true;
            for (int k = 0; k < max_cnt; k++)
            {
              // Start and end page are equal, so each step tests one page, the first of its block.
              int startpage = 1 + (k*page_cnt);
              int endpage = 1 + (k*page_cnt);

              if (waveformMemoryTest(startpage, endpage, true, out numFailures))
                waveformTest = waveformTest & true;
              else
                waveformTest = waveformTest & false;


              dbgMsg = String.Format("Waveform memory, page {0} --- {1} failures", startpage, numFailures);
              LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.HighestQuiet, dbgMsg);
              IncrementProgress();

              // An abort leaves the page loop at once, and the check after the loop then leaves
              // the retry loop too.
              if(AbortRequested)
                break;
              else if (!waveformTest)
              {
                IncrementProgress();
                LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.HighestQuiet, "Waveform memory test is stopping because of a failure.");
                // The first failing page ends the scan, so later pages are not tested. The logged
                // count belongs to that page only.
                break;
              }
                
            }

            // This break exits the retry do-while and skips limit comparison and pause handling,
            // so an aborted step records no result.
            if(AbortRequested)
              break;
            else
              testResult = (waveformTest)? 1 : 0;
                 
            if (!compareDatumToLimits(operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          // The result is recorded only when no abort was requested.
          if (!AbortRequested) addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        }
        
        // Marker memory Test START and STOP pages parameters
        operation = 2;
        bool markerTest;
        if (!(testRepeat || AbortRequested)) {
          do {    // retry and skip loop.
            testName = "Marker Memory";
            testResult = 0;

            markerTest = true;
            for (int k = 0; k < max_cnt; k++)
            {
              int startpage = 1 + (k*page_cnt);
              int endpage = 1 + (k*page_cnt);

              if (markerMemoryTest(startpage, endpage, true, out numFailures))
                markerTest = markerTest & true;
              else
                markerTest = markerTest & false;

              dbgMsg = String.Format("Marker memory, page {0} --- {1} failures", startpage, numFailures);
              LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.HighestQuiet, dbgMsg);
              IncrementProgress();

              // Same abort and first-failure handling as the waveform scan.
              if(AbortRequested)
                break;
              else if (!markerTest)
              {
                IncrementProgress();
                LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.HighestQuiet, "Marker memory test is stopping because of a failure.");
                break;
              }
            }

            if(AbortRequested)
              break;
            else
              testResult = (markerTest)? 1 : 0;

            if (!compareDatumToLimits(operation, testResult, testName)) {
              iteration = PrimaryOutcome.Fail;
            }
            checkFlagsAndPause (operation, testResult, testName, out retryFlag, out testRepeat, out abortall);
          } while (retryFlag);
          if (!AbortRequested) addTestResult(operation, testResult, testName); // PassFail limit checked at time of collection.
        } 

        if (AbortRequested) iteration = PrimaryOutcome.Cancel;
        MxgCalUtils.checkInstErrors (Dut);       // check that no error occurs before check
        MxgCalUtils.writeLogfileFooter (this, iteration);// this implements both WriteTestStageFooter and SetTestStageOutcome    
      } while (testRepeat);
      return iteration;
    }// end UserRun

    #region self-test commands

    // Performs a page addressing test
    // INPUTS
    //    nonDestruct - true for "ON", false for "OFF", sets mode for non-destructive testing
    // OUTPUTS
    //    <return>    - test passed? true if yes
    //    numFailures - if task fails
    private bool pageAddressingTest(bool nonDestruct, out int numFailures) 
    {
      string modeString, queryString;
      bool testPassed = true;

      if (nonDestruct)
        modeString = "ON";
      else
        modeString = "OFF";


      queryString = string.Format(":DIAG:BBG:TEST:SDR:PAGE {0}", modeString);

      // Sets the non-destructive mode first, then queries the failure count.
      Dut.WriteDevice(queryString);
      Dut.WriteDevice(":DIAG:BBG:TEST:SDR:PAGE?");
      numFailures = Convert.ToInt32(Dut.ReadDevice());

      if (numFailures != 0)
        testPassed = false;


      // Any instrument error reported after the query fails the step, even when the failure count
      // is zero.
      if (MxgCalUtils.checkInstErrors (Dut))
        testPassed = false;


      return testPassed;
    }

    // Performs memory tests
    // INPUTS
    //    startPage   - a page number
    //    stopPage    - a page number
    //    nonDestruct - true for "ON", false for "OFF", sets mode for non-destructive testing
    // OUTPUTS
    //    <return>    - test passed? true if yes
    //    numFailures - if task fails
    private bool waveformMemoryTest(int startPage, int stopPage, bool nonDestruct, out int numFailures) 
    {
      string modeString, queryString;
      bool testPassed = true;

      if (nonDestruct)
        modeString = "ON";
      else
        modeString = "OFF";


      // FIX, ALL, ALL, 1, 1 fill Pattern, Period, STart_Address, Scope_width and Scope_offset, in
      // the order given by the syntax comment below.
      queryString = string.Format(":DIAG:BBG:TEST:SDR WAV,{0},{1},{2},FIX,ALL,ALL,1,1", startPage, stopPage, modeString);

      // [,<start_page>][,<stop_page>][,<ON|OFF>][,<Pattern>][,<Period>][,<STart_Address>][,<Scope_width>][,<Scope_offset>]
      Dut.WriteDevice(queryString);
      Dut.WriteDevice(":DIAG:BBG:TEST:SDR? WAV");
      // The reply is read as the failure count. Convert.ToInt32 throws on a non-numeric reply.
      numFailures = Convert.ToInt32(Dut.ReadDevice());

      if (numFailures != 0)
        testPassed = false;


      // An instrument error fails the step even with a zero failure count.
      if (MxgCalUtils.checkInstErrors (Dut))
        testPassed = false;


      return testPassed;
    }

    // Performs memory tests
    // INPUTS
    //    startPage   - a page number
    //    stopPage    - a page number
    //    nonDestruct - true for "ON", false for "OFF", sets mode for non-destructive testing
    // OUTPUTS
    //    <return>    - test passed? true if yes
    //    numFailures - if task fails
    private bool markerMemoryTest(int startPage, int stopPage, bool nonDestruct, out int numFailures) 
    {
      string modeString, queryString;
      bool testPassed = true;

      if (nonDestruct)
        modeString = "ON";
      else
        modeString = "OFF";


      // Same fields and order as the waveform command, with MARK in place of WAV.
      queryString = string.Format(":DIAG:BBG:TEST:SDR MARK,{0},{1},{2},FIX,ALL,ALL,1,1", startPage, stopPage, modeString);

      // [,<start_page>][,<stop_page>][,<ON|OFF>][,<Pattern>][,<Period>][,<STart_Address>][,<Scope_width>][,<Scope_offset>]
      Dut.WriteDevice(queryString);
      Dut.WriteDevice(":DIAG:BBG:TEST:SDR? MARK");
      numFailures = Convert.ToInt32(Dut.ReadDevice());

      if (numFailures != 0)
        testPassed = false;


      // As for waveform memory, an instrument error alone fails the step.
      if (MxgCalUtils.checkInstErrors (Dut))
        testPassed = false;


      return testPassed;
    }  

    #endregion
    #endregion
    }
  #endregion
  }
