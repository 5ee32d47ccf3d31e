/*
 * Measures the offset mixer loop voltage at four offset DAC settings. Each pass first reconfigures
 * the RF latches: it clears interrupt enable bits, closes the sum loop, sets the offset pretune
 * and wide-bandwidth controls, sets the offset control word and sends a firmware test command. It
 * then discards one analog bus reading and waits 3 s. Each datum writes a DAC value, waits 250 ms
 * and reads the loop voltage, with the shared retry and recovery loops around it. The seven listed
 * latches are saved once before the loops and recalled after them.
 */
using Agilent.Apa.MfgTools.MfgUtils;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Services;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(303, "Offset VCO Detector Test", OperationTypeEnum.Other, OperationRecoverTypeEnum.NoRecover)]
    [DesignerCategory("Code")]
    internal class MoabSynthesizerOffsetDetector : MxgSelfTestBase
    {
        public MoabSynthesizerOffsetDetector(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerOffsetDetector()
        {
        }

        /// <summary>
        /// Every latch this test writes is in this list, so recallLatches returns all of them to
        /// their entry values. SYNTH_OFFSET_ATTEN is saved and restored even though it is not
        /// written here.
        /// </summary>
        static string[] latchList = new[] { "RF: INT_ENABLE", 
                                            "RF: SYNTH_SUM_OPEN_LOOP_L",
                                            "RF: SYNTH_OFFSET_PT_WIDE_BW_H",
                                            "RF: SYNTH_OFFSET_PT_INT_BYPASS_H",
                                            "RF: SYNTH_OFFSET_CTL",
                                            "RF: SYNTH_OFFSET_DAC",
                                            "RF: SYNTH_OFFSET_ATTEN"};
        /// <summary>
        /// saveLatches fills this in the same order as latchList.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool recoverMeas = false, retryFail = false, bAbort = false;
            int operationNumber = OperationNumber;

            // The latches are saved before the loop, so a recovery pass cannot replace the entry
            // values with test settings.
            SelfTestUtils.saveLatches(latchList, latchValues);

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
                // The result is reset on each pass, so only the last pass decides the outcome.
                result = PrimaryOutcome.Pass;
                recoverMeas = false;

                //Configure instrument to measure the offset mixer loop voltage
                int int_enable = (int)Dut.ReadLatch("RF: INT_ENABLE");
                // The mask 0xFFFF0F clears bits 4 to 7 and any bit above 23, and keeps the other
                // bits of the value read. This setup sits inside the recovery loop, so each
                // recovery pass reconfigures the latches before measuring again.
                Dut.WriteLatch("RF: INT_ENABLE", int_enable & 0xFFFF0F); // disable integrator START and RF_LO_LOCK_DET ~START
                Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);         // Sum Open Loop OFF
                Dut.WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 1);  // Pretune Not Bypassed
                Dut.WriteLatch("RF: SYNTH_OFFSET_PT_WIDE_BW_H", 1);     // Wide Offset Loop closed
                Dut.WriteLatch("RF: SYNTH_OFFSET_CTL", 0x3A3);          // Tune multiplier = 3, tune divider = 58
                Dut.WriteDevice("diag:fmwr:test 3185,0,0,''");          // Offset Loop Normal operation

                Dut.ReadAbus("RF: MIXER_OFFSET_LOOP", 1024, 20, 0); //Throw away initial value
                // The 3 s wait comes after the setup and the discarded reading, and before the
                // first DAC step.
                MiscUtils.sleep(3000);

                datumIndex = 0;
                // recoverMeas was cleared just above, so this first gate only checks for an abort.
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        desc = "Offset Tuning at Min";
                        measVal = 0.0;
                        // The four DAC values are 82, 4096, 8192 and 12288. The last three are
                        // equal steps of 4096, matching the 1/4, 1/2 and 3/4 labels.
                        Dut.WriteLatch("RF: SYNTH_OFFSET_DAC", 82);   // Tune offset DAC to pretuned voltage
                        // Each step waits 250 ms after the DAC write before it reads the loop
                        // voltage.
                        MiscUtils.sleep(250);
                        measVal = Dut.ReadAbus("RF: MIXER_OFFSET_LOOP", 1024, 20, 1);
                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

                    // Only the value from the final attempt is recorded.
                    addTestResult(datumIndex, measVal, desc);
                }

                datumIndex = 1;
                // This datum is skipped when an abort is pending or the previous datum requested a
                // recovery. A recovery then restarts from datum 0 on the next pass.
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        desc = "Offset Tuning at 1/4 Max";
                        measVal = 0.0;
                        Dut.WriteLatch("RF: SYNTH_OFFSET_DAC", 4096);   // Tune offset DAC to pretuned voltage
                        MiscUtils.sleep(250);
                        measVal = Dut.ReadAbus("RF: MIXER_OFFSET_LOOP", 1024, 20, 1);
                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

                    addTestResult(datumIndex, measVal, desc);
                }

                datumIndex = 2;
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        desc = "Offset Tuning at 1/2 Max";
                        measVal = 0.0;
                        Dut.WriteLatch("RF: SYNTH_OFFSET_DAC", 8192);  // Tune offset DAC to pretuned voltage
                        MiscUtils.sleep(250);
                        measVal = Dut.ReadAbus("RF: MIXER_OFFSET_LOOP", 1024, 20, 1);
                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

                    addTestResult(datumIndex, measVal, desc);
                }

                datumIndex = 3;
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        desc = "Offset Tuning at 3/4 Max";
                        measVal = 0.0;
                        Dut.WriteLatch("RF: SYNTH_OFFSET_DAC", 12288);  // Tune offset DAC to pretuned voltage
                        MiscUtils.sleep(250);
                        measVal = Dut.ReadAbus("RF: MIXER_OFFSET_LOOP", 1024, 20, 1);
                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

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

            SelfTestUtils.recallLatches(latchList, latchValues);

            return result;
        }
    }
}
