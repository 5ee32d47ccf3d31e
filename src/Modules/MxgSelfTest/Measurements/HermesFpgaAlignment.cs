/*
 * Programs two FPGAs on the instrument with streaming bitstream files, then checks that data
 * alignment succeeds across their link in each direction: FX to SX, then SX to FX. Each alignment
 * result becomes 1.0 on success or 0.0 on failure, so it can be judged against limit indices 0 and
 * 1 like a measured value. The listed FX1 and BB1 latches are saved before the repeat loop and
 * written back after it, and every pass reprograms both FPGAs before measuring.
 */
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.SystemModel;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using System.Windows.Forms;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(1503, "RT FPGA Alignment Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.RetryAll)]
    class HermesFpgaAlignment : MxgSelfTestBase
    {
        #region Module variables

        // initial RF states 
        static string[] hermesLatchList = new string[]
	        {
                "FX1: FX_RESET_CNTRL",
				"FX1: FX_SERDES_RESET_L",
				"FX1: FX_TO_SX1_SEL",
				"FX1: FX_TRAIN_PAT[31:0]",
				"FX1: FX_TRAIN_PAT[43:32]",
				"FX1: FX_DRQ_SX1_SEL",
				"FX1: FX_USE_BITSLIP",
				"FX1: FX_DIAG_LATCH",
				"BB1: BB_TX_TRAIN_H",
				"BB1: BB_TX_TRAIN_L",
				"BB1: BB_RX_TRAIN_H",
                "BB1: BB_RX_TRAIN_L"
	        };
        static uint[] hermesLatchValues = new uint[hermesLatchList.Length];

        /// <summary>
        /// Bitstream names passed to programHermesFpga: this one with target 0x01, and
        /// mSxFpgaFilename with target 0x02.
        /// </summary>
        private string mFxFpgaFilename = @"v4_fx_stream_even_mta.bit";
        private string mSxFpgaFilename = @"Streaming_sx1.bit";

        #endregion Module variables

        #region Initialization

        public HermesFpgaAlignment(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public HermesFpgaAlignment(): base() { }

        #endregion Initialization

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool repeat = false;
            bool pause = false;
            bool abortOp = false;
            bool freshSwd = false;
            int opNum = OperationNumber;

            SelfTestUtils.saveHermesLatches(hermesLatchList, hermesLatchValues);

            // Intermediate max/min values and unit wrappers
            string limitUnitString;
            double temp = 0;

            int selftestIndex;
            PrimaryOutcome outcome;

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                outcome = PrimaryOutcome.Pass;

                repeat = false;

                // Program FPGAs
                freshSwd = SelfTestUtils.programHermesFpga(0x01, mFxFpgaFilename, true) ? true : freshSwd;
                // freshSwd becomes true if either programming call returns true. Once true it
                // stays true through later passes, because a false return keeps the previous
                // value.
                freshSwd = SelfTestUtils.programHermesFpga(0x02, mSxFpgaFilename, true) ? true : freshSwd;

                selftestIndex = 0;

                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        // The alignment call's bool is turned into 1.0 or 0.0 below so that
                        // compareDatumToLimits can judge it like a voltage.
                        limitUnitString = "Interface to Apps";

                        // perform measurement
                        temp = SelfTestUtils.performHermesAlignment("FX", "SX") ? 1.0 : 0.0;

                        // evaluate limits
                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);
                    addTestResult(selftestIndex, temp, limitUnitString);
                }

                selftestIndex = 1;

                // Skipped if the FX-to-SX step asked for a repeat; the outer loop then reprograms
                // both FPGAs and reruns both directions.
                if ((!repeat) && (!AbortRequested))
                {
                    do
                    {
                        limitUnitString = "Apps to Interface";

                        // perform measurement
                        temp = SelfTestUtils.performHermesAlignment("SX", "FX") ? 1.0 : 0.0;

                        // evaluate limits
                        if (!compareDatumToLimits(selftestIndex, temp, limitUnitString))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        checkFlagsAndPause(selftestIndex, temp, limitUnitString, out pause, out repeat, out abortOp);
                    } while (pause);
                    addTestResult(selftestIndex, temp, limitUnitString);
                }
                
                if (AbortRequested)
                {
                    outcome = PrimaryOutcome.Incomplete;
                }

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);

            } while (repeat);

            // Restored only after the repeat loop ends, so a repeated pass starts from the latch
            // state the previous pass left.
            SelfTestUtils.recallHermesLatches(hermesLatchList, hermesLatchValues);

            return outcome;
        }
    }
}
