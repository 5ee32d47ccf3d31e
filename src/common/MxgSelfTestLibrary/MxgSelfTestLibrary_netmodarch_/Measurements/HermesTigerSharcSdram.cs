/*
 * Checks the DSP SDRAM by writing words over a test-client connection and reading them back.
 * UserRun saves the gasket-control Hermes latch, runs one measurement inside the shared repeat and
 * rerun loops, compares it to limits and restores the latch afterwards. testTigerSharcSdram resets
 * the external diagnostic state, reprograms the FPGA, boots the DSP application, confirms it
 * answers name and version queries, then sets a gasket bit and walks a table of address offsets.
 * For each offset, checkTigerSharcSdram pokes one pattern word and peeks it back. The measurement
 * is 1.0 if every readback matched, 0.0 on any mismatch or abort, -3.0 if the application does not
 * answer and -101.0 if the walk throws.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities.Rapid;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(1508, "DSP SDRAM Memory Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.CalculateNoRecover)]
    internal class HermesTigerSharcSdram : MxgSelfTestBase
    {
        #region Constant Sets

        /// <summary>
        /// Saved at the start and recalled at the end because testTigerSharcSdram sets bit 0x8000
        /// of this latch; the static value array is sized to match the list and holds the saved
        /// values between those calls.
        /// </summary>
        private static string[] hermesLatchList = { "BB1: GASKET_CTRL" };
        private static uint[] hermesLatchValues = new uint[hermesLatchList.Length];

        #endregion // Constant Sets

        private string mFxFpgaFilename = "v4_fx_stream_even.bit";
        private string mTsBootFile = "OfTestTsApplication_TS1.ldr";

        /// <summary>
        /// Offsets added to the base address: 0, then each single bit from 0x1 to 0x200000 set
        /// alone, then 0xFFFFFF, then each of those same bits cleared alone, so each of these
        /// address lines is seen both high and low (46 entries).
        /// </summary>
        private uint[] mWalk1sand0s = {0x00000000, 0x00000001, 0x00000002, 0x00000004, 0x00000008, 0x00000010,                                    
                                       0x00000020, 0x00000040, 0x00000080, 0x00000100, 0x00000200, 0x00000400,
                                       0x00000800, 0x00001000, 0x00002000, 0x00004000, 0x00008000, 0x00010000,
                                       0x00020000, 0x00040000, 0x00080000, 0x00100000, 0x00200000, 0x00FFFFFF,
                                       0x00FFFFFE, 0x00FFFFFD, 0x00FFFFFB, 0x00FFFFF7, 0x00FFFFEF, 0x00FFFFDF,
                                       0x00FFFFBF, 0x00FFFF7F, 0x00FFFEFF, 0x00FFFDFF, 0x00FFFBFF, 0x00FFF7FF,
                                       0x00FFEFFF, 0x00FFDFFF, 0x00FFBFFF, 0x00FF7FFF, 0x00FEFFFF, 0x00FDFFFF,
                                       0x00FBFFFF, 0x00F7FFFF, 0x00EFFFFF, 0x00DFFFFF 
                                     };
        /// <summary>
        /// Used in turn and wrapped by modulo, so the 13th offset (0x800) gets 0xFFFFFFFF again;
        /// each pattern is followed by its complement.
        /// </summary>
        private uint[] mPatterns = {0xFFFFFFFF, 0x00000000, 0x0000FFFF, 0xFFFF0000,
                                    0x00FF00FF, 0xFF00FF00, 0x0F0F0F0F, 0xF0F0F0F0,
                                    0x33333333, 0xCCCCCCCC, 0x55555555, 0xAAAAAAAA
                                   };

        /*=========================================================================
         *  Standard Constructor
         *=========================================================================*/
        public HermesTigerSharcSdram(IContainer container)
            : base(container)
        {
        }

        /******************************************************************************
         *  Parameterless constructor 
         *****************************************************************************/
        public HermesTigerSharcSdram()
        { }

        /*********************************************************************************
         *  Method to test the RT Tiger Sharc SDRAM
         ********************************************************************************/
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Variable definitions
            bool abortRequest = false;
            bool repeatOperation = false;
            // Set by checkFlagsAndPause; when true, the whole algorithm, header and footer
            // included, runs again.
            bool rerunAlgorithm = false;
            int index = OperationNumber;
            PrimaryOutcome calculatedOutcome;

            initSelfTestUtils();

            // save latch values so they can be put back after test
            SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);

            // Each pass writes its own log header and footer and checks instrument errors before
            // and after the measurement.
            do  // Algorithm repeat loop
            {

                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // Assume the best...
                calculatedOutcome = PrimaryOutcome.Passed;

                // Cleared on every pass so another rerun happens only if checkFlagsAndPause
                // requests it again during this pass.
                rerunAlgorithm = false;

                // One step per offset plus one for the setup: 46 + 1 = 47, matching the
                // IncrementProgress call after setup and the one per offset in the walk.
                SetProgressBarTotalSteps(mWalk1sand0s.Length + 1);

                int resultIndex = 0;
                // A measurement is not started if an abort is already pending; the outcome then
                // becomes Aborted below.
                if ((rerunAlgorithm == false) && !AbortRequested)   // Perform action repeatedly if requested by user
                {
                    string resultName;
                    double resultValue;
                    // Repeats the measurement while checkFlagsAndPause asks for it; only the value
                    // from the last repeat is added as the result.
                    do                      // Test repeat loop
                    {
                        resultName = "DSP SDRAM";
                        resultValue = testTigerSharcSdram();

                        // calculatedOutcome is reset only at the start of a pass, so one failing
                        // repeat keeps the pass Failed even if a later repeat is within limits.
                        if (!compareDatumToLimits(resultIndex, resultValue, resultName))
                            calculatedOutcome = PrimaryOutcome.Failed;

                        checkFlagsAndPause(resultIndex, resultValue, resultName, out repeatOperation,
                            out rerunAlgorithm, out abortRequest);

                    }
                    while (repeatOperation);        // End test repeat loop

                    addTestResult(resultIndex, resultValue, resultName);          // Add the first test result to algorithm result

                }

                // An abort overrides both Passed and Failed.
                if (AbortRequested)
                    calculatedOutcome = PrimaryOutcome.Aborted;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, calculatedOutcome);

            } while (rerunAlgorithm);   // End algorithm repeat loop

            // Runs once after all reruns, putting back the gasket latch value saved before the
            // first pass.
            SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);

            return calculatedOutcome;

        } // end of Run





        /******************************************************************************
         *  Method to test the RT Tiger Sharc SDRAM 
         *  data buss and address bus 
         *****************************************************************************/
        private double testTigerSharcSdram()
        {

            // Fail variable
            bool pass = true;

            double returnValue;

            //convert OF to T&S by downloading transparent stream file and Resetting T&S
            Dut.WriteDevice(":diag:ext:stat 0");
            Dut.WriteDevice(":diag:ext:stat 1");

            // reprogram fpga and TS boot
            SelfTestUtils.programHermesFpga(1, mFxFpgaFilename, true); 

            // Boot SXL application
            SelfTestUtils.bootTs(mTsBootFile);

            // Get the test client command interface
            RAPID_SCPI_Connection tsConnection = new RAPID_SCPI_Connection(Dut);
            // Every later return closes tsConnection first, including the early error returns.
            sxlp op2TsDataInterface = new sxlp(tsConnection);
            op2TsDataInterface.TimeoutMs = 5000;

            // Ping test client to ensure coms is established
            try
            {
                // Get application name
                string dspAppName = op2TsDataInterface.GetAppName();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "   DSP Test Client Application Name: " + dspAppName);

            }
            catch (Exception exp)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "   ERROR --- Exception occurred reading the application name:\n" +
                                                                               "   - " + exp.Message);
                tsConnection.Close();
                // Returned before the gasket latch is changed, so a nonresponding application is
                // reported as -3.0 and is distinct from 0.0 and 1.0.
                return -3.0;
            }

            try
            {
                // Get application version
                string dspAppVersion = op2TsDataInterface.GetAppVersion();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "   DSP Test Client Application Version: " + dspAppVersion + "\n");
            }
            catch (Exception exp)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "   ERROR --- Exception occurred reading the application version:\n" +
                                                                               "   - " + exp.Message + "\n");
                tsConnection.Close();
                return -3.0;
            }

            // Enable Gasket control to allow r/w to Sharc SDRAM via Cluster Bus from the ARM
            uint fx_gasket_ctrl = (uint)Dut.ReadHermesLatch("BB1: GASKET_CTRL");
            // ORing 0x8000 sets bit 15 and keeps the other saved bits; the one-second sleep
            // follows before the first SDRAM access.
            Dut.WriteHermesLatch("BB1: GASKET_CTRL", fx_gasket_ctrl | 0x8000);
            MiscUtils.sleep(1000);

            // Counts the setup as the first of the progress steps.
            IncrementProgress();

            try
            {
                // Local variable for Cluster Bus Register
                uint _sharcAddr = 0x40000000;
                int patternIndex = 0;

                foreach (uint _dataPat in mWalk1sand0s)
                {
                    // For example, offset 0x4 (entry 3) tests address 0x40000004 with pattern
                    // 0xFFFF0000. The &= keeps any earlier failure, and the walk continues after a
                    // mismatch so every failing address gets logged.
                    pass &= checkTigerSharcSdram(_sharcAddr + _dataPat, mPatterns[patternIndex], op2TsDataInterface);

                    // Did the user abort?
                    if (AbortRequested) break;                    

                    // With 12 patterns and 46 offsets, the pattern index wraps three times.
                    patternIndex = (patternIndex + 1) % mPatterns.Length;

                    IncrementProgress();

                }// Marching 1's and 0's
            }
            catch (Exception exp)
            {
                // Display the exception's message that was returned in the SCPI response
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "   ERROR --- Exception occurred while performing the test:\n" +
                                                                               "   - " + exp.Message + "\n");
                tsConnection.Close();
                // Distinct from -3.0 so limits and logs can tell a failure during the walk from a
                // failed connection check.
                return -101.0;
            }



            tsConnection.Close();

            // An abort that broke the walk forces a 0.0 result, so a partial walk never reports a
            // pass.
            if (AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Basic, "User abort encountered during testing.");
                pass = false;
            }

            returnValue = pass ? 1.0 : 0.0;

            // Return the current measured value
            return returnValue;
        }




        /* ----------------------------------------------------
         *  checkTigerSharcSdram
         *  -------------------------------------------------- */
        private bool checkTigerSharcSdram(uint tsAddr, uint sdramData, sxlp testClient)
        {
            // Stays false unless the readback equals the written word.
            bool pass = false;
            uint actualReadBack;

            // Read on every call; the flag value "DebugHighVerbosity" makes passing addresses get
            // logged as well.
            string verbosity = ConfigurationService.GetFlag("LogVerbosity");

            try
            {
                // TSC Setup Section required a delay between commands...
                MiscUtils.sleep(2);

                // Perform the test
                testClient.Poke(tsAddr, sdramData);

                // The short delay also separates the write from the readback.
                MiscUtils.sleep(2);
                actualReadBack = testClient.Peek(tsAddr);

                if (actualReadBack == sdramData) pass = true;
                                                            
                if (!pass || (verbosity == "DebugHighVerbosity"))
                {
                    // X6 is a minimum width, so addresses such as 0x40000004 still print all eight
                    // hex digits.
                    string verb = String.Format("   Testing address 0x{0:X6} with data 0x{1:X8}:  Readback 0x{2:X8}", tsAddr, sdramData, actualReadBack);
                    if (!pass)
                        verb += " - FAILED";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, verb);
                }

                return pass;
            }
            catch
            {
                // Exceptions from Poke or Peek end here as a false result, so they count as a
                // mismatch rather than producing the caller's -101.0 value.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "\n" +
                                                                               "   Unable to execute Cluster Bus SDRAM test.\n");

                return false;
            }
        }        
    } // End Class
} // End Namespace
