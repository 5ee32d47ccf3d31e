/*
 * Checks the sum PLL unlock detector at 562.5 MHz. With the loop left as zeroSumInt sets it, the
 * indicator must read locked. Then, with RF: SYNTH_SUM_OPEN_LOOP_L written to 0 and the pretune
 * DAC set 25 counts below and then above its starting value, it must read under and then over.
 * Each of the three results is 1 when GetSumIndicatorValue returns the expected code (3, 1 or 2)
 * and 0 otherwise, and is checked against limits. The frequency and three latches are saved before
 * the loop and restored after it, so the DAC and open-loop settings from the last step stay in
 * place until then.
 */
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Debug;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Utilities.PowerCal;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DeviceInterface;
using Agilent.TMFramework.DeviceInterface.Interfaces.RmtData;
using Agilent.TMFramework.DeviceInterface.Instrument;
using Agilent.TMFramework.DeviceInterface.Instrument.Attributes;
using Agilent.TMFramework.DeviceInterface.Instrument.Constants;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(314, "Sum PLL Unlock Detector Test", OperationTypeEnum.Automatic,
        OperationRecoverTypeEnum.None), DesignerCategory("Code")]
    internal class MoabSynthesizerSumPllUnlockDetector : MxgSelfTestBase
    {
        /// <summary>
        /// saveLatches fills latchValues by index, and recallLatches writes those values back after
        /// the final pass.
        /// </summary>
        private static string[] latchList = {"RF: INT_ENABLE", "RF: SYNTH_SUM_OPEN_LOOP_L", "RF: SYNTH_SUM_PRETUNE_DAC"};
        private static uint[] latchValues = new uint[latchList.Length];

        public MoabSynthesizerSumPllUnlockDetector(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerSumPllUnlockDetector()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool testRepeat = false;
            bool promptToVerify = false;
            bool abortFlag = false;

            int testIndex = OperationNumber;
            SelfTestUtils.saveLatches(latchList, latchValues);

            PrimaryOutcome testOutcome;
            // The frequency is saved once, before the loop, so repeat passes don't capture the
            // 562.5 MHz test setting.
            double originalFrequency = Dut.Frequency_MHz;

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                testOutcome = PrimaryOutcome.Pass;
                testRepeat = false;

                Dut.Frequency_MHz = 562.5;

                int intEnableVal = (int) Dut.ReadLatch("RF: INT_ENABLE");
                // The mask 16777167 is 0xFFFFCF, so any bits above bit 23 are cleared as well. The
                // latch isn't restored within the loop. A repeat pass masks the already-masked
                // value, which leaves it unchanged, and the saved value comes back through
                // recallLatches.
                Dut.WriteLatch("RF: INT_ENABLE", intEnableVal & 16777167); // clear bits 4 and 5

                SelfTestUtils.zeroSumInt();
                // The DAC value is read after zeroSumInt, and both offset steps are taken from it.
                // On a repeat pass it is read again, so the offsets are relative to whatever the
                // latch holds at that point.
                int origDacVal = (int) Dut.ReadLatch("RF: SYNTH_SUM_PRETUNE_DAC");


                // Test for "PLL Locked" in the middle of the voltage range
                int iiDataPoint = 0;
                string criteria;
                double measResult;
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "PLL Locked";
                        // This step changes neither the open-loop latch nor the DAC.
                        measResult = (MxgUtilities.GetSumIndicatorValue(Dut) == 3) ? 1 : 0;
                        if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }
                        checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                           out testRepeat, out abortFlag);
                    }
                    while (promptToVerify == true);
                    // check limits, user retest, set flags
                    addTestResult(iiDataPoint, measResult, criteria);
                }

                // Test for "PLL Under" at 25 less than the mid-range voltage
                iiDataPoint = 1;
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "PLL Under";
                        Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
                        // The value is computed from origDacVal each time, so a verify retry
                        // writes the same value. For example, 2048 gives 2023.
                        Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", origDacVal - 25);
                        // The 100 ms wait comes before the indicator is read.
                        MiscUtils.sleep(100);
                        measResult = (MxgUtilities.GetSumIndicatorValue(Dut) == 1) ? 1 : 0;
                        if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }
                        checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                           out testRepeat, out abortFlag);
                    }
                    while (promptToVerify == true);
                    // check limits, user retest, set flags
                    addTestResult(iiDataPoint, measResult, criteria);
                }

                // Test for "PLL Over" at 25 more than the mid-range voltage
                iiDataPoint = 2;
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "PLL Over";
                        Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
                        // The offset is taken from the original value, not from the under step, so
                        // 2048 gives 2073, 50 counts above the under setting.
                        Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", origDacVal + 25);
                        MiscUtils.sleep(100);
                        measResult = (MxgUtilities.GetSumIndicatorValue(Dut) == 2) ? 1 : 0;
                        if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }
                        checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                           out testRepeat, out abortFlag);
                    }
                    while (promptToVerify == true);
                    // check limits, user retest, set flags
                    addTestResult(iiDataPoint, measResult, criteria);
                }

                if (AbortRequested)
                {
                    testOutcome = PrimaryOutcome.Abort;
                }

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome);
            }
            while (testRepeat == true);

            // The frequency is restored once, after the final pass, before the latches are
            // recalled.
            Dut.Frequency_MHz = originalFrequency;

            SelfTestUtils.recallLatches(latchList, latchValues);

            return testOutcome;
        }
    }
}
