/*
 * Measures the FracN VCO level at five frequencies from 1 GHz to 2 GHz. It then measures how much
 * that level changes when SYNTH_VCO_COLLECTOR_DAC moves from 0 to 4095 at 1 GHz. UserRun queries
 * the current FracN frequency before the loop and writes it back after the retry loop, with
 * latches saved and recalled around the same span. Each pass masks synthesizer interrupt bits,
 * runs data 0 to 4 from testFreq, runs the delta as datum 5, and calls kickStartFracN before
 * writing the footer. Frequencies are set with diagnostic device commands, not latches.
 */
using System;
using System.ComponentModel;
using System.Globalization;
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
    [CalTestAlgorithm(309, "FracN Detector Test")]
    class MoabSynthesizerFracnDetector : MxgSelfTestBase
    {
        public MoabSynthesizerFracnDetector(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerFracnDetector()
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

            // save the current FracN frequency to restore it later
            Dut.WriteDevice("diag:fracn:freq?");
            PrimaryOutcome outcome;
            // The reply is parsed with the invariant culture, and the restore at the end formats
            // it the same way, so the decimal separator does not depend on the machine's locale.
            double origFrequency = Convert.ToDouble(Dut.ReadDevice(), CultureInfo.InvariantCulture);

            // Order matters: datum i in the limit table goes with testFreq[i], and the delta that
            // follows uses index testFreq.Length, which is 5.
            double[] testFreq = new double[]{1e9, 1.25e9, 1.5e9, 1.75e9, 2e9};
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;

                retry = false;

                // SelfTest does not have TPC flags; the set below is done only once. 
                int intEnableReg = (int)Dut.ReadLatch("RF: INT_ENABLE");
                // 0xFFFFC7 clears bits 3 to 5 and any bit above 23; for example, 0x0000FF becomes
                // 0x0000C7.
                Dut.WriteLatch("RF: INT_ENABLE", (int) intEnableReg & 0xFFFFC7);  //should mask off the SYNTH bits
                // The collector DAC starts at 0x800, half of the 0xFFF full scale, for the
                // frequency sweep; the delta datum later moves it to both ends.
                Dut.WriteLatch("RF: SYNTH_VCO_COLLECTOR_DAC", 0x800);

                string measDesc;
                double measValue;
                int datumIndex;

                for (datumIndex = 0; datumIndex < testFreq.Length; datumIndex++)
                {
                    if (!retry && !AbortRequested)
                    {
                        // The description shows the frequency in GHz with the general format; for
                        // example, 1.25e9 gives "FracN Frequency at 1.25 GHz".
                        do
                        {
                            // description of measurement
                            measDesc = String.Format("FracN Frequency at {0:g} GHz", testFreq[datumIndex]/1e9);
                            // make measurement
                            Dut.WriteDevice("diag:fracn:freq " + testFreq[datumIndex]);
                            // The 250 ms wait after the frequency command lets the VCO level
                            // settle before it is read.
                            MiscUtils.sleep(250);
                            measValue = Dut.ReadAbus("RF: FRACN_VCO_LEVEL", 1024, 20, 1);
                            // evaluate results
                            if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                                outcome = PrimaryOutcome.Fail;
                            // check pause conditions
                            checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                        } while (pause);

                        // Each frequency records its own result at its own index, using the last
                        // reading from the pause loop.
                        addTestResult(datumIndex, measValue, measDesc);
                    }
                }

                // The delta uses the index right after the last frequency: 5 with five test
                // frequencies.
                datumIndex = testFreq.Length;
                if (!retry && !AbortRequested)
                {
                    do
                    {
                        // description of measurement
                        measDesc = "VCO Collector DAC Delta";

                        // first, set for 1GHz
                        Dut.WriteDevice("diag:fracn:freq 1e9");
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugOnly, 
                            "FracN Frequency set to 1GHz");
                        Dut.WriteLatch("RF: SYNTH_VCO_COLLECTOR_DAC", 0x0);
                        MiscUtils.sleep(250);
                        double atpHigh = Dut.ReadAbus("RF: FRACN_VCO_LEVEL", 1024, 20, 1);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugOnly,
                            String.Format("SYNTH_VCO_COLLECTOR DAC set to 0:     FRACN_VCO_LEVEL = {0}", atpHigh));

                        // above is a high ATP reading in this case, below is a low ATP reading
                        Dut.WriteLatch("RF: SYNTH_VCO_COLLECTOR_DAC", 0xFFF);
                        MiscUtils.sleep(250);
                        double atpLow = Dut.ReadAbus("RF: FRACN_VCO_LEVEL", 1024, 20, 1);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugOnly,
                            String.Format("SYNTH_VCO_COLLECTOR DAC set to 4095:  FRACN_VCO_LEVEL = {0}", atpLow));

                        // For example, 1.2 with the DAC at 0 and 0.4 with it at 4095 give 0.8. The
                        // DAC is left at 0xFFF until recallLatches runs.
                        measValue = atpHigh - atpLow;

                        // evaluate results
                        if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                            outcome = PrimaryOutcome.Fail;
                        // check pause conditions
                        checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                    } while (pause);

                    addTestResult(datumIndex, measValue, measDesc);
                }

                // Runs on every pass after the last measurement and before the footer, even when
                // the pass ends in a retry or an abort.
                SelfTestUtils.kickStartFracN();
                
                if (AbortRequested)
                {
                    outcome = PrimaryOutcome.Abort;
                }
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (retry);
            // The FracN frequency is set back only after the retry loop, before the latches are
            // recalled.
            Dut.WriteDevice("diag:fracn:freq " + origFrequency.ToString(CultureInfo.InvariantCulture));

            SelfTestUtils.recallLatches(latchList, latchValues);
            return outcome;
        }
        /// <summary>
        /// Restored after the test; SYNTH_PRESTO_DITH_RST_L is included even though nothing in this
        /// class writes it directly.
        /// </summary>
        static string[] latchList = new string[]{"RF: INT_ENABLE", 
                                                 "RF: SYNTH_VCO_COLLECTOR_DAC", 
                                                 "RF: SYNTH_PRESTO_DITH_RST_L" 
                                                };
        /// <summary>
        /// Sized from latchList and static, so every instance of the class shares it.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
    }
}
