/*
 * Checks the FBI lines by writing random 16-bit patterns through the "BB: FBI_CONTROL" latch and
 * reading them back from "FX1: FX_FBI_DIAG". UserRun saves both latch lists and programs the FX1
 * FPGA on every pass. It then runs one measurement whose value is 1 when every pattern matched and
 * 0 otherwise, and restores the latches in the reverse of the save order. testC2HgFbi runs the
 * pattern loop, and testFbi checks one pattern with repeated reads.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute( 1512, "RT - BB FBI Test",
                               OperationTypeEnum.CommonPerUut,
                               OperationRecoverTypeEnum.AlwaysRestartProcess)]
    [DesignerCategory("Code")]
    class HermesCarronadeFbi : MxgSelfTestBase
    {
        private string mFxFpgaFilename = "v4_fx_stream_even.bit";

        public HermesCarronadeFbi(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public HermesCarronadeFbi()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool doRetest = false;
            bool okToRetest = false;
            bool abortFlag = false;
            bool hermesFpgaProgrammed = false;
            int measurementIndex = OperationNumber;
            // The latches are saved once before the retest loop and recalled once after it, so
            // every pass and retest runs between the same save and recall.
            SelfTestUtils.saveLatches(latchList, latchValues);
            SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);

            string limit;
            double value;
            PrimaryOutcome outcome;
            int measurementSelector;
            do
            {
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileHeader(this);
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;
                doRetest = false;

                // Program FX1 FPGA
                hermesFpgaProgrammed |= SelfTestUtils.programHermesFpga(1, mFxFpgaFilename, true);

                ///////////////////////////////////////////////////////////////////////////////
                //  FBI Test
                ///////////////////////////////////////////////////////////////////////////////
                measurementSelector = 0;
                if (!doRetest & !AbortRequested)
                {
                    do
                    {
                        limit = "FBI Test";
                        // The value is only ever 1 or 0, so the "FBI Test" limit judges that flag
                        // alone.
                        value = testC2HgFbi();

                        if (!compareDatumToLimits(measurementSelector, value, limit))
                            outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(measurementSelector, value, limit, out okToRetest, out doRetest, out abortFlag);
                    } while (okToRetest);
                    addTestResult(measurementSelector, value, limit);
                }

                if (AbortRequested)
                    outcome = PrimaryOutcome.Abort;
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(Dut);
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (doRetest);
            SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);
            SelfTestUtils.recallLatches(latchList, latchValues);
            return outcome;
        }

        /// <summary>
        /// Sets FX_RESET_CNTRL to 3, then checks NUMBER_OF_TEST_PATTERNS (25) random patterns. The
        /// bool &amp;= always evaluates its right side, so every pattern is tested and logged even
        /// after one fails. Any single mismatch makes the result 0.
        /// </summary>
        private double testC2HgFbi()
        {
            bool testPassed = true;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, "");

            //Turn stream off loop
            Dut.WriteHermesLatch("FX1: FX_RESET_CNTRL", 3);
            Random rnd = new Random();
            for (int i = 0; i < NUMBER_OF_TEST_PATTERNS; i++)
            {
                // Random.Next excludes its upper bound, so patterns run from 0 to 0xFFFE. A new
                // Random with no explicit seed is created on each call.
                testPassed &= testFbi((UInt32)rnd.Next(0, UInt16.MaxValue));
            }
            if (testPassed) return 1;
            else return 0;
        }
        /// <summary>
        /// Writes the pattern once, then reads FX_FBI_DIAG up to 100 times until its upper 16 bits
        /// equal the pattern. For example, pattern 0x1234 is written as 0x41234, and a readback of
        /// 0x12340000 shifts down to 0x1234 and passes on the first read. Mismatches on reads 1 to
        /// 99 are logged with a repeat count, and the 100th mismatch is logged and returns false.
        /// </summary>
        private bool testFbi(UInt32 pattern)
        {
            int loop = 0;
            bool pass = false;
            // Keeps only the low 16 bits, so the compare with the 16-bit readback works and the OR
            // with 0x40000 below cannot overlap the pattern.
            pattern &= 0xFFFF;
            UInt32 fbiData = 0;

            UInt32 testData = pattern | 0x40000;   // Turn FBI clock on.
            string s;

            DutAs<ISourceAdjustment>().WriteLatch("BB: FBI_CONTROL", testData);
            s = string.Format("   Wrote {0:X4} to FBI lines ", pattern);
            MiscUtils.sleep(1);
            while (loop < 100)
            {
                loop++;
                // Only the first log line carries the written-pattern prefix. Later lines start
                // with spaces so the readbacks line up beneath it.
                if (loop > 1)
                    s = "                            ";
                fbiData = (UInt32)Dut.ReadHermesLatch("FX1: FX_FBI_DIAG") >> 16;

                s += string.Format("--- BB Readback is {0:X4}", fbiData);
                if (pattern != fbiData)
                {
                    s += "   FAIL";
                    if (loop < 100)
                    {
                        s += ", repeat (" + loop + ")";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);
                    }
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);
                        pass = false;
                        break;
                    }
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.minimum, s);
                    pass = true;
                    break;
                }
            }
            return pass;
        }

        /// <summary>
        /// Static initializers run in text order, so each list must stay above the value array
        /// sized from it. All four arrays are static and shared by every instance.
        /// </summary>
        private static string[] latchList = new string[] {
            "BB: FBI_CONTROL"
        };
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        private static string[] hermesLatchList = new string[] {
            "FX1: FX_RESET_CNTRL"
        };
        private static UInt32[] hermesLatchValues = new UInt32[hermesLatchList.Length];
        private static int NUMBER_OF_TEST_PATTERNS = 25;
    }
}
