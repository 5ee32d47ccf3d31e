using System;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;

using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm( 903, "IQ Modulation Test", OperationTypeEnum.Manual, OperationRecoverTypeEnum.Reset)]
    [DesignerCategory("Code")]
    internal class CarronadeIqMod : MxgSelfTestBase
    {
        #region Constructors

        public CarronadeIqMod(System.ComponentModel.IContainer container) : base( container )
        {	
        }

        public CarronadeIqMod()
        {
        }

        #endregion

        #region User Functions

        /// <summary>
        /// Returns Pass unless some limit check fails during the last pass, and Abort if an abort
        /// was requested by the end of that pass; passParameters is not read.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool Retest = false, abortFlag = false, retestPause = false;
            int Oper = OperationNumber;
            string testName;
            // Small nonzero seeds keep every gain variable definitely assigned and the ratio's
            // denominator nonzero; in a completed pass each is overwritten by its drive step
            // before the ratio step uses it.
            double gainIpos = 1.0E-9;
            double gainIneg = 1.0E-9;
            double gainQpos = 1.0E-9;
            double gainQneg = 1.0E-9;
            double datum;

            // save latches
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Reassigned at the top of every pass, so only the outcome of the final pass is
            // returned.
            PrimaryOutcome finalOutcome;
            // Captured before setupCarronade changes the frequency, so the value restored after
            // the loop is the one the instrument had on entry.
            double originalFOut = Dut.Frequency_MHz;

            // A retest reported by any step's checkFlagsAndPause restarts every operation from
            // Oper 0, with a fresh log header and footer for each pass.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                finalOutcome = PrimaryOutcome.Pass;
                // Cleared here so that every step guard below is open at the start of each pass.
                Retest = false;

                // Written before any step; its prior value is in latchList, so it is restored at
                // the end along with the others.
                Dut.WriteLatch("BB: ARB_INTERRUPT_MASK", 0);

                // Prep code
                Oper = 0;
                // Each step runs only while no retest or abort is pending, so once either is set
                // the remaining steps are skipped and control falls through to the footer.
                if (!Retest && !AbortRequested)
                {
                    // Repeats the reading while checkFlagsAndPause reports retestPause; only the
                    // datum from the last repetition reaches addTestResult below.
                    do
                    {
                        testName = "1 GHz min";
                        // 1.0E9 Hz becomes 1000 MHz inside setupCarronade, which also redoes the
                        // offset tuning for that frequency before this step's reading.
                        setupCarronade(1.0E9);
                        MiscUtils.sleep(50);
                        datum = Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT");

                        if (!compareDatumToLimits(Oper, datum, testName))
                            finalOutcome = PrimaryOutcome.Fail;

                        // Check pause/abort/recover flags
                        checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                    } while (retestPause);

                    // Recorded once after the pause loop ends, so repeated attempts leave a single
                    // result per operation.
                    addTestResult(Oper, datum, testName);
                }

                Oper = 1;
                if (!Retest && !AbortRequested)
                {
                    do
                    {
                        testName = "1 GHz - I Positive";
                        Dut.WriteLatch("BB: ARB_I_DATA", 4096);
                        Dut.WriteLatch("BB: ARB_Q_DATA", 0);
                        MiscUtils.sleep(50);
                        gainIpos = Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT");
                        datum = gainIpos;

                        if (!compareDatumToLimits(Oper, datum, testName))
                            finalOutcome = PrimaryOutcome.Fail;

                        // Check pause/abort/recover flags
                        checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                    } while (retestPause);

                    addTestResult(Oper, datum, testName);
                }
                Oper = 2;
                if (!Retest && !AbortRequested)
                {
                    do
                    {
                        testName = "1 GHz - I Negative";
                        Dut.WriteLatch("BB: ARB_I_DATA", 61440);
                        Dut.WriteLatch("BB: ARB_Q_DATA", 0);
                        MiscUtils.sleep(50);
                        gainIneg = Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT");
                        datum = gainIneg;

                        if (!compareDatumToLimits(Oper, datum, testName))
                            finalOutcome = PrimaryOutcome.Fail;

                        // Check pause/abort/recover flags
                        checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                    } while (retestPause);

                    addTestResult(Oper, datum, testName);
                }
                Oper = 3;
                if (!Retest && !AbortRequested)
                {
                    do
                    {
                        testName = "1 GHz - Q Positive";
                        Dut.WriteLatch("BB: ARB_I_DATA", 0);
                        Dut.WriteLatch("BB: ARB_Q_DATA", 4096);
                        MiscUtils.sleep(50);
                        gainQpos = Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT");
                        datum = gainQpos;

                        if (!compareDatumToLimits(Oper, datum, testName))
                            finalOutcome = PrimaryOutcome.Fail;

                        // Check pause/abort/recover flags
                        checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                    } while (retestPause);

                    addTestResult(Oper, datum, testName);
                }
                Oper = 4;
                if (!Retest && !AbortRequested)
                {
                    do
                    {

                        testName = "1 GHz - Q Negative";
                        Dut.WriteLatch("BB: ARB_I_DATA", 0);
                        // 61440 again encodes −4096, here on the Q channel.
                        Dut.WriteLatch("BB: ARB_Q_DATA", 61440);
                        MiscUtils.sleep(50);
                        gainQneg = Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT");
                        datum = gainQneg;

                        if (!compareDatumToLimits(Oper, datum, testName))
                            finalOutcome = PrimaryOutcome.Fail;

                        // Check pause/abort/recover flags
                        checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                    } while (retestPause);

                    addTestResult(Oper, datum, testName);
                }
                Oper = 5;
                if (!Retest && !AbortRequested)
                {
                    do
                    {
                        testName = "1 GHz - IQ Gain Ratio";
                        datum = (gainIpos + gainIneg) / (gainQpos + gainQneg);

                        if (!compareDatumToLimits(Oper, datum, testName))
                            finalOutcome = PrimaryOutcome.Fail;

                        // Check pause/abort/recover flags
                        checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                    } while (retestPause);

                    addTestResult(Oper, datum, testName);
                }
                // Without option 506 only operations 0 to 5 run; with it, operations 6 to 11
                // repeat the sequence at 6 GHz.
                if (Dut.OptionPresent("506"))
                {
                    Oper = 6;
                    if (!Retest && !AbortRequested)
                    {
                        do
                        {
                            testName = "6 GHz min";
                            // Tuning is redone because the frequency changes to 6000 MHz, and
                            // setupCarronade rewrites the same baseline latch state.
                            setupCarronade(6.0E9);
                            MiscUtils.sleep(50);
                            datum = Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT");

                            if (!compareDatumToLimits(Oper, datum, testName))
                                finalOutcome = PrimaryOutcome.Fail;

                            // Check pause/abort/recover flags
                            checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                        } while (retestPause);

                        addTestResult(Oper, datum, testName);
                    }

                    Oper = 7;
                    if (!Retest && !AbortRequested)
                    {
                        do
                        {
                            testName = "6 GHz - I Positive";
                            // 32767 is the largest positive 16-bit value, a larger drive than the
                            // 4096 used at 1 GHz.
                            Dut.WriteLatch("BB: ARB_I_DATA", 32767);
                            Dut.WriteLatch("BB: ARB_Q_DATA", 0);
                            MiscUtils.sleep(50);
                            gainIpos = Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT");
                            datum = gainIpos;

                            if (!compareDatumToLimits(Oper, datum, testName))
                                finalOutcome = PrimaryOutcome.Fail;

                            // Check pause/abort/recover flags
                            checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                        } while (retestPause);

                        addTestResult(Oper, datum, testName);
                    }

                    Oper = 8;
                    if (!Retest && !AbortRequested)
                    {
                        do
                        {
                            testName = "6 GHz - I Negative";
                            // 32768 is the 16-bit two's-complement form of −32768, the negative
                            // full-scale counterpart of 32767.
                            Dut.WriteLatch("BB: ARB_I_DATA", 32768);
                            Dut.WriteLatch("BB: ARB_Q_DATA", 0);
                            MiscUtils.sleep(50);
                            gainIneg = Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT");
                            datum = gainIneg;

                            if (!compareDatumToLimits(Oper, datum, testName))
                                finalOutcome = PrimaryOutcome.Fail;

                            // Check pause/abort/recover flags
                            checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                        } while (retestPause);

                        addTestResult(Oper, datum, testName);
                    }

                    Oper = 9;
                    if (!Retest && !AbortRequested)
                    {
                        do
                        {
                            testName = "6 GHz - Q Positive";
                            Dut.WriteLatch("BB: ARB_I_DATA", 0);
                            Dut.WriteLatch("BB: ARB_Q_DATA", 32767);
                            MiscUtils.sleep(50);
                            gainQpos = Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT");
                            datum = gainQpos;

                            if (!compareDatumToLimits(Oper, datum, testName))
                                finalOutcome = PrimaryOutcome.Fail;

                            // Check pause/abort/recover flags
                            checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                        } while (retestPause);

                        addTestResult(Oper, datum, testName);
                    }

                    Oper = 10;
                    if (!Retest && !AbortRequested)
                    {
                        do
                        {

                            testName = "6 GHz - Q Negative";
                            Dut.WriteLatch("BB: ARB_I_DATA", 0);
                            Dut.WriteLatch("BB: ARB_Q_DATA", 32768);
                            MiscUtils.sleep(50);
                            gainQneg = Dut.ReadAbus("BB: ABUS_VECTOR_BRD_OUT");
                            datum = gainQneg;

                            if (!compareDatumToLimits(Oper, datum, testName))
                                finalOutcome = PrimaryOutcome.Fail;

                            // Check pause/abort/recover flags
                            checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                        } while (retestPause);

                        addTestResult(Oper, datum, testName);
                    }

                    Oper = 11;
                    if (!Retest && !AbortRequested)
                    {
                        do
                        {
                            testName = "6 GHz - IQ Gain Ratio";
                            // The gain variables now hold the 6 GHz readings from operations 7 to
                            // 10, which overwrote the 1 GHz values.
                            datum = (gainIpos + gainIneg) / (gainQpos + gainQneg);

                            if (!compareDatumToLimits(Oper, datum, testName))
                                finalOutcome = PrimaryOutcome.Fail;

                            // Check pause/abort/recover flags
                            checkFlagsAndPause(Oper, datum, testName, out retestPause, out Retest, out abortFlag);

                        } while (retestPause);

                        addTestResult(Oper, datum, testName);
                    }
                }

                // Check for abort request
                if (AbortRequested) finalOutcome = PrimaryOutcome.Abort;

                // Instrument errors are checked at the end of every pass as well as at its start.
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, finalOutcome);

            } while (Retest);

            // Runs once, after the last pass, regardless of how many retests occurred.
            Dut.Frequency_MHz = originalFOut;

            // Puts back every latch in latchList, including those changed by setupCarronade and
            // the drive steps.
            SelfTestUtils.recallLatches(latchList, latchValues);
            return (finalOutcome);
        }

        // local functions
        private void setupCarronade(double freq)
        {
            // freq is in Hz and converted to MHz; 6.0E9 becomes 6000.
            Dut.Frequency_MHz = freq / 1.0E6;
            SelfTestUtils.rfBypass(false);
            // Writes a fixed baseline state. Every latch written in this method is also in
            // latchList, so the end-of-test recall restores them.
            Dut.WriteLatch("BB: FILTER_SELECT", 252);
            Dut.WriteLatch("BB: ARB_ROUTING_CNTL", 10);
            Dut.WriteLatch("BB: ARB_I_DATA", 0);
            Dut.WriteLatch("BB: IQ_I_GAIN_DAC", 512);
            Dut.WriteLatch("BB: IQ_I_OFFSET_DAC", 0);
            Dut.WriteLatch("BB: ARB_Q_DATA", 0);
            Dut.WriteLatch("BB: IQ_Q_GAIN_DAC", 512);
            Dut.WriteLatch("BB: IQ_Q_OFFSET_DAC", 0);
            // Coefficients A and D are set equal, and B and C are set to zero.
            Dut.WriteLatch("BB: ARB_MULT_COEFF_A", 16384);
            Dut.WriteLatch("BB: ARB_MULT_COEFF_B", 0);
            Dut.WriteLatch("BB: ARB_MULT_COEFF_C", 0);
            Dut.WriteLatch("BB: ARB_MULT_COEFF_D", 16384);
            // Both offset DACs start at 32768, the midpoint of the 0 to 65535 range that
            // pseudoMinCarRf searches.
            Dut.WriteLatch("BB: SPIT_I_OFFSET_DAC", 32768);
            Dut.WriteLatch("BB: SPIT_Q_OFFSET_DAC", 32768);
            Dut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);
            Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
            Dut.WriteLatch("BB: PRE_LEVEL_REF_DAC", 32768);
            Dut.WriteLatch("BB: QUAD_DAC", 32768);
            Dut.WriteLatch("BB: VBLO_DAC", 32768);

            SelfTestUtils.minimizeCarRF('I'); 
            if (AbortRequested) return;
            SelfTestUtils.minimizeCarRF('Q');
            if (AbortRequested) return;

            pseudoMinCarRf('I');
            if (AbortRequested) return;
            pseudoMinCarRf('Q');
            if (AbortRequested) return;
        }

        /// <summary>
        /// Tunes one channel's offset DAC from its current value. One minimisation runs below the
        /// current setting and one above it, and the rounded midpoint of the two results is
        /// applied. For example, with a start of 32768 and results of 30000 and 35000, the DAC ends
        /// at 32500.
        /// </summary>
        private void pseudoMinCarRf(char channel)
        {
            // The channel character selects the latch, for example 'I' gives "BB:
            // SPIT_I_OFFSET_DAC".
            string latchDefName = string.Format("BB: SPIT_{0}_OFFSET_DAC", channel);
            string measPath = "BB: ABUS_VECTOR_BRD_OUT";
            string setName = "Spitfire " + channel + " Offset";

            int oper;
            int retest;

            // Reading taken before any change. Twice this value, or 0.02 if that is larger, is
            // passed to the iteration below.
            double init = Dut.ReadAbus(measPath, 128, 20, 100);
            double initSet = Dut.ReadLatch(latchDefName);

            // The setting is bounded to the full 16-bit DAC range with unit steps, and starts from
            // the current latch value.
            Setting setting = new DacSetting(Dut, latchDefName, initSet, 0, 65535, 1);
            AbusMeas meas = new AbusMeas(Dut, measPath, 0, 100, 5, 16);
            // One iteration object serves both searches, so the name, limits, starting measurement
            // and slope are reset before each call.
            MinimizeOffsetIteration iteration = new MinimizeOffsetIteration(setName, setting, meas, initSet, 0, MiscUtils.maxValue(init * 2, 0.02), 1E-4, 0, 35);
            iteration.IterationName = setName + " Lower Adjust";
            iteration.SettingLowerLimit = 0;
            // The lower search is confined to 0 up to the starting value.
            iteration.SettingUpperLimit = initSet;
            // Seeds the search with a measurement at the middle of the lower range; for a start of
            // 32768 that is setting 16384.
            iteration.MeasValue = iteration.MeasureAtSetting(Math.Round(initSet / 2));
            // The negative slope is used for the lower search and the positive one for the upper
            // search.
            iteration.Slope = -5000;
            // The oper and retest outputs are not used afterwards.
            IterationRoutines.minimizeOffset(iteration, out oper, out retest);
            if (AbortRequested) return;

            // The result of the lower search must be read here, before the upper search overwrites
            // SettingValue.
            double lowerLimit = iteration.SettingValue;
            iteration.IterationName = setName + " Upper Adjust";
            iteration.SettingLowerLimit = initSet;
            iteration.SettingUpperLimit = 65535;
            // (initSet + 65535) / 2 for a start of 32768 is 49151.5, which Math.Round's default
            // to-even rounding makes 49152.
            iteration.MeasValue = iteration.MeasureAtSetting(Math.Round((initSet + 65535) / 2));
            iteration.Slope = 5000;
            IterationRoutines.minimizeOffset(iteration, out oper, out retest);
            if (AbortRequested) return;

            double upperLimit = iteration.SettingValue;
            // The rounded midpoint of the two search results. On an abort the method returns
            // earlier and this final value is never applied.
            double dOffset = Math.Round((lowerLimit + upperLimit) / 2);
            setting.ApplySetting(dOffset);
        }

        /// <summary>
        /// Saved at the start and recalled at the end of UserRun. A latch written by this test but
        /// missing from the list would keep its test value afterwards.
        /// </summary>
        private static string[] latchList = { "BB: ARB_INTERRUPT_MASK",
                                          "RF: RF_BAND_SEL",
                                          "BB: FILTER_SELECT",
                                          "BB: ARB_ROUTING_CNTL",
                                          "BB: ARB_I_DATA",
                                          "BB: IQ_I_GAIN_DAC",
                                          "BB: IQ_I_OFFSET_DAC",
                                          "BB: SPIT_I_OFFSET_DAC",
                                          "BB: ARB_Q_DATA",
                                          "BB: IQ_Q_GAIN_DAC",
                                          "BB: IQ_Q_OFFSET_DAC",
                                          "BB: SPIT_Q_OFFSET_DAC",
                                          "BB: ARB_MULT_COEFF_A",
                                          "BB: ARB_MULT_COEFF_B",
                                          "BB: ARB_MULT_COEFF_C",
                                          "BB: ARB_MULT_COEFF_D",
                                          "BB: IQ_ARB_MOD_DISABLE",
                                          "BB: IQ_EXT_IN_MOD_DISABLE",
                                          "BB: PRE_LEVEL_REF_DAC",
                                          "BB: QUAD_DAC",
                                          "BB: VBLO_DAC"
                                        };
        /// <summary>
        /// Sized from latchList so each saved value lines up by index with its latch name. Both
        /// arrays are static, so all instances share them.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        #endregion
    }
}
