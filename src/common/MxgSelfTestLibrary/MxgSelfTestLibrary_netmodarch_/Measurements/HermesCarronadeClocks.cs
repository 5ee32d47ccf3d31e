using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Result index 0 is the IO clock count and index 1 the user clock count; limits and recorded
    /// results are looked up by that index.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(1511, "RT - BB Clocks Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.CalculateNoRecover)]
    internal class HermesCarronadeClocks : MxgSelfTestBase
    {

        #region Constant Sets

        /// <summary>
        /// These latches are saved before the test and written back after it, because testIoClock
        /// overwrites ARB_HG2_ALIGN_ADJUST and FX_RESET_CNTRL.
        /// </summary>
        private static string[] latchList = { "BB: ARB_HG2_ALIGN_ADJUST"
                                            };

        /// <summary>
        /// Sized from latchList so the two arrays stay index-aligned. Being static, every instance
        /// shares one set of saved values.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        private static string[] hermesLatchList = { "FX1: FX_RESET_CNTRL",
                                                    "FX1: FX_MARK_DIAG"
                                                  };

        private static uint[] hermesLatchValues = new uint[hermesLatchList.Length];

        #endregion // Constant Sets

        /// <summary>
        /// Divisor for both averages, so it must stay above zero.
        /// </summary>
        private static int NUMBER_OF_AVERAGES = 25;

        private string mFxFpgaFilename = "v4_fx_stream_even_mta.bit";

        public HermesCarronadeClocks(IContainer container)
            : base(container)
        {
        }

        /******************************************************************************
         *  Parameterless constructor 
         *****************************************************************************/
        public HermesCarronadeClocks()
        { }

        /*********************************************************************************
         *  Method to check the RT to BB Clocks
         ********************************************************************************/
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            // Variable definitions
            bool abortRequest = false;
            bool repeatOperation = false;
            bool rerunAlgorithm = false;
            bool calFileWritten = false;
            int index = this.OperationNumber;
            PrimaryOutcome calculatedOutcome;

            // save latch values so they can be put back after test
            SelfTestUtils.saveLatches(latchList, latchValues);
            SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);

            do  // Algorithm repeat loop
            {

                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // Assume the best...
                calculatedOutcome = PrimaryOutcome.Passed;
                rerunAlgorithm = false;

                // Runs on every pass of the algorithm loop, so a rerun reprograms the FPGA before
                // measuring again.
                calFileWritten |= SelfTestUtils.programHermesFpga(1, mFxFpgaFilename, true);

                int resultIndex = 0;
                // rerunAlgorithm was just cleared, so only an abort skips this check.
                if ((rerunAlgorithm == false) && !AbortRequested)   // Perform action repeatedly if requested by user
                {
                    string resultName;
                    double resultValue;
                    do                      // Test repeat loop
                    {
                        resultName = "IO Clock Check";
                        resultValue = testIoClock();

                        if (!compareDatumToLimits(resultIndex, resultValue, resultName))
                            calculatedOutcome = PrimaryOutcome.Failed;

                        checkFlagsAndPause(resultIndex, resultValue, resultName, out repeatOperation,
                            out rerunAlgorithm, out abortRequest);

                    }
                    while (repeatOperation);        // End test repeat loop

                    // Only the reading from the last pass of the repeat loop is recorded.
                    addTestResult(resultIndex, resultValue, resultName);          // Add the first test result to algorithm result

                }

                resultIndex = 1;
                // Skipped when the first check asked for a rerun or an abort. A rerun restarts
                // from the log header, so both checks are measured again.
                if ((rerunAlgorithm == false) && !AbortRequested)   // Perform action repeatedly if requested by user
                {
                    string resultName;
                    double resultValue;
                    do                      // Test repeat loop
                    {
                        resultName = "User Clock Check";
                        resultValue = testUserClock();

                        if (!compareDatumToLimits(resultIndex, resultValue, resultName))
                            calculatedOutcome = PrimaryOutcome.Failed;

                        checkFlagsAndPause(resultIndex, resultValue, resultName, out repeatOperation,
                            out rerunAlgorithm, out abortRequest);

                    }
                    while (repeatOperation);        // End test repeat loop

                    addTestResult(resultIndex, resultValue, resultName);          // Add the second test result to algorithm result

                }

                // An abort takes precedence over a Failed outcome.
                if (AbortRequested)
                    calculatedOutcome = PrimaryOutcome.Aborted;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, calculatedOutcome);

            } while (rerunAlgorithm);   // End algorithm repeat loop

            // Restored in reverse order of saving, once after all reruns, so latches written by
            // either check are undone.
            SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);
            SelfTestUtils.recallLatches(latchList, latchValues);

            return calculatedOutcome;
        }

        /******************************************************************************
         * Method to perform BB to RF IO clock check
         *****************************************************************************/
        private double testIoClock()
        {
            // start from 0 io clock delay
            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_HG2_ALIGN_ADJUST", 64);
            // The 100 ms settle follows the adjust write and comes before the first count.
            MiscUtils.sleep(100);

            // get average clock count
            double ioClockCountAverage = 0.0;
            for (int i = 0; i < NUMBER_OF_AVERAGES; i++)
            {
                // clear the count
                Dut.WriteHermesLatch("FX1: FX_RESET_CNTRL", 1.0);

                // start count again
                Dut.WriteHermesLatch("FX1: FX_RESET_CNTRL", 3.0);

                // wait measurement time
                MiscUtils.sleep(10);

                // read io clock count
                ioClockCountAverage += (double)Dut.ReadHermesLatch("FX1: FX_IO_CLK_COUNT");
            }
            // Example: 25 readings summing to 25,000,000 average 1,000,000, and dividing by 100
            // returns 10,000.
            double averageIoClockCount = ioClockCountAverage / NUMBER_OF_AVERAGES;

            // scale the average clock count
            double ioClockCountinHz = averageIoClockCount / 100.0;

            // return scaled count
            return ioClockCountinHz;
        }
        
        /******************************************************************************
         * Method to perform BB to RF user clock check
         *****************************************************************************/
        private double testUserClock()
        {
            // clear the user clock counter
            Dut.WriteHermesLatch("FX1: FX_RESET_CNTRL", 1.0);

            // configure the hg2 gasket to run the user clock
            Dut.WriteHermesLatch("FX1: FX_USER_CLK_ENABLE", 1.0);
            // Read once so the final write below can put it back. Example: 0x0023 is written as
            // 0x0033 and then 0x0023. The 0xFFEF mask also drops any bit above bit 15.
            int hg2AlignControlValue = (int)(((ISourceAdjustment)Dut).ReadLatch("BB: ARB_HG2_ALIGN_CONTROL"));  // latch written by IO clock procedure

            // get average clock count
            double userClockCountAverage = 0.0;
            for (int i=0; i<NUMBER_OF_AVERAGES; i++)
            {
                // toggle bit 4 of the align control
                ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", (double)(hg2AlignControlValue | 0x0010));
                ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", (double)(hg2AlignControlValue & 0xFFEF));

                // wait measurement time
                MiscUtils.sleep(10);

                // read user clock count
                userClockCountAverage += (double)((ISourceAdjustment)Dut).ReadLatch("BB: ARB_USER_CLK_COUNTER");
            }
            // Same scaling as the IO clock: an average of 500,000 returns 5,000.
            double averageUserclockCount = userClockCountAverage / NUMBER_OF_AVERAGES;

            // scale the average clock count
            double userClockCountinHz = averageUserclockCount / 100.0;

            // restore hg2 gasket with no user clock
            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", (double)hg2AlignControlValue);

            // return scaled count
            return userClockCountinHz;
        }

    }
}
