using System;
using System.Globalization;

using Agilent.CalTest.Modules.MxgCalibration.MeasurementEquipment;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Enums;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;


namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Reference PLL Unlock Detector Test
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(207, "Reference PLL Unlock Detector Test", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    internal class MoabReferencePllUnlockDet : MxgSelfTestBase
    {
        /// <summary>
        /// Latches saved before the run and restored after it. INT_ENABLE is not listed; each pass
        /// restores it on its own.
        /// </summary>
        private static string[] latchList = new string[] {"RF: ATTEN",
                                                          "RF: REF_DIVIDER",
                                                          "RF: REF_CTL",
                                                          "RF: REF_PLL_GAIN_BW",
                                                          "RF: REF_INT_REF_OSC_TUNE_DAC"};
        /// <summary>
        /// One slot per entry of latchList, in the same order. It is static, so every instance of
        /// this class shares it.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];


        /// <summary>
        /// <para> 
        /// Class constuctor that will create a CalTest object from a passed IContainer
        /// object. This constructor is sometimes used to create a test object for use in a GUI environment.
        /// As a result, any code specific to a GUI execution environment should be placed within this function.
        /// Note: GUI related code can be placed in the OnSetup function. </para>
        /// </summary>
        /// <param name="container">IContainer contains all the Supporting Device Objects</param>
        public MoabReferencePllUnlockDet(System.ComponentModel.IContainer container)
            : base(container)
        {
        }


        /// <summary>
        /// <para> 
        /// Default public constructor required for test adapter creation. This constuctor 
        /// will create a CalTest object without being passed an IContainer. This method can
        /// also be used when creating new objects in a GUI environment. Note: Any GUI 
        /// related initialization should be placed in the onSetup function.</para>
        /// </summary>
        public MoabReferencePllUnlockDet()
        {
        }

        /// <summary>
        /// <para> This function provides the entry point into the Algorithm. This function contains 
        /// the main calibration code that is to be executed. Any code placed within this function 
        /// should use only supplied utility functions. </para>
        /// </summary>
        /// <param name="passParameters">A string array of user parameters</param>
        /// <returns>uncalibrated final outcome</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool adjAgain = false;
            bool tryAgain = false;

            bool abortFlag = false;         // True = continue test with log file error codes


            int currentTest = OperationNumber;  //GUI

            // Saved before initReference and the N.f writes change the reference settings.
            Utilities.SelfTestUtils.saveLatches(latchList, latchValues);  // Save important Latches saved

            SetProgressBarTotalSteps(3);

            string measDesc;                    // Name of Measurement
            double measDoubleVal;               //Double Measurement Value
            int measCount;                      //Number of measurement

            PrimaryOutcome testOutcome;         //Final Outcome

            // N.f is changed by a device command, not a latch, so it is saved here and restored
            // after the last pass.
            double nfOrig = SelfTestUtils.getRefNf();

            do  // CAL MUST BE PERFORMED AT LEAST ONCE AND REPEATED UNTIL PASS FOR ADJUSTMENTS !!!!
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                testOutcome = PrimaryOutcome.Passed;

                adjAgain = false;

                // Masking with 0x367 (binary 11 0110 0111) keeps only bits 0-2, 5, 6, 8 and 9.
                // This clears bit 10 (0x400), the same position read as REF_UNLOCK_L from
                // INT_CONDITION.
                int orig_unlock_latch = (int)Dut.ReadLatch("RF: INT_ENABLE");
                Dut.WriteLatch("RF: INT_ENABLE", (double)(orig_unlock_latch & 0x367));

                // Runs after INT_ENABLE is masked, on every pass.
                SelfTestUtils.initReference();

                //-------------------------- Loop 1 ------------------
                // PLL Unlock Detector Test

                measCount = 0; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested)
                {
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "PLL Unlock Detector Locked";
                        // N.f 40 is expected to lock; 39 (low) and 41 (high) below are expected to
                        // unlock.
                        measDoubleVal = unlockDetectorTest(40, 0);
                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }
                IncrementProgress();
                //-------------------------- Loop 2 ------------------
                // PLL Unlock Detector Test

                measCount = 1; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested)
                {
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "PLL Unlock Detector Low";
                        measDoubleVal = unlockDetectorTest(39, 1);
                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }
                IncrementProgress();
                //-------------------------- Loop 3 ------------------
                // PLL Unlock Detector Test

                measCount = 2; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested)
                {
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "PLL Unlock Detector High";
                        measDoubleVal = unlockDetectorTest(41, 2);
                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }
                IncrementProgress();


                if (AbortRequested) testOutcome = PrimaryOutcome.Terminated;

                // Restored inside the pass, because the next pass re-reads INT_ENABLE. Without
                // this, it would save the masked value as the original.
                Dut.WriteLatch("RF: INT_ENABLE", (double)orig_unlock_latch);

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome);
            } while (adjAgain); // CAL MUST BE PERFORMED AT LEAST ONCE AND REPEATED UNTIL PASS FOR ADJUSTMENTS

            // Restores the N.f read before the first pass, not a value from any repeated pass.
            SelfTestUtils.setRefNf(nfOrig);
            SelfTestUtils.recallLatches(latchList, latchValues);
            return testOutcome;
        }



        /// <summary>
        /// Reference PLL Unlock Detector Test
        /// </summary>
        /// <param name="nf">N.f value to set on the reference</param>
        /// <param name="lockSelect">Expected state: 0 = locked, 1 = low, 2 = high</param>
        /// <returns>1 if the detector and tune voltage match the expected state, otherwise 0</returns>
        private double unlockDetectorTest(double nf, int lockSelect)
        {
            String str;

            // The invariant culture keeps '.' as the decimal separator on any locale. {0,-12:f10}
            // gives 10 decimals, so 40 becomes "40.0000000000", 13 characters, which already
            // exceeds the width of 12, so no padding is added.
            string ncommand = String.Format(CultureInfo.InvariantCulture, ":DIAG:REF:NF {0,-12:f10}", nf);
            Dut.WriteDevice(ncommand);
            // Gives the loop time to settle at the new N.f before the tune voltage and lock bit
            // are read.
            MiscUtils.sleep(1000);


            str = String.Format("Setting N.f to {0,-12:f10}", nf);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VebosityMinimum, str);

            double mtune = Dut.ReadAbus("RF: MUAT_TUNE_VOLT", 0x0080, 20, 1);


            str = String.Format("RF: MUAT_TUNE_VOLT = {0:f}", mtune);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VebosityMinimum, str);

            int unlock_reg = (int)Dut.ReadLatch("RF: INT_CONDITION");
            // Isolates bit 10: a reg of 0x0C00 gives (0x0C00 & 0x0400) >> 10 = 1. The checks below
            // treat 1 as locked and 0 as unlocked.
            int unlock_status = (unlock_reg & 0x0400) >> 10;

            str = String.Format("REF_UNLOCK_L = {0:d}", unlock_status);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VebosityMinimum, str);


            // Locked needs the bit set and tune strictly inside ±11.8. Low and high need the bit
            // clear and tune beyond -11.8 or +11.8. A tune of exactly ±11.8, or any other
            // lockSelect, gives 0.
            if ((lockSelect == 0 && unlock_status==1 && mtune > -11.8 && mtune < 11.8) ||
               (lockSelect == 1 && unlock_status==0 && mtune < -11.8) ||
               (lockSelect == 2 && unlock_status==0 && mtune > 11.8))
            {
                // Returned as a double so the pass/fail result goes through compareDatumToLimits
                // like any measured value.
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}
