/*
 * Tests the synthesizer multiplier attenuator by reading the RF detector with the attenuator set
 * to two settings, 0 dB and 31.75 dB. Each reading is checked against its own limits. UserRun
 * saves the frequency and the latches in latchList, tunes to 749.99999999 MHz, adjusts the offset
 * and sum pretunes for lock, and sets the multiplier filter and divider before measuring. The
 * attenuator is set through a diagnostic device command, not a latch write. The frequency and
 * latches are restored once, after the retry loop ends.
 */
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(320, "Multiplier Attenuator Test")]
    class MoabSynthesizerMultiplierAttenuator : MxgSelfTestBase
    {
        public MoabSynthesizerMultiplierAttenuator(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerMultiplierAttenuator()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // initialization
            initSelfTestUtils();
            bool retry = false;
            bool pause = false;
            bool abortFlag = false;
            // save the current operation mode
            int origOperationMode = base.OperationNumber;

            SelfTestUtils.saveLatches(latchList, latchValues);

            PrimaryOutcome outcome;
            double originalFrequency = Dut.Frequency_MHz;  // save the frequency to restore later
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;

                retry = false;

                string measDesc;
                double measValue;
                int datumIndex;

                // first set frequency to a low band
                Dut.Frequency_MHz = 749.99999999;
                // Both pretune adjustments run after the new frequency is set and before the
                // multiplier latches are written.
                SelfTestUtils.adjustOfsPretuneForLock();
                SelfTestUtils.adjustSumPretuneForLock();
                Dut.WriteLatch("RF: SYNTH_MULT_FILTER", 0x3);
                Dut.WriteLatch("RF: SYNTH_MULT_DIVIDER", 0x8);

                // Datum 0 takes one settling read and discards it before the reading it keeps;
                // datum 1 reads only once, after its 250 ms wait.
                datumIndex = 0;
                if (!retry && !AbortRequested)
                {
                    do
                    {
                        // description of measurement
                        measDesc = "Attenuator at 0 dB";
                        // make measurement
                        measValue = 0;
                        Dut.WriteDevice("diag:fmwr:test 3103,0,0,''");
                        MiscUtils.sleep(250);
                        Dut.ReadAbus("RF: RF_DET", 1024, 20, 1);  // dummy read to force settling
                        measValue = Dut.ReadAbus("RF: RF_DET", 1024, 20, 1);
                        // evaluate results
                        if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                            outcome = PrimaryOutcome.Fail;
                        // check pause conditions
                        checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                    } while (pause);

                    addTestResult(datumIndex, measValue, measDesc);
                }

                datumIndex = 1;
                if (!retry && !AbortRequested)
                {
                    do
                    {
                        // description of measurement
                        measDesc = "Attenuator at 31.75 dB";
                        // make measurement
                        measValue = 0;
                        Dut.WriteDevice("diag:fmwr:test 3103,0,31.75,''");
                        MiscUtils.sleep(250);
                        measValue = Dut.ReadAbus("RF: RF_DET", 1024, 20, 1);
                        // evaluate results
                        if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                            outcome = PrimaryOutcome.Fail;
                        // check pause conditions
                        checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                    } while (pause);

                    addTestResult(datumIndex, measValue, measDesc);
                }

                // An abort at any point in the pass replaces the Pass or Fail outcome.
                if (AbortRequested)
                {
                    outcome = PrimaryOutcome.Abort;
                }
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (retry);

            // reset Dut frequency
            Dut.Frequency_MHz = originalFrequency;

            SelfTestUtils.recallLatches(latchList, latchValues);
            return outcome;
        }

        /// <summary>
        /// Restored after the test, including SYNTH_MULT_ATTEN, which this class never writes
        /// directly.
        /// </summary>
        static string[] latchList = new string[]{"RF: INT_ENABLE",
                                                 "RF: SYNTH_MULT_FILTER", 
                                                 "RF: SYNTH_MULT_DIVIDER", 
                                                 "RF: SYNTH_MULT_ATTEN"
                                                };
        /// <summary>
        /// Sized from latchList and static, so every instance of the class shares it.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
    }
}
