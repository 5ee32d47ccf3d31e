/*
 * Puts the synthesizer offset path into a fixed latch configuration, then issues two diagnostic
 * commands that differ only in a 0 versus 31.75 field. After each command it reads the mixer
 * offset loop voltage against the limits for conditions 0 and 1. The latches it touches are saved
 * first and restored after the repeat loop. A repeat request from checkFlagsAndPause restarts the
 * whole sequence from the header.
 */
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.MeasurementExceptions;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(304, "Offset Attenuator Test", OperationTypeEnum.SeqCapableComponentTestAlgorithm, OperationRecoverTypeEnum.ByPassFlag)]
    [DesignerCategory("Code")]
    class MoabSynthesizerOffsetAttenuator : MxgSelfTestBase
    {
        public MoabSynthesizerOffsetAttenuator(IContainer container)
            : base(container)
        {
        }
        public MoabSynthesizerOffsetAttenuator()
            : base()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Starting point to run module
            initSelfTestUtils();
            bool testRepeat = false;
            bool condRepeat = false;
            bool abortErrors = false;
            int savedOperationNum = OperationNumber;
            PrimaryOutcome testStatus;

            // Must come before the latch writes below. recallLatches writes the saved values back
            // once no further repeat is requested.
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Loop allows the program to be repeated if TM Client
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                testStatus = PrimaryOutcome.Success;
                testRepeat = false; // clear prior value of passed

                // Reads INT_ENABLE and writes it back ANDed with 0xFFFF0F. This clears bits 4
                // through 7 and any bit above 23 and leaves the rest as they were. For example,
                // 0x0000FF becomes 0x00000F.
                Dut.WriteLatch("RF: INT_ENABLE", ((int) Dut.ReadLatch("RF: INT_ENABLE")) & 0xFFFF0F);

                string resultStr;
                double testResult;


                // The fixed offset path setup is rewritten on every pass, because a repeat
                // restarts here.
                Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
                Dut.WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 1);

                Dut.WriteLatch("RF: SYNTH_OFFSET_PT_WIDE_BW_H", 1);
                Dut.WriteLatch("RF: SYNTH_OFFSET_CTL", 931);
                Dut.WriteLatch("RF: SYNTH_OFFSET_DAC", 4096);

                // This reading is discarded, and the code then waits 3 s before the first measured
                // condition.
                Dut.ReadAbus("RF: MIXER_OFFSET_LOOP", 1024, 20.0, 0.0);
                MiscUtils.sleep(3000);

                int testCondition = 0;


                // testRepeat was just cleared, so at this point only an abort skips the step.
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        resultStr = "Attenuator at 0 dB";
                        testResult = 0.0;
                        // testResult is reset before each attempt. The 250 ms wait follows the
                        // diagnostic command and comes before the read.
                        Dut.WriteDevice("diag:fmwr:test 3185,0,0,''");
                        MiscUtils.sleep(250);

                        testResult = Dut.ReadAbus("RF: MIXER_OFFSET_LOOP", 1024, 20.0, 1.0);

                        if (!compareDatumToLimits(testCondition, testResult, resultStr)) testStatus = PrimaryOutcome.Failure;
                        checkFlagsAndPause(testCondition, testResult, resultStr, out condRepeat, out testRepeat, out abortErrors);
                    }
                    while (condRepeat);

                    // Records only the value from the final attempt, once checkFlagsAndPause stops
                    // asking for a retry.
                    addTestResult(testCondition, testResult, resultStr);
                }

                testCondition = 1;


                // Skipped when condition 0 asked for a full repeat or an abort was raised.
                // Otherwise it is measured the same way as condition 0, with the 31.75 command.
                if (!testRepeat && !AbortRequested)
                {
                    do
                    {
                        resultStr = "Attenuator at 31.75 dB";
                        testResult = 0.0;
                        Dut.WriteDevice("diag:fmwr:test 3185,0,31.75,''");
                        MiscUtils.sleep(250);

                        testResult = Dut.ReadAbus("RF: MIXER_OFFSET_LOOP", 1024, 20.0, 1.0);

                        if (!compareDatumToLimits(testCondition, testResult, resultStr)) testStatus = PrimaryOutcome.Failure;
                        checkFlagsAndPause(testCondition, testResult, resultStr, out condRepeat, out testRepeat, out abortErrors);
                    }
                    while (condRepeat);

                    addTestResult(testCondition, testResult, resultStr);
                }


                // An abort replaces any Success or Failure outcome in the footer and the return
                // value.
                if (AbortRequested)  testStatus = PrimaryOutcome.Aborted;
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testStatus);

            }
            while (testRepeat); // Allows the program to be repeated if TM Client

            SelfTestUtils.recallLatches(latchList, latchValues);

            return (testStatus);
        }
        /// <summary>
        /// Includes SYNTH_OFFSET_ATTEN, which this method never writes by name, so its saved value
        /// is still written back at the end.
        /// </summary>
        private static string[] latchList = {
                                            "RF: INT_ENABLE",
                                            "RF: SYNTH_SUM_OPEN_LOOP_L",
                                            "RF: SYNTH_OFFSET_PT_WIDE_BW_H",
                                            "RF: SYNTH_OFFSET_PT_INT_BYPASS_H",
                                            "RF: SYNTH_OFFSET_CTL",
                                            "RF: SYNTH_OFFSET_DAC",
                                            "RF: SYNTH_OFFSET_ATTEN"
                                            };
        /// <summary>
        /// One slot per name in latchList. Because it is static, every instance of the class shares
        /// it.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

    }
}
