/*
 * Runs a DSP loop-back self-test and reports one datum. testTs programs two FPGAs, boots the DSP
 * from a loader file and opens a RAPID SCPI connection. It checks that the DSP application name
 * and version can be read, then sends random words out of one link port and reads them back on
 * another. UserRun wraps this single datum in the shared retry and recovery loops. It saves the
 * latch list before those loops and recalls it afterward, which undoes the latch bit that testTs
 * sets.
 */
using System;
using Agilent.Apa.MfgTools.MfgUtils;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Services;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities.Rapid;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(1507, "DSP Test", OperationTypeEnum.Other, OperationRecoverTypeEnum.NoRecover)]
    [DesignerCategory("Code")]
    internal class HermesTigerSharcDsp : MxgSelfTestBase
    {
        /// <summary>
        /// These latches are saved on entry and recalled on exit. testTs sets a bit in this latch,
        /// so the name must stay in the list for that change to be undone.
        /// </summary>
        static string[] hermesLatchList = new[]{"BB1: GASKET_CTRL"};
        /// <summary>
        /// saveHermesLatches fills this with one value per name in hermesLatchList. It is sized
        /// from that list, so the two arrays always have the same length.
        /// </summary>
        static uint[] hermesLatchValues = new uint[hermesLatchList.Length];

        /// <summary>
        /// This is used only as the shift for the top byte when four random bytes are packed into a
        /// 32-bit word; 24 places that byte in bits 24 to 31.
        /// </summary>
        private const int NUMBER_TEST_DATA = 24;

        private string mFxFpgaFilename = "v4_fx_stream_even.bit";
        private string mSxFpgaFilename = "turnon_sx1.bit";
        private string mTsBootFile = "OfTestTsApplication_TS1.ldr";

        /// <summary>
        /// testTs checks this first and returns any negative value at once. UserRun sets it to 0
        /// before each pass.
        /// </summary>
        private double m_errorCode = 0;


        public HermesTigerSharcDsp(IContainer container)
            : base(container)
        {
        }
        public HermesTigerSharcDsp()
        {
        }

        /// <summary>
        /// The inner loop repeats the measurement while checkFlagsAndPause reports a retry. The
        /// outer loop repeats the whole pass while it reports a recovery. The returned outcome
        /// comes from the last pass.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool recoverMeas = false, retryFail = false, bAbort = false;
            int operationNumber = OperationNumber;

            // The latches are saved once, before the loops, so the values recalled at the end are
            // the ones from before any pass.
            SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);

            string desc;
            double measVal;
            int datumIndex;
            PrimaryOutcome result;

            do
            {
                // Logs test setup and current measurement condition
                MxgCalUtils.writeLogfileHeader(this);

                // Log the system errors, if any, from when the Command module is started.
                MxgCalUtils.checkInstErrors(Dut);
                // The result is reset on each pass, so a Fail from an earlier recovered pass does
                // not carry into the final outcome.
                result = PrimaryOutcome.Pass;
                recoverMeas = false;

                m_errorCode = 0;

                datumIndex = 0;
                // recoverMeas was cleared just above, so in practice this gate only checks for an
                // abort.
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        desc = "DSP - Apps FPGA Check";
                        measVal = testTs();
                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

                    // Only the value from the last attempt of the retry loop is recorded.
                    addTestResult(datumIndex, measVal, desc);
                }

                // An abort overrides both Pass and Fail.
                if (AbortRequested)
                    result = PrimaryOutcome.UserStop;
                // Log the system errors, if any, for the Command being tested.
                MxgCalUtils.checkInstErrors(Dut);

                // Logs test startpoint and result
                MxgCalUtils.writeLogfileFooter(this, result);

            } while (recoverMeas == true);

            SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);

            return result;
        }

        /// <summary>
        /// Returns 1 when every word read back is the bit inverse of the word sent, and 0 on any
        /// mismatch. It returns -3 if the application name or version cannot be read, and -101 if
        /// the transfer loop throws.
        /// </summary>
        private double testTs()
        {
            if (m_errorCode < 0)
                return m_errorCode;
            // The flag is read once so that the per-word logging below can also show passing words
            // when either debug verbosity is set.
            string flagValue = ConfigurationService.GetFlag("LogVerbosity");

            Dut.WriteDevice(":diag:ext:stat 0"); // ensure the UUT is in local mode.
            Dut.WriteDevice(":diag:ext:stat 1"); // turn UUT to local mode to take control of all channels for coldstart.

            // FPGAs 1 and 2 are both programmed before bootTs runs.
            SelfTestUtils.programHermesFpga(1, mFxFpgaFilename, true);
            SelfTestUtils.programHermesFpga(2, mSxFpgaFilename, true);

            SelfTestUtils.bootTs(mTsBootFile);   // boot and get the TS up and running.

            RAPID_SCPI_Connection rap = new RAPID_SCPI_Connection(Dut);
            // All DSP calls below go through this connection. The two -3 returns and the normal
            // return close it first.
            sxlp dsp1 = new sxlp(rap);

            dsp1.TimeoutMs = 5000;

            string strResponse;

            // Perform the user application preliminary checks
            try
            {
                strResponse = dsp1.GetAppName();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugHighVerbosity, "   DSP Test Client Application Name: " + strResponse);
            }
            catch (Exception exc)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BitLink, "   ERROR --- Exception occurred reading the application name:\n   - " + exc.Message);
                rap.Close();
                return -3;
            }

            try
            {
                strResponse = dsp1.GetAppVersion();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugHighVerbosity, "   DSP Test Client Application Version: " + strResponse + "\n");
            }
            catch (Exception exc)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BitLink, "   ERROR --- Exception occurred reading the application version:\n   - " + exc.Message + "\n");
                rap.Close();
                return -3;
            }

            // Sets bit 15 (0x8000) of the latch and keeps its other bits, then waits one second
            // before any traffic. UserRun's latch recall undoes this change.
            uint reg = (uint)Dut.ReadHermesLatch("BB1: GASKET_CTRL");
            Dut.WriteHermesLatch("BB1: GASKET_CTRL", reg | 0x8000);
            MiscUtils.sleep(1000);

            uint[] sendData = new uint[4];
            uint[] readData = new uint[4];
            int err;
            int sendSize =0;
            int readSize = 0;
            bool pass = true;
            int sendPort = 1;
            // Words sent on port 1 are read back on port 5.
            int readPort = sendPort + 4;

            try
            {
                // The test runs six rounds of four random words, 24 words in all. Once any word
                // fails, pass stays false for the rest of the rounds.
                for (int i = 0; i < 6; i++)
                {
                    System.Random RandObj = new System.Random();
                    byte[] data = new byte[4];
                    for (int j = 0; j < 4; j++)
                    {
                        RandObj.NextBytes(data);
                        // Packs the bytes little-endian, so data {0x78, 0x56, 0x34, 0x12} gives
                        // 0x12345678. The int result is cast to uint, so a top byte of 0x80 or
                        // more keeps the same bit pattern. NextBytes refills data for each word.
                        sendData[j] = (uint)((data[3] << NUMBER_TEST_DATA) | (data[2] << 16) | (data[1]<<8) | data[0]);
                    }

                    dsp1.ResetLinkPortReceiver(readPort);

                    err = dsp1.SendLpData(sendPort, sendData, sendData.Length, ref sendSize);

                    err = dsp1.ReadLpData(readPort, ref readData, readData.Length, ref readSize);

                    for (int j = 0; j < sendData.Length; j++)
                    {
                        // A good word comes back inverted: sending 0x12345678 must read
                        // 0xEDCBA987.
                        bool fail = sendData[j] != ~readData[j];
                        // Failing words always go to the logger. Passing words go to it only when
                        // LogVerbosity is one of the two debug levels.
                        if (fail || (flagValue == "DebugHighVerbosity" || flagValue == "DebugLowVerbosity"))
                        {
                            // The read word is shown re-inverted, so a passing line shows the same
                            // value twice.
                            string txt = string.Format("   Sent 0x{0:X8} ---- Read 0x{1:X8}", sendData[j], ~readData[j]);
                            if (fail)
                                txt += " - FAIL";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugLowVerbosity, txt);
                        }
                        pass &= !fail;
                    }
                }
            }
            catch (Exception exc)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BitLink, "   ERROR --- Exception occurred during testing...\n   - " + exc.Message + "\n");
                return -101;
            }

            rap.Close();

            return pass ? 1 : 0;
        }
    }
}
