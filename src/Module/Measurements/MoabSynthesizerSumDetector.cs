/*
 * Runs a self-test that opens the sum synthesizer loop, steps its pretune DAC through five codes
 * and reads the sum-loop detector on the analog bus after each step, checking every reading
 * against its own limit entry. The three latches the test writes are saved before any change and
 * restored after the outer loop ends, so the instrument goes back to its prior state. The outer
 * do-while reruns the whole sequence when checkFlagsAndPause sets testRepeat. The inner do-while
 * redoes one step when it sets retry. The outcome starts as Pass on each pass, drops to Fail on
 * any limit miss and becomes Abort if an abort was requested.
 */
#region using
using System.ComponentModel;

using Agilent.TMDeveloper.ComponentModel.Standard;
using Agilent.TMDeveloper.ComponentModel.LimitsManager;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataPersistence.CalResult;
using Agilent.TMFramework.DataPersistence.CalResultDescription;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.Tekmap.RfMeasurementDriver.Interfaces;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
#endregion
namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(312, "Sum VCO Detector Test",
        OperationTypeEnum.UserRun,
        OperationRecoverTypeEnum.Abort)]
    [DesignerCategory("Code")]
    class MoabSynthesizerSumDetector : MxgSelfTestBase
    {
        #region constructors
        public MoabSynthesizerSumDetector(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerSumDetector()
            : base()
        {
        }
        #endregion

        /// <summary>
        /// These are the three latches that UserRun writes, so saving and restoring them undoes
        /// every change the test makes.
        /// </summary>
        static string[] latchList = new string[] { "RF: INT_ENABLE",
                                                   "RF: SYNTH_SUM_OPEN_LOOP_L", 
                                                   "RF: SYNTH_SUM_PRETUNE_DAC"};
        /// <summary>
        /// Sized from latchList so each saved value sits at the same index as its latch name. The
        /// array is static, so every instance of this class shares it.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        #region method override - UserRun
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool testRepeat = false;
            bool retry = false;
            bool aborted = false;
            int myOpnum = OperationNumber;
            double TestResult;
            string currentTestName;
            PrimaryOutcome testOutcome;

            //Save off current state of operation flags before continuing
            SelfTestUtils.saveLatches(latchList, latchValues);

            do
            {
                //Write selftest logfile header
                MxgCalUtils.writeLogfileHeader(this);
                // Instrument errors are checked at the start and end of each pass, so any error is
                // tied to the pass that raised it.
                MxgCalUtils.checkInstErrors(Dut);

                //Initialize test outcome to pass
                testOutcome = PrimaryOutcome.Pass;
                testRepeat = false;

                //Turn off Sum Detector Lockout Bit
                int tempIntEnable = (int)Dut.ReadLatch("RF: INT_ENABLE");
                // This is a read-modify-write that keeps the other enable bits. The mask clears
                // bits 4 and 5, along with any bit above 23. For example, 0x3F becomes 0x0F.
                Dut.WriteLatch("RF: INT_ENABLE", (double)(tempIntEnable & 0xFFFFCF));

                //Turn on Open Loop
                Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);

                // --- SUM TUNING ---
                for (int i = 0; i < 5; i++)
                {
                    // testRepeat is reset to false on each outer pass and is set only by
                    // checkFlagsAndPause. Once a step asks for a repeat, or an abort is requested,
                    // the remaining steps are skipped and the outer loop decides whether to start
                    // over.
                    if (!testRepeat && !AbortRequested)
                    {
                        do
                        {
                            switch (i)
                            {
                                // i only runs from 0 to 4, so the default label is never reached.
                                // Stacking it on case 0 lets the compiler see currentTestName and
                                // TestResult as assigned on every path before they are used after
                                // the switch.
                                default:
                                case 0:
                                    currentTestName = "Sum Tuning at Min";
                                    TestResult = 0.0;
                                    // Across the five cases the pretune codes step through 250,
                                    // 1024, 2048, 3072 and 3400. Each write is followed by a 250
                                    // ms sleep so the detector settles before the analog bus read.
                                    Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", 250);
                                    MiscUtils.sleep(250);
                                    TestResult = Dut.ReadAbus("RF: VCO_SUMLOOP_DET", 1024, 20.0, 1.0);
                                    // The limit index equals i, so each DAC step is judged against
                                    // its own limit entry.
                                    if (!compareDatumToLimits(i, TestResult, currentTestName))
                                        testOutcome = PrimaryOutcome.Fail;
                                    break;
                                case 1:
                                    currentTestName = "Sum Tuning at 1/4 Max";
                                    TestResult = 0.0;
                                    Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", 1024);
                                    MiscUtils.sleep(250);
                                    TestResult = Dut.ReadAbus("RF: VCO_SUMLOOP_DET", 1024, 20.0, 1.0);
                                    if (!compareDatumToLimits(i, TestResult, currentTestName))
                                        testOutcome = PrimaryOutcome.Fail;
                                    break;
                                case 2:
                                    currentTestName = "Sum Tuning at 1/2 Max";
                                    TestResult = 0.0;
                                    Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", 2048);
                                    MiscUtils.sleep(250);
                                    TestResult = Dut.ReadAbus("RF: VCO_SUMLOOP_DET", 1024, 20.0, 1.0);
                                    if (!compareDatumToLimits(i, TestResult, currentTestName))
                                        testOutcome = PrimaryOutcome.Fail;
                                    break;
                                case 3:
                                    currentTestName = "Sum Tuning at 3/4 Max";
                                    TestResult = 0.0;
                                    Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", 3072);
                                    MiscUtils.sleep(250);
                                    TestResult = Dut.ReadAbus("RF: VCO_SUMLOOP_DET", 1024, 20.0, 1.0);
                                    if (!compareDatumToLimits(i, TestResult, currentTestName))
                                        testOutcome = PrimaryOutcome.Fail;
                                    break;
                                case 4:
                                    currentTestName = "Sum Tuning at Max";
                                    TestResult = 0.0;
                                    Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", 3400);
                                    MiscUtils.sleep(250);
                                    TestResult = Dut.ReadAbus("RF: VCO_SUMLOOP_DET", 1024, 20.0, 1.0);
                                    if (!compareDatumToLimits(i, TestResult, currentTestName))
                                        testOutcome = PrimaryOutcome.Fail;
                                    break;
                            }
                            // When retry is set, the same case runs again, rewriting the DAC and
                            // measuring anew.
                            checkFlagsAndPause(i, TestResult, currentTestName, out retry, out testRepeat, out aborted);
                        } while (retry);
                        // Only the reading from the last attempt is recorded, after all retries.
                        addTestResult(i, TestResult, currentTestName);
                    }
                } //SUM TUNING (i)

                // Abort overrides whatever Pass or Fail the steps produced.
                if (AbortRequested) testOutcome = PrimaryOutcome.Abort;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome);
            }
            while (testRepeat);

            // Restoring after the outer loop means a repeated pass still starts with the test's
            // own latch settings in place, not the saved ones.
            SelfTestUtils.recallLatches(latchList, latchValues);
            return testOutcome;
        }
        #endregion
    }
}
