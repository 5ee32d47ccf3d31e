/*
 * Checks the trigger and marker lines between the BB and FX1 latches by driving each line low and
 * high from one side and reading it back on the other. UserRun saves every latch the helpers write
 * and loads the bit file through programHermesFpga. It then runs six checks numbered 0 to 5, each
 * scoring 1 when the read level matches the driven level and 0 otherwise, and finally restores the
 * saved latches. The whole set repeats while a check requests a loop.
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
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1510, "RT - BB Marker Trigger Test", OperationTypeEnum.PerformanceTest, OperationRecoverTypeEnum.ResetToDefault)]
    class HermesCarronadeMarkTrig : MxgSelfTestBase
    {
        /// <summary>
        /// This bit file is passed to programHermesFpga at the start of every pass through the
        /// outer loop.
        /// </summary>
        string mFxFpgaFilename = "v4_fx_stream_even.bit";

        // Latch values to save and recall around operation
        static string[] latchList = { "BB: ARB_HG2_ALIGN_CONTROL",
                                      "BB: ARB_HG2_ALIGN_ADJUST" };
        /// <summary>
        /// These buffers are static, so every instance shares them. Together with the Hermes lists,
        /// they cover every latch that testTrigger and testMarker write, so recalling them
        /// afterwards undoes all test settings.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
        // Hermes latches to save and recall
        static string[] hermesLatchList = { "FX1: FX_RESET_CNTRL", "FX1: FX_MARK_DIAG" };
        static uint[] hermesLatchValues = new uint[hermesLatchList.Length];

        public HermesCarronadeMarkTrig(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public HermesCarronadeMarkTrig()
            : base()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initialize utilities after measurement object available
            initSelfTestUtils();

            bool testRepeat, repeat, abort, newBitFile = false;
            int num = OperationNumber;
            string curTest;
            double retVal;
            PrimaryOutcome retOutcome;

            // Save latch values to be recalled afterwards
            SelfTestUtils.saveLatches(latchList, latchValues);
            // Both sets are saved once, before the loop, so a repeated pass cannot capture test
            // settings in place of the originals.
            SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);

            // Run this set until the user doesn't request a loopback
            do
            {
                // Log and error checking
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // Presume pass, calibrate will set to fail if needed
                retOutcome = PrimaryOutcome.Pass;
                testRepeat = false;                      // check needed for measurements

                //
                // Load given bitfile on Hermes before carrying out tests
                //
                if (SelfTestUtils.programHermesFpga(1, mFxFpgaFilename, true))
                    newBitFile = true;


                /******************
                 * Run tests
                 ******************/
                // Trigger 0 low
                num = 0;
                // Each check follows the same pattern. The inner loop re-measures while repeat is
                // set, and the result is recorded once, after the last repeat. Once
                // checkFlagsAndPause sets testRepeat, the remaining checks are skipped and the
                // outer loop restarts the set. num is the condition number passed with each
                // result: 0 and 1 are trigger 0 low and high, 2 and 3 are trigger 1, and 4 and 5
                // are the marker.
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "Trigger 0 Low Check";
                        retVal = testTrigger(0, TriggerState.LOW);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // Trigger 0 high
                num = 1;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "Trigger 0 High Check";
                        retVal = testTrigger(0, TriggerState.HIGH);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // Trigger 1 low
                num = 2;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "Trigger 1 Low Check";
                        retVal = testTrigger(1, TriggerState.LOW);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // Trigger 1 high
                num = 3;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "Trigger 1 High Check";
                        retVal = testTrigger(1, TriggerState.HIGH);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // Marker low
                num = 4;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "Marker Low Check";
                        retVal = testMarker(TriggerState.LOW);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }

                // Marker high
                num = 5;
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        curTest = "Marker High Check";
                        retVal = testMarker(TriggerState.HIGH);
                        if (!compareDatumToLimits(num, retVal, curTest))
                            retOutcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(num, retVal, curTest, out repeat, out testRepeat, out abort);
                    } while (repeat);
                    addTestResult(num, retVal, curTest);
                }


                // Abort replaces any pass or fail reached in this pass.
                if (AbortRequested) retOutcome = PrimaryOutcome.Abort;
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, retOutcome);
            } while (testRepeat);

            // Return hermes back to original state
            SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);

            // Restore latch values from initial value
            SelfTestUtils.recallLatches(latchList, latchValues);

            // Only the last pass's outcome is returned, because retOutcome is reset to Pass at the
            // start of every pass.
            return retOutcome;
        }

        /// <summary>
        /// Keep LOW before HIGH. The helpers compare the read bit with (int)state, so LOW must be 0
        /// and HIGH must be 1.
        /// </summary>
        private enum TriggerState
        {
            LOW,
            HIGH
        }

        /// <summary>
        /// Drives trigger line channel from the BB side, reads the same bit back from FX_TRIG_DIAG,
        /// and returns 1 on a match and 0 otherwise. Example: channel 1 HIGH writes 0x100 &lt;&lt;
        /// 1 = 0x200. A diag reading of 0x2 gives (0x2 &gt;&gt; 1) &amp; 1 = 1, which equals HIGH,
        /// so the result is 1. LOW writes 0.
        /// </summary>
        private double testTrigger(int channel, TriggerState state)
        {
            int setting = 0;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("   C2 to output a {0} on Trigger{1} to Hermes board.", state.ToString(), channel));

            if (state == TriggerState.HIGH)
                setting = 0x100 << channel;
            Dut.WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", setting);
            Dut.WriteLatch("BB: ARB_HG2_ALIGN_ADJUST", 0x40);
            // Waits before reading so the diag latch reflects the new setting.
            MiscUtils.sleep(100);
            uint trig = (uint)Dut.ReadHermesLatch("FX1: FX_TRIG_DIAG");
            trig = (trig >> channel) & 0x1;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("   Trigger{0} status on Hermes board is {1}.", channel, trig == 1 ? "HIGH" : "LOW"));
            if (trig != (int)state)
                return 0;
            return 1;
        }
        /// <summary>
        /// Drives the marker from the FX1 side and reads it back as bit 10 of the BB control latch
        /// (mask 0x400). FX_RESET_CNTRL is written with 1 before every drive. HIGH writes 1 to
        /// FX_MARK_DIAG and LOW writes 0. Example: a control reading of 0x400 gives bit 1, which
        /// matches HIGH.
        /// </summary>
        private double testMarker(TriggerState state)
        {
            int setting = 0;
            Dut.WriteHermesLatch("FX1: FX_RESET_CNTRL", 0x1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("   Hermes to output a {0} on Marker to C2 board.", state.ToString()));
            if (state == TriggerState.HIGH)
                setting = 0x1;
            Dut.WriteHermesLatch("FX1: FX_MARK_DIAG", setting);
            MiscUtils.sleep(100);
            uint trig = (uint)Dut.ReadLatch("BB: ARB_HG2_ALIGN_CONTROL");
            trig = (trig >> 10) & 0x1;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("   Marker status on C2 is {0}.", trig == 1 ? "HIGH" : "LOW"));
            if (trig != (int)state)
                return 0;
            return 1;
        }
     }
}
