/*
 * Measures three baseband clocks and checks each against its limits. UserRun runs steps 0 to 2 in
 * order, each inside a loop that repeats while checkFlagsAndPause sets doTest, and the whole pass
 * restarts while it sets runAgain. The interface clock is the mean of 100 latch reads divided by
 * 1e6. Each ARB clock is the mean of 100 counter reads, each taken after a reset pulse on the ARB
 * control latch, divided by 100.
 */
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.DataElements;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using System.ComponentModel;
using Agilent.CalTest.Modules.MxgSelfTest;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(704, "Clock Test", OperationTypeEnum.Manual)]
    [DesignerCategory("Code")]
    class CarronadeClocks : MxgSelfTestBase
    {
            public CarronadeClocks(IContainer container)
            : base(container)
        {
        }

            public CarronadeClocks()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool runAgain = false;
            bool doTest = false;
            bool abortFlag = false;
            int opNumber = OperationNumber;
            string dataElementName;
            double measVal;
            int datIndex;
            
            //Perform tests

            PrimaryOutcome passed;
            // A runAgain set by any step skips the steps after it in this pass and restarts the
            // pass with a new log header. The outcome returned is the one from the last pass.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                passed = PrimaryOutcome.Pass;
                // Cleared at the start of each pass, so step 0 always runs unless an abort is
                // pending.
                runAgain = false;

                datIndex = 0;
                if (!runAgain && !AbortRequested)
                {
                    do
                    {
                        dataElementName = "100 MHz Interface Clock";
                        // Mean of 100 reads divided by 1e6, so a mean reading of 100000000 gives a
                        // measVal of 100.
                        measVal = averageLatchReading("BB: FREQ_100MHZ_CLOCK_INPUT", 100) / 1e6;

                        // Compare the Datum to the Limits
                        if (!compareDatumToLimits(datIndex, measVal, dataElementName))
                            passed = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datIndex, measVal, dataElementName, out doTest, out runAgain, out abortFlag);

                    } while (doTest);
                    // Only the value from the last repeat of the loop is recorded. An earlier
                    // repeat can still have set passed to Fail, since nothing resets it within the
                    // pass.
                    addTestResult(datIndex, measVal, dataElementName);
                }

                datIndex = 1;
                if (!runAgain && !AbortRequested)
                {
                    do
                    {
                        dataElementName = "200 MHz ARB Clock";
                        // Each counter read follows its own reset pulse. Dividing the mean count
                        // by 100 maps a mean count of 20000 to 200.
                        measVal = averageArbCounter("BB: ARB_200MHZ_COUNTER", 100) / 100.0;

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
                        dataElementName = "100 MHz ARB Clock";
                        measVal = averageArbCounter("BB: ARB_100MHZ_COUNTER", 100) / 100.0;

                        // Compare the Datum to the Limits
                        if (!compareDatumToLimits(datIndex, measVal, dataElementName))
                            passed = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datIndex, measVal, dataElementName, out doTest, out runAgain, out abortFlag);

                    } while (doTest);
                    addTestResult(datIndex, measVal, dataElementName);
                }

                // An abort overrides any pass or fail result from this pass.
                if (AbortRequested)
                    passed = PrimaryOutcome.Aborted;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, passed);

            } while (runAgain);

            return passed;
        }

        /// <summary>
        /// Calculates the average reading of the latch requested
        /// </summary>
        /// <param name="latchName"></param>
        /// <param name="numSamples"></param>
        /// <returns></returns>
        private double averageLatchReading(string latchName, int numSamples)
        {
            double avgValue = 0;
            for (int sampleCntr = 0; sampleCntr < numSamples; sampleCntr++)
            {
                avgValue += Dut.ReadLatch(latchName);
            }

            // Sums numSamples reads and divides by numSamples. A numSamples of 0 gives 0/0, which
            // is NaN for double.
            return (avgValue / (double)numSamples);
        }

        /// <summary>
        /// Calculates the average ARB counter value. Counter will be reset at the start of each read
        /// </summary>
        /// <param name="counterName"></param>
        /// <param name="numSamples"></param>
        /// <returns></returns>
        private double averageArbCounter(string counterName, int numSamples)
        {
            // The control word is read once. For each sample, bit 4 (0x10) is set and then cleared
            // to reset the counter, a wait lets the counter run, and the count is read and summed.
            // The clear uses the mask 0xFFEF, which also drops any bits above bit 15 of the word.
            double avgValue = 0;

            // Get the existing ARB libe control word
            int arbLatchWord = (int)Dut.ReadLatch("BB: ARB_HG2_ALIGN_CONTROL");

            // Loop until the requested number of "good" samples have been reached
            for (int sampleCntr = 0; sampleCntr < numSamples; sampleCntr++)
            {
                // Write the ARB latch high
                Dut.WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", arbLatchWord | 0x10);
                // Write the ARB latch low
                Dut.WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", arbLatchWord & 0xFFEF);

                // The clocks must count for at least 1 ms
                MiscUtils.sleep(10);
                
                // Read the counter
                avgValue += Dut.ReadLatch(counterName);
            }

            // Replace the existing ARB libe control word
            Dut.WriteLatch("BB: ARB_HG2_ALIGN_CONTROL", arbLatchWord);


            // The original control word is written back before the mean is returned, so neither
            // the bit 4 toggling nor the 0xFFEF masking outlasts this call.
            return (avgValue / (double)numSamples);
        }
    }
}
