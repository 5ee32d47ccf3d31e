/*
 * Runs a four-step sum synthesizer self-test and returns Pass, Fail or Abort. UserRun saves the
 * listed latches and the current frequency, then runs a pass in which each step takes one value,
 * checks it against limits and records it. Step 0 gets its value from checkSumPhaseDetectInv and
 * steps 1 to 3 from testModeAB. Both helpers return the difference between two sum tune voltages,
 * or -9999 if the sum loop integrator could not be zeroed. The pass repeats while
 * checkFlagsAndPause sets testRepeat, and the frequency and latches are restored only after the
 * last pass.
 */
using System;
using System.ComponentModel;
using CommonTypes = Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(315, "Sum Reference Select Test", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]  // MOAB Id = 4313
    [DesignerCategory("Code")]
    class MoabSynthesizerSumReferenceSelect : MxgSelfTestBase
    {

        #region Member Functions/Procedures

        public MoabSynthesizerSumReferenceSelect(IContainer container)
            : base(container)
        {
        }

        public MoabSynthesizerSumReferenceSelect()
            : base()
        {
        }


        /// <summary>
        /// The returned status comes from the last outer pass only. Each pass starts at Pass, drops
        /// to Fail on any limit miss, and becomes Abort if an abort was requested, whatever the
        /// limit results were.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool testRepeat = false;
            bool pauseFlag = false;
            bool abortFlag = false;

            int iteration = OperationNumber;
            double val;
            string testStr;

            // Save latches
            SelfTestUtils.saveLatches(latchList, latchValues);

            // The frequency is read here, before any step runs, because the helpers leave the
            // source elsewhere. checkSumPhaseDetectInv ends at the maximum frequency and
            // testModeAB at its test frequency, so the restore after the loop needs this value.
            double origFreq = ((ISourceAdjustment)Dut).Frequency_MHz;

            PrimaryOutcome status;
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                status = PrimaryOutcome.Pass;
                testRepeat = false;   // we want to keep checking limits until the operator says verification is over
                
                // This index identifies the step in compareDatumToLimits, checkFlagsAndPause and
                // addTestResult. The steps use 0 to 3 in fixed order.
                iteration = 0;
                // Every step has this guard. Once a step sets testRepeat or an abort is requested,
                // all later steps in the pass are skipped and control goes straight to the footer.
                if (!testRepeat && !AbortRequested)
                        {
                            // The step is measured again while the operator pauses, but
                            // addTestResult runs only after the loop, so only the last reading is
                            // recorded. A limit miss on any earlier reading still leaves status at
                            // Fail for this pass.
                            do
                            {
                                testStr = "Phase Detector Invert";
                                // Get measurement
                                val = checkSumPhaseDetectInv();

                                if (!compareDatumToLimits(iteration, val, testStr)) status = PrimaryOutcome.Fail;

                                // check flag and set up to loop again if specified
                                checkFlagsAndPause(iteration, val, testStr, out pauseFlag, out testRepeat, out abortFlag);
                                } while (pauseFlag);
                    
                            addTestResult(iteration, val, testStr);
                        }

                    // Steps 1 to 3 differ only in the frequency passed to testModeAB. Math.Round
                    // keeps each value to eight decimal places before it is set.
                    iteration = 1;
                    // OperationNumber specifies the next test to perform
                    if (!testRepeat && !AbortRequested)
                    {
                        do
                        {
                            // Set up for first test in operation
                            testStr = "Mode A/B Check Equal";

                            // Get measurement
                            val = testModeAB(Math.Round(563.02083333375, 8));

                            // Compare to limit
                            if (!compareDatumToLimits(iteration, val, testStr)) status = PrimaryOutcome.Fail;

                            // check flag and set up to loop again if specified
                            checkFlagsAndPause(iteration, val, testStr, out pauseFlag, out testRepeat, out abortFlag);
                        } while (pauseFlag);

                        addTestResult(iteration, val, testStr);

                    }
                    iteration = 2;
                    // OperationNumber specifies the next test to perform
                    if (!testRepeat && !AbortRequested)
                    {
                        do
                        {
                            // Set up for second test in operation
                            testStr = "Mode A/B Check Under";

                            // Get measurement
                            val = testModeAB(Math.Round(562.77083333375, 8));

                            // Compare to limit
                            if (!compareDatumToLimits(iteration, val, testStr)) status = PrimaryOutcome.Fail;

                            // check flag and set up to loop again if specified
                            checkFlagsAndPause(iteration, val, testStr, out pauseFlag, out testRepeat, out abortFlag);
                        } while (pauseFlag);

                        addTestResult(iteration, val, testStr);

                    }

                    iteration = 3;
                    // OperationNumber specifies the next test to perform
                    if (!testRepeat && !AbortRequested)
                    {
                        do
                        {
                            // Set up for third test in operation
                            testStr = "Mode A/B Check Over";

                            // Get measurement
                            val = testModeAB(Math.Round(563.27083333375, 8));

                            // Compare to limit
                            if (!compareDatumToLimits(iteration, val, testStr)) status = PrimaryOutcome.Fail;

                            // check flag and set up to loop again if specified
                            checkFlagsAndPause(iteration, val, testStr, out pauseFlag, out testRepeat, out abortFlag);
                        } while (pauseFlag);

                        addTestResult(iteration, val, testStr);

                    }


                    // Check to see if we should abort
                    if (AbortRequested) status = PrimaryOutcome.Abort;

                    // Instrument errors are checked both before and after the steps, so errors
                    // raised during the measurements show up in this pass's log.
                    MxgCalUtils.checkInstErrors(Dut);

                    MxgCalUtils.writeLogfileFooter(this, status);

                    } while (testRepeat);  // again may want to test multiple times

            // Set back to original frequency
            ((ISourceAdjustment)Dut).Frequency_MHz = origFreq;

            // Restore latches
            SelfTestUtils.recallLatches(latchList, latchValues);

            // By this point the frequency and the saved latches are back, whatever status is
            // returned.
            return status;
        }  // UserRun


        // Calculate the test frequencies 
        private double checkSumPhaseDetectInv()
        {
            // Set a sum frequency of 562.5 MHz to force B side operation
            double freqHz = Math.Round(562.5e6, 2);

            // Set the synthesizer to the sum monitor frequency
            bool noError = true;
            ((ISourceAdjustment)Dut).Frequency_MHz = freqHz / 1e6;
            
            // Open the VCO gain open loop switch
            int vcoGainOpenLoopSwitch = (int)((ISourceAdjustment)Dut).ReadLatch("RF: INT_ENABLE");
            ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", vcoGainOpenLoopSwitch & (0xffffff - 0x0030));

            // The order matters: this runs after the new frequency is set and bits 4 and 5 of
            // INT_ENABLE are cleared (0xffffff - 0x0030 = 0xffffcf), and before the loop gain is
            // changed.
            SelfTestUtils.adjustOfsPretuneForLock();

            // Setup for open loop zero tuning
            int sumTargetR1 = (int)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_LOOP_GAIN");
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_LOOP_GAIN", sumTargetR1 | (1 << 12));

            // Wait for 5 msec
            MiscUtils.sleep(5);

            // Zero the sum loop integrator
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 1);
            // A failed zeroing does not stop the measurement. It only clears noError, which turns
            // the result into -9999 at the end. Before this call, bit 12 of SYNTH_LOOP_GAIN was
            // set on top of the value read.
            if (!SelfTestUtils.zeroSumInt())
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityErrorLog,
                    "Can not zero the Sum loop integrator.");
                noError = false;
            }

            // Get the latch value
            int origDac = (int)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_SUM_PRETUNE_DAC");

            // Read the sum tune voltage
            double dtV1 = ((ISourceAdjustment)Dut).ReadAbus("RF: INT_SUM2", 1024, 20, 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityDebug, "Phase detector invert tuning voltage is " + dtV1);

            // In the DisplayOnly2 diagnostic mode the test pauses on a message. The expected sum
            // frequency comes from calcSynthFreqs as sumRef + sumN / 16 for the invert reading.
            if (mInteractiveFlag == CommonTypes.DiagnosticFlagsEnum.DisplayOnly2)
            {
                string msg;
                double sumVco, sumRef, sumN;
                SelfTestUtils.calcSynthFreqs(freqHz, out sumVco, out sumRef, out sumN);
                msg = String.Format("Test is paused...\n\n" +
                    "Sum phase detector in invert mode.\n" +
                    "Sum tune measures {0} V.\n\n" +
                    "Note: Sum frequency should be right at {1} MHz.", dtV1, ((sumRef + sumN / 16) / 1e6));
                displayMessage(msg);
            }

            // Turn off gain bump
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_LOOP_GAIN", (sumTargetR1 & (0xffff - 0x1000)));

            // DAC will get changed by open loop adjust, need to restore
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", origDac - 200);

            // Wait
            MiscUtils.sleep(100);

            // Zero the sum loop integrator
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 1);
            // The pretune DAC is written as the value read earlier minus 200, after bit 12 is
            // cleared from the loop gain (0xffff - 0x1000 = 0xefff). This second zeroing gives the
            // non-invert reading.
            if (!SelfTestUtils.zeroSumInt())
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityErrorLog,
                    "Can not zero the Sum loop integrator.");
                noError = false;
            }

            // Read the sum tune voltage
            double dtV2 = ((ISourceAdjustment)Dut).ReadAbus("RF: INT_SUM2", 1024, 20, 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityDebug, "Phase detector non-invert tuning voltage is " + dtV2);

            // The non-invert message uses sumRef - sumN / 16, the mirror of the invert case.
            if (mInteractiveFlag == CommonTypes.DiagnosticFlagsEnum.DisplayOnly2)
            {
                string msg;
                double sumVco, sumRef, sumN;
                SelfTestUtils.calcSynthFreqs(freqHz, out sumVco, out sumRef, out sumN);
                msg = String.Format("Test is paused...\n\n" +
                    "Sum phase detector in noninvert mode.\n" +
                    "Sum tune measures {0} V.\n\n" +
                    "Note: Sum frequency should be right at {1} MHz.", dtV2, ((sumRef - sumN / 16) / 1e6));
                displayMessage(msg);
            }

            double returnVal;
            // noError is false if either zeroing failed. In that case -9999 is returned so the
            // reading is never taken as a real voltage difference.
            if (!noError)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityErrorLog,
                    "Could not zero integrator during test.  Returning -9999.");
                returnVal = -9999;
            }
            else
            {
                // For example, readings of 1.20 V inverted and 0.40 V non-inverted give 0.80.
                returnVal = dtV1 - dtV2;
            }

            ((ISourceAdjustment)Dut).Frequency_MHz= MxgUtilities.getMaxFreq(Dut) / 1e6;

            // The source has just been moved to the maximum frequency from
            // MxgUtilities.getMaxFreq, and this waits 5 ms before returning.
            MiscUtils.sleep(5);

            return returnVal;
        }

        // Calculate the test frequencies 
        private double testModeAB(double fpFreqMhz)
        {
            // Same zero-read-compare scheme as checkSumPhaseDetectInv, but the two readings are
            // taken in mode A and mode B of the sum reference select.
            bool noError = true;
            ((ISourceAdjustment)Dut).Frequency_MHz = fpFreqMhz;

            // Open the VCO gain open loop switch
            int vcoGainOpenLoopSwitch = (int)((ISourceAdjustment)Dut).ReadLatch("RF: INT_ENABLE");
            ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", vcoGainOpenLoopSwitch & (0xffffff - 0x0030));

            // As in checkSumPhaseDetectInv, bits 4 and 5 of INT_ENABLE are cleared first. Below,
            // bit 13 of SYNTH_LOOP_GAIN is cleared for mode A (0xffff - 0x2000 = 0xdfff) and later
            // set with 1 << 13 for mode B. Both writes start from the same value read once.
            SelfTestUtils.adjustOfsPretuneForLock();

            // Setup for open loop zero tuning
            int sumTargetR1 = (int)((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_LOOP_GAIN");
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_LOOP_GAIN", sumTargetR1 & (0xffff - 0x2000));

            // Zero the sum loop integrator
            if (!SelfTestUtils.zeroSumInt())
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityErrorLog,
                    "Can not zero the Sum loop integrator.");
                noError = false;
            }

            // Read the sum tune voltage
            double dtV1 = ((ISourceAdjustment)Dut).ReadAbus("RF: INT_SUM2", 1024, 20, 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityDebug, "Mode A (normal) tuning voltage is " + dtV1);

            // The mode A message shows sumVco as the expected VCO frequency and sumN / 16 as the
            // expected phase detector frequency, both in MHz rounded to eight decimals.
            if (mInteractiveFlag == CommonTypes.DiagnosticFlagsEnum.DisplayOnly2)
            {
                string msg;
                double sumVco, sumRef, sumN;
                SelfTestUtils.calcSynthFreqs(fpFreqMhz * 1e6, out sumVco, out sumRef, out sumN);
                double sumMult = (sumVco < sumRef) ? -1 : 1;
                msg = String.Format("Test is paused...\n\n" +
                            "Sum reference select in mode A (normal).\n" +
                            "Sum tune measures {0} V.\n\n" +
                            "Expected Frequencies:\nSum VCO:  {1} MHz\nSum PD:   {2} MHz", dtV1, (Math.Round(sumVco / 1e6, 8)), (Math.Round((sumN / 16) / 1e6, 8)));
                displayMessage(msg);
            }

            // Now change over to 16 MHz reference - Mode B
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_LOOP_GAIN", sumTargetR1 | (1 << 13));

            // Zero the sum loop integrator
            if (!SelfTestUtils.zeroSumInt())
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityErrorLog,
                    "Can not zero the Sum loop integrator.");
                noError = false;
            }

            // Read the sum tune voltage
            double dtV2 = ((ISourceAdjustment)Dut).ReadAbus("RF: INT_SUM2", 1024, 20, 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityDebug, "Mode B (wide FM dev) tuning voltage is " + dtV2);

            if (mInteractiveFlag == CommonTypes.DiagnosticFlagsEnum.DisplayOnly2)
            {
                string msg;
                double sumVco, sumRef, sumN;
                SelfTestUtils.calcSynthFreqs(fpFreqMhz * 1e6, out sumVco, out sumRef, out sumN);
                // sumMult picks the side of the reference that the VCO sits on in mode B. For
                // example, with sumRef 500 MHz, sumVco 480 MHz and sumN 1010 MHz, sumMult is -1,
                // the phase detector is expected at 10 MHz and the VCO at 490 MHz.
                double sumMult = (sumVco < sumRef) ? -1 : 1;
                msg = String.Format("Test is paused...\n\n" +
                    "Sum reference select in mode B (wide FM dev).\n" +
                    "Sum tune measures {0} V.\n\n" +
                    "Expected Frequencies:\nSum VCO:  {1} MHz\nSum PD :  {2} MHz", dtV2, (Math.Round((sumRef + sumMult * (sumN - 1e9)) / 1e6, 8)), (Math.Round((sumN - 1e9) / 1e6, 8)));
                displayMessage(msg);
            }

            double returnVal;
            // Either zeroing failure makes the result -9999. Otherwise it is the mode A voltage
            // minus the mode B voltage.
            if (!noError)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityErrorLog,
                    "Could not zero integrator during test.  Returning -9999.");
                returnVal = -9999;
            }
            else
            {
                returnVal = dtV1 - dtV2;
            }

            return returnVal;
        }



        #endregion Member Functions/Procedures

        #region Member Data

        // Constants for Latch Save function
        static private string[] latchList = new string[] { "RF: INT_ENABLE", "RF: SYNTH_SUM_OPEN_LOOP_L", "RF: SYNTH_SUM_PRETUNE_DAC", "RF: SYNTH_LOOP_GAIN" };
        /// <summary>
        /// The array is sized from latchList so each name has a slot. saveLatches fills it at the
        /// start of UserRun and recallLatches writes it back at the end. Being static, it is shared
        /// by every instance of this class.
        /// </summary>
        static private uint[] latchValues = new uint[latchList.Length];

        #endregion Member Data
    }
}
