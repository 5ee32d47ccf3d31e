/*
 * Runs a twelve-condition self-test of the microwave ALC loop integrator. It saves a fixed set of
 * latches, sets the instrument to 1000 MHz, and then works through a table of named conditions,
 * writing latches and reading analog-bus voltages for each one. UserRun picks a branch by the
 * condition name, and the step, hold and bandwidth cases hand off to alcIntegratorTest,
 * alcIntHoldTest and alcIntBWTest. Each reading gets a temperature correction from one
 * box-temperature read, is checked against limits and is recorded. Conditions run in table order,
 * and later ones depend on latch settings left by earlier ones. At the end the frequency and the
 * saved latches are put back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Registered as algorithm 1112. All test sequencing lives in UserRun, and the private helpers
    /// each measure one change in integrator output and return it in volts.
    /// </summary>
    [CalTestAlgorithm(1112, "Mw Alc Integrator Test")]
    [DesignerCategory("Code")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Number of dependencies within this Class is necessary.")]
    internal class MwAlcIntegrator : MxgSelfTestBase
    {
        #region DATA MEMBERS

        // List of hardware latches needed for this test
        private static string[] latchList = new[]{
                                                      "RF: ALC_MOD_GAIN_DAC",
                                                      "RF: ALC_MOD_OFFSET_DAC",
                                                      "MW: ALC_AM_ENABLE_L",
                                                      "MW: ALC_BLANK_L",
                                                      "MW: ALC_HOLD_L",
                                                      "MW: ALC_INT_BW_CNTL",
                                                      "MW: ALC_LVL_DAC",
                                                      "MW: ALC_OPEN_LOOP_H",
                                                      "MW: ALC_RF_OFF_L"
                                                  };
        /// <summary>
        /// Holds one slot per latchList entry and is passed with latchList to saveLatches before
        /// any latch is written, and to recallLatches at the end. Because it is static, every
        /// instance of the class shares this one buffer.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Passes the container to the base class. The parameterless constructor below adds no
        /// setup of its own.
        /// </summary>
        public MwAlcIntegrator(IContainer container) : base(container) { }

        public MwAlcIntegrator() { }

        #endregion

        #region OVERRIDES

        /// <summary>
        /// Returns Pass unless any condition's corrected datum fails its limits. It returns Abort
        /// if an abort is requested by the end of a pass, and passParameters is never read.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            // retry comes from checkFlagsAndPause and repeats the whole twelve-condition pass
            // through the outer loop. retest repeats only the current condition through the inner
            // loop.
            bool retry = false;
            bool retest = false;
            bool abortFlag = false;

            // Observed (datum) value
            double observed = 0.0;
            // intDatum receives the out value of zeroLoopInt. intCheck holds the baseline
            // integrator reading for the two AM Enable drift conditions.
            double intDatum = 0.0;
            double intCheck = 0.0;

            // Temperature correction value
            double tempCorrection;

            // Holds one raw datum per condition, indexed the same as tparam, before the
            // temperature correction is added.
            double[] datumArr = new double[12];
            int bw = 0;
            int dir = 0;
            int i = 0;
            int numDidnot = 0;
            int zeroLoopResult = 0;
            int operationNumber = OperationNumber;

            // Save latch states so they can be restored at the end
            SelfTestUtils.saveLatches(latchList, latchValues);
            // Twelve steps, one per condition. IncrementProgress runs once per condition after its
            // retests finish.
            SetProgressBarTotalSteps(12);
            
            string s;
            PrimaryOutcome outcome;

            // Local struct variable.
            // tempScaleFactor is used to generate the point correction calculation = 
            //      scale factor * (boxtemp - 38.6)/55 * polarity
            testParams[] tparam = new testParams[12] {
                new testParams("Integrator Railed", 0.0601, 1),
                new testParams("Integrator Blank", 0.0013, -1),
                new testParams("Integr Zeroed, Output", 0.0000, 1),
                new testParams("Integr Zeroed, Det+Ref", 0.0000, 1),
                new testParams("Integr Negative Error", 0.0059, -1),
                new testParams("Integr Positive Error", 0.0059, 1),
                new testParams("Integr Hold Low", 0.0718, 1),
                new testParams("Integr Hold High", 0.0650, 1),
                new testParams("Integr Hold Drift,AM Enable High", 0.0705, 1),
                new testParams("Integr Hold Drift,AM Enable Low", 0.0514, 1),
                new testParams("Integr Hold Drift,AMEn,200Hz", 0.0084, 1),
                new testParams("Integr Hold Drift,AMEn,2kHz", 0.0071, 1),
            };

            // Set the front panel frequency
            double startFreq = Dut.Frequency_MHz;
            // The caller's frequency is kept in startFreq first so it can be restored after the
            // loop. Every measurement below runs at 1000 MHz.
            Dut.Frequency_MHz = 1000.0;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, "Setting front panel frequency to " + Dut.Frequency_MHz + " MHz");

            // Initialize output states
            SelfTestUtils.initOutput();

            // get box temperature so it can be logged in the output file
            double boxTemp = Dut.ReadAbus("RF: ALC_TC", 1024, 20.0, 0.0) * 100;
            // boxTemp is read once, before any pass, so every condition, retest and retry uses the
            // same temperature for its correction. The reading is scaled by 100 to give degrees C.
            s = string.Format("Measured box temperature is {0} C.\n", boxTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
            

            do
            {
                // The header and the instrument error check run at the start of every pass,
                // including retried ones.
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                // outcome resets to Pass at the start of each pass, so a retried pass is judged
                // only on its own results.
                outcome = PrimaryOutcome.Pass;

                // retry is cleared here so the outer loop ends unless checkFlagsAndPause sets it
                // again during this pass.
                retry = false;
                if (!retry && !AbortRequested)
                {
                    // Loop through all test conditions in array
                    for (i = 0; i < tparam.Length; i++)
                    {
                        numDidnot = i;
                        s = string.Format("Test Condition: {0}", tparam[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);

                        s = string.Format("  Temperature Scale Value: {0}", tparam[i].tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);

                        s = string.Format("  Temperature Scale Sign: {0}", tparam[i].tempScaleSign);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);

                        // Calculate the temperature correction value ("*$390.5 mV = ~8.68 mV/10c, scaled to volts instead of mV
                        tempCorrection = (tparam[i].tempScaleSign) * ( ((boxTemp - 38.6) * tparam[i].tempScaleFactor) / 55 );

                        // Worked example: with boxTemp 48.6 C and the Railed row (factor 0.0601,
                        // sign 1), the correction is 1 * (10.0 * 0.0601) / 55 ≈ 0.0109 V. At
                        // exactly 38.6 C, or for the two Zeroed rows with factor 0, it is zero. A
                        // box colder than 38.6 C reverses its sign.
                        s = string.Format("  Temperature Correction: {0}", tempCorrection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);


                        // Repeats the current condition while checkFlagsAndPause reports retest.
                        // Each attempt rewrites that branch's latches but starts from whatever
                        // state the previous attempt left.
                        do
                        {
                            // The first six rows match by full name and the rest by substring, so
                            // the order of these tests matters. "AM Enable High" and "AM Enable
                            // Low" are tested before "AMEn", and the two plain Hold rows fall
                            // through to the final else.
                            if (tparam[i].testConditionName.Equals("Integrator Railed"))
                            {
                                // Sets up the starting state that the next rows build on. The
                                // offset DAC is driven to 4095, the top of the range that
                                // alcIntegratorTest accepts, and the read waits 500 ms.
                                Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
                                Dut.WriteLatch("MW: ALC_RF_OFF_L", 1);
                                Dut.WriteLatch("MW: ALC_AM_ENABLE_L", 1);
                                Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 1200);
                                Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095);
                                Dut.WriteLatch("MW: ALC_LVL_DAC", 35000);
                                MiscUtils.sleep(500);
                                datumArr[i] = Dut.ReadAbus("MW: INT_OUT", 1024, 20.0, 0.0);
                                observed = datumArr[i] + tempCorrection;

                                s = string.Format("  ** DATUM value + temp correction = {0}", observed);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                            
                            }
                            else if (tparam[i].testConditionName.Equals("Integrator Blank"))
                            {
                                // Only ALC_BLANK_L changes here. Every other latch keeps the
                                // Railed setup, and the read waits 2000 ms.
                                Dut.WriteLatch("MW: ALC_BLANK_L", 0);
                                MiscUtils.sleep(2000);
                                datumArr[i] = Dut.ReadAbus("MW: INT_OUT", 1024, 20.0, 0.0);
                                observed = datumArr[i] + tempCorrection;
                                
                                s = string.Format("  ** DATUM value + temp correction = {0}", observed);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                            
                            }
                            else if (tparam[i].testConditionName.Equals("Integr Zeroed, Output"))
                            {
                                // Sets the offset DAC to 2048. The Negative and Positive Error
                                // rows step from this value by ±100 and the Hold rows by ±500, so
                                // none of those steps reach the 0 or 4095 limits.
                                Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 0);
                                Dut.WriteLatch("MW: ALC_HOLD_L", 1);
                                Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048);
                                Dut.WriteLatch("MW: ALC_LVL_DAC", 27000);
                                Dut.WriteLatch("MW: ALC_BLANK_L", 1);
                                // detSettled waits on MW: LOBx10 before zeroLoopInt runs. The
                                // intDatum it returns through its out parameter becomes this row's
                                // datum.
                                SelfTestUtils.detSettled("MW: LOBx10", 0.7, 30, 150);
                                SelfTestUtils.zeroLoopInt(out zeroLoopResult, out intDatum);
                                datumArr[i] = intDatum;
                                observed = datumArr[i] + tempCorrection;
                                
                                s = string.Format("  ** DATUM value + temp correction = {0}", observed);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                            
                            }
                            else if (tparam[i].testConditionName.Equals("Integr Zeroed, Det+Ref"))
                            {
                                // No latches are written here. The datum is the detector level
                                // plus the ALC reference, both read in the state the Zeroed,
                                // Output row left.
                                datumArr[i] = Dut.ReadAbus("MW: DET_LVL", 1024, 20.0, 0.0) + Dut.ReadAbus("MW: ALC_REF", 1024, 20.0, 0.0);
                                observed = datumArr[i] + tempCorrection;
                                
                                s = string.Format("  ** DATUM value + temp correction = {0}", observed);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                            
                            }
                            else if (tparam[i].testConditionName.Equals("Integr Negative Error"))
                            {
                                // direction 1 raises the offset DAC by 100 counts, e.g. from 2048
                                // to 2148. The result is the expected change minus the measured
                                // change, or -999 if the step would leave 0..4095.
                                datumArr[i] = alcIntegratorTest(1);
                                observed = datumArr[i] + tempCorrection;
                                
                                s = string.Format("  ** DATUM value + temp correction = {0}", observed);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                            
                            }
                            else if (tparam[i].testConditionName.Equals("Integr Positive Error"))
                            {
                                // Settles first, because the previous row has just written the
                                // offset DAC back. direction -1 lowers it by 100 counts, e.g. from
                                // 2048 to 1948.
                                SelfTestUtils.detSettled("MW: LOBx10", 0.7, 30, 150);
                                datumArr[i] = alcIntegratorTest(-1);
                                observed = datumArr[i] + tempCorrection;
                                
                                s = string.Format("  ** DATUM value + temp correction = {0}", observed);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                            
                            }
                            else if (tparam[i].testConditionName.Contains("AM Enable High"))
                            {
                                // Reads a baseline, drops ALC_HOLD_L and waits 6000 ms. The datum
                                // is the drift over that time: e.g. 1.250 V then 1.262 V gives
                                // 0.012 V. HOLD_L is still 0 when this row ends.
                                Dut.WriteLatch("MW: ALC_AM_ENABLE_L", 1);
                                SelfTestUtils.detSettled("MW: LOBx10", 0.7, 30, 150);
                                intCheck = Dut.ReadAbus("MW: INT_OUT", 1024, 20.0, 0.0);
                                
                                s = string.Format("  ALC loop integrator at: {0} V", intCheck);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);

                                Dut.WriteLatch("MW: ALC_HOLD_L", 0);
                                MiscUtils.sleep(6000);
                                datumArr[i] = Dut.ReadAbus("MW: INT_OUT", 1024, 20.0, 0.0) - intCheck;
                                observed = datumArr[i] + tempCorrection;

                                s = string.Format("  ** DATUM value + temp correction = {0}", observed);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                                
                                s = string.Format("  Integrator voltage changed by: {0} V", datumArr[i]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                            }
                            else if (tparam[i].testConditionName.Contains("AM Enable Low"))
                            {
                                // HOLD_L goes back to 1 first, because the High row left it at 0,
                                // so this baseline is read with HOLD_L high. HOLD_L is again left
                                // at 0 on exit.
                                Dut.WriteLatch("MW: ALC_HOLD_L", 1);
                                Dut.WriteLatch("MW: ALC_AM_ENABLE_L", 0);
                                SelfTestUtils.detSettled("MW: LOBx10", 0.7, 30, 150);
                                intCheck = Dut.ReadAbus("MW: INT_OUT", 1024, 20.0, 0.0);
                                
                                s = string.Format("  ALC loop integrator at: {0} V", intCheck);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                                
                                Dut.WriteLatch("MW: ALC_HOLD_L", 0);
                                MiscUtils.sleep(6000);
                                datumArr[i] = Dut.ReadAbus("MW: INT_OUT", 1024, 20.0, 0.0) - intCheck;
                                observed = datumArr[i] + tempCorrection;
                               
                                s = string.Format("  ** DATUM value + temp correction = {0}", observed);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                                
                                s = string.Format("  Integrator voltage changed by: {0} V", datumArr[i]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                            }
                            else if (tparam[i].testConditionName.Contains("AMEn"))
                            {
                                // The bandwidth follows the table position, not the name: index 10
                                // gets 200 and index 11 gets 2000.
                                if (i == 10) bw = 200;
                                else bw = 2000;

                                SelfTestUtils.detSettled("MW: LOBx10", 0.7, 30, 150);
                                datumArr[i] = alcIntBWTest(bw);
                                observed = datumArr[i] + tempCorrection;

                                s = string.Format("  ** DATUM value + temp correction = {0}", observed);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                            }
                            else
                            {
                                // Only indexes 6 and 7 reach this branch. Hold Low (6) passes 0,
                                // which makes alcIntHoldTest raise the offset DAC by 500, and Hold
                                // High (7) passes 1, which lowers it.
                                if (i == 6) dir = 0;
                                else dir = 1;
                                SelfTestUtils.detSettled("MW: LOBx10", 0.7, 30, 150);
                                datumArr[i] = alcIntHoldTest(dir);

                                observed = datumArr[i] + tempCorrection;
                                
                                s = string.Format("  ** DATUM value + temp correction = {0}",observed);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, s);
                            }

                            // A fail on any attempt sets outcome to Fail for the rest of the pass,
                            // even if a later retest of the same row passes.
                            if (!compareDatumToLimits(i, observed, tparam[i].testConditionName)) outcome = PrimaryOutcome.Fail;

                            // checkFlagsAndPause decides, one condition at a time, whether to
                            // repeat this condition (retest) or the whole pass (retry). abortFlag
                            // is also set here.
                            checkFlagsAndPause(i, observed, tparam[i].testConditionName, out retest, out retry, out abortFlag);

                        } while (retest);

                        // Only the observed value from the last attempt of the row is recorded.
                        addTestResult(i, observed, tparam[i].testConditionName);
                        IncrementProgress();

                    }

                }

                // Abort replaces Pass or Fail for this pass before the footer is written.
                if (AbortRequested) outcome = PrimaryOutcome.Abort;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (retry);

            // Put the front panel frequency back to initial value
            Dut.Frequency_MHz = startFreq;
            // The frequency is restored before the latches are recalled. Neither step runs until
            // the last pass has ended.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseOff, "Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz");

            // Reset states back to calibration state
            SelfTestUtils.recallLatches(latchList, latchValues);

            // Store outcome result
            return outcome;
        }

        #endregion


        #region PRIVATE METHODS

        /// <summary>
        /// Steps the offset DAC by 100 counts in the given direction and measures how far the
        /// integrator output moves after settling. It computes the expected move from a
        /// temperature-derived voltage and returns expected minus measured, so a perfect unit gives
        /// about zero.
        /// </summary>
        private double alcIntegratorTest(int direction)
        {
            double specScale     = 1000.0;
            double feedbackOhms  = 681.0;
            string s;
    
            double tempDegC      = Dut.ReadAbus("RF: ALC_TC", 1024, 20.0, 0.0)*100.0;
            // This voltage is linear in temperature: at 40 C it is (0.25 + 0.4 / 10.909) * 33 ≈
            // 9.46 V.
            double vptat_V       = (0.25 + tempDegC * 0.01 / 10.909)*33.0;

            s = string.Format("Box temperature is {0}C.  Calculated PTAT voltage is: {1}V.\n", tempDegC, vptat_V);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);

            double offsetDelta   = 100.0;
            double offsetStart   = Dut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            offsetDelta          = offsetDelta * direction;

            // A step that would leave 0..4095 returns -999 before any latch is written. That value
            // then goes through limit checking like any other datum.
            if (offsetStart + offsetDelta < 0.0  ||
                offsetStart + offsetDelta > 4095.0)
            {
                s = string.Format("Mod Offset DAC value {0} is out of range.  Returning -999.\n", offsetStart + offsetDelta);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);
                return -999.0;
            }

            s = string.Format("RF: ALC_MOD_OFFSET_DAC currently at {0}.  Will move by {1}.\n", offsetStart, offsetDelta);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);
            // With 9.46 V and +100 counts, voltageChange = -(100 / 4095) * 9.46 ≈ -0.231 V and
            // intChkSpec = -(1000 / 681) * (-0.231) ≈ 0.339 V. direction -1 reverses the sign of
            // both.
            double voltageChange = -(offsetDelta/4095.0)*vptat_V;
            double intChkSpec    = -(specScale/feedbackOhms) * voltageChange; // 681 ohms replaces the 100nf feedback cap value failed bw tweak.

            s = string.Format("Integrator voltage should change by {0}V (calculated).\n", intChkSpec);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);
            // The baseline is read before the DAC moves. The read after the step waits on
            // detSettled rather than a fixed sleep.
            double intStart      = Dut.ReadAbus("MW: INT_OUT", 1024, 10.0, 0.0);

            s = string.Format("ALC loop integrator at {0}V.\n", intStart);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);
            double intChkTest    = 0.0;

            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", ((float)(offsetStart+offsetDelta)));
            SelfTestUtils.detSettled("MW: LOBx10", 0.7, 30, 150);
            intChkTest           = Dut.ReadAbus("MW: INT_OUT", 1024, 10.0, 0.0) - intStart;
            s = string.Format("Integrator voltage changed by {0}V.\n", intChkTest);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);
            // Restores the entry offset so the next row starts from the same DAC value. Expected
            // 0.339 V and measured 0.330 V would return 0.009 V.
            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", ((float)(offsetStart)));

            return (intChkSpec - intChkTest);
        }


        /// <summary>
        /// Measures how far the integrator output moves in 5000 ms with HOLD_L low and the offset
        /// DAC stepped by 500 counts. direction 1 lowers the DAC and any other value raises it.
        /// Unlike alcIntegratorTest, an out-of-range target is clamped rather than rejected: 300
        /// lowered becomes 0, and 3800 raised becomes 4095. The raw change is returned with no
        /// expected value subtracted.
        /// </summary>
        private double alcIntHoldTest(int direction)
        {
            string s;
            double holdOffsetMove = 500.0;

            double offsetStart    = Dut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");

            double offsetNew;
            if (direction == 1)
            {
                offsetNew = offsetStart - holdOffsetMove;
                if (offsetNew < 0.0) offsetNew = 0.0;
            }
            else
            {
                offsetNew = offsetStart + holdOffsetMove;
                if (offsetNew > 4095.0) offsetNew = 4095.0;
            }

            s = string.Format("RF: MOD_OFFSET_DAC currently at {0}.  Will change to {1}.\n", offsetStart,offsetNew);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);
            
            double intStart       = Dut.ReadAbus("MW: INT_OUT", 1024, 10.0, 0.0);

            s = string.Format("ALC loop integrator at {0}V.\n", intStart);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);

            double intChkTest     = 0.0;

            // HOLD_L goes low before the offset DAC moves, so the 5000 ms reading covers the step
            // as applied while HOLD_L is low.
            Dut.WriteLatch("MW: ALC_HOLD_L", 0);

            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", ((float)(offsetNew)));

            MiscUtils.sleep(5000);
            intChkTest            = Dut.ReadAbus("MW: INT_OUT", 1024, 10.0, 0.0) - intStart;

            s = string.Format("Integrator voltage changed by {0}V.  (measured)\n", intChkTest);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);

            // The offset DAC goes back to its entry value, but HOLD_L is set to 1 whatever it was
            // on entry.
            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", ((float)(offsetStart)));
            Dut.WriteLatch("MW: ALC_HOLD_L", 1);

            return intChkTest;
        }

        /// <summary>
        /// Writes the bandwidth code (2 for 200, 1 for any other value), drops HOLD_L for 5000 ms
        /// and returns the raw change in integrator output. The offset DAC is read and written back
        /// but never moved. The bandwidth latch is restored to its entry value, and HOLD_L ends at
        /// 1.
        /// </summary>
        private double alcIntBWTest(int bandwidth)
        {
            string s;

            double offsetStart = Dut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            double intBWStart  = Dut.ReadLatch("MW: ALC_INT_BW_CNTL");
            if (bandwidth == 200) Dut.WriteLatch("MW: ALC_INT_BW_CNTL",2); 
            else Dut.WriteLatch("MW: ALC_INT_BW_CNTL",1); // 2kHz BW = 1

            s = string.Format("RF: MOD_OFFSET_DAC currently at {0}.\n", offsetStart);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);

            double intStart = Dut.ReadAbus("MW: INT_OUT", 1024, 10.0, 0.0);

            s = string.Format("ALC loop integrator at {0}V.\n", intStart);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);

            double intChkTest = 0.0;

            Dut.WriteLatch("MW: ALC_HOLD_L", 0);

            MiscUtils.sleep(5000);
            intChkTest = Dut.ReadAbus("MW: INT_OUT", 1024, 10.0, 0.0) - intStart;

            s = string.Format("Integrator voltage changed by {0}V.  (measured)\n", intChkTest);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerboseLevel8, s);

            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", (float)(offsetStart));
            Dut.WriteLatch("MW: ALC_INT_BW_CNTL", (float)(intBWStart)); 
            Dut.WriteLatch("MW: ALC_HOLD_L", 1);

            return intChkTest;
        }

        #endregion


        #region PRIVATE STRUCTS

        /// <summary>
        /// One row of the condition table. The name drives both logging and branch selection in
        /// UserRun, so renaming a row changes which branch runs. The two scale fields feed sign *
        /// (boxTemp - 38.6) * factor / 55.
        /// </summary>
        public struct testParams //local type
        {
            public string testConditionName;
            public double tempScaleFactor;
            /// <summary>
            /// Every table row sets this to 1 or -1, so it only flips the sign of the correction.
            /// </summary>
            public int tempScaleSign;
            public testParams(string condName, double scaleFactor, int scaleSign)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
            }
        }

        #endregion
    }
}
