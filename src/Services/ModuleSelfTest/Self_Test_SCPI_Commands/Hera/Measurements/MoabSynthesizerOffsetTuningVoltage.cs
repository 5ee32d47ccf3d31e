/*
 * Measures the offset VCO tuning voltage at four offset frequencies from 2.9375 GHz to 6.0625 GHz.
 * Each datum sets the offset frequency, waits 250 ms and calls getOfsTuneVoltage, which combines
 * two analog bus readings; the shared retry and recovery loops wrap each datum. The front panel
 * frequency read on entry is written back after the loops, and the latch save and recall run on an
 * empty list.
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
    [CalTestAlgorithmAttribute(307, "Offset Tuning Voltage Test", OperationTypeEnum.Other, OperationRecoverTypeEnum.NoRecover)]
    [DesignerCategory("Code")]
    internal class MoabSynthesizerOffsetTuningVoltage : MxgSelfTestBase
    {
        public MoabSynthesizerOffsetTuningVoltage(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerOffsetTuningVoltage()
        {
        }

        /// <summary>
        /// The list is empty, so saveLatches and recallLatches receive zero-length arrays. Any
        /// latch this test is changed to write must be added here to be restored.
        /// </summary>
        private static string[] latchList = new string[] {
                                                   };
        private static uint[] latchValues = new uint[latchList.Length];

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool recoverMeas = false, retryFail = false, bAbort = false;
            int operationNumber = OperationNumber;

            SelfTestUtils.saveLatches(latchList, latchValues);

            string desc;
            double measVal;
            int datumIndex;
            PrimaryOutcome result;
            // The frequency is captured before any pass, so the restore after the loops returns to
            // the entry setting rather than one left by a recovery pass.
            double entryFrequency = Dut.Frequency_MHz;
            do
            {
                // Logs test setup and current measurement condition
                MxgCalUtils.writeLogfileHeader(this);

                // Log the system errors, if any, from when the Command module is started.
                MxgCalUtils.checkInstErrors(Dut);
                // The result is reset on each pass, so only the last pass decides the outcome.
                result = PrimaryOutcome.Pass;
                recoverMeas = false;

                datumIndex = 0;
                // recoverMeas was cleared just above, so this first gate only checks for an abort.
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        desc = "Offset Freq at 2.9375 GHz";
                        // The value is in hertz: 2937500000 is 2.9375 GHz. The four points are 1
                        // GHz apart up to 4.9375 GHz, then 1.125 GHz up to 6.0625 GHz.
                        SelfTestUtils.setOfsFreq(2937500000);
                        // Each point waits 250 ms after the frequency change before the voltages
                        // are read.
                        MiscUtils.sleep(250);
                        measVal = getOfsTuneVoltage();
                        if (!compareDatumToLimits(datumIndex, measVal, desc))
                            result = PrimaryOutcome.Fail;

                        checkFlagsAndPause(datumIndex, measVal, desc, out retryFail, out recoverMeas, out bAbort);
                    } while (retryFail);

                    // Only the value from the final attempt is recorded.
                    addTestResult(datumIndex, measVal, desc);
                }

                datumIndex = 1;
                // This datum is skipped when an abort is pending or the previous datum requested a
                // recovery. A recovery restarts from datum 0.
                if (recoverMeas == false && !AbortRequested)
                {
                    do
                    {
                        desc = "Offset Freq at 3.9375 GHz";
                        SelfTestUtils.setOfsFreq(3937500000);
                        MiscUtils.sleep(250);
                        measVal = getOfsTuneVoltage();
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
                        desc = "Offset Freq at 4.9375 GHz";
                        SelfTestUtils.setOfsFreq(4937500000);
                        MiscUtils.sleep(250);
                        measVal = getOfsTuneVoltage();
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
                        desc = "Offset Freq at 6.0625 GHz";
                        SelfTestUtils.setOfsFreq(6062500000);
                        MiscUtils.sleep(250);
                        measVal = getOfsTuneVoltage();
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

            // The frequency is restored once, after the last pass and before the latch recall.
            Dut.Frequency_MHz = entryFrequency;

            SelfTestUtils.recallLatches(latchList, latchValues);

            return result;
        }

        /// <summary>
        /// Returns pretune - (10/111)(pretune - error), which equals (101/111)pretune +
        /// (10/111)error. Example: with pretune 5.0 V and error 3.89 V, the difference is 1.11 V,
        /// 10/111 of that is 0.1 V, and the result is 4.9 V.
        /// </summary>
        private double getOfsTuneVoltage()
        {
            // Both readings pass the same arguments (1024, 20, 1) as the kept readings in the
            // other tests.
            double pretuneVoltage = Dut.ReadAbus("RF: OFFSET_DAC_PRETUNE", 1024, 20, 1);
            double errorVoltage = Dut.ReadAbus("RF: OFFSET_VCO_TUNE", 1024, 20, 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugHighVerbosity, "Offset Pretune voltage is " + pretuneVoltage + " V.");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugHighVerbosity, "Offset Error voltage is " + errorVoltage + " V.");
            double measVal = (pretuneVoltage - 10.0/111.0 * (pretuneVoltage - errorVoltage)); //10/111 is the offset loop buffer gain
            // Only the derived voltage is logged at low verbosity; the two raw readings appear
            // only at high verbosity.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugLowVerbosity, "Offset VCO tuning voltage is " + measVal + " V.");
            return measVal;
        }
    }
}
