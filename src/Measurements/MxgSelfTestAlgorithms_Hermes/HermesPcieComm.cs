/*
 * Runs one PCIe communication check by writing a series of bit patterns to a single register and
 * reporting 1 for pass or 0 for fail against the limits for test 0. UserRun saves the register
 * named in hermesLatchList before testing and recalls it after the last pass, so the patterns that
 * testPcie writes do not stay in the instrument. The header, instrument-error check, measurement
 * and footer repeat as one block while a repeat is requested.
 */
using System.ComponentModel;

using Agilent.CalTest.Common.UI;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Summary description for HermesPcieComm.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1501, "PCIe Test")]
    internal class HermesPcieComm : MxgSelfTestBase
    {
        /// <summary>
        /// Registers saved by UserRun before testing and recalled at its end; hermesLatchValues
        /// holds one saved value per entry and takes its size from this list.
        /// </summary>
        static string[] hermesLatchList = new string[]
		{
            "FX1: U1_TEST_REG",
		};
        /// <summary>
        /// Static, so all instances of this algorithm share the saved values.
        /// </summary>
        static uint[] hermesLatchValues = new uint[hermesLatchList.Length];

        public HermesPcieComm(IContainer container)
            : base(container)
        {
            return;
        }

        public HermesPcieComm()
            : base()
        {
            return;
        }


        /// <summary>
        /// Returns Pass, Fail when the 1/0 result is outside the limits for test 0, or Aborted when
        /// an abort was requested. The saved register is recalled after the final pass, even on
        /// abort.
        /// </summary>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool testRepeat = false;
            bool redo = false;
            bool abortFlag = false;

            int opNum = base.OperationNumber;
            SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);

            string testName;
            double measured;
            int testnum;
            PrimaryOutcome outcome;

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;
                testRepeat = false;

                testnum = 0;
                if (!testRepeat && !base.AbortRequested)
                {
                    do
                    {
                        testName = "PCIe communication";
                        // A true result from testPcie becomes 1 and false becomes 0, so the limits
                        // for test 0 decide which value passes.
                        measured = testPcie() ? 1 : 0;
                        if (!compareDatumToLimits(testnum, measured, testName))
                            outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(testnum, measured, testName, out redo, out testRepeat, out abortFlag);
                    } while (redo); // do while redo
                    // Only the last reading after any redo is recorded.
                    addTestResult(testnum, measured, testName);
                }

                if (base.AbortRequested) outcome = PrimaryOutcome.Aborted;
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (testRepeat);

            SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);

            return outcome;

        }

        /// <summary>
        /// Keeps the register's upper 16 bits as read and replaces the lower 16 bits with each of
        /// ten patterns in turn, checking each at width 32. Returns true only when every check
        /// passes.
        /// </summary>
        private bool testPcie()
        {
            bool pass = true;
            string regName = "FX1: U1_TEST_REG";
            // Masking with 0xffff0000 clears the low half so that OR-ing a pattern sets those bits
            // exactly; e.g. a read of 0x1234ABCD becomes 0x12340000, and with 0x5554 the value
            // tested is 0x12345554.
            uint regValue = (uint)((int)Dut.ReadHermesLatch(regName) & 0xffff0000);

            // The &= operator evaluates every call even after a failure, so all ten patterns are
            // always written. The patterns come in pairs that are bitwise complements in bits 1 to
            // 15, and bit 0 is clear in all of them.
            pass &= SelfTestUtils.testHermesLatch(regName, regValue | 0xFFFE, 32);
            pass &= SelfTestUtils.testHermesLatch(regName, regValue | 0x0000, 32);

            pass &= SelfTestUtils.testHermesLatch(regName, regValue | 0x00FE, 32);
            pass &= SelfTestUtils.testHermesLatch(regName, regValue | 0xFF00, 32);

            pass &= SelfTestUtils.testHermesLatch(regName, regValue | 0x0F0E, 32);
            pass &= SelfTestUtils.testHermesLatch(regName, regValue | 0xF0F0, 32);
            pass &= SelfTestUtils.testHermesLatch(regName, regValue | 0x3332, 32);
            pass &= SelfTestUtils.testHermesLatch(regName, regValue | 0xCCCC, 32);
            pass &= SelfTestUtils.testHermesLatch(regName, regValue | 0x5554, 32);
            pass &= SelfTestUtils.testHermesLatch(regName, regValue | 0xAAAA, 32);

            return pass;
        }

    }
}
