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
  /// SPI bus self-test. It writes eight 8-bit patterns to each of two baseband latches and records
  /// 1 if every check passes and 0 otherwise.
  /// </summary>
  [System.ComponentModel.DesignerCategory("Code")]
  [CalTestAlgorithm(703, "SPI Bus Test")]
  internal class CarronadeSpiBus : MxgSelfTestBase
  {
    #region public constructors
    ///<summary>
    ///Constructor for internal use only. There should be no need to create an 
    ///instance of CarronadeSpiBus, but this method will remain public for debugging purposes.
    ///</summary>
    public CarronadeSpiBus(System.ComponentModel.IContainer container)
      : base(container)
    {
    }

    ///<summary>
    ///Constructor for internal use only. This method should never be called.
    ///It is provided for compatibility with the TMC requirement that all tests
    ///must contain a public no-argument constructor.
    ///</summary>
    public CarronadeSpiBus() : base() { }
    #endregion


    /// <summary>
    /// Runs the SPI bus test.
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
      PrimaryOutcome spiBusTestAlgorithmResults;


      // Latches are saved once before any repeat and recalled once after the last one, so repeats
      // do not overwrite the saved values.
      SelfTestUtils.saveLatches(latchList, latchValues);

      do
      {
        MxgCalUtils.writeLogfileHeader(this);
        MxgCalUtils.checkInstErrors(Dut);
        spiBusTestAlgorithmResults = PrimaryOutcome.PASS;
        testRepeat = false;

        int spiBusList = 0;
        if (!testRepeat)
        {
          if (!AbortRequested)
          {
            do
            {
              testName = "SPI Bus";
              // The bus result is reduced to 1 or 0, and the limits for result index 0 decide
              // whether that value passes.
              datum = spiBusCheck() ? 1 : 0;

              // FAIL is never reset inside a pass, so a retry that later succeeds still leaves the
              // outcome FAIL.
              if (!compareDatumToLimits(spiBusList, datum, testName))
                spiBusTestAlgorithmResults = PrimaryOutcome.FAIL;

              // retry reruns only this measurement. testRepeat reruns the whole pass, including
              // the log header and footer.
              checkFlagsAndPause(spiBusList, datum, testName,
                out retry, out testRepeat, out saveData);
            }
            while (retry);

            // add limit checking and writing to output file here
            addTestResult(spiBusList, datum, testName);
          }
        }

        // AbortRequested conditions
        if (AbortRequested)
          spiBusTestAlgorithmResults = PrimaryOutcome.ABORT;

        MxgCalUtils.checkInstErrors(Dut);
        MxgCalUtils.writeLogfileFooter(this, spiBusTestAlgorithmResults);
      }
      while (testRepeat);

      SelfTestUtils.recallLatches(latchList, latchValues);

      return spiBusTestAlgorithmResults;
    }

    #region Utility methods for algorithms

    /// <summary>
    /// Check SPI bus function by doing digital transfer of 0x00, 0xFF, 0x0F, 0xF0, 0x33, 0xCC, 0x55 and 0xAA
    /// </summary>
    /// <returns>Pass or Fail</returns>
    private bool spiBusCheck()
    {
      // ret starts true and each &= clears it for good on any mismatch. Because &= on bool
      // evaluates both sides, all sixteen checks run even after an early failure.
      bool ret = true;
      string latchPath;

      // Each value is paired with its complement. 0x00/0xFF drives every bit both ways, 0x0F/0xF0
      // splits the nibbles, 0x33/0xCC alternates bit pairs and 0x55/0xAA alternates neighbouring
      // bits.
      latchPath = "BB: ABUS_ADC_CONVT_CH";
      ret &= SelfTestUtils.testLatch(latchPath, 0x00u, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0xFFu, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0x0Fu, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0xF0u, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0x33u, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0xCCu, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0x55u, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0xAAu, 8);

      // The same eight patterns are repeated on a second latch. Any latch tested here must also be
      // in latchList so it gets restored.
      latchPath = "BB: IQ_DAC_REG_0F";
      ret &= SelfTestUtils.testLatch(latchPath, 0x00u, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0xFFu, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0x0Fu, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0xF0u, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0x33u, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0xCCu, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0x55u, 8);
      ret &= SelfTestUtils.testLatch(latchPath, 0xAAu, 8);

      return ret;
    }
#endregion
#region Private Member Variables
    private static string[] latchList = new String[] 
    { 
      "BB: ABUS_ADC_CONVT_CH",
      "BB: IQ_DAC_REG_0F"};

    /// <summary>
    /// Static initializers run in text order, so latchList must stay declared above this field or
    /// its Length is read on null.
    /// </summary>
    private static UInt32[] latchValues = new UInt32[latchList.Length];

    #endregion
  } // public class CarronadeSpiBus

}
