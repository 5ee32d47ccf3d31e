/*
 * Runs an 18-condition self-test of a frequency-multiplier signal path at table frequencies from
 * 10.005 to 40 GHz, producing one datum per condition that is checked against limits and recorded.
 * UserRun saves the latches it will change and reads a box temperature used for a per-row
 * temperature correction. It then walks the testParams table in order: measurement rows tune the
 * multiplier attenuators and gain DAC through set20MultDetLvl and MultDetSet, read a detector and
 * store a corrected value in mod20MultOutArray, while delta rows subtract values already stored.
 * Row 0 also searches for the ALC modulator offset DAC setting with setAlcDetOut, and later rows
 * re-apply that setting through resetModCurrent. Rows above the instrument's maximum frequency are
 * skipped, and the frequency and saved latches are written back at the end.
 */
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using MfgUtils = Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
   {
    [CalTestAlgorithmAttribute( 1402, "Mw 40GHz Doubler RF Paths Test", OperationTypeEnum.UIBased , OperationRecoverTypeEnum.None )]
    
    // Sets default category for Visual Studio Forms Designer.
    [DesignerCategory("Code")]
    internal class Mw40GHzDoublerRFPaths : MxgSelfTestBase
    {
        public Mw40GHzDoublerRFPaths(System.ComponentModel.IContainer container):
            base(container)
        {
        }

        //This constructor is provided to support the dynamic invocation requirements


        public Mw40GHzDoublerRFPaths()
        {
           
        }

        
        
        /// <summary>
        /// Runs the table inside a repeatable pass, then writes back the starting frequency and
        /// saved latches and returns the outcome of the final pass.
        /// </summary>
        public override PrimaryOutcome UserRun(object [] passParameters)
        {
           
            initSelfTestUtils();
            bool abortFlag = false;
            // Drives the outer do-while: when checkFlagsAndPause sets it for the last condition
            // run, the whole pass, from header to footer, runs again.
            bool testRepeat = false;
            // Reruns only the current condition, inside the inner do-while, while
            // checkFlagsAndPause sets it.
            bool condRepeat = false;
            // Value for the current condition; -999 marks a condition whose tuning or offset
            // search failed.
            double datumValue = 0;
            // Offset DAC setting captured in row 0 and re-applied by every later measurement row
            // through resetModCurrent; it stays 0 if row 0's multiplier tuning fails on the first
            // pass.
            double modCurrentLevel = 0;
            // Used only by row 1 as its output detector error against row 0's output target.
            double modOffset = 0;
            // ALC level DAC value written by both setAlcDetOut and resetModCurrent, so row 0 and
            // the later rows share one ALC level.
            double modInAlcDetOut = 42e3;
            double tempCorrection;
            double modTemp;
        
            // Front-panel frequency on entry, written back after the outer loop.
            double modInFrequencySetting = ((ISourceAdjustment)Dut).Frequency_MHz;
            // Upper bound for the second batch: rows whose testFrequency exceeds it are skipped.
            double maxFrequency = Dut.MaxFrequency_MHz;
        
            // One slot per tParams row, with the same index. Measurement rows fill their own slot
            // and delta rows read earlier slots, so the table order must keep each measurement row
            // ahead of the deltas that use it. Slots that are never written stay 0, and stored
            // values carry no temperature correction.
            double[] mod20MultOutArray = new double[18];
        
            // Copy of the row index, handed to the limit, pause and result methods and switched on
            // by the delta branches.
            int testCount = 0;
            int insOperNum = OperationNumber;
            string messageString;
            // Detector node read for most stored values, and the node detSettled waits on.
            string hibxLatch = "MW: HIBx10";
        
        
            // Save the current modulation path state since we will be doing ALC work and
            // the modulation path test conditions are set by the diag cal
            SelfTestUtils.saveLatches(latchList, latchValues);

            // One step per table row. IncrementProgress is only called for rows that actually run,
            // so skipped high-frequency rows leave steps unused.
            base.SetProgressBarTotalSteps(18);

            // The table below alternates rows: even indexes are measurements with detector
            // targets, starting attenuator and gain settings and an output error factor, and odd
            // indexes are deltas that fill only the name, temperature factor, sign and frequency.
            // Branches pick rows by name, so names must stay as written.
            PrimaryOutcome moduleOutcome;

        // Get the test condition parameters
        testParams[] tParams = new testParams[] {
            new testParams("Filter Edge 20.01 GHz ModDrv" ,       0.030,1,20010,0.9890,-3.1659,                0.75,54,34,1800,0),
            new testParams("Filter 20.01-10.005 GHz Delta",       0.023,-1,10005,0,0,0,0,0,0,0),
            new testParams("Filter Mid 23.0 GHz"             ,    0.1876,+1,23000,0.9316,-3.8217,0.68,57,36,1800,-0.29),
            new testParams("Filter 20.01-23 GHz Delta"  ,         0.1777,-1,23000,0,0,0,0,0,0,0),
            new testParams("Filter Edge 25.59 GHz"    ,           0.1266,+1,25590,0.8773,-3.8512, 0.70,44,37,1900,-0.29),
            new testParams("Filter 25.59-23 GHz Delta",           0.060,-1,25590,0,0,0,0,0,0,0),
            new testParams("Filter Edge 25.6 GHz"   ,             0.1979,+1,25600,0.8735,-3.8601,0.70,44,33,1700,-0.29),
            new testParams("Filter 25.6-25.59 GHz Delta",         0.0708,+1,25600,0,0,0,0,0,0,0),
            new testParams("Filter Mid 29.0 GHz"   ,              0.1004,+1,29000,0.8082,-4.4715,0.75,48,34,2100,-0.29),
            new testParams("Filter 25.6-29 GHz Delta",            0.0985,+1,29000,0,0,0,0,0,0,0),
            new testParams("Filter Edge 31.99 GHz"   ,            0.0187,+1,31990,0.7529,-4.4971,0.75,45,39,2200,-0.29),
            new testParams("Filter 31.99-29 GHz Delta",           0.0852,-1,31990,0,0,0,0,0,0,0),
            new testParams("Filter Edge 32.0 GHz"   ,             0.0506,+1,32000,0.7529,-4.4971,0.75,45,42,2100,-0.29),
            new testParams("Filter 32-31.99 GHz Delta",           0.0343,+1,32000,0,0,0,0,0,0,0),
            new testParams("Filter Mid 36.0 GHz" ,                0.0371,+1,36000,0.7529,-4.4971,0.77,50,43,2000,-0.35),
            new testParams("Filter 32-36 GHz Delta",              0.0106,+1,36000,0,0,0,0,0,0,0),
            new testParams("Filter Edge 40.0 GHz",                0.0237,-1,40000,0.6133,-5.2469,0.77,49,47,2400,-0.35),
            new testParams("Filter 40-36 GHz Delta",              0.0579,-1,40000,0,0,0,0,0,0,0),
            };


            SelfTestUtils.initOutput();
            Dut.WriteDevice("diag:fmwr:test 3103,0,4,''");
            // Read once before the loop, scaled by 100 and logged as degrees C. Every row's
            // temperature correction uses it, and a repeated pass reuses the same reading.
            modTemp = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_TC",128,20,0)*100;
            messageString = String.Format("Measured box temperature is {0} C.\n",modTemp);
            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
        
            // Loop around until the instrument says it is OK
            do
                {
                    // Each pass writes a header and a footer around one full run of the table and
                    // checks for instrument errors at both ends.
                    MxgCalUtils.writeLogfileHeader(this);
                    MxgCalUtils.checkInstErrors(Dut);
                    // Reset at the start of each pass, so a failure in an earlier pass does not
                    // carry into the outcome that is returned.
                    moduleOutcome = PrimaryOutcome.Normal;
                    testRepeat = false;
                    // testRepeat has just been cleared, so the table runs on every pass unless an
                    // abort was requested; in that case the pass ends as Aborted without
                    // measuring.
                    if (!testRepeat && !AbortRequested)
                        {
        
                            // First batch: rows 0 to 9, all at or below 29 GHz, run without the
                            // frequency check. Row 0 must run first because it fills slot 0 and
                            // sets modCurrentLevel for every later row.
                            for (int i = 0; i <= 9; i++)
                                {
                                    testCount = i;
        
                                    // Logs the row's parameters before measuring; the second batch
                                    // repeats this block for rows 10 onward.
                                    messageString = String.Format("Test Condition: {0}", tParams[i].testConditionName);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    messageString = String.Format("  Temperature Scale Value: {0}", tParams[i].tempScaleFactor);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    messageString = String.Format("  Temperature Scale Sign: {0}", tParams[i].tempScaleSign);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    messageString = String.Format("  Test Frequency: {0}", tParams[i].testFrequency);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    messageString = String.Format("  Input Detector: {0}", tParams[i].inputDetector);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    messageString = String.Format("  Cal Target Value Scale factor: {0}", tParams[i].calTargetScale );
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    messageString = String.Format("  Output Detector: {0}", tParams[i].outputDetector);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    messageString = String.Format("  First Attenuator: {0}", tParams[i].attenuator1);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    messageString = String.Format("  Second Attenuator: {0}", tParams[i].attenuator2);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    messageString = String.Format("  Gain DAC: {0}", tParams[i].gainDAC);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    messageString = String.Format("  Output Detector Error Correction: {0}", tParams[i].outputDetErrCor);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                    // The correction is sign * (modTemp - 38.6) * factor / 55. For
                                    // example, row 2 at 48.6 C gives +1 * 10 * 0.1876 / 55 ≈
                                    // 0.0341. It is 0 at 38.6 C and changes sign below that. It is
                                    // computed outside the repeat loop, so reruns reuse it.
                                    tempCorrection = tParams[i].tempScaleSign * ((modTemp - 38.6)* tParams[i].tempScaleFactor/ 55);
                                    messageString = String.Format("  Temperature Correction: {0}", tempCorrection);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);

                                    // Each rerun repeats the branch below in full and recomputes
                                    // datumValue before the limits are checked again.
                                    do  // outer loop for pressing MFG PASS/FAIL
                                    {
                                       
                                   
                                        // Branches are chosen by exact or partial matches on
                                        // testConditionName, so renaming a table row changes which
                                        // branch runs. Row 0 tunes the multiplier, searches for
                                        // the modulator offset and reports the MOD_CURRENT
                                        // reading.
                                        if (tParams[i].testConditionName.Equals("Filter Edge 20.01 GHz ModDrv"))
                                        {
                                            ((ISourceAdjustment)Dut).Frequency_MHz = tParams[i].testFrequency;
                                            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Setting front panel frequency to " + tParams[i].testFrequency + " MHz");

                                            // enable the mod output switch since the Modulator multiplier tests are terminated
                                            ((ISourceAdjustment)Dut).WriteLatch("MW: MOD_OUT_OPEN_H", 1);
                                            // MOD_OUT_OPEN_H is held at 1 only while the
                                            // multiplier is tuned and is cleared right after. The
                                            // targets are the detector values times
                                            // calTargetScale: 0.9890 * 0.75 ≈ 0.742 V at the input
                                            // and -3.1659 * 0.75 ≈ -2.374 V at the output.
                                            double tmpDoubler1Gain = set20MultDetLvl(tParams[i].inputDetector * tParams[i].calTargetScale, tParams[i].outputDetector * tParams[i].calTargetScale, tParams[i].attenuator1, tParams[i].attenuator2, tParams[i].gainDAC);
                                            ((ISourceAdjustment)Dut).WriteLatch("MW: MOD_OUT_OPEN_H", 0);
                                            // Preset so that the datum reports -999 whenever
                                            // either the tuning or the offset search fails.
                                            datumValue = -999;
                                            if (tmpDoubler1Gain != -999)
                                            {
                                                // Searches ALC_MOD_OFFSET_DAC until HIBx10 reads
                                                // -1.0 V, using the shared level DAC value and a
                                                // delay of 800. The stored reading becomes the
                                                // reference that row 1 subtracts from, and that
                                                // later deltas use.
                                                mod20MultOutArray[i] = setAlcDetOut(modInAlcDetOut, "MW: ALC_MOD_OFFSET_DAC", 800);
                                                if (mod20MultOutArray[i] != -999)
                                                    {
                                                        // Recomputes the output error as the MULT20_OUTP
                                                        // reading minus 0.75 times the row's input detector
                                                        // value (0.9890 * 0.75 ≈ 0.742). This replaces the
                                                        // residual that set20MultDetLvl returned and feeds
                                                        // the correction on the next line.
                                                        tmpDoubler1Gain = ((ISourceAdjustment)Dut).ReadAbus("MW: MULT20_OUTP", 1024, 20, 0) - tParams[i].inputDetector * 0.75;
                                                        // Row 0's outputDetErrCor is 0, so multDetErrCor
                                                        // returns 1 / exp(0) = 1 and the stored value is
                                                        // left unchanged with the current table.
                                                        mod20MultOutArray[i] = mod20MultOutArray[i] * multDetErrCor(tmpDoubler1Gain, tParams[i].outputDetErrCor);
                                                        tempCorrection = tParams[i].tempScaleSign * ((modTemp - 38.6) * tParams[i].tempScaleFactor / 55);
                                                        // Row 0's datum is the MOD_CURRENT reading plus the
                                                        // temperature correction, not the HIBx10 value
                                                        // stored in slot 0.
                                                        datumValue = ((ISourceAdjustment)Dut).ReadAbus("MW: MOD_CURRENT", 1024, 20, 0) + tempCorrection;
                                                        messageString = string.Format("  ** DATUM value + temp correction = {0}", datumValue);
                                                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                    }
                                                // Captured whenever the multiplier tuning succeeded,
                                                // including the case where setAlcDetOut failed and
                                                // left the DAC at 4095. Later rows re-apply this
                                                // value instead of repeating the search.
                                                modCurrentLevel = ((ISourceAdjustment)Dut).ReadLatch("MW: ALC_MOD_OFFSET_DAC");
                                            }

                                        }
                                        else if (tParams[i].testConditionName.Equals("Filter 20.01-10.005 GHz Delta"))
                                            {
                                                // Row 1 keeps row 0's tuned multiplier settings: it
                                                // reads the three latches, changes the frequency,
                                                // then writes them back so the 10.005 GHz reading
                                                // uses the same attenuators and gain DAC.
                                                double tmpMult20Atten1 = ((ISourceAdjustment)Dut).ReadLatch("MW: MULT20_ATTEN1");
                                                double tmpMult20Atten2 = ((ISourceAdjustment)Dut).ReadLatch("MW: MULT20_ATTEN2");
                                                double tmpMult20GainDac = ((ISourceAdjustment)Dut).ReadLatch("MW: MULT20_GAIN_DAC");
                                                ((ISourceAdjustment)Dut).Frequency_MHz = tParams[i].testFrequency;
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Setting front panel frequency to " + tParams[i].testFrequency + " MHz");
                                                ((ISourceAdjustment)Dut).WriteLatch("MW: MULT20_ATTEN1", tmpMult20Atten1);
                                                ((ISourceAdjustment)Dut).WriteLatch("MW: MULT20_ATTEN2", tmpMult20Atten2);
                                                ((ISourceAdjustment)Dut).WriteLatch("MW: MULT20_GAIN_DAC", tmpMult20GainDac);
                                                // Waits for the detector to settle after the
                                                // frequency change and latch writes, before reading.
                                                SelfTestUtils.detSettled(hibxLatch, 0.7, 40, 150);
                                                // Error against row 0's output target: the
                                                // MULT20_OUTP reading minus (-3.1659 * 0.75), which
                                                // is the reading plus about 2.374.
                                                modOffset = ((ISourceAdjustment)Dut).ReadAbus("MW: MULT20_OUTP", 1024, 20, 0) - tParams[0].outputDetector * tParams[0].calTargetScale;
                                                // Row 1's outputDetErrCor is 0, so the correction
                                                // factor is 1 and the stored value is the raw HIBx10
                                                // reading.
                                                mod20MultOutArray[i] = ((ISourceAdjustment)Dut).ReadAbus(hibxLatch, 1024, 20, 0) * multDetErrCor(modOffset, tParams[i].outputDetErrCor);
                                                // The datum is the change from row 0's stored value,
                                                // plus this row's temperature correction computed
                                                // before the loop.
                                                datumValue = mod20MultOutArray[i] - mod20MultOutArray[0] + tempCorrection;
                                                messageString = string.Format("  ** DATUM value + temp correction = {0}", datumValue);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                
                                            }
                                            else if (tParams[i].testConditionName.Contains("Delta"))
                                                {
                                                    // The remaining odd rows in this batch take
                                                    // differences of slots already filled in this pass.
                                                    // Row 1 never reaches this point because the
                                                    // exact-name branch above catches it first. For
                                                    // example, row 3 is slot 0 (20.01 GHz) minus slot 2
                                                    // (23.0 GHz).
                                                    switch (testCount)
                                                        {
                                                            // Modulator Test Delta
                                                            case 3:
                                                                datumValue = mod20MultOutArray[0] - mod20MultOutArray[2];
                                                                break;
                                                            case 5:
                                                                datumValue = mod20MultOutArray[4] - mod20MultOutArray[2];
                                                                break;

                                                            // RF path Multiplier Test Deltas
                                                            case 7:
                                                                datumValue = mod20MultOutArray[6] - mod20MultOutArray[4];
                                                                break;
                                                            case 9:
                                                                datumValue = mod20MultOutArray[6] - mod20MultOutArray[8];
                                                                break;
                                                        }

                                                    // A delta adds only its own row's temperature
                                                    // correction; the slots it subtracts hold values
                                                    // without any correction.
                                                    datumValue = datumValue + tempCorrection;
                                                    messageString = string.Format("  ** DATUM value + temp correction = {0}", datumValue);
                                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                }
                                                else
                                                {
                                                ((ISourceAdjustment)Dut).Frequency_MHz = tParams[i].testFrequency;
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Setting front panel frequency to " + tParams[i].testFrequency + " MHz");
                                                // Restores the ALC open-loop state and row 0's
                                                // offset DAC after the frequency change, because
                                                // setAlcDetOut is not run again for these rows.
                                                resetModCurrent(modInAlcDetOut, modCurrentLevel);
                                                // For example, row 2 targets 0.9316 * 0.68 ≈ 0.633 V
                                                // at the input and -3.8217 * 0.68 ≈ -2.599 V at the
                                                // output, starting from attenuators 57 and 36 and
                                                // gain DAC 1800.
                                                double tmpDoubler1Gain = set20MultDetLvl(tParams[i].inputDetector * tParams[i].calTargetScale, tParams[i].outputDetector * tParams[i].calTargetScale, tParams[i].attenuator1, tParams[i].attenuator2, tParams[i].gainDAC);
                                                // On success, the stored value is the HIBx10 reading
                                                // times exp(-residual * outputDetErrCor). With a
                                                // residual of 0.1 and a factor of -0.29, that is
                                                // about 1.029 times the reading.
                                                mod20MultOutArray[i] = (tmpDoubler1Gain == -999) ? -999 : ((ISourceAdjustment)Dut).ReadAbus(hibxLatch, 1024, 20, 0) * multDetErrCor(tmpDoubler1Gain, tParams[i].outputDetErrCor);
                                                datumValue = (tmpDoubler1Gain == -999) ? -999 : mod20MultOutArray[i] + tempCorrection;
                                                messageString = string.Format("  ** DATUM value + temp correction = {0}", datumValue);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                }

                                        // Limits are checked by row index and name. Any failing
                                        // row marks the pass Failed, and a passing rerun later in
                                        // the same pass does not clear it.
                                        if (!compareDatumToLimits(testCount, datumValue, tParams[i].testConditionName))
                                            moduleOutcome = PrimaryOutcome.Failed;
                    
                                        // waitForFinalPass AKA pressMFGPASS
                                        checkFlagsAndPause(testCount, datumValue, tParams[i].testConditionName, out condRepeat, out testRepeat, out abortFlag);
                        
                                }  while (condRepeat == true);  // end do-while from terminalPause
                        
                                // Recorded once per condition, after its rerun loop ends, using
                                // the last datum computed.
                                addTestResult(testCount, datumValue, tParams[i].testConditionName);
                                base.IncrementProgress();
                   
                                }
                        
                            // Run second batch of tests.  Skip tests above the instrument's maximum frequency
                            for (int i = 10; i < tParams.Length; i++)
                            {
                                // Second batch: rows 10 to 17, from 31.99 GHz up. Each delta row
                                // has the same frequency as the newest slot it reads, and its
                                // other slot is at a lower frequency, so the check never runs a
                                // delta whose inputs were skipped.
                                testCount = i;

                                // True when the row's frequency is at or below maxFrequency. With
                                // a 36000 MHz maximum, rows 10 to 15 run while rows 16 and 17 are
                                // skipped, and slots 16 and 17 stay 0.
                                bool frequenciesEqual = (tParams[i].testFrequency <= maxFrequency);
                        
                                if (frequenciesEqual)
                                {
        
                                                messageString = String.Format("Test Condition: {0}", tParams[i].testConditionName);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                messageString = String.Format("  Temperature Scale Value: {0}", tParams[i].tempScaleFactor);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                messageString = String.Format("  Temperature Scale Sign: {0}", tParams[i].tempScaleSign);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                messageString = String.Format("  Test Frequency: {0}", tParams[i].testFrequency);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                messageString = String.Format("  Input Detector: {0}", tParams[i].inputDetector);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                messageString = String.Format("  Cal Target Value Scale factor: {0}", tParams[i].calTargetScale);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                messageString = String.Format("  Output Detector: {0}", tParams[i].outputDetector);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                messageString = String.Format("  First Attenuator: {0}", tParams[i].attenuator1);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                messageString = String.Format("  Second Attenuator: {0}", tParams[i].attenuator2);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                messageString = String.Format("  Gain DAC: {0}", tParams[i].gainDAC);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                messageString = String.Format("  Output Detector Error Correction: {0}", tParams[i].outputDetErrCor);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                tempCorrection = tParams[i].tempScaleSign * ((modTemp - 38.6) * tParams[i].tempScaleFactor / 55);
                                                messageString = String.Format("  Temperature Correction: {0}", tempCorrection);
                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);

                                                do  // outer loop for pressing MFG PASS/FAIL
                                                {


                                                         // Every odd row from 11 to 17 contains Delta and is
                                                         // computed from stored slots. For example, row 13 is
                                                         // slot 12 (32.0 GHz) minus slot 10 (31.99 GHz).
                                                         if (tParams[i].testConditionName.Contains("Delta"))
                                                            {

                                                                switch (testCount)
                                                                    {
                                                                        // Modulator Test Delta
                                                                        case 11:
                                                                            datumValue = mod20MultOutArray[10] - mod20MultOutArray[8];
                                                                            break;
                                                                        case 13:
                                                                            datumValue = mod20MultOutArray[12] - mod20MultOutArray[10];
                                                                            break;
                                                                        case 15:
                                                                            datumValue = mod20MultOutArray[12] - mod20MultOutArray[14];
                                                                            break;
                                                                        case 17:
                                                                            datumValue = mod20MultOutArray[16] - mod20MultOutArray[14];
                                                                            break;
                                                                     }

                                                                datumValue = datumValue + tempCorrection;
                                                                messageString = string.Format("  ** DATUM value + temp correction = {0}", datumValue);
                                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                    
                                                            }
                                                        else
                                                            {
                                                                ((ISourceAdjustment)Dut).Frequency_MHz = tParams[i].testFrequency;
                                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Setting front panel frequency to " + tParams[i].testFrequency + " MHz");
                                                                // Same measurement steps as the last branch of the
                                                                // first batch, re-applying row 0's offset DAC before
                                                                // tuning.
                                                                resetModCurrent(modInAlcDetOut, modCurrentLevel);
                                                                // For example, row 16 targets 0.6133 * 0.77 ≈ 0.472
                                                                // V at the input and -5.2469 * 0.77 ≈ -4.040 V at
                                                                // the output.
                                                                double tmpMultiplier = set20MultDetLvl(tParams[i].inputDetector * tParams[i].calTargetScale, tParams[i].outputDetector * tParams[i].calTargetScale, tParams[i].attenuator1, tParams[i].attenuator2, tParams[i].gainDAC);
                                                                mod20MultOutArray[i] = (tmpMultiplier == -999) ? -999 : ((ISourceAdjustment)Dut).ReadAbus(hibxLatch, 1024, 20, 0) * multDetErrCor(tmpMultiplier, tParams[i].outputDetErrCor);
                                                                datumValue = (tmpMultiplier == -999) ? -999 : mod20MultOutArray[i] + tempCorrection;
                                                                messageString = string.Format("  ** DATUM value + temp correction = {0}", datumValue);
                                                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                                                    
                                                            }

                                                        if (!compareDatumToLimits(testCount, datumValue, tParams[i].testConditionName))
                                                            moduleOutcome = PrimaryOutcome.Failed;
                                        
                                                        // waitForFinalPass AKA pressMFGPASS
                                                        checkFlagsAndPause(testCount, datumValue, tParams[i].testConditionName, out condRepeat, out testRepeat, out abortFlag);
                            
                                                        }  while (condRepeat == true);  // end do-while from terminalPause
                            
                                                        // Only rows that pass the frequency check record a
                                                        // result and advance the progress bar.
                                                        addTestResult(testCount, datumValue, tParams[i].testConditionName);
                                                        base.IncrementProgress();

                                        }

                            } // for-loop
                    }
                // An abort request overrides both Failed and Normal for this pass.
                moduleOutcome = AbortRequested ? PrimaryOutcome.Aborted : moduleOutcome;
                // Checking for instrument errors
                MxgCalUtils.checkInstErrors(Dut);
                // The footer records this pass's outcome; the loop repeats while the last
                // condition's pause returned testRepeat set.
                MxgCalUtils.writeLogfileFooter(this, moduleOutcome);
            } while (testRepeat == true); // end of do-while from pressMFGPASS

            // Reset latches modified to do the measurements
            ((ISourceAdjustment)Dut).Frequency_MHz = modInFrequencySetting;
            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Setting front panel frequency back to " + ((ISourceAdjustment)Dut).Frequency_MHz + " MHz");

            // Writes back the latch values saved at entry, undoing the ALC, modulator and
            // multiplier changes. The frequency is not in latchList, which is why it is written
            // back separately just above.
            SelfTestUtils.recallLatches(latchList, latchValues);

            // Only the final pass's outcome is returned; outcomes of earlier repeated passes
            // appear only in their footers.
            return moduleOutcome;
        }
    
        /// <summary>
        /// Puts the ALC in open loop with ALC_RF_OFF_L at 1 and the level DAC at alcLvlDAC, then
        /// iterates offsetDAC until HIBx10 reads -1.0 V within 0.001, with a settingLimit of 35.
        /// Returns the HIBx10 reading, or -999 after parking offsetDAC at 4095 if the iteration
        /// fails. delay is used only by the measurement inside the search.
        /// </summary>
        private double setAlcDetOut(double alcLvlDAC, string offsetDAC, int delay)
        {

        ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
        ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_RF_OFF_L", 1);
        ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_LVL_DAC", alcLvlDAC);
        // Wait for the detector to settle, then start minimization
        SelfTestUtils.detSettled("MW: HIBx10", 0.7, 40, 150);

        double curSetting = ((ISourceAdjustment)Dut).ReadLatch(offsetDAC);
        // The search starts from the DAC's current value, with 300 and 4095 passed as the bounds
        // of the setting, in the same argument positions where MultDetSet passes its DAC limit.
        DacSetting setting = new DacSetting((ISourceAdjustment)Dut, offsetDAC, curSetting, 300, 4095, 1);
        double curMeas = 0;
        AbusMeas meas = new AbusMeas((ISourceAdjustment)Dut, "MW: HIBx10", curMeas, delay, 100, 500);
        // This first reading is the iteration's starting measurement.
        curMeas = meas.MakeMeas();
        double desiredMeas = -1.0;
        double measAccuDelta = 0.001;
        double measOffset = 0.0;
        int settingLimit = 35;
        MinimizeOffsetIteration i1 = new MinimizeOffsetIteration("MinimizeOffset Iteration - " + offsetDAC, setting, meas,
                            curSetting, curMeas, desiredMeas, measAccuDelta, measOffset, settingLimit);

        
        int i1NumIterations;
        int i1InternalStatusCode;
        string messageString = string.Format("Moving {0} such that MW: HIBx10 is at {1} volts.", offsetDAC, desiredMeas);
        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, messageString);
        
        // On failure the DAC is left at 4095 rather than at its starting value. Row 0 then stores
        // -999 in slot 0 and keeps its datum at -999.
        if (!IterationRoutines.minimizeOffset(i1, out i1NumIterations, out i1InternalStatusCode))
            {
                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Iteration failed....\nSetting " + offsetDAC + " at 4095 and returning -999 as delta detector level.");
                ((ISourceAdjustment)Dut).WriteLatch(offsetDAC, 4095);
                return -999;
            }
            // Wait 150 ms, then start measurement
            MiscUtils.sleep(150);
            return ((ISourceAdjustment)Dut).ReadAbus("MW: HIBx10", 1024, 20, 0);
        }

        /// <summary>
        /// Tunes the multiplier path in two stages and returns the remaining output error
        /// (MULT20_OUTP minus outputDet), or -999 if either stage fails. Stage one adjusts ATTEN1
        /// so MULT20_INP reaches inputDet with MULT20_SW at 3; stage two trims MULT20_OUTP to
        /// outputDet. atten1, atten2 and gainDAC are written first as starting points.
        /// </summary>
        private double set20MultDetLvl(double inputDet, double outputDet, int atten1, int atten2, int gainDAC)
        {
            double mult20Sw;

            ((ISourceAdjustment)Dut).WriteLatch("MW: MULT20_GAIN_DAC", gainDAC);
            ((ISourceAdjustment)Dut).WriteLatch("MW: MULT20_ATTEN1", atten1);
            ((ISourceAdjustment)Dut).WriteLatch("MW: MULT20_ATTEN2", atten2);

            // The switch state is saved so it can be restored after the input stage. If the input
            // stage fails, the early return leaves the switch at 3 until recallLatches runs at the
            // end of UserRun.
            mult20Sw = ((ISourceAdjustment)Dut).ReadLatch("MW: MULT20_SW");
            ((ISourceAdjustment)Dut).WriteLatch("MW: MULT20_SW", 3);
            // Fixed 250 ms wait after the switch change, before the input search begins.
            MiscUtils.sleep(250);

            if (!MultDetSet("MW: MULT20_ATTEN1", "MW: MULT20_INP", inputDet, atten1))
            {
                 return (-999);
            }

            // Restore the original state of the multiplier input switch
            ((ISourceAdjustment)Dut).WriteLatch("MW: MULT20_SW", mult20Sw);
            SelfTestUtils.detSettled("MW: HIBx10", 0.7, 40, 150);


            // Selects the output trim: the gain DAC when the maximum frequency is above 10000 MHz,
            // otherwise ATTEN2. MultDetSet picks the setting range from the latch name.
            if(Dut.MaxFrequency_MHz > 10000)
            {
                if (!MultDetSet("MW: MULT20_GAIN_DAC", "MW: MULT20_OUTP", outputDet, gainDAC))
                {
                    return (-999);
                }
            } else {
                if (!MultDetSet("MW: MULT20_ATTEN2", "MW: MULT20_OUTP", outputDet, atten2))
                {
                    return (-999);
                }
            }

            SelfTestUtils.detSettled("MW: HIBx10", 0.7, 40, 150);
            // For example, a settled reading of -2.55 V against a -2.599 V target returns about
            // 0.049, which the caller passes to multDetErrCor.
            return (((ISourceAdjustment)Dut).ReadAbus("MW: MULT20_OUTP", 1024, 20,0) - outputDet);
        }

        /// <summary>
        /// Iterates one latch, starting from setting, until abusNode reads desiredDetV within
        /// 0.010, with a settingLimit of 35. A failed iteration is still accepted unless the node
        /// reads below 45% of the target in magnitude or the status code is 2, 3 or 4; only then is
        /// the latch zeroed and false returned.
        /// </summary>
        private bool MultDetSet(string latchName, string abusNode, double desiredDetV, int setting)
        {
            // Attenuator latches use 63 as the top setting; the gain DAC uses 4095.
            int numSettings = 63;
            if (latchName.Equals("MW: MULT20_GAIN_DAC")) {
                numSettings = 4095;     // set to upper limit of the 12 bit DAC
            }
            DacSetting multSetting = new DacSetting((ISourceAdjustment)Dut, latchName, setting, 0, numSettings, 1);

            double curMeas = 0;
            AbusMeas meas = new AbusMeas((ISourceAdjustment)Dut, abusNode, curMeas, 300, 50, 50);
            curMeas = meas.MakeMeas();
            double measAccuDelta = .010;
            double measOffset = 0.0;
            int settingLimit = 35;
            MinimizeOffsetIteration i1 = new MinimizeOffsetIteration("MinimizeOffset Iteration - " + latchName, multSetting,
                meas, setting, curMeas, desiredDetV, measAccuDelta, measOffset, settingLimit);

            int i1NumIterations;

            int i1InternalStatusCode;
            string messageString = string.Format("Moving {0} such that {1} is at {2} volts.", latchName, abusNode, desiredDetV);
            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, messageString);


            if (!IterationRoutines.minimizeOffset(i1, out i1NumIterations, out i1InternalStatusCode))
            {
                // For example, a -2.599 V target gives a threshold of 0.45 * 2.599 ≈ 1.17 V. A
                // failed search ending at -1.5 V with a status other than 2, 3 or 4 returns true,
                // while one ending at -1.0 V returns false.
                if (Math.Abs(((ISourceAdjustment)Dut).ReadAbus(abusNode, 1024, 100, 50)) < Math.Abs(desiredDetV) * 0.45
                        || i1InternalStatusCode.Equals(4) || i1InternalStatusCode.Equals(3) || i1InternalStatusCode.Equals(2))
                {
                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Iteration failed....\nSetting " + latchName + " at 0 and returning -999 as output detector level.");
                    ((ISourceAdjustment)Dut).WriteLatch(latchName, 0);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Re-applies the open-loop ALC state that setAlcDetOut sets up, plus a known offset DAC
        /// value, without any search. Later rows use it to return to row 0's modulator setting
        /// after their frequency change.
        /// </summary>
        private void resetModCurrent(double levelDAC, double modOffsetDAC)
        {
        ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
        ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_RF_OFF_L", 1);
        ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_LVL_DAC", levelDAC);
        ((ISourceAdjustment)Dut).WriteLatch("MW: ALC_MOD_OFFSET_DAC", modOffsetDAC);
        }

        /// <summary>
        /// Returns exp(-multOutErr * corFactor). A factor of 0 gives exactly 1, so rows 0 and 1 are
        /// left uncorrected. With an error of 0.05 and a factor of -0.35, the result is exp(0.0175)
        /// ≈ 1.0177.
        /// </summary>
        private double multDetErrCor(double multOutErr, double corFactor)
        {
           double multCorrection = 1 / (Math.Exp(multOutErr * corFactor));
           string messageString = String.Format("20 Multiplier output detector error correction factor = {0}", multCorrection);
           MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, messageString);
           return (multCorrection);
        }

        // Store the current addresses and values for the latches that are changed by this test
        // so that we can change them back when the test is complete.
        static string[] latchList = {
                             "MW: ALC_LVL_DAC",
                             "MW: ALC_MOD_OFFSET_DAC",
                             "MW: ALC_OPEN_LOOP_H",
                             "MW: ALC_RF_OFF_L",
                             "MW: MOD_OUT_OPEN_H",
                             "MW: MULT20_ATTEN1",
                             "MW: MULT20_ATTEN2",
                             "MW: MULT20_GAIN_DAC",
                             "MW: MULT20_SW"
                            
                         };

        /// <summary>
        /// Filled by saveLatches and read back by recallLatches in UserRun, sized to one entry per
        /// latchList name. It is static, so all instances share it. Every latch this class writes
        /// is listed, so any new latch write needs a matching entry to be restored.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// One table row. Detector values times calTargetScale form the search targets, and the
        /// attenuator and gain values are the starting settings for the searches. Delta rows leave
        /// every field after the frequency at 0.
        /// </summary>
        public struct testParams
        {
        public string testConditionName;            // Print value of test condition name
        public double tempScaleFactor;              // Print temp correction scale factor
        /// <summary>
        /// Multiplies the temperature correction; the table uses +1 or -1.
        /// </summary>
        public int tempScaleSign;                   // Print temp correction sign
        /// <summary>
        /// In MHz: compared with MaxFrequency_MHz and written to Frequency_MHz.
        /// </summary>
        public double testFrequency;                // Print test frequency
        public double inputDetector;                // Print test input detector value
        public double outputDetector;               // Print test output detector value
        public double calTargetScale;               // Print temp correction calTarget scalar
        public int attenuator1;                     // Print attenuator value (20GHz 1st atten, 40GHz no atten)
        public int attenuator2;                     // Print attenuator value (20GHz 2nd atten, 40GHz 1st atten)
        public int gainDAC;                         // Print gainDAC sset value
        public double outputDetErrCor;              // Print Error Correction for multiplier output
            /// <summary>
            /// The arguments map one-to-one to the fields in declaration order, and the table's
            /// columns follow the same order.
            /// </summary>
            public testParams(string condName, double scaleFactor, int scaleSign, double frequency,
                                double inputDet,double outputDet, double targetScale, 
                                int atten1, int atten2, int gain, double outDetError)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
                testFrequency = frequency;
                inputDetector = inputDet;
                outputDetector = outputDet;
                calTargetScale = targetScale;
                attenuator1 = atten1;
                attenuator2 = atten2;
                gainDAC = gain;
                outputDetErrCor = outDetError;
            }
        }
    }
}
