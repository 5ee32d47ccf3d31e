using System;
using System.ComponentModel;

using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SSInterfaces;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements {
   /// <summary>
   /// Self test that saves the latches in latchList, runs the microwave ALC power limit through the
   /// nine conditions in testSetup at 1 GHz and 2.5 GHz, and then restores the frequency and the
   /// saved latches.
   /// </summary>
   [CalTestAlgorithm( 1106, "Mw Alc Power Limit Test" )]
   [DesignerCategory( "Code" )]
   class MwAlcPowerLimit : MxgSelfTestBase {

      #region Constructors

      public MwAlcPowerLimit( IContainer container ) : base( container ) { }

      public MwAlcPowerLimit() {
      }

      #endregion

      private static string[] latchList = new string[] { "RF: ALC_MOD_GAIN_DAC", "RF: ALC_MOD_OFFSET_DAC", "MW: ALC_LVL_DAC", "MW: ALC_OPEN_LOOP_H", "MW: ALC_RF_OFF_L",
                                                         "MW: POWER_LIMIT_DAC", "MW: POWER_LIMIT_SEL" };
      /// <summary>
      /// Holds the saved values in latchList order, so it must stay the same length as latchList.
      /// It is static, so every instance shares it.
      /// </summary>
      private static uint[] latchValues = new uint[latchList.Length];

      public override PrimaryOutcome UserRun( object[] passParameters ) {

         initSelfTestUtils();

      //local variables
         bool measureRetry = false;
         bool repeatMeasurement = false;
         bool abortFlag = false;
         bool passFlag = true;

         double tempCorrection, boxTemp;
         double datum = 0;
         double powerLimitDac;
         double powerLimitDacBase = 0;
         // Indexed by position in testSetup. Later conditions subtract entry 0 (the baseline
         // POWER_LIMIT reading) and entry 1 (the detector reading after POWER_LIMIT_SEL goes to
         // 1), so those two conditions must stay first and in this order.
         double[] dataStorage = new double[9];

         int i = 0;
         int opNum = OperationNumber;

      //Saves Latch Values
         SelfTestUtils.saveLatches( latchList, latchValues );
         // One step per entry in testSetup, since IncrementProgress runs once per condition.
         SetProgressBarTotalSteps( 9 );

      //Random variables
         string str;
         PrimaryOutcome overallResults = PrimaryOutcome.Success;

      //test structure
      testParams[] testSetup = new testParams [] {
         new testParams( "Powerlimit High, Out",      0.1515, 1),                     // 1,000 MHz, No detector,dac=40,000, dac=4095
         new testParams( "PowerLimit @DetLvl Out Delta", 0.3506, -1),                 // 1,000 MHz, Det Out delta, WriteLatch MW:POWER_LIMIT_SEL, 1
         new testParams( "PowerLimit @DetLvl, Det Delta", 0.0092, 1),                 // 1,000 MHz, Det Out delta
         new testParams( "PowerLimit @DAC-60, Out Delta", 0.3496, -1),                // 1,000 MHz, det out, Out delta
         new testParams( "PowerLimit @DAC-60, Det Delta", 0.0100, 1),                 // 1,000 MHz, Det Out delta
         new testParams( "PowerLimit Low, Out",       0.0856, -1),                    // 1,000 MHz, det out, Out delta, POWER_LIMIT_DAC=15
         new testParams( "PowerLimit Low, Det Out",   0.0005, 1),                     // 1,000 MHz, det-out, det-Out delta
         new testParams( "PowerLimit Disable, Out",   0.1862, 1),                     // 1,000 MHz, No Detector, dac=15
         new testParams( "PowerLimit HB Disabled Delta", 0.3883, -1),                    //2,500 MHz, no detector, dac = 35,000, dac = 15
      };

      //Make sure Frequency is set to 1000MHz.
         double oldFreq = Dut.Frequency_MHz;
         Dut.Frequency_MHz = 1000;
         LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz" );
         SelfTestUtils.initOutput();

      //Let ALC Settle, ensures retraces and possibles delays have cleared out
         Dut.WriteLatch( "RF: ALC_MOD_GAIN_DAC", 1200 );
         Dut.WriteLatch( "MW: ALC_OPEN_LOOP_H", 1 );
         Dut.WriteLatch( "MW: ALC_RF_OFF_L", 1 );

      //Measures Temperature Inside generator, rough but accurate to +/-3C.
         boxTemp = Dut.ReadAbus( "RF: ALC_TC", 1024, 20, 0 ) * 100;//ReadAbus is the correct command
         str = String.Format( "Measured box temperature is {0} C.\n", boxTemp );
         LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, str );

      //Currently, StepSequences are used to determine if the test passes or fails. Since the end result does not matter, Flags will be passed between
      //the Reporting StepSequence and the testing StepSequence. At the end of the sequence, the status will be determined, set, and logged based on
      //the value of the flag.

         do {

         //Logging the .PDF header with the date, time, test setup, and so on!
            MxgCalUtils.writeLogfileHeader( this );
            MxgCalUtils.checkInstErrors( Dut );
            // The result is reset on every pass, so a retried pass reports only its own outcome.
            overallResults = PrimaryOutcome.Success;

            if( measureRetry ) {
               // A retry starts again from the first condition, and the last condition may have
               // left the source at 2500 MHz, so the 1 GHz setup is repeated.
               Dut.Frequency_MHz = 1000;
               LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz" );
               SelfTestUtils.initOutput();
               Dut.WriteLatch( "RF: ALC_MOD_GAIN_DAC", 1200 );
               Dut.WriteLatch( "MW: ALC_OPEN_LOOP_H", 1 );
               Dut.WriteLatch( "MW: ALC_RF_OFF_L", 1 );
            }

            // Cleared before the conditions run, so only checkFlagsAndPause in this pass can ask
            // for another pass. Even when it does, the remaining conditions still run first.
            measureRetry = false;

      //  If the monitoring for Abort is asked for by the calling program, Ignores this StepSequence
            if( !measureRetry && !AbortRequested ) {
            //Runs once for each iteration of testParams
               for( i = 0; i < testSetup.Length; i++ ) {

               //Logs the test condition and the temperature correction that applies to it
                  str = String.Format( "Test Condition: {0}", testSetup[i].testConditionName );
                  LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, str );
                  str = String.Format( "  Temperature Scale Value: {0}", testSetup[i].tempScaleFactor );
                  LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, str );
                  str = String.Format( "  Temperature Scale Sign: {0}", testSetup[i].tempScaleSign );
                  LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, str );

                  // Zero at 38.6 C and linear in box temperature. For example, at 49.6 C with
                  // factor 0.1515 and sign +1: 11 * 0.1515 / 55 = +0.0303.
                  tempCorrection = testSetup[i].tempScaleSign * ( ( boxTemp - 38.6 ) * testSetup[i].tempScaleFactor / 55 );
                  str = String.Format( "  Temperature Correction: {0}", tempCorrection );
                  LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, str );

                  // Each branch is picked by the exact text of testConditionName. A name that
                  // matches no branch falls into the last branch, which retunes to 2500 MHz. A
                  // repeat reruns the same branch with the same index.
                  do {
                  //Detemines the appropriate value to write to the log file based on which loop iteration we are at.
                     if( testSetup[i].testConditionName.Equals( "Powerlimit High, Out" ) ) {
                        Dut.WriteLatch( "MW: POWER_LIMIT_DAC", 4095 );
                        Dut.WriteLatch( "MW: POWER_LIMIT_SEL", 0 );
                        dataStorage[i] = setDetV( 40000, "MW: LOBx10" );
                        datum = dataStorage[i] + tempCorrection;
                     }
                     else if( testSetup[i].testConditionName.Equals( "PowerLimit @DetLvl Out Delta" ) ) {
                        Dut.WriteLatch( "MW: POWER_LIMIT_SEL", 1 );
                        SelfTestUtils.detSettled( "MW: LOBx10", .3, 30, 200 );
                        MiscUtils.sleep( 4000 );
                        dataStorage[i] = Dut.ReadAbus( "MW: LOBx10", 1024, 10, 0 );
                        // When setPwrLimit rejects the DAC code, its -999 goes straight into
                        // datum.
                        datum = setPwrLimit( dataStorage[i] ) - dataStorage[0] + tempCorrection;
                     }
                     else if( testSetup[i].testConditionName.Equals( "PowerLimit @DetLvl, Det Delta" ) ) {
                        dataStorage[i] = Dut.ReadAbus( "MW: LOBx10", 1024, 10, 0 );
                        datum = dataStorage[i] - dataStorage[1] + tempCorrection;
                     }
                     else if( testSetup[i].testConditionName.Equals( "PowerLimit @DAC-60, Out Delta" ) ) {
                        // The base is read only on the first attempt, so a repeat does not lower
                        // the DAC by another 60. If the base is below 60, the step is undone and
                        // the base itself is written. For example, 2000 becomes 1940, and 40 stays
                        // 40.
                        if( !repeatMeasurement )
                           powerLimitDacBase = Dut.ReadLatch( "MW: POWER_LIMIT_DAC" );
                        powerLimitDac = powerLimitDacBase;
                        powerLimitDac -= 60;
                        if( powerLimitDac < 0 )
                           powerLimitDac += 60;
                        Dut.WriteLatch( "MW: POWER_LIMIT_DAC", powerLimitDac );
                        SelfTestUtils.detSettled( "MW: LOBx10", .3, 30, 200 );
                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, "Power Limit DAC = " + powerLimitDac );
                        dataStorage[i] = Dut.ReadAbus( "MW: POWER_LIMIT", 1024, 10, 0 ) - dataStorage[0];
                        datum = dataStorage[i] + tempCorrection;
                     }
                     else if( testSetup[i].testConditionName.Equals( "PowerLimit @DAC-60, Det Delta" ) ) {
                        dataStorage[i] = Dut.ReadAbus( "MW: LOBx10", 1024, 10, 0 ) - dataStorage[1];
                        datum = dataStorage[i] + tempCorrection;
                     }
                     else if( testSetup[i].testConditionName.Equals( "PowerLimit Low, Out" ) ) {
                        Dut.WriteLatch( "MW: POWER_LIMIT_DAC", 15 );
                        SelfTestUtils.detSettled( "MW: POWER_LIMIT", .3, 30, 200 );
                        dataStorage[i] = Dut.ReadAbus( "MW: POWER_LIMIT", 1024, 10, 0 );
                        datum = dataStorage[i] + tempCorrection;
                     }
                     else if( testSetup[i].testConditionName.Equals( "PowerLimit Low, Det Out" ) ) {
                        dataStorage[i] = Dut.ReadAbus( "MW: LOBx10", 1024, 10, 0 );
                        datum = dataStorage[i] + tempCorrection;
                     }
                     else if( testSetup[i].testConditionName.Equals( "PowerLimit Disable, Out" ) ) {
                        Dut.WriteLatch( "MW: POWER_LIMIT_DAC", 15 );
                        Dut.WriteLatch( "MW: POWER_LIMIT_SEL", 0 );
                        SelfTestUtils.detSettled( "MW: LOBx10", .3, 30, 200 );
                        dataStorage[i] = Dut.ReadAbus( "MW: POWER_LIMIT", 1024, 10, 0 );
                        datum = dataStorage[i] + tempCorrection;
                     }
                     else {
                     //High band condition runs at 2,500 MHz
                        Dut.Frequency_MHz = 2500;
                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz" );
                        SelfTestUtils.initOutput();
                        // The high band uses gain DAC 1700 instead of the 1200 used at 1 GHz.
                        Dut.WriteLatch( "RF: ALC_MOD_GAIN_DAC", 1700 );
                        Dut.WriteLatch( "MW: ALC_OPEN_LOOP_H", 1 );
                        Dut.WriteLatch( "MW: ALC_RF_OFF_L", 1 );
                        Dut.WriteLatch( "MW: POWER_LIMIT_DAC", 15 );
                        Dut.WriteLatch( "MW: POWER_LIMIT_SEL", 0 );
                        dataStorage[i] = setDetV( 35000, "MW: HIBx10" );
                        // dataStorage[i] holds the reading taken with POWER_LIMIT_SEL 0. It is
                        // replaced below by the change after switching to 2.
                        Dut.WriteLatch( "MW: POWER_LIMIT_SEL", 2 );
                        SelfTestUtils.detSettled( "MW: POWER_LIMIT", .3, 30, 200 );
                        dataStorage[i] = Dut.ReadAbus( "MW: POWER_LIMIT", 1024, 10, 0 ) - dataStorage[i];
                        datum = dataStorage[i] + tempCorrection;
                     }

                     str = String.Format( "  ** DATUM value + temp correction = {0}", datum );
                     LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, str );

                     // A failing attempt marks the pass as Fail, even if a repeat of the same
                     // condition passes later.
                     passFlag = compareDatumToLimits( i, datum, testSetup[i].testConditionName );

                     if( !passFlag )
                        overallResults = PrimaryOutcome.Fail;

                     // repeatMeasurement reruns this condition. measureRetry reruns the whole
                     // sequence after the footer is written.
                     checkFlagsAndPause( i, datum, testSetup[i].testConditionName, out repeatMeasurement, out measureRetry, out abortFlag );
                  } while( repeatMeasurement );

               //Writes the results of the test to the pdf log file and enables writing to the testResults datatable
                  addTestResult( i, datum, testSetup[i].testConditionName );

                  IncrementProgress();
               }	// End InnerFor

            }  // End If

         //Logging: Writing Test Pass or Fail to the log file
            if( AbortRequested )
               overallResults = PrimaryOutcome.Skipped;

            MxgCalUtils.checkInstErrors( Dut );
            MxgCalUtils.writeLogfileFooter( this, overallResults );
         } while( measureRetry );

      // Sets Frequency back to original Frequency
         Dut.Frequency_MHz = oldFreq;
         LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet,
                                                 "Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz" );

      //Recall latch settings
         SelfTestUtils.recallLatches( latchList, latchValues );

      //Final Outcome of the test
         return overallResults;
      }

      #region Test Specific Methods

   //setDetV is used to preset the detector to one or two voltages.
      private double setDetV( double lvlDac, string detector ) {
      //local variables
         double vDet = 0;
         string str;

         // Target level for the detector passed in. The iteration moves ALC_LVL_DAC until the
         // detector reaches it.
         double desiredVDet = -1.20;

      //These two writeLatches are used to put the generator into a known state,  these will be the same for all implementations of setDetV
         Dut.WriteLatch( "MW: ALC_LVL_DAC", lvlDac );
         Dut.WriteLatch( "RF: ALC_MOD_OFFSET_DAC", 1900 );

      //This detSettled does the initial allowing of the detector to settle out after presetting the DACs values
         SelfTestUtils.detSettled( detector, .3, 30, 200 );

      //Parameters for calling FineGrainDacTest
         //needs to be called whenever setting a DAC or Dacs
         DacSetting settingToChange = new DacSetting( Dut, "MW: ALC_LVL_DAC", lvlDac, 5000, 55000, 1 );
         // Built while vDet is still 0. The reading taken next supplies the iteration's starting
         // value.
         AbusMeas measurement = new AbusMeas( Dut, detector, vDet, 800, 50, 1024 );

      //hacky way, but makes MinimizeOffsetIteration work
         vDet = measurement.MakeMeas();
         double digIn = 0.0;
         double increment = 0.01;
         int maxIterations = 35;

         MinimizeOffsetIteration iteration = new MinimizeOffsetIteration( "MinimizeOffset Iteration - MW: ALC_LVL_DAC", settingToChange, measurement, lvlDac,
                                                                          vDet, desiredVDet, increment, digIn, maxIterations );
      //voltages are currently extremely low for the unit we are testing currently so there is an optional debugging message
         int best = 0;
         int decoded = 0;

         str = String.Format( "Moving MW: ALC_LVL_DAC such that {0} is at {1} volts.", detector, desiredVDet );
         LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Verbose, str );

      //If the iteration fails, the program will not halt because the REALLY important thing it to start the rest of the tests with the detector in a known state
      //Therefore the program sets the hard coded number in far above the desired range returns an unreasonably low Power Limit.
         if( !IterationRoutines.minimizeOffset( iteration, out best, out decoded ) ) {
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Quiet, "Iteration failed....\n" +
                                                    "Setting MW: ALC_LVL_DAC at 10000 and returning -999 as Power Limit output." );
            // The DAC is left at a fixed 10000 so the later conditions start from a known level.
            // The -999 becomes dataStorage[0] in the first condition and is carried into the
            // deltas that subtract it.
            Dut.WriteLatch( "MW: ALC_LVL_DAC", 10000 );
            return -999;
         }
         // Short wait after the iteration's last DAC write, before the power limit is read.
         MiscUtils.sleep( 100 );

      //the workhorse line
         return Dut.ReadAbus( "MW: POWER_LIMIT", 1024, 10, 0 );
      }

   //Sets the powerlimit at a certain detector level
      private double setPwrLimit( double vDet ) {
         // The DAC code is ((-vDet - 0.025) / votherToVdet) * vPwrLmt / (rdetFE1 + rdetFE2) *
         // dac2Det / vPwrLmt * 4095. Because vPwrLmt cancels, this reduces to ((-vDet - 0.025) /
         // votherToVdet) * 1.435 * 4095. votherToVdet is the negated -10VF reading. For example,
         // vDet -1.2 with a reading of -10 gives 1.175 / 10 * 1.435 * 4095 ≈ 690. Codes outside
         // 100 to 4000 return -999 without writing the latch. With a nonzero numerator, a zero
         // reading gives an infinite code, which the range check also rejects.
         double rdetFE1 = 1000;              //configuration resistors, they tell us what the gain of the inverter is
         double rdetFE2 = 1000;
         double dac2Det = 2870;
         double vPwrLmt = 1000;
         double dacPwrlmt;
         string str;

      //Since it is assumed that this program is running at 1GHz, it uses a the real time measurement of the invertered voltage, -10VF, to calculate the ~Gain.
         double votherToVdet = -Dut.ReadAbus( "MW: -10VF", 1024, 20, 0 ); //all resistors in series between VDET and VOTHER = 2870

      //We are solving for the Power limit DAC instead of measuring our way to the setting like with some other tests in the DAC_CAL procedure.
      //Equation below moves us through the signal chain backwards starting with the desired Detector voltage and ending with the correct power limit DAC setting.
         dacPwrlmt = ((-vDet - .025) / votherToVdet) * ( vPwrLmt / ( rdetFE1 + rdetFE2 ) ) * ( dac2Det / vPwrLmt ) * 4095;

      //safety line, makes sure that the power limit DAC is not UNDERRANGE or OVERRANGE which would crash the device
         if( dacPwrlmt < 100 || dacPwrlmt > 4000 )
            return -999;

      //Writes the power limit DAC and waits for the detector to settle
         Dut.WriteLatch( "MW: POWER_LIMIT_DAC", dacPwrlmt );
         // The detector settles on the new DAC code before the read.
         SelfTestUtils.detSettled( "MW: POWER_LIMIT", .3, 30, 200 );

         str = String.Format( "Power Limit DAC = {0} at a Detector level of {1} volts.", dacPwrlmt, vDet );
         LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Verbose, str );

      //the workhorse line
         return Dut.ReadAbus( "MW: POWER_LIMIT", 1024, 10, 0 );
      }
      #endregion
      #region Structures
    //Structure for use in determining appropriate step sequences. Each initialization of the struct has the following parameters:
    //  testName
    //  Temperature Scaling Factors
    //  Temperature Scaling Sign
      public struct testParams {
         /// <summary>
         /// Must match one branch in UserRun exactly. Otherwise the condition runs the 2500 MHz
         /// branch.
         /// </summary>
         public string testConditionName;
         public double tempScaleFactor;
         /// <summary>
         /// Expected to be +1 or -1. It sets the direction of the temperature correction.
         /// </summary>
         public int tempScaleSign;

         public testParams( string condName, double scaleFactor, int scaleSign ) {
            testConditionName = condName;
            tempScaleFactor = scaleFactor;
            tempScaleSign = scaleSign;
         }
      }
      #endregion
   }
}
