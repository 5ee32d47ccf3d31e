using System;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.Common.DataElements;
using Agilent.CalTest.Modules.MxgSelfTest;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// FPGA test for Hermes, it tests whether Hermes can download FPGA bit files and can read or write latches. 
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1502, "RT FPGA Test", OperationTypeEnum.Manual)]
    class HermesFpga : MxgSelfTestBase
    {
        /// <summary>
        /// Latches to save and recall.
        /// </summary>
        private static string[] hermesLatchList = 
			{
				"FX1: FX_RESET_CNTRL",
				"FX1: FX_TRAIN_PAT[31:0]",
				"BB1: SCRATCH_PAD",
			};
        /// <summary>
        /// One slot per name in hermesLatchList, in the same order, so the two arrays must keep the
        /// same length and order. The slots are filled before the test and written back after it.
        /// </summary>
        private static UInt32[] hermesLatchValues = new UInt32[hermesLatchList.Length];

        /// <summary>
        /// HermesFpga class constructor.
        /// </summary>
        /// <param name="container"></param>
        public HermesFpga(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// HermesFpga class constructor.
        /// </summary>
        public HermesFpga()
        {
        }

        /// <summary>
        /// Run's the algorithm.
        /// </summary>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Must run before any SelfTestUtils call, including the latch save below.
            initSelfTestUtils();

            bool runAgain = false;
            bool doTest = false;
            bool abortFlag = false;
            bool abort = false;
            int opNumber = OperationNumber;
            string dataElementName;
            double measVal;
            int datIndex;

            // Save latches
            SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);

            PrimaryOutcome passed;
            // Latches are saved once before this loop and recalled once after it, so a rerun
            // starts with whatever FPGA images the previous pass left loaded.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                passed = PrimaryOutcome.Pass;
                runAgain = false;

                datIndex = 0;
                // Each step is skipped once an earlier step has asked for a rerun or an abort is
                // pending. The outer loop then starts over from index 0.
                if (!runAgain && !AbortRequested)
                {
                    do
                    {
                        dataElementName = "Interface FPGA Configure";
                        // FPGA 1 is programmed here before its latches are exercised at index 1.
                        // 1.0 means no abort arrived during the programming wait; 0.0 means one
                        // did.
                        measVal = (loadFpga(1, out abort)) ? 1.0 : 0.0;

                        // Compare the Datum to the Limits
                        if (!compareDatumToLimits(datIndex, measVal, dataElementName))
                            passed = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datIndex, measVal, dataElementName, out doTest, out runAgain, out abortFlag);

                    } while (doTest);
                    // Recorded once, with the value from the last retry of the inner loop.
                    addTestResult(datIndex, measVal, dataElementName);
                }

                datIndex = 1;
                if (!runAgain && !AbortRequested)
                {
                    do
                    {
                        dataElementName = "Interface FPGA Test";
                        measVal = (testFpga(1)) ? 1.0 : 0.0;

                        // Compare the Datum to the Limits
                        if (!compareDatumToLimits(datIndex, measVal, dataElementName))
                            passed = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datIndex, measVal, dataElementName, out doTest, out runAgain, out abortFlag);

                    } while (doTest);
                    addTestResult(datIndex, measVal, dataElementName);
                }

                datIndex = 2;
                if (!runAgain && !AbortRequested)
                {
                    do
                    {
                        dataElementName = "Apps FPGA Configure";
                        measVal = (loadFpga(2, out abort)) ? 1.0 : 0.0;

                        // Compare the Datum to the Limits
                        if (!compareDatumToLimits(datIndex, measVal, dataElementName))
                            passed = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datIndex, measVal, dataElementName, out doTest, out runAgain, out abortFlag);

                    } while (doTest);
                    addTestResult(datIndex, measVal, dataElementName);
                }

                datIndex = 3;
                if (!runAgain && !AbortRequested)
                {
                    do
                    {
                        dataElementName = "Apps FPGA Test";
                        measVal = (testFpga(2)) ? 1.0 : 0.0;

                        // Compare the Datum to the Limits
                        if (!compareDatumToLimits(datIndex, measVal, dataElementName))
                            passed = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datIndex, measVal, dataElementName, out doTest, out runAgain, out abortFlag);

                    } while (doTest);
                    addTestResult(datIndex, measVal, dataElementName);
                }

                // An abort overrides any Pass or Fail set above.
                if (AbortRequested)
                    passed = PrimaryOutcome.Aborted;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, passed);

            } while (runAgain);


            // Recall latches
            SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);

            // This is the outcome of the last pass only; earlier passes were logged but are not
            // returned.
            return passed;
        }

        /// <summary>
        /// Called to load a FPGA into Hermes.
        /// </summary>
        /// <param name="fpgaNumber"></param>
        /// <returns></returns>
        private bool loadFpga(int fpgaNumber, out bool abort)
        {
            // Any number other than 1 or 2 leaves the file name empty.
            string bitFile = "";
            switch (fpgaNumber)
            {
                case 1: bitFile = "v4_fx_stream_even_mta.bit"; break;
                case 2: bitFile = "Streaming_sx1.bit"; break;
            }

            // Program the FPGA
            SelfTestUtils.programHermesFpga(fpgaNumber, bitFile, true);

            // The return value reflects only whether an abort arrived during this 2 s wait.
            Sleep(2000, out abort);
            if (AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Test encountered an abort while waiting for FPGA to program.\n");    
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Called to test a FPGA on Hermes.
        /// </summary>
        /// <param name="fpgaNumber"></param>
        /// <returns></returns>
        private bool testFpga(int fpgaNumber)
        {
            bool passed = true;
            string testLatch = "";
            // An unknown fpgaNumber leaves numBits at 0, so no pattern is written and the method
            // returns true.
            int numBits = 0;
            UInt32 val = 0;

            switch (fpgaNumber)
            {
                case 1:
                    // For FPGA 1, we test by inputting a test pattern into the input pattern checker
                    // and then read the pattern checker to see if the test pattern went through
                    Dut.WriteHermesLatch("FX1: FX_RESET_CNTRL", 1);
                    testLatch = "FX1: FX_TRAIN_PAT[31:0]";
                    numBits = 32;
                    break;
                case 2:
                    // For FPGA 2 we simply do a writeLatch, readLatch to test the interface
                    testLatch = "BB1: SCRATCH_PAD";
                    numBits = 32;
                    break;
            }

            // Figure out the max value of our test pattern
            for (int i = 0; i < numBits; i++)
            {
                // This builds an all-ones value of numBits bits; 32 bits gives 0xFFFFFFFF.
                val = (val << 1) + 1;
            }


            // Start with a 32-bit pattern and alternately truncate it and pad it out to make a "chirping" pattern that covers
            // all bit patterns to test -- 32 bits (one iteration), then 16, 8, 4, 2, and 1 bits
            for (int patternSize = numBits; patternSize >= 1; patternSize = patternSize / 2)
            {
                // Worked values for 32 bits: size 32 gives 0xFFFFFFFF, 16 gives 0x0000FFFF, 8
                // gives 0x00FF00FF, 4 gives 0x0F0F0F0F, 2 gives 0x33333333 and 1 gives 0x55555555.
                // Each pattern is also written inverted.
                UInt32 pattern = 0;
                // For sizes 32 and 16 the mask wraps to all ones and the repeat count is zero or
                // below, so the truncated pattern is used as is.
                UInt32 mask = 0;

                // Truncate our pattern to our current pattern size
                for (int i = 0; i < patternSize; i++)
                    pattern = (pattern << 1) + 1;

                // Build a mask of the bits we look at
                for (int i = 0; i < 2 * patternSize; i++)
                    mask = (mask << 1) + 1;

                // Our pattern is "chirping"
                for (int i = 32 / (2 * patternSize) - 1; i > 0; i--)
                    pattern = (pattern << (patternSize * 2)) + (pattern & mask);

                // Mask off patterns for all but the bits under test
                pattern &= val;

                // Test the pattern
                passed &= SelfTestUtils.testHermesLatch(testLatch, pattern, numBits);

                // Test the inverse pattern
                pattern = ~pattern & val;
                // Because of &=, every remaining pattern is still written after a failure, so all
                // twelve checks always run.
                passed &= SelfTestUtils.testHermesLatch(testLatch, pattern, numBits);
            }

            // False if any of the twelve checks failed.
            return passed;
        }
    }
}
