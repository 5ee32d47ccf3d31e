#region Using Directives

using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;

using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Utilities.FileIOUtilities.XMLUtilities.ModuleXMLGenerated;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
#endregion

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
  /// <summary>
  /// Checks the microwave ALC unlevel detector. It drives the ALC leveled, low and high, reads the
  /// integrator output and the detector flags, and applies a temperature correction to every
  /// result.
  /// </summary>
  [System.ComponentModel.DesignerCategory("Code")]
  [CalTestAlgorithm(1113, "Mw Alc Unlevel Detector Test")]
  internal class MwAlcUnlevelDet : MxgSelfTestBase
  {
    #region public constructors
    ///<summary>
    ///Constructor for internal use only. There should be no need to create an 
    ///instance of MwAlcUnlevelDet, but this method will remain public for debugging purposes.
    ///</summary>
    public MwAlcUnlevelDet(System.ComponentModel.IContainer container)
      : base(container)
    {
    }

    ///<summary>
    ///Constructor for internal use only. This method should never be called.
    ///It is provided for compatibility with the TMC requirement that all tests
    ///must contain a public no-argument constructor.
    ///</summary>
    public MwAlcUnlevelDet() : base() { }
    #endregion

    //public structure to hold parameters for each test condition
    public struct testParams
    {
      /// <summary>
      /// UserRun selects each measurement by exact string comparison on this name, so renaming an
      /// entry changes which branch runs.
      /// </summary>
      public string testConditionName;
      //temperature correction factor is represented by two variables:
      //tempScaleFactor allows variation in "magnitude" which will scale the correction
      //tempScaleSign allows for a positive or negative scaling of the magnitude  
      public double tempScaleFactor;
      /// <summary>
      /// Only 1 and -1 are used, and the value multiplies the correction directly.
      /// </summary>
      public int tempScaleSign;

      public testParams(string condName, double scaleFactor, int scaleSign)
      {
        this.testConditionName = condName;
        this.tempScaleFactor = scaleFactor;
        this.tempScaleSign = scaleSign;
      }
    };


    #region Utility methods for test
    /// <summary>
    /// Determines pass/fail condition for unleveled loop conditions between high alc and low alc
    /// </summary>
    /// <param name="levelSelect">Indicates if within which range alc levels pass/fail conditions are </param>
    /// <param name="levelCondition">Indicates high/low or both alc unlevel states</param>
    /// <returns></returns>
    private double testUnlevelDet(int levelSelect, int levelCondition)
    {
      // Returns 1 when the detector state matches the expectation: levelSelect 0 expects ret 0 and
      // levelSelect 1 expects ret 1. Any other levelSelect, or an unknown levelCondition with
      // levelSelect 1, returns 0.
      int ret= 0;
      int itmp = 0;

      itmp = (int)((ISourceAdjustment)Dut).ReadLatch("MW: INT_CONDITION");

      // Loop determines which condition to check returns true if unlevel condition was met based upon alc levels
      // 0 = Pass condition: both low or high should not be detected
      // 1 = Pass condition: alc high should not and alc low will be detected
      if (levelCondition == 1) //Checking Low
      {
        // Masking and shifting leaves 0 or 1. For example, itmp 0x20 gives 1 and itmp 0x10 gives
        // 0.
        ret = (itmp & 32) >> 5;
        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, "  ALC_UNLEVEL - Low = " + ret);
      }
      else if (levelCondition == 2) //Checking High 
      {
        ret = (itmp & 16) >> 4;
        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, "  ALC_UNLEVEL - High = " + ret);
      }
      else if (levelCondition == 0) //Default case, just check for errors
      {
        // 48 is 32 + 16, so ret is 1 if either flag bit is set.
        if ((itmp & 48) == 0) ret = 0; else ret = 1;
        string line = "ALC_UNLEVEL - High = " + ((itmp & 32) >> 5);
        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);
        line = "ALC_UNLEVEL - Low = " + ((itmp & 16) >> 4);
        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);
      }

      if (((levelSelect == 0) && (ret == 0)) || ((levelSelect == 1) && (ret == 1)))
        return 1;
      else
        return 0;
    }
    #endregion

    
    #region algorithm Run method

    /// <summary>
    /// Runs the ALC unlevel detector test.
    /// </summary>
    /// <param name="passParameters">PassParameters would be meaningful are meaningful when called by another user tests. See ATE Integration documents for more detail.
    /// Standard names for 0-base parameters:
    /// 0: BaseSectionalInformation or ApplicationLevelInformation
    /// 1: SectionTypeId for the section this test is occupying.
    /// 2: TestNumberInSection for where this test is in the section.
    /// 3: VerbosityLevel to tell an algorithm how much logging to perform.
    /// 4: Operation type as specified in TmFramework.ComponentModel.OperationType
    /// 5: Operation On Failure as specified in TmFramework.ComponentModel.OperationRecoverType  
    /// 8: Limit1 depends on individual test. see each test description file for detailed descritpion.
    /// 9: Limit2 depends on individual test. see each test description file for detailed descritpion.
    /// 10: Degree of freedom. typically applies to algorithm that verifies a curve fitting by adding more tests to critiria (TURs)
    /// 13: Step amplitude
    /// </param>
    /// <returns>Passes or fail test</returns>
    public override PrimaryOutcome UserRun(object[] passParameters)
    {
      initSelfTestUtils();
      // Local Variables
      bool retry = false;
      bool saveData = false;
      bool testRepeat = false;
      double datum = 0;
      double datumTempCorrected = 0;
      double loopFrequency = 0;
      double datumTempCorrection = 0;

      // The front panel frequency is saved so it can be restored after the forced 1000 MHz
      // setting.
      double frontPanelFreq = ((ISourceAdjustment)Dut).Frequency_MHz;

      // One slot per condition; the size must match testConditions.
      double[] datumStored = new double[6];

      int opnum = OperationNumber;
      int testCondition = 0;
      int pretune = 0;

      //////////////////////////////////////////////////////////////////////////
      // Save the state of the synth
      SelfTestUtils.saveLatches(latchList, latchValues);
      SetProgressBarTotalSteps(6);

      PrimaryOutcome alcUnlevTestAlgorithmResults;

      //////////////////////////////////////////////////////////////////////////
      // load up the test parameters structure array
      testParams[] testConditions = new testParams[6] 
      {
        new testParams("ALC Leveled Loop Int", 0.0, 1), 
        new testParams("ALC Unlevel Det Leveled", 0.0, 1),
        new testParams("ALC Low", 0.078, -1),
        new testParams("ALC Unlevel Det Low", 0.0, 1),
        new testParams("ALC High", 0.0, 1),
        new testParams("ALC Unlevel Det High", 0.0, 1)
      };

      //////////////////////////////////////////////////////////////////////////
      // Set band select menu in ALC Unlevel test to 1 GHz
      ((ISourceAdjustment)Dut).Frequency_MHz = 1000;
      LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, "Setting front panel frequency to " + ((ISourceAdjustment)Dut).Frequency_MHz + " MHz");

      //////////////////////////////////////////////////////////////////////////
      // Initialize Outputs
      SelfTestUtils.initOutput();

      ////////////////////////////////////////////////////////////////////////////
      // Set peripheral states - modulator gain max
      ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_GAIN_DAC", (double)1100);

      // Force RF off attenuator closed
      ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_RF_OFF_L", 1);  // Force RF off

      // make sure ALC is closed loop
      ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_OPEN_LOOP_H", 0);

      //////////////////////////////////////////////////////////////////////////
      // find temp correction factor
      double boxTemperature = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_TC", 1024, 20, 0.0) * 100;
      // The temperature is read once before the repeat loop, so every pass and retry uses the same
      // correction. The ReadAbus value is scaled by 100 and logged in °C.
      string line = string.Format("Measured box temperature is {0} C.\n", boxTemperature);
      LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);


      ////////////////////////////////////////////////////////////////////////////
      // Master retry loop
      do
      {
        MxgCalUtils.writeLogfileHeader(this);
        MxgCalUtils.checkInstErrors(Dut);
        alcUnlevTestAlgorithmResults = PrimaryOutcome.PASS;
        testRepeat = false;

        // Verification branch
        if (!testRepeat)
        {
          if (!AbortRequested)
          {
            // Order matters here. ALC Low needs the pretune found by ALC Leveled Loop Int, ALC
            // High relies on the loop ALC Low left open, and each detector check reads the state
            // set by the step before it.
            for (int testNum = 0; testNum < testConditions.Length; testNum++)
            {
              //initialize counter variable
              testCondition = testNum;
              //retrieve temperature scaling factor for this test condition
              line = string.Format("Test Condition: {0}", testConditions[testNum].testConditionName);
              LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);
              line = string.Format("  Temperature Scale Value: {0}", testConditions[testNum].tempScaleFactor);
              LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);
              line = string.Format("  Temperature Scale Sign: {0}", testConditions[testNum].tempScaleSign);
              LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);

              // correction = sign × (T − 38.6) × factor / 55, which is zero at 38.6 and for every
              // factor-0 condition. For example, at T = 49.6 with ALC Low: −1 × 11 × 0.078 / 55 ≈
              // −0.0156, added to the reading.
              datumTempCorrection = testConditions[testNum].tempScaleSign * ((boxTemperature - 38.6) * testConditions[testNum].tempScaleFactor/55.0); //correct based on an empirical linear fit
              line = string.Format("  Temperature Correction: {0}",  datumTempCorrection);
              LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);

              do
              {
                /////////////////////////////////////////////////////////////////////
                // 1. Measure ALC unleveled loop is correct
                if (testConditions[testNum].testConditionName.Equals("ALC Leveled Loop Int"))
                {
                  ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_LVL_DAC", 32000);

                  /////////////////////////////////////////////////////////////////
                  // A modulator Power Detector is used for this measurement.  This power detector
                  // is not temperature compensated.  Therefore, the reduction in power gain caused
                  // by increases in the power detector temperature will cause a reduction in detector
                  // output.  The ALC will compensate for this change by raising the synthesizer
                  // power.


                  // check to see if start converging to the one end or the other of the LO attenuator
                  SelfTestUtils.detSettled("MW: LOBx10", 0.7, 30, 100);
                  // pretune is consumed later by ALC Low. If that step ever ran first, pretune
                  // would still be 0 and clamp to 800.
                  SelfTestUtils.zeroLoopInt(out pretune, out loopFrequency);

                  datumStored[testNum] = ((ISourceAdjustment)Dut).ReadAbus("MW: INT_OUT", 1024, 20, 0.0);
                  datum = datumStored[testNum];
                  datumTempCorrected = datum + datumTempCorrection;
                  line = string.Format("  ** DATUM value + temp correction = {0}", datumTempCorrected);
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);
                }

                //////////////////////////////////////////////////////////////////////
                // 2. Current loop at a low level
                //      Low ALC unleveled threshold approximately will peak_out - 4dB
                else if (testConditions[testNum].testConditionName.Equals("ALC Low"))
                {
                  // Backs off 400 from the closed-loop pretune with a floor of 800. For example,
                  // 1500 gives 1100, and 1000 gives 600, which is raised to 800.
                  int lowPretune = pretune - 400;
                  if (lowPretune < 800)
                    lowPretune = 800;

                  ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", lowPretune);
                  ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
                  // The loop is opened after the offset is written, and it stays open for every
                  // later condition since nothing in the loop closes it again.
                  MiscUtils.sleep(200);

                  datumStored[testNum] = ((ISourceAdjustment)Dut).ReadAbus("MW: INT_OUT", 1024, 20, 0.0);
                  datum = datumStored[testNum];
                  datumTempCorrected = datum + datumTempCorrection;
                  line = string.Format("  ** DATUM value + temp correction = {0}", datumTempCorrected);
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);
                }

                ///////////////////////////////////////////////////////////////////////
                // 3. Current loop at high level
                //      Unleveled alc conditions for high detector (about -4)
                else if (testConditions[testNum].testConditionName.Equals("ALC High"))
                {
                  ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095);
                  MiscUtils.sleep(200);

                  datumStored[testNum] = ((ISourceAdjustment)Dut).ReadAbus("MW: INT_OUT", 1024, 20, 0.0);
                  datum = datumStored[testNum];
                  datumTempCorrected = datum + datumTempCorrection;
                  line = string.Format("  ** DATUM value + temp correction = {0}", datumTempCorrected);
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);
                }

                else // all the unleveled det conditions
                {
                  // Dispatch here is by array index, not name; only indices 1, 3 and 5 are
                  // handled. A different index would reuse the previous datum.
                  switch (testCondition)
                  {
                    // 1. Measure if the measured unleveled det shows not in an unleveled state while doing a normal int-n loop,
                    case 1:   // if low, then loop unlevel at 0, fail,
                      // A pass scores 1 only when neither unlevel flag is set while the loop is
                      // leveled.
                      datumStored[testNum] = testUnlevelDet(0, 0);
                      break;

                    //  2. Measure if the measured unleveled det while in a low unleveled loop position.
                    case 3:   // "ALC Unlevel Det Low" "Low" if the loop is not unleveled then fail.
                      datumStored[testNum] = testUnlevelDet(1, 1);
                      break;

                    case 5:   // "ALC Unlevel Det High"    if the loop is not unleveled then fail
                      datumStored[testNum] = testUnlevelDet(1, 2);
                      break;
                  }

                  datum = datumStored[testNum];
                  // Detector entries have factor 0, so the corrected value equals the 0/1 flag
                  // result.
                  datumTempCorrected = datum + datumTempCorrection;
                  line = string.Format("  ** DATUM value + temp correction = {0}", datumTempCorrected);
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, line);
                }

                //////////////////////////////////////////////////////////////////////
                // Compare datum to limits and check flags
                if (!compareDatumToLimits(testNum, datumTempCorrected, testConditions[testNum].testConditionName))
                  alcUnlevTestAlgorithmResults = PrimaryOutcome.FAIL;

                checkFlagsAndPause(testNum, datumTempCorrected, testConditions[testNum].testConditionName,
                  out retry, out testRepeat, out saveData);
              }
              while (retry);

              // add limit checking and writing to output file here
              addTestResult(testNum, datumTempCorrected, testConditions[testNum].testConditionName);

              IncrementProgress();
            } // test loop for each test of current block

          } //  if (!AbortRequested)

        } //  if (!skip)

        // AbortRequested conditions
        if (AbortRequested)
          alcUnlevTestAlgorithmResults = PrimaryOutcome.ABORT;

        MxgCalUtils.checkInstErrors(Dut);
        MxgCalUtils.writeLogfileFooter(this, alcUnlevTestAlgorithmResults);
      }
      while (testRepeat); // Master retry loop

      ((ISourceAdjustment)Dut).Frequency_MHz = frontPanelFreq;                 // restore front panel frequency
      // The frequency is restored before the latches, only once after all repeats.
      LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAIL, "Setting front panel frequency back to " + ((ISourceAdjustment)Dut).Frequency_MHz + " MHz");

      ////////////////////////////////////////////////////////////////////////////
      // Restore previous settings
      SelfTestUtils.recallLatches(latchList, latchValues);
      return alcUnlevTestAlgorithmResults;
    } // override PrimaryOutcome UserRun
    #endregion

    /// <summary>
    /// Lists every latch this test writes; MW: INT_CONDITION is only read, so it is not saved.
    /// </summary>
    private static string[] latchList = new String[] 
    { 
        "RF: ALC_MOD_GAIN_DAC",
        "RF: ALC_MOD_OFFSET_DAC",
        "MW: ALC_LVL_DAC",
        "MW: ALC_OPEN_LOOP_H",
        "MW: ALC_RF_OFF_L"}
                ;

    /// <summary>
    /// Sized from latchList, which must stay declared above because static initializers run in text
    /// order.
    /// </summary>
    private static UInt32[] latchValues = new UInt32[latchList.Length];
  } // public class MwAlcUnlevelDet
}
