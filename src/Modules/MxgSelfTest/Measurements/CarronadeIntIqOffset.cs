using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.WrapperServices;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Resources;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Operation 801 falls in the 800–899 range that MxgSelfTestModule groups as analog baseband
    /// self tests, and that module hides every operation from 700 to 999 unless the model number
    /// contains N5172 or N5182.
    /// </summary>
    [CalTestAlgorithmAttribute(801, "Internal IQ Offset Test", Agilent.CalTest.ModuleCommon.OperationTypeEnum.SelfVerification, Agilent.CalTest.ModuleCommon.OperationRecoverTypeEnum.NoRecovery)]
    [System.ComponentModel.DesignerCategory("Code")]
    internal class CarronadeIntIqOffset : MxgSelfTestBase
    {
        public CarronadeIntIqOffset(IContainer container) : base(container) { }
        public CarronadeIntIqOffset() : base() { }

        /// <summary>
        /// Every latch this class writes, through initBox or testOffset, is in this list, so saving
        /// and recalling the list puts those latches back as they were; RF_BAND_SEL is also saved
        /// though nothing in this class writes it directly.
        /// </summary>
        private static string[] latchList = { "RF: RF_BAND_SEL", "BB: ARB_ROUTING_CNTL", 
                                                "BB: ARB_I_DATA", "BB: IQ_I_GAIN_DAC", "BB: IQ_I_OFFSET_DAC", "BB: IQ_I_OFFSET_POLARITY", "BB: SPIT_I_OFFSET_DAC",
                                                "BB: ARB_Q_DATA", "BB: IQ_Q_GAIN_DAC", "BB: IQ_Q_OFFSET_DAC", "BB: IQ_Q_OFFSET_POLARITY", "BB: SPIT_Q_OFFSET_DAC",
                                                "BB: IQ_ARB_MOD_DISABLE", "BB: IQ_EXT_IN_MOD_DISABLE", "BB: IQ_EXT_IN_ENABLE" };
        /// <summary>
        /// Holds one slot per entry of latchList, in the same order, so the two arrays must keep
        /// equal lengths; being static, it is shared by every instance of this class.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool restart = false;
            bool testAgain = false;
            bool abortFlag = false;
            int operationNumber = OperationNumber;
            string operationString;
            double readValue;
            int testIndex;

            //initialize variables which will be used for deltas
            double IntIMin = 0.0;
            // The min and max readings are kept across steps so the delta steps 6, 7, 14 and 15
            // can subtract them; the Q steps write into these same four variables, so steps 14 and
            // 15 use the Q readings from steps 8, 9, 12 and 13.
            double IntIBarMin = 0.0;
            double IntIMax = 0.0;
            double IntIBarMax = 0.0;

            // Latches are saved once, before the restart loop, so a restart re-runs initBox over
            // already changed state but the final recall still restores the values from before the
            // first pass.
            SelfTestUtils.saveLatches(latchList, latchValues);

            PrimaryOutcome localOutcome;

            // Each pass of this loop is one full run of the sixteen steps; it repeats only when a
            // step's pause check sets restart.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // Outcome and restart flag are reset at the top of each pass, so a Fail from an
                // abandoned pass does not carry into the next one.
                localOutcome = PrimaryOutcome.Pass;
                restart = false;

                // initBox runs on every pass, so a restarted pass begins from the same baseband
                // setup as the first.
                initBox();

                // test index 0 - 7: dc offsets for internal I and I bar
                #region dc offset I int, 0
                testIndex = 0;
                // Every step checks restart and AbortRequested before running; once either is set,
                // all remaining steps in this pass are skipped and nothing more is recorded for
                // them.
                if (!restart && !AbortRequested)
                {
                    // The measurement repeats while checkFlagsAndPause sets testAgain; only the
                    // last reading is recorded, but a Fail from any earlier repeat stays because
                    // localOutcome is never set back to Pass within a pass.
                    do
                    {
                        operationString = "Int I Offset Min";
                        readValue = testOffset(0, 0, 0);
                        IntIMin = readValue;
                        // The same testIndex goes to the limit check, the pause check and the
                        // result record, so each step's index must match its limit entry and
                        // result slot.
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    // The result is added after the repeat loop, so a step records one result
                    // however many times it was measured.
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset I - int, 1
                testIndex = 1;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int I Bar Offset Min";
                        readValue = testOffset(0, 1, 0);
                        IntIBarMin = readValue;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset I int, 2
                testIndex = 2;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int I Offset Mid";
                        // 32768 is the midpoint between 0 and 65535, the lowest and highest 16-bit
                        // unsigned values; the mid-code steps 2, 3, 10 and 11 feed no delta and
                        // are only checked against limits.
                        readValue = testOffset(0, 0, 32768);
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset I - int, 3
                testIndex = 3;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int I Bar Offset Mid";
                        readValue = testOffset(0, 1, 32768);
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset I int, 4
                testIndex = 4;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int I Offset Max";
                        // 65535 is the highest code; with steps 0 and 4 both read, step 6 can take
                        // their difference.
                        readValue = testOffset(0, 0, 65535);
                        IntIMax = readValue;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset I - int, 5
                testIndex = 5;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int I Bar Offset Max";
                        readValue = testOffset(0, 1, 65535);
                        IntIBarMax = readValue;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset I int, 6
                testIndex = 6;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int I Offset Delta";
                        // No hardware is touched here; the delta is the stored step 4 reading
                        // minus the stored step 0 reading. For example, 1.2 at max and -1.1 at min
                        // give 2.3. A repeat requested here recomputes the same value, since
                        // nothing is re-measured.
                        readValue = IntIMax - IntIMin;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset I - int, 7
                testIndex = 7;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int I Bar Offset Delta";
                        readValue = IntIBarMax - IntIBarMin;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                // test index 8 - 15: dc offsets for internal Q and Q bar
                #region dc offset Q int, 8
                testIndex = 8;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int Q Offset Min";
                        readValue = testOffset(1, 0, 0);
                        IntIMin = readValue;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset Q - int, 9
                testIndex = 9;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int Q Bar Offset Min";
                        readValue = testOffset(1, 1, 0);
                        IntIBarMin = readValue;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset Q int, 10
                testIndex = 10;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int Q Offset Mid";
                        readValue = testOffset(1, 0, 32768);
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset Q - int, 11
                testIndex = 11;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int Q Bar Offset Mid";
                        readValue = testOffset(1, 1, 32768);
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset Q int, 12
                testIndex = 12;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int Q Offset Max";
                        readValue = testOffset(1, 0, 65535);
                        IntIMax = readValue;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset Q - int, 13
                testIndex = 13;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int Q Bar Offset Max";
                        readValue = testOffset(1, 1, 65535);
                        IntIBarMax = readValue;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset Q int, 14
                testIndex = 14;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int Q Offset Delta";
                        readValue = IntIMax - IntIMin;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                #region dc offset Q - int, 15
                testIndex = 15;
                if (!restart && !AbortRequested)
                {
                    do
                    {
                        operationString = "Int Q Bar Offset Delta";
                        // Q bar delta, taken from the readings stored at steps 13 and 9.
                        readValue = IntIBarMax - IntIBarMin;
                        if (!compareDatumToLimits(testIndex, readValue, operationString))
                            localOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testIndex, readValue, operationString, out testAgain, out restart, out abortFlag);
                    } while (testAgain);
                    addTestResult(testIndex, readValue, operationString);
                }
                #endregion

                // An abort replaces Pass or Fail for the whole pass, since the steps after it were
                // skipped.
                if (AbortRequested)
                    localOutcome = PrimaryOutcome.Aborted;

                // Instrument errors are checked both before and after the steps, bracketing this
                // pass in the log.
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, localOutcome);

            } while (restart);

            // The recall runs once, after the last pass, and also after an abort, because an abort
            // ends the loop without a restart.
            SelfTestUtils.recallLatches(latchList, latchValues);
            return localOutcome;
        }

        private void initBox()
        {
            SelfTestUtils.rfBypass(true);

            Dut.WriteLatch("BB: ARB_ROUTING_CNTL", 0xA); //BBG route paar 0 to adc_int
            Dut.WriteLatch("BB: ARB_I_DATA", 0x0); //unity for I/Q
            Dut.WriteLatch("BB: IQ_I_GAIN_DAC", 0x0); //unity for I/Q
            Dut.WriteLatch("BB: IQ_I_OFFSET_DAC", 0x0); //DC offset only for I/Q
            Dut.WriteLatch("BB: IQ_I_OFFSET_POLARITY", 0x0); //get Iq polarity set to 0
            Dut.WriteLatch("BB: ARB_Q_DATA", 0x0); //unity for I/Q
            Dut.WriteLatch("BB: IQ_Q_GAIN_DAC", 0x0); //unity for I/Q
            Dut.WriteLatch("BB: IQ_Q_OFFSET_DAC", 0x0); //DC offset only for I/Q
            Dut.WriteLatch("BB: IQ_Q_OFFSET_POLARITY", 0x0); //get Iq polarity set to 0
            Dut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0x1); //Arb Mod off
            Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0x1); //external off
            Dut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 0x0); //off
        }

        private double testOffset(int iq, int invert, uint dacValue)
        {
            string refSetLatch, refMeasAbus;
            if (iq == 0)
            {
                refSetLatch = "BB: SPIT_I_OFFSET_DAC";
                if (invert == 0)
                    refMeasAbus = "BB: ADC_INT_I";
                else
                    refMeasAbus = "BB: ADC_INT_I_BAR";
            }
            else
            {
                refSetLatch = "BB: SPIT_Q_OFFSET_DAC";
                if (invert == 0)
                    refMeasAbus = "BB: ADC_INT_Q";
                else
                    refMeasAbus = "BB: ADC_INT_Q_BAR";
            }
            string statement = String.Format("Latch {0} to {1}", refSetLatch, dacValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DeveloperDebugging, statement);

            Dut.WriteLatch(refSetLatch, dacValue);

            MiscUtils.sleep(50);
            // The reading is returned unchanged; limit checking and recording are left to the
            // caller in UserRun.
            double readADC = Dut.ReadAbus(refMeasAbus, 20, 20.0, 0.0);
            statement = String.Format("Measured abus {0} is {1}", refMeasAbus, readADC);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DeveloperDebugging, statement);
            return readADC;
        }
    }
}
