/*
 * Runs a pass/fail memory test of the PowerPC SDRAM by driving FX1 FPGA latches on the Hermes
 * board. UserRun saves the latches in hermesLatchList, programs the FX FPGA, and then runs one
 * measurement at index 0. That measurement comes from testPowerPcSdram, which writes and reads
 * back every address/data pair through checkSdram and reduces the results to 1 or 0. UserRun
 * checks that value against limits, repeats the measurement or the whole pass as
 * checkFlagsAndPause directs, and restores the saved latches before returning.
 */
namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    using System;
    using System.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MfgUtils.DataAquisition;
    using Agilent.CalTest.Common;
    using Agilent.CalTest.Modules.MxgCalibration.Measurements;
    using Agilent.CalTest.Modules.MxgCalibration.Utilities;
    using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.TMDeveloper.ComponentModel.Common;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMFramework.MeasurementFramework;
    using Agilent.TMFramework.Common.CommonParams;
    
    /// <summary>
    /// Algorithm for executing the Powerpc SDRAM self adjustment.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(1504, "PowerPC - SDRAM Memory Test")]
    class HermesPowerPcSdram : MxgSelfTestBase
    {
        /// <summary>
        /// Bitstream file loaded into FPGA 1 at the start of every outer pass in UserRun.
        /// </summary>
        string       mFxFpgaFilename = "v4_fx_stream_even_mta.bit";
        
        /// <summary>
        /// Initializes a new instance of the HermesPowerPcSdram class.
        /// </summary>
        /// <param name="container">IContainer associated with this algorithm.</param>
        public HermesPowerPcSdram(IContainer container) : base(container)
        {
        }

        public HermesPowerPcSdram()
        {
        }

        /// <summary>
        /// This method overrides the UserRun method so that it can acquire the data in our 
        /// module properties.
        /// </summary>
        /// <param name="passParameters"> Array of all the input parameters.</param>
        /// <returns>An outcome enumeration value.</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            //
            // Initialize static variables to map FPGA internal states
            //
            initSelfTestUtils();

            //
            // Test execution loops
            //
            bool timeToRetest = false;
            // Set by checkFlagsAndPause: condRepeat repeats the same measurement, timeToRetest
            // reruns the whole pass from the log header, and hardFail is only received here.
            bool condRepeat = false;
            bool fpgaWorks = false;
            bool hardFail = false;
    
            // Setup Operation counters
            int operationNumber = OperationNumber;


            //
            //***** Save the configuration state for all the FX and RX FPGA Latches
            //
            SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);

            //
            // Loop until pass or abort
            //
            string dispString;
            double result;
            int i;
            PrimaryOutcome outcome;
            do
            {
                //
                // Clear all error conditions
                //
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;
                timeToRetest = false;

                // The call sits left of the || so it runs on every outer pass, even after an
                // earlier pass already set fpgaWorks true.
                fpgaWorks = SelfTestUtils.programHermesFpga(1, this.mFxFpgaFilename, true) || fpgaWorks;

                i = 0;
                // timeToRetest was cleared just above, so only an abort can skip the measurement
                // here.
                if (!timeToRetest && !AbortRequested)
                {
                    do
                    {
                        //
                        // Test PPC SDRAM
                        //
                        dispString = "PowerPC SDRAM";
                        result = testPowerPcSdram();
                        // The result is 1 or 0, so the limits for index 0 decide whether 0 counts
                        // as a failure.
                        if (! compareDatumToLimits(i, result, dispString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(i, result, dispString, out condRepeat, out timeToRetest, out hardFail);

                    } while (condRepeat);

                    // Only the value from the last repeat of the inner loop is recorded.
                    addTestResult(i, result, dispString);
                }

                if (AbortRequested)
                {
                    // An abort overrides any Fail outcome set earlier in this pass.
                    outcome = PrimaryOutcome.Aborted;
                }

                //
                // Display the log file footer
                //
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);

            } while (timeToRetest);

            //
            //***** Restore the configuration state for all the FX FPGA Latches
            //
            SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);

            //
            // Return result
            //
            return outcome;
        }

        /// <summary>
        /// Test the Powerpc SDRAM Memory
        /// </summary>
        /// <returns>1 - Powerpc SDRAM Memory passed
        ///          0 - Powerpc SDRAM Memory FAILED</returns>
        private double testPowerPcSdram()
        {
            // There are 46 24-bit addresses. The first 23 are zero followed by a single set bit
            // for each of bits 0 to 21. The last 23 are all ones followed by a single cleared bit
            // for each of bits 0 to 21.
            uint[] sdram_addrs = new uint[46]
            {     
                 0x000000,  0x000001,  0x000002,  0x000004,  0x000008, 
                 0x000010,  0x000020,  0x000040,  0x000080,  0x000100, 
                 0x000200,  0x000400,  0x000800,  0x001000,  0x002000, 
                 0x004000,  0x008000,  0x010000,  0x020000,  0x040000,
                 0x080000,  0x100000,  0x200000,  0xffffff,  0xfffffe,
                 0xfffffd,  0xfffffb,  0xfffff7,  0xffffef,  0xffffdf,
                 0xffffbf,  0xffff7f,  0xfffeff,  0xfffdff,  0xfffbff,
                 0xfff7ff,  0xffefff,  0xffdfff,  0xffbfff,  0xff7fff,
                 0xfeffff,  0xfdffff,  0xfbffff,  0xf7ffff,  0xefffff,
                 0xdfffff
            };

            // Twelve patterns in complementary pairs: all ones and zeros, then halves, bytes,
            // nibbles, bit pairs and alternating bits.
            uint[] sdram_data = new uint[12]
            {
                 0xFFFFFFFF, 0x00000000, 0x0000FFFF, 0xFFFF0000,
                 0x00FF00FF, 0xFF00FF00, 0x0F0F0F0F, 0xF0F0F0F0,
                 0x33333333, 0xCCCCCCCC, 0x55555555, 0xAAAAAAAA,
            };

            uint sdram_addr;
            bool fpgaWorks = true;

            //
            // Reset the PowerPC SDRAM Controller
            //
            Dut.WriteHermesLatch("FX1: FX_RESET_CNTRL", 0.0);
            // The controller reset latch is written 0 and then 3 once, before any address is
            // tested.
            Dut.WriteHermesLatch("FX1: FX_RESET_CNTRL", 3.0);

            foreach (uint adr in sdram_addrs)
            {
                sdram_addr = adr;
                int sc = 0;
                for (; sc < sdram_data.Length; sc++)
                {
                    // Because of &=, a single mismatch makes the overall result 0, but testing
                    // continues so every failing pair gets logged. For example, a full run
                    // performs 46 × 12 = 552 checks.
                    fpgaWorks &= checkSdram(sdram_addr, sdram_data[sc]);
                    if (AbortRequested)
                    {
                        break;
                    }
                }
                if (AbortRequested)
                {
                    break;
                }
            }

            // After an abort the untested pairs are unknown, so the result is forced to fail.
            if (AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoVerbosity,
                         "User abort encountered during testing.");
                fpgaWorks = false;
            }

            // Returned as a double so it can go straight into compareDatumToLimits and
            // addTestResult.
            return fpgaWorks ? 1: 0;
        }

        private bool checkSdram(uint sdramAddr, uint sdramData)
        {
            bool fpgaWorks = false;
            uint result;
            // The verbosity flag is read once per call and only controls whether a passing
            // readback is logged.
            string currentVerbosity = ConfigurationService.GetFlag("LogVerbosity");
            try
            {
                //
                // Set PowerPC to initial state
                //
                Dut.WriteHermesLatch("FX1: FX_PPC_RESET", 1.0);

                //
                // Write the address and data to the PowerPC SDRAM memory
                // 
                Dut.WriteHermesLatch("FX1: FX_PPC_ADDR", sdramAddr);
                Dut.WriteHermesLatch("FX1: FX_PPC_DATA_W", sdramData);
                // Reset is released only after the address and write data are loaded. This lets
                // the state machine perform the write and readback with those values in place.
                Dut.WriteHermesLatch("FX1: FX_PPC_RESET", 0.0);

                // 
                // Read back the data on the state machine level
                //
                result = (uint)Dut.ReadHermesLatch("FX1: FX_PPC_DATA_R");
                // An exact 32-bit match is required; any differing bit fails the check.
                if (result == sdramData)
                    fpgaWorks = true;

                // Failures are always logged, while passes are logged only at DebugHighVerbosity.
                if (fpgaWorks == false || currentVerbosity == "DebugHighVerbosity")
                {
                    // For example, address 0x400 with data 0x55555555 prints as "address 0x000400
                    // with data 0x55555555".
                    string logStr = String.Format("   Testing address 0x{0:X6} with data 0x{1:X8}:  Readback 0x{2:X8}",
                            sdramAddr, sdramData, result);
                    if (!fpgaWorks)
                        logStr += " - FAILED";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DiagnosticVerbosity, logStr);
                }

                return fpgaWorks;
            }
            catch (System.ArgumentException)
            {
                // An ArgumentException from a latch access is logged and counted as a failed check
                // instead of propagating out of the test.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorVerbosity, "\n   Unable to execute PowerPC SDRAM test.");
                return false;
            }
        }

        /// <summary>
        /// These are the four latches this test writes, saved before and restored after UserRun.
        /// FX_PPC_DATA_R is only read, so it is not listed.
        /// </summary>
        static string[] hermesLatchList =
                {  "FX1: FX_RESET_CNTRL", "FX1: FX_PPC_RESET", "FX1: FX_PPC_ADDR", "FX1: FX_PPC_DATA_W" };
        /// <summary>
        /// This static buffer is sized from the list and holds the saved values between
        /// saveHermesLatches and recallHermesLatches. Because it is static, all instances share it.
        /// </summary>
        static uint[] hermesLatchValues = new uint[hermesLatchList.Length];
    }
}
