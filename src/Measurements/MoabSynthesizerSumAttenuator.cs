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
  /// Puts the synthesizer sum loop open loop with a fixed pretune and multiplier filter. It then
  /// reads the sum-loop detector with the attenuator at 0 dB and at 31.75 dB.
  /// </summary>
  [System.ComponentModel.DesignerCategory("Code")]
  [CalTestAlgorithm(313, "Sum Attenuator Test")]
  internal class MoabSynthesizerSumAttenuator : MxgSelfTestBase
  {
    #region public constructors
    ///<summary>
    ///Constructor for internal use only. There should be no need to create an 
    ///instance of MoabSynthesizerSumAttenuator, but this method will remain public for debugging purposes.
    ///</summary>
    public MoabSynthesizerSumAttenuator(System.ComponentModel.IContainer container)
      : base(container)
    {
    }

    ///<summary>
    ///Constructor for internal use only. This method should never be called.
    ///It is provided for compatibility with the TMC requirement that all tests
    ///must contain a public no-argument constructor.
    ///</summary>
    public MoabSynthesizerSumAttenuator() : base() { }
    #endregion


    /// <summary>
    /// Runs the synthesizer sum attenuator test.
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
      bool testRepeat = false; bool retry = false; bool saveData = false;
      int opnum = OperationNumber;
      string testName;
      double datum;
      int sumAtten;
      PrimaryOutcome sumAttTestAlgorithmResults;

      // The saved list also holds RF: SYNTH_SUM_ATTEN, which this code never writes directly, so
      // it is restored along with the four latches written below.
      SelfTestUtils.saveLatches(latchList, latchValues);

      // Execute for verification and removal
      // Set peripheral states - turn off output buffer amplifier
      // integer-n open loop
      // fractional-n pretune
      // multiplier wide open

      do
      {
        MxgCalUtils.writeLogfileHeader(this);
        MxgCalUtils.checkInstErrors(Dut);
        // The outcome resets on each pass, so a repeat is judged only on its own readings.
        sumAttTestAlgorithmResults = PrimaryOutcome.PASS;
        // The setup below runs on every pass, so each repeat starts from the same forced state.
        // The mask 0x00FFFFCF clears bits 4, 5 and 24 to 31 of INT_ENABLE and keeps the other bits
        // as read.
        testRepeat = false;

        // shut off output amp electronically
        int itmp = (int)((ISourceAdjustment)Dut).ReadLatch("RF: INT_ENABLE");
        ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", itmp & 0x00FFFFCF);

        ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
        ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", 1000);
        ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_MULT_FILTER", 104);
        
        
        // Verification branch
        sumAtten = 0;
        if (!testRepeat)
        {
          if (!AbortRequested)
          {
            do
            {
              testName = "Attenuator at 0 dB";
              datum = 0;

              Dut.WriteDevice("diag:fmwr:test 3184,0,0,''");
              // The 250 ms pause after the firmware command gives the detector time to follow the
              // new attenuation before it is sampled. The 31.75 dB step uses the same delay.
              MiscUtils.sleep(250);
              ((ISourceAdjustment)Dut).ReadAbus("RF: DET_LO_MIXER_SUM_LOOP", 1024, 20, 1.0);
              // At 0 dB the first reading is discarded and only this second one is recorded. The
              // 31.75 dB step takes a single reading.
              datum = ((ISourceAdjustment)Dut).ReadAbus("RF: DET_LO_MIXER_SUM_LOOP", 1024, 20, 1.0);
              
              // A failure at either step leaves the outcome FAIL for the whole pass, and a later
              // retry does not clear it.
              if (!compareDatumToLimits(sumAtten, datum, testName))
                sumAttTestAlgorithmResults = PrimaryOutcome.FAIL;

              checkFlagsAndPause(sumAtten, datum, testName,
                out retry, out testRepeat, out saveData);
            }
            while (retry);

            // add limit checking and writing to output file here
            addTestResult(sumAtten, datum, testName);
          }
        }

        // Result index 1 selects the limits for the 31.75 dB reading, and index 0 holds those for
        // 0 dB.
        sumAtten = 1;
        if (!testRepeat)
        {
          if (!AbortRequested)
          {
            do
            {
              testName = "Attenuator at 31.75 dB";
              datum = 0;

              // check levels on 31.75 min path quad
              Dut.WriteDevice("diag:fmwr:test 3184,0,31.75,''");
              MiscUtils.sleep(250);
              datum = ((ISourceAdjustment)Dut).ReadAbus("RF: DET_LO_MIXER_SUM_LOOP", 1024, 20, 1.0);
              
              if (!compareDatumToLimits(sumAtten, datum, testName))
                sumAttTestAlgorithmResults = PrimaryOutcome.FAIL;

              checkFlagsAndPause(sumAtten, datum, testName,
                out retry, out testRepeat, out saveData);
            }
            while (retry);

            // add limit checking and writing to output file here
            addTestResult(sumAtten, datum, testName);
          }
        }

        // AbortRequested conditions
        if (AbortRequested)
          sumAttTestAlgorithmResults = PrimaryOutcome.ABORT;

        MxgCalUtils.checkInstErrors(Dut);
        MxgCalUtils.writeLogfileFooter(this, sumAttTestAlgorithmResults);

      }
      while (testRepeat);

      SelfTestUtils.recallLatches(latchList, latchValues);

      return sumAttTestAlgorithmResults;
    }

    #region Private Member Variables
    private static string[] latchList = new String[] 
    { 
        "RF: INT_ENABLE",
        "RF: SYNTH_SUM_OPEN_LOOP_L",
        "RF: SYNTH_SUM_PRETUNE_DAC",
        "RF: SYNTH_MULT_FILTER",
        "RF: SYNTH_SUM_ATTEN"}
                ;

    /// <summary>
    /// Sized from latchList, which must stay declared above because static initializers run in text
    /// order.
    /// </summary>
    private static UInt32[] latchValues = new UInt32[latchList.Length];

    #endregion
  } // public class MoabSynthesizerSumAttenuator
}
