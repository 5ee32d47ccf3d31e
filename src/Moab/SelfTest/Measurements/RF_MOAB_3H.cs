/*
 * Tests the offset synthesizer pretune path with six data. The first is one open-loop tune voltage
 * reading. The other five are readings of the pretune node as SYNTH_OFFSET_DAC steps from 0 to
 * 16383 in quarter-scale steps. UserRun saves the latches named in latchList, masks the
 * synthesizer interrupt bits and opens the offset loop, then runs each datum through the same
 * measure, limit check and pause loop. offsetPretuneDac writes the DAC, waits, reads the pretune
 * node and scales the reading by a factor taken from the VCO temperature sensor. A retry requested
 * during any datum skips the remaining data and repeats the whole pass, and the saved latches are
 * recalled once at the end.
 */
using System;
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
    [DesignerCategory("Code")]
    [CalTestAlgorithm(302, "Offset Pretune DAC Test")]
    class MoabSynthesizerOffsetPretune : MxgSelfTestBase
    {
        public MoabSynthesizerOffsetPretune(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerOffsetPretune()
        {
        }

        /// <summary>
        /// Returns Fail if any datum misses its limits, Abort if an abort is requested, and Pass
        /// otherwise. Later data are skipped once retry is set or an abort is requested.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // initialization
            initSelfTestUtils();
            bool retry = false;
            bool pause = false;
            bool abortFlag = false;
            // save the current operation mode
            int origOperationMode = base.OperationNumber;

            // Captured once before the retry loop, so the INT_ENABLE read on a retried pass is the
            // value the previous pass already masked; masking it again leaves it unchanged.
            SelfTestUtils.saveLatches(latchList, latchValues);

            PrimaryOutcome outcome;
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;

                retry = false;

                string measDesc;
                double measValue;
                int datumIndex;

                int intEnableReg = (int)Dut.ReadLatch("RF: INT_ENABLE");
                // The AND with 0xFFFF0F clears bits 4 to 7 and any bit above 23 and keeps the rest
                // of the current enable mask; for example, 0x0000F3 becomes 0x000003.
                Dut.WriteLatch("RF: INT_ENABLE", (int) intEnableReg & 0xFFFF0F);  //should mask off the SYNTH bits
                // These writes set the loop state that all six data are measured under; the
                // original values come back only through recallLatches.
                Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
                Dut.WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 1);
                Dut.WriteLatch("RF: SYNTH_OFFSET_PT_WIDE_BW_H", 1);
                Dut.WriteLatch("RF: SYNTH_OFFSET_CTL", 931);

                // Datum 0 reads the offset VCO tune line directly, with no temperature scaling.
                datumIndex = 0;
                if (!retry && !AbortRequested)
                {
                    do
                    {
                        // description of measurement
                        measDesc = "Offset Open Loop Int Voltage";
                        // make measurement
                        measValue = Dut.ReadAbus("RF: OFFSET_VCO_TUNE", 1024, 20, 1);
                        // evaluate results
                        if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                            outcome = PrimaryOutcome.Fail;
                        // check pause conditions
                        checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                    } while (pause);

                    addTestResult(datumIndex, measValue, measDesc);
                }

                // Data 1 to 5 each call offsetPretuneDac with one DAC code. The codes 0, 4096,
                // 8192 and 12288 are quarters of 16384, and the last point uses 16383 as the top
                // code.
                datumIndex = 1;
                if (!retry && !AbortRequested)
                {
                    do
                    {
                        // description of measurement
                        measDesc = "Offset Pretune at Min";
                        // make measurement
                        measValue = offsetPretuneDac(0);
                        // evaluate results
                        if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                            outcome = PrimaryOutcome.Fail;
                        // check pause conditions
                        checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                    } while (pause);

                    addTestResult(datumIndex, measValue, measDesc);
                }

                datumIndex = 2;
                if (!retry && !AbortRequested)
                {
                    do
                    {
                        // description of measurement
                        measDesc = "Offset Pretune at 1/4 Max";
                        // make measurement
                        measValue = offsetPretuneDac(4096);
                        // evaluate results
                        if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                            outcome = PrimaryOutcome.Fail;
                        // check pause conditions
                        checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                    } while (pause);

                    addTestResult(datumIndex, measValue, measDesc);
                }

                datumIndex = 3;
                if (!retry && !AbortRequested)
                {
                    do
                    {
                        // description of measurement
                        measDesc = "Offset Pretune at 1/2 Max";
                        // make measurement
                        measValue = offsetPretuneDac(8192);
                        // evaluate results
                        if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                            outcome = PrimaryOutcome.Fail;
                        // check pause conditions
                        checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                    } while (pause);

                    addTestResult(datumIndex, measValue, measDesc);
                }

                datumIndex = 4;
                if (!retry && !AbortRequested)
                {
                    do
                    {
                        // description of measurement
                        measDesc = "Offset Pretune at 3/4 Max";
                        // make measurement
                        measValue = offsetPretuneDac(12288);
                        // evaluate results
                        if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                            outcome = PrimaryOutcome.Fail;
                        // check pause conditions
                        checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                    } while (pause);

                    addTestResult(datumIndex, measValue, measDesc);
                }

                datumIndex = 5;
                if (!retry && !AbortRequested)
                {
                    do
                    {
                        // description of measurement
                        measDesc = "Offset Pretune at Max";
                        // make measurement
                        measValue = offsetPretuneDac(16383);
                        // evaluate results
                        if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                            outcome = PrimaryOutcome.Fail;
                        // check pause conditions
                        checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                    } while (pause);

                    addTestResult(datumIndex, measValue, measDesc);
                }
                
                // Checked once after all six data; an abort turns any earlier Pass or Fail into
                // Abort.
                if (AbortRequested)
                {
                    outcome = PrimaryOutcome.Abort;
                }
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (retry);

            // SYNTH_OFFSET_DAC is in latchList, so the last code written by offsetPretuneDac is
            // also put back here.
            SelfTestUtils.recallLatches(latchList, latchValues);
            return outcome;
        }

        /// <summary>
        /// Returns the pretune reading multiplied by a temperature factor. The temperature sensor
        /// is read again on every call, so each datum uses its own current factor.
        /// </summary>
        private double offsetPretuneDac(int offsetDac)
        {
            string logText;

            double tempCoeff = Dut.ReadAbus("RF: VCO_TEMPSENS", 1024, 20, 1);
            // The factor is 10 / (10 - 2 * tempCoeff / 13). A reading of 0.25 (logged as 25 C)
            // gives 10 / (10 - 0.0385), about 1.0039, and a reading of 0 gives exactly 1.
            double tempCorrection = 10.0 / (10.0 - (tempCoeff * (1.0 / 13.0) * 2.0));

            logText = String.Format("Measured box temperature (from FracN VCO temp sensor) is {0} C.  " +
                                    "Scale factor is {1}.", tempCoeff*100, tempCorrection);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugOnly, logText);

            // The 50 ms wait lets the pretune node settle after the DAC write before it is
            // sampled.
            Dut.WriteLatch("RF: SYNTH_OFFSET_DAC", offsetDac);
            MiscUtils.sleep(50);
            
            double pretuneRead = Dut.ReadAbus("RF: OFFSET_DAC_PRETUNE", 1024, 20, 1);
            // Logs both the raw and the scaled value so the correction can be checked by hand from
            // the debug log.
            logText = String.Format("SYNTH_OFFSET_DAC at {0:d}:\n" + 
                                    "Measured OFFSET_DAC_PRETUNE is {1:f6}.  Referenced to 0C is {2:f6}.",
                                       offsetDac, pretuneRead, (pretuneRead * tempCorrection));

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugOnly, logText);

            // Computed the same way as the value in the log line above, so the logged and returned
            // numbers match.
            return (pretuneRead * tempCorrection);
        }
        /// <summary>
        /// Latches saved before the test and restored after it; they cover every latch UserRun and
        /// offsetPretuneDac write.
        /// </summary>
        static string[] latchList = new string[]{"RF: INT_ENABLE",  
                                                 "RF: SYNTH_SUM_OPEN_LOOP_L",
                                                 "RF: SYNTH_OFFSET_PT_WIDE_BW_H",  
                                                 "RF: SYNTH_OFFSET_PT_INT_BYPASS_H",  
                                                 "RF: SYNTH_OFFSET_CTL",   
                                                 "RF: SYNTH_OFFSET_DAC"   
                                                };
        /// <summary>
        /// Sized from latchList and static, so every instance of the class shares this one buffer.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
    }
}
