/*
 * Reads the 500 MHz and 1 GHz reference detectors over the analog bus and checks each one against
 * its limits, correcting the 500 MHz reading for box temperature. Five RF latches and the
 * reference NF value are saved before the loop. Each pass masks the interrupt enables, initializes
 * the reference, runs both checks and restores the enables. After the last pass the NF value is
 * restored, then the latches.
 */
using System.ComponentModel;

using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.InstrumentModel;
using Agilent.TMFramework.MeasurementModel;
using Agilent.TMFramework.DataModel;
using Agilent.TMFramework.SweepModel;
using Agilent.TMFramework.Measurements;

using Agilent.CalTest.Common;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.DataModel;
using Agilent.CalTest.Common.Drivers;
using Agilent.CalTest.Common.Mef;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

using Agilent.TMDeveloper.ComponentModel.Common;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS;

using Agilent.CalTest.Modules.MxgSelfTest.MeasurementImplementation;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Props;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(208, "Reference Detectors Test", OperationTypeEnum.PerformanceTest, OperationRecoverTypeEnum.ResetToDefault)]
    [DesignerCategory("Code")]
    class MoabReferenceDetectors : MxgSelfTestBase
    {
        // Latch values to save and recall around operation
        static string[] latchList = { "RF: ATTEN",
                                      "RF: REF_DIVIDER",
                                      "RF: REF_CTL",
                                      "RF: REF_PLL_GAIN_BW",
                                      "RF: REF_INT_REF_OSC_TUNE_DAC" };
        /// <summary>
        /// This static buffer is shared by every instance. saveLatches fills it, and recallLatches
        /// writes it back after the loop.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        public MoabReferenceDetectors(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public MoabReferenceDetectors()
            : base()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initialize utilities after measurement object available
            initSelfTestUtils();

            bool testRepeat, repeat, abort;
            int num = OperationNumber;
            string curTest;
            double retVal;
            PrimaryOutcome retOutcome;
            double nf;
            string strMsg;

            // Save latch values to be recalled afterwards
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Capture the existing reference osc nf
            nf = SelfTestUtils.getRefNf();

            // Run this set until the user doesn't request a loopback
            do
            {
                // Log and error checking
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // Presume pass, calibrate will set to fail if needed
                retOutcome = PrimaryOutcome.Pass;
                testRepeat = false;                      // check needed for measurements

                // Disable all unmaskable interrupt overflow conditions
                int intEnable = (int)Dut.ReadLatch("RF: INT_ENABLE");
                // Masking with 0x367 keeps bits 0 to 2, 5, 6, 8 and 9 and clears bits 3, 4, 7 and
                // every bit above 9. The unmasked value is written back at the end of the pass.
                Dut.WriteLatch("RF: INT_ENABLE", intEnable & 0x367);

                SelfTestUtils.initReference();

                // The reading is multiplied by 100 to give the logged temperature in C. It is
                // taken once per pass and reused for the 500 MHz correction.
                double boxTemp = Dut.ReadAbus("RF: ALC_TC", 128, 20.0, 1.0) * 100.0;
                strMsg = "Measured box temperature is " + boxTemp + " C.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, strMsg);
                

                /******************
                 * Run tests
                 ******************/
                // 500 MHz Detector
                num = 0;
                // This uses the same repeat pattern as the other checks: re-measure while repeat
                // is set, record once, and skip the remaining checks when testRepeat restarts the
                // set.
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "500 MHz Detector";
                        // Adds 0.005/55 for each degree above 38.6 C and subtracts it below. At
                        // 38.6 C nothing changes; at 49.6 C the reading rises by 11 × 0.005/55 =
                        // 0.001.
                        retVal = Dut.ReadAbus("RF: 500MHZ_DET", 128, 20.0, 1.0) + (boxTemp - 38.6) * 0.005/55;
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // 1 GHz Detector
                num = 1;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "1 GHz Detector";
                        retVal = Dut.ReadAbus("RF: 1GHZ_DET", 128, 20.0, 1.0);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                if (AbortRequested) retOutcome = PrimaryOutcome.Abort;

                // Restore unmaskable interrupt overflow conditions
                Dut.WriteLatch("RF: INT_ENABLE", intEnable);

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, retOutcome);
            } while (testRepeat);

            // Restore ReferenceOscNF to what it was originally
            SelfTestUtils.setRefNf(nf);
            // Restore latch values from initial value
            SelfTestUtils.recallLatches(latchList, latchValues);

            // Only the last pass's outcome is returned, because retOutcome is reset to Pass at the
            // start of each pass.
            return retOutcome;
        }
    }
}
