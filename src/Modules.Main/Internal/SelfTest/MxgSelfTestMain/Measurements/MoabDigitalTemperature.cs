/*
 * Measures board temperatures as six data points per pass. Four ABUS voltages are converted to
 * degrees C, one FPGA reading is used as read, and the last point is the spread between the
 * converted readings. Converted readings are collected in tempResult, which the last step sorts to
 * take the maximum minus the minimum. If checkFlagsAndPause requests a repeat, the remaining steps
 * are skipped and the pass restarts with tempResult cleared. The synthesizer sensor is read only
 * on triple-loop units, so the spread covers three or four readings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.Modules.CalTest.Utilities.FrequencyList;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Debug;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Utilities.PowerCal;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.DataStoreInterface;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DeviceInterface;
using Agilent.TMFramework.DeviceInterface.Interfaces.RmtData;
using Agilent.TMFramework.DeviceInterface.Instrument;
using Agilent.TMFramework.DeviceInterface.Instrument.Attributes;
using Agilent.TMFramework.DeviceInterface.Instrument.Constants;
using Agilent.TMFramework.ExceptionService;
using Agilent.CalTest.Modules.Utilities.Interfaces;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(104, "Board Temperature Test", OperationTypeEnum.Automatic, OperationRecoverTypeEnum.None),
    DesignerCategory("Code")]
    internal class MoabDigitalTemperature : MxgSelfTestBase
    {
        public MoabDigitalTemperature(IContainer container)
            : base(container)
        {
        }

        public MoabDigitalTemperature()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool testRepeat = false;
            bool promptToVerify = false;
            bool abortFlag = false;

            int testIndex = OperationNumber;
            PrimaryOutcome testOutcome;
            // Holds the converted readings of data points 0, 2, 3 and 4. The FPGA reading of point
            // 1 is not added.
            List<double> tempResult = new List<double>();

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                testOutcome = PrimaryOutcome.Pass;
                testRepeat = false;
                // Cleared on every pass so that a repeat doesn't mix in readings from the previous
                // pass.
                tempResult.Clear();

                string criteria;
                double measResult;

                // Test for "Digital Temperature Sense" 
                int iiDataPoint = 0;
                string temps;

                // testRepeat is always false here. In the later steps, the same guard skips the
                // step when an earlier step asked for a repeat.
                if (false == testRepeat && !AbortRequested)
                {
                    // countBefore marks where this sensor's reading starts, so the RemoveRange
                    // below drops a reading added by an earlier verify round. Each sensor then
                    // contributes exactly one entry. On the first round the range is empty and
                    // nothing is removed.
                    int countBefore = tempResult.Count;
                    do
                    {
                        criteria = "Digital Temperature Sense";
                        tempResult.RemoveRange(countBefore, tempResult.Count - countBefore);
                        double v = Dut.ReadAbus("RF: TEMP_SENSE", 1024, 20, 0);
                        // Dividing by 10e-3 (0.01) multiplies by 100. For example, v = 3.0 gives
                        // 3.0 − (12 / 11000 × 16.2) − 2.98 ≈ 0.00233, then × 100 ≈ 0.23, plus 25 ≈
                        // 25.23 C.
                        measResult = 25 + (v - (15 - v) / 11000 * 16.2 - 2.98) / 10e-3;
                        
                        tempResult.Add(measResult);

                        temps = String.Format("Voltage at RF: TEMP_SENSE is {0}.  This corresponds to a temperature of {1} C.", v, measResult);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, temps);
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


                // Test for "Bridge FPGA Temperature" 
                iiDataPoint = 1;
                // This step is skipped if the previous step requested a repeat or an abort is
                // pending.
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "Bridge FPGA Temperature";

                        // The raw ABUS value is compared to limits directly and is left out of
                        // tempResult, so it doesn't affect the spread.
                        measResult = Dut.ReadAbus("RF: FPGA_TEMP", 1024, 20, 0);

                        temps = String.Format("Bridge FPGA temperature is {0}.", measResult);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, temps);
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


                // Test for "PS Temperature Sense" 
                iiDataPoint = 2;
                if (false == testRepeat && !AbortRequested)
                {
                    // The same countBefore and RemoveRange pattern keeps exactly one PS reading in
                    // the list across verify rounds.
                    int countBefore = tempResult.Count;
                    do
                    {
                        criteria = "PS Temperature Sense";
                        tempResult.RemoveRange(countBefore, tempResult.Count - countBefore);
                        double v = Dut.ReadAbus("RF: SAIL_TEMP", 1024, 20, 0);
                        double temp_B = (v * 14 / 13 - 2.73) / 10e-3;
                        // This value is the one recorded. For example, v = 2.9 gives 2.9 × 20.1 /
                        // 19.1 ≈ 3.0518, minus 2.73 = 0.3218, then × 100 ≈ 32.18 C.
                        double temp_AB = (v * 20.1 / 19.1 - 2.73) / 10e-3;
                        measResult = temp_AB;
                        tempResult.Add(measResult);

                        temps = String.Format("Voltage at RF: SAIL_SENSE is {0}.  This corresponds to a temperature of {1} C.", v, measResult);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, temps);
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

                // Test for "Synthesizer Temperature Sense" ----single and dual loop mUWAVE units do not have this sensor
                iiDataPoint = 3;
                // On units that are not triple loop, data point 3 is never recorded and the spread
                // uses one reading fewer.
                if (Dut.IsTripleLoop)
                {
                    if (false == testRepeat && !AbortRequested)
                    {
                        int countBefore = tempResult.Count;
                        do
                        {
                            criteria = "Synthesizer Temperature Sense";
                            tempResult.RemoveRange(countBefore, tempResult.Count - countBefore);
                            double v = Dut.ReadAbus("RF: VCO_TEMPSENS", 1024, 20, 0);
                            // The reading is scaled by 100, so 0.35 V becomes 35 C.
                            measResult = v * 100;
                            tempResult.Add(measResult);

                            temps = String.Format("Voltage at RF: VCO_TEMPSENS is {0}.  This corresponds to a temperature of {1} C.", v, measResult);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, temps);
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
                }


                // Test for "ALC Temperature Sense"
                iiDataPoint = 4;
                if (false == testRepeat && !AbortRequested)
                {
                    int countBefore = tempResult.Count;
                    do
                    {
                        criteria = "ALC Temperature Sense";
                        tempResult.RemoveRange(countBefore, tempResult.Count - countBefore);
                        double v = Dut.ReadAbus("RF: ALC_TC", 1024, 20, 0);
                        // The same ×100 scaling as the synthesizer sensor is used, so 0.28 V
                        // reports 28 C.
                        measResult = v * 100;
                        tempResult.Add(measResult);

                        temps = String.Format("Voltage at RF: ALC_TC is {0}.  This corresponds to a temperature of {1} C.", v, measResult);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, temps);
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


                // Test for "Max Temperature Difference" 
                iiDataPoint = 5;
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "Max Temperature Difference";

                        // The sort is in place and ascending. For readings 31.2, 29.8, 35.0 and
                        // 33.1, the result is 35.0 − 29.8 = 5.2.
                        tempResult.Sort();
                        // The list would be empty only if the data point 0 block was skipped, and
                        // then the indexing would throw. Normally that block has run and added at
                        // least one entry.
                        measResult = tempResult[tempResult.Count - 1] - tempResult[0];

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



                // An abort overrides any Pass or Fail already set.
                if (AbortRequested)
                {
                    testOutcome = PrimaryOutcome.Abort;
                }

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome);
            }
            while (testRepeat == true);

            // Only the outcome of the last pass is returned.
            return testOutcome;
        }
    }
}
