using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.Common;
using System.IO;

using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Security;
using Agilent.CalTest.ModuleCommon;

using Agilent.Apa.MfgTools;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Runs four resampler checks in a fixed order, recorded as tests 0 to 3, and puts the saved
    /// Hermes latches back when done. The range checks depend on the clock still being aligned from
    /// test 0.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1506, "RT Resampler Test", OperationTypeEnum.All, OperationRecoverTypeEnum.RetestAndRecal)]
    class HermesResampler : MxgSelfTestBase
    {
        #region "public HermesResampler(IContainer container)"
        /// <summary>
        /// Required for Automatic Operations. Maintains overhead of CalTest when algorithmic language is used
        /// </summary>
        /// <param name="container">IContainer</param>
        public HermesResampler(IContainer container)
            : base(container)
        {
        }
        #endregion

        #region "public HermesResampler()"
        /// <summary>
        /// Required for Automatic Operations and Standard Instantiation. Maintains overhead of CalTest when algorithmic language is used
        /// Also called by Standard Instantiation.
        /// </summary>
        public HermesResampler()
        {
        }
        #endregion

        private string mFxFpgaFilename = "v4_fx_stream_even_mta.bit";
        private string mSxFpgaFilename = "turnon_sx1.bit";

        /// <summary>
        /// These latches are saved before any test writes them and recalled at the end, so every
        /// latch the tests write must be listed here.
        /// </summary>
        private static string[] hermesLatchList = new string[] { "BB1: FELD_LvdsPLL", "BB1: GASKET_CTRL", "BB1: DIAG_FELD_TEST" };
        /// <summary>
        /// Sized from hermesLatchList so each saved value lines up by index with its latch name.
        /// Being static, all instances share it.
        /// </summary>
        private static uint[] hermesLatchValues = new uint[hermesLatchList.Length];
       
        private enum Direction
        {
            INC = 0,
            DEC = 1
        }

        #region "public override PrimaryOutcome UserRun(object[] passParameters)"
        /// <summary>
        /// This performs a single step of an operation for this measurement
        /// </summary>
        /// <param name="passParameters">object. By default, this is null</param>
        /// <returns>Measurement Pass/Fail status</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool retest = false;
            bool abort = false;
            bool condRepeat = false; //individual test fail
            bool programFpga = false; //flag to check if bit file has to be reloaded

            int testNum = OperationNumber;

            // Saved once, outside the retest loop, so the recall restores the state from before
            // the first pass and not from a half-run retest.
            SelfTestUtils.saveHermesLatches(hermesLatchList,hermesLatchValues);

            String paramName;
            double measVal;
            PrimaryOutcome status;
            do
            {
                //Write Logfile header
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                //Assume test will pass
                status = PrimaryOutcome.Pass;

                retest = false;
    
                //Program the FPGA. Do it each time so if the FPGA got reset after communication
                //error than it will be reloaded again during testing.
                programFpga |= SelfTestUtils.programHermesFpga(1, mFxFpgaFilename, true); //load FX bit file
                programFpga |= SelfTestUtils.programHermesFpga(2, mSxFpgaFilename, true); //load SX bit file

                // Test #1: Resampler Align
                testNum = 0;
                // A retest requested by an earlier test skips the remaining tests and falls
                // through to the footer. The outer loop then starts again from test 0.
                if (!retest && !AbortRequested)
                {
                    do
                    {
                        paramName = "Resampler Align";
                        measVal = testResamplerAlign();
                        
                        if (!compareDatumToLimits(testNum, measVal, paramName))
                            status = PrimaryOutcome.Fail;

                        // condRepeat repeats only this measurement, while retest restarts the
                        // whole sequence from the header.
                        checkFlagsAndPause(testNum, measVal, paramName, out condRepeat, out retest, out abort);
                    }
                    while (condRepeat);
                    addTestResult(testNum, measVal, paramName);
                }

                // Test #2: Resampler Inc Range Check
                testNum = 1;
                if (!retest && !AbortRequested)
                {
                    do
                    {
                        paramName = "Align Range Inc Check";
                        // Needs test 0 to have left the clock aligned with phase 0. Otherwise this
                        // returns -999 without stepping.
                        measVal = checkAlignment(Direction.INC);

                        if (!compareDatumToLimits(testNum, measVal, paramName))
                            status = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testNum, measVal, paramName, out condRepeat, out retest, out abort);
                    }
                    while (condRepeat);
                    addTestResult(testNum, measVal, paramName);
                }

                // Test #3: Resampler Dec Range Check
                testNum = 2;
                if (!retest && !AbortRequested)
                {
                    do
                    {
                        paramName = "Align Range Dec Check";
                        measVal = checkAlignment(Direction.DEC);

                        if (!compareDatumToLimits(testNum, measVal, paramName))
                            status = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testNum, measVal, paramName, out condRepeat, out retest, out abort);
                    }
                    while (condRepeat);
                    addTestResult(testNum, measVal, paramName);
                }

                // Test #4: Resampler Data Path Check
                testNum = 3;
                if (!retest && !AbortRequested)
                {
                    do
                    {
                        paramName = "Resampler Data";
                        // Besides the pass datum, this reports through abort whether a wait was
                        // interrupted.
                        measVal = testResamplerData(out abort);

                        if (!compareDatumToLimits(testNum, measVal, paramName))
                            status = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testNum, measVal, paramName, out condRepeat, out retest, out abort);
                    }
                    while (condRepeat);
                    addTestResult(testNum, measVal, paramName);
                }

                // An abort request overrides both Pass and Fail.
                if (AbortRequested) status = PrimaryOutcome.Abort;

                // Check instrument errors
                MxgCalUtils.checkInstErrors(Dut);

                MxgCalUtils.writeLogfileFooter(this, status);
            } while (retest);

            //  Restore hermes back to original state.
            SelfTestUtils.recallHermesLatches(hermesLatchList,hermesLatchValues);

            return status;
        }

        /// <summary>
        /// Function tests resampler align in Opteron
        /// </summary>
        double testResamplerAlign()
        {
            // testResamplerData repeats this same three-write sequence so each test starts from a
            // freshly aligned resampler.
            Dut.WriteHermesLatch("BB1: FELD_LvdsPLL", 0xE0E6);
            Dut.WriteHermesLatch("BB1: GASKET_CTRL", 0x900);
            Dut.WriteHermesLatch("BB1: GASKET_CTRL", 0x100);

            //sit for a bit to sure resampler has aligned.
            Agilent.Apa.MfgTools.MfgUtils.MiscUtils.sleep(100);

            //Check if dll is locked
            uint dllLockStatus = ((uint)Dut.ReadHermesLatch("BB1: STATUS") & 0x18) >> 3;
            // Bits 3 and 4 together give 0 to 3, and any nonzero value counts as unlocked. For
            // example, STATUS 0x10 gives 2. The -999 lies outside the 0/1 results so the limit
            // check fails.
            if (dllLockStatus != 0)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Feldspar is unlocked.  Returning a -999 value.");
                return -999;
            }

            //Check if CLK_ALIGNE and PHASE =0 When expecting PHASE=1 (==advanced by one step from ALIGNED)
            Dut.WriteHermesLatch("BB1: GASKET_CTRL", 0x108);
            Agilent.Apa.MfgTools.MfgUtils.MiscUtils.sleep(10);
            // Bit 8 is CLK_ALIGNED and bit 9 is CLK_PHASE. For example, STATUS 0x100 gives aligned
            // 1 and phase 0.
            uint clkAlignedStatus = ((uint)Dut.ReadHermesLatch("BB1: STATUS") & 0x100) >> 8;
            uint clkPhaseStatus = ((uint)Dut.ReadHermesLatch("BB1: STATUS") & 0x200) >> 9;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   After alignment:\n" +
                "      FELD_CLK_ALIGNED = " + clkAlignedStatus + "\n" +
                "      FELD_CLK_PHASE   = " + clkPhaseStatus);

            // Return resampler back to original state
            Dut.WriteHermesLatch("BB1: GASKET_CTRL", 0x100);

            // Returns 1 only for aligned with phase 0, and 0 otherwise, as the datum checked
            // against limits.
            if ((clkAlignedStatus == 1) && (clkPhaseStatus == 0))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Alignment successful");
                return 1;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Alignment failed");
                return 0;
            }
        }

        /// <summary>
        /// Function tests resampler align range
        /// </summary>
        double checkAlignment(Direction direction)
        {
            //Check not perfomed if Feldspar is not aligned.
            uint clkAlignedStatus = ((uint)Dut.ReadHermesLatch("BB1: STATUS") & 0x100) >> 8;
            // Precondition for stepping: aligned must be 1 and phase 0, which is the state test 0
            // leaves behind.
            uint clkPhaseStatus = ((uint)Dut.ReadHermesLatch("BB1: STATUS") & 0x200) >> 9;

            if ((clkAlignedStatus != 1) || (clkPhaseStatus != 0))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Feldspar clock is not aligned.  Can't check range");
                return -999;
            }

            uint addClockPhase = 0;
            uint ignoreClockPhase = 0;

            // The add and remove codes swap with direction, so the undo loop always steps opposite
            // to the stepping loop.
            if (direction == Direction.INC)
            {
                addClockPhase = 0x101;
                ignoreClockPhase = 0x102;
            }
            else
            {
                addClockPhase = 0x102;
                ignoreClockPhase = 0x101;
            }

            int phaseAdds = 0;
            // Steps one phase at a time until the phase bit reads 1, at most 64 writes. phaseAdds
            // counts the step that flipped it, so a flip on the 5th write returns 5.
            do
            {
                Dut.WriteHermesLatch("BB1: GASKET_CTRL", addClockPhase);
                phaseAdds++;

                clkPhaseStatus = ((uint)Dut.ReadHermesLatch("BB1: STATUS") & 0x200) >> 9;

                if (clkPhaseStatus == 1) break;
            }
            while (phaseAdds < 64);

            // Remove increased phase
            for (int ignores = 0; ignores < phaseAdds; ignores++)
                Dut.WriteHermesLatch("BB1: GASKET_CTRL", ignoreClockPhase);

            // Return resampler back to original state
            Dut.WriteHermesLatch("BB1: GASKET_CTRL", 0x100);

            // Successful results are 1 to 63. A count of 64 is reported as -999.
            if (phaseAdds < 64)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   It took " + phaseAdds + " " + direction.ToString() + " clock phase adjustments (each 74ps) to unalign the clock.");
                return phaseAdds;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                    "   Attempt to unalign feldspar clock failed by " + direction.ToString() + ".");
                return -999;
            }
        }

        /// <summary>
        /// Function tests resampler data path
        /// </summary>
        double testResamplerData(out bool abort)
        {
            // abort is assigned before any return so the out parameter is always set.
            abort = false;
            uint numberErrors;
            Boolean ok = true;

            Dut.WriteHermesLatch("BB1: FELD_LvdsPLL", 0xE0E6);
            Dut.WriteHermesLatch("BB1: GASKET_CTRL", 0x900);
            Dut.WriteHermesLatch("BB1: GASKET_CTRL", 0x100);

            //sit for a bit to sure resampler has aligned.
            Agilent.Apa.MfgTools.MfgUtils.MiscUtils.sleep(100);

            //Do a ramp test - correct pattern through resampler should generar no errors
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Ramp testing...");
            Dut.WriteHermesLatch("BB1: DIAG_FELD_TEST", 1);
            // Reading right after the restart gives the starting count. Any nonzero value fails
            // the check.
            Dut.WriteHermesLatch("BB1: DIAG_FELD_TEST", 0); //must disable first
            numberErrors = (uint)Dut.ReadHermesLatch("BB1: DIAG_FELD_ERR_CNT");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Number of errors at start of test is " + numberErrors);
            // ok collects all four counter reads, so an error in either pattern, at start or after
            // the wait, fails the test.
            ok &= (numberErrors == 0);
            // The 2000 ms wait lets errors build up in DIAG_FELD_ERR_CNT. If it is interrupted,
            // the method returns 0 and leaves the rest of the check unrun.
            Sleep(2000, out abort);
            if (abort)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Abort encountered while testing.");
                return 0;
            }

            numberErrors = (uint)Dut.ReadHermesLatch("BB1: DIAG_FELD_ERR_CNT");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Number of errors after 2 seconds is " + numberErrors);
            ok &= (numberErrors == 0);

            //Do a random test - correct pattern through resampler should generar no errors
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Random testing...");
            // Same restart sequence as the ramp, using codes 3 then 2 in place of 1 then 0.
            Dut.WriteHermesLatch("BB1: DIAG_FELD_TEST", 3);
            Dut.WriteHermesLatch("BB1: DIAG_FELD_TEST", 2); //must disable first
            numberErrors = (uint)Dut.ReadHermesLatch("BB1: DIAG_FELD_ERR_CNT");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Number of errors at start of test is " + numberErrors);
            ok &= (numberErrors == 0);
            Sleep(2000, out abort);
            if (abort)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Abort encountered while testing.");
                return 0;
            }

            numberErrors = (uint)Dut.ReadHermesLatch("BB1: DIAG_FELD_ERR_CNT");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Number of errors after 2 seconds is " + numberErrors);
            ok &= (numberErrors == 0);

            if (!ok)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   RESAMPLER FAIL!!  Bit errors found while verifying Resampler."); 

            // Returns 1 for pass and 0 for fail, and also 0 on abort.
            return (ok)?1:0;
        }       
        #endregion
    }
}
