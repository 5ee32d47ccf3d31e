/*
 * Checks the LF output by forcing its calibration offset latch to five codes with scaling
 * disabled, reading the LFOUT analog bus after each one. The scale and offset latches are saved
 * before the loop and recalled after it, so the instrument's own settings return once the checks
 * finish. Checks 0 to 4 share the self-test repeat pattern: re-measure while repeat is set, record
 * one result per check, and restart the set when testRepeat is set.
 */
using System;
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

using Agilent.CalTest.Modules.MxgSelfTest.Measurements;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Props;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(505, "LF Out Test", OperationTypeEnum.PerformanceTest, OperationRecoverTypeEnum.ResetToDefault)]
    [DesignerCategory("Code")]
    class MoabLfout : MxgSelfTestBase
    {
        // Latch values to save and recall around operation
        static string[] latchList = { "RF: LFOUT_CAL_SCALE",
                                      "RF: LFOUT_CAL_OFFSET" };
        /// <summary>
        /// This static buffer is shared by every instance. saveLatches fills it, and recallLatches
        /// writes it back after the loop.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        public MoabLfout(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public MoabLfout()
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

            // Save latch values to be recalled afterwards
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Run this set until the user doesn't request a loopback
            do
            {
                // Log and error checking
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // Presume pass, calibrate will set to fail if needed
                retOutcome = PrimaryOutcome.Pass;
                testRepeat = false;                      // check needed for measurements

                // Disable scaling
                Dut.WriteLatch("RF: LFOUT_CAL_SCALE", 0);

                /******************
                 * Run tests
                 ******************/
                // LF out at 0V
                num = 0;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "LF Out at 0";
                        // The offset is rewritten inside the repeat loop so that a repeated
                        // measurement starts from the same code. The pause before ReadAbus lets
                        // the output follow the new code.
                        Dut.WriteLatch("RF: LFOUT_CAL_OFFSET", 0);
                        MiscUtils.sleep(100);
                        retVal = Dut.ReadAbus("RF: LFOUT", 1024, 20.0, 10.0);

                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // LF out at 1/2 Max (Positive Range)
                num = 1;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "LF Out at 1/2 +MAX";
                        // As 16-bit two's-complement codes, 0x4000, 0x7fff, 0xC000 and 0x8000 are
                        // +16384, +32767, -16384 and -32768. These match the half and full
                        // positive and negative labels.
                        Dut.WriteLatch("RF: LFOUT_CAL_OFFSET", 0x4000);
                        MiscUtils.sleep(100);
                        retVal = Dut.ReadAbus("RF: LFOUT", 1024, 20.0, 10.0);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // LF out at Max
                num = 2;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "LF Out at +MAX";
                        Dut.WriteLatch("RF: LFOUT_CAL_OFFSET", 0x7fff);
                        MiscUtils.sleep(100);
                        retVal = Dut.ReadAbus("RF: LFOUT", 1024, 20.0, 10.0);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // LF out at 1/2 Min (Negative Range)
                num = 3;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "LF Out at 1/2 -MAX";
                        Dut.WriteLatch("RF: LFOUT_CAL_OFFSET", 0xC000);
                        MiscUtils.sleep(100);
                        retVal = Dut.ReadAbus("RF: LFOUT", 1024, 20.0, 10.0);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // LF out at Min
                num = 4;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "LF Out at -MAX";
                        Dut.WriteLatch("RF: LFOUT_CAL_OFFSET", 0x8000);
                        MiscUtils.sleep(100);
                        retVal = Dut.ReadAbus("RF: LFOUT", 1024, 20.0, 10.0);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // Abort replaces pass or fail for this pass before the footer logs the outcome.
                if (AbortRequested) retOutcome = PrimaryOutcome.Abort;
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, retOutcome);
            } while (testRepeat);

            // Restore latch values from initial value
            SelfTestUtils.recallLatches(latchList, latchValues);

            // Only the last pass's outcome is returned, because retOutcome is reset to Pass at the
            // start of every pass.
            return retOutcome;
        }
    }
}
