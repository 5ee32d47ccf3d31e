/*
 * Runs a quadrature DAC self test on the instrument held in Dut. It saves a fixed set of latches,
 * sets a known baseband state through initBox, then drives the QUAD_DAC latch to its lowest and
 * highest codes. Each time it reads the loop voltage back, and it checks a temperature-corrected
 * difference between the two readings against limits. Each step is retried while
 * checkFlagsAndPause reports an invalid result. The whole pass repeats while that call reports an
 * error. Afterwards the original frequency and the saved latches are restored.
 */
using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.DataStructures;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(902, "Quadrature DAC Test", OperationTypeEnum.SMT, OperationRecoverTypeEnum.RESUME)]
    [DesignerCategory("Code")]
    class CarronadeQuadDac : MxgSelfTestBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CarronadeQuadDac(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Parameterless constructor i.e., for UI use only
        /// </summary>
        public CarronadeQuadDac()
        {
        }


        /// <summary>
        /// Runs the quadrature DAC self test
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool errorFlag = false;
            bool invalidFlag = false;
            bool abortFlag = false;

            int opNumber = OperationNumber;
            String testName;
            double result;

            double dacLow = 0;
            double dacHigh = 0;

            SelfTestUtils.saveLatches(latchList, latchValues);

            PrimaryOutcome returnValue;

            // Kept because initBox changes the frequency to 1000 MHz, and it is restored after the
            // outer loop ends.
            double origFreq = Dut.Frequency_MHz;

            // The whole sequence, including header, footer and box setup, reruns whenever the last
            // checkFlagsAndPause call left errorFlag set.
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(this.Dut);
                // Reset on every pass so that a failure from an earlier pass that ended in an
                // error does not carry into the repeated run.
                returnValue = PrimaryOutcome.Pass;

                errorFlag = false;

                initBox();

                // Read box temp (for temperature correction)
                double boxTemp = Dut.ReadAbus("RF: ALC_TC", 128, 20.0) * 100.0;
                // The ABUS reading is scaled by 100 to give degrees, so a reading of 0.45 is
                // logged as 45 C. The same value feeds the delta correction below.
                String boxTempMessage = "Measured box temperature is " + boxTemp + " C.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.REPORTVERBOSE, boxTempMessage);

                // Quad DAC Low
                opNumber = 0;
                // A step is skipped once an earlier step set errorFlag or an abort was requested.
                // The outer loop then decides whether to rerun everything.
                if (!errorFlag && !AbortRequested)
                {
                    do
                    {
                        testName = "Quad DAC Low";

                        Dut.WriteLatch("BB: QUAD_DAC", 0);    // load DAC
                        // Lets the loop settle after the DAC code changes, before the ABUS read.
                        MiscUtils.sleep(50);
                        dacLow = Dut.ReadAbus("BB: ABUS_QUAD_LOOP", 20, 20.0);
                        result = dacLow;

                        // A limit failure marks the outcome Failed but does not stop the later
                        // steps.
                        if (!compareDatumToLimits(opNumber, result, testName))
                            returnValue = PrimaryOutcome.Failed;

                        checkFlagsAndPause(opNumber, result, testName,
                                out invalidFlag, out errorFlag, out abortFlag);
                    }
                    while (invalidFlag);
                    // Only the result of the final attempt is recorded, after any retries for
                    // invalid readings.
                    addTestResult(opNumber, result, testName);
                }

                // Quad DAC High
                opNumber = 1;
                if (!errorFlag && !AbortRequested)
                {
                    do
                    {
                        testName = "Quad DAC High";
                        // 65535 is the largest unsigned 16-bit code, the opposite end from the 0
                        // written in the low step.
                        Dut.WriteLatch("BB: QUAD_DAC", 65535);    // load DAC
                        MiscUtils.sleep(50);
                        dacHigh = Dut.ReadAbus("BB: ABUS_QUAD_LOOP", 20, 20.0);
                        result = dacHigh;

                        if (!compareDatumToLimits(opNumber, result, testName))
                            returnValue = PrimaryOutcome.Failed;

                        checkFlagsAndPause(opNumber, result, testName,
                                out invalidFlag, out errorFlag, out abortFlag);
                    }
                    while (invalidFlag);
                    addTestResult(opNumber, result, testName);
                }

                // Quad DAC Delta
                // 0.075V/55C temperature coefficient
                opNumber = 2;
                if (!errorFlag && !AbortRequested)
                {
                    do
                    {
                        // The delta is computed from the two stored readings rather than measured,
                        // so if a previous step was skipped its reading is still the initial 0.
                        testName = "Quad DAC Delta";
                        const double CONVERT_TO_VOLTS = 1;
                        const double TEMP_CORRECTION_SLOPE = 0.075;
                        const double TEMP_CORRECTION_NUM = 55;
                        const double TEMP_CENTER = 38.6;
                        // Adds 0.075 per 55 C of offset from 38.6 C. For example, high 2.0, low
                        // 0.5 and a box temperature of 49.6 give 1.5 + 11.0 × 0.075 / 55 = 1.515.
                        result = (dacHigh - dacLow) * CONVERT_TO_VOLTS +
                            (boxTemp - TEMP_CENTER) * TEMP_CORRECTION_SLOPE / TEMP_CORRECTION_NUM;

                        if (!compareDatumToLimits(opNumber, result, testName))
                            returnValue = PrimaryOutcome.Failed;

                        checkFlagsAndPause(opNumber, result, testName,
                                out invalidFlag, out errorFlag, out abortFlag);
                    }
                    while (invalidFlag);
                    addTestResult(opNumber, result, testName);
                }

                // An abort overrides both Pass and Failed for this pass.
                if (AbortRequested)
                    returnValue = PrimaryOutcome.Aborted;

                MxgCalUtils.checkInstErrors(this.Dut);
                MxgCalUtils.writeLogfileFooter(this, returnValue);
            }
            while (errorFlag == true);

            // Restore the instrument to the original frequency and state
            Dut.Frequency_MHz = origFreq;
            // Writes back every latch saved by saveLatches at the start, including QUAD_DAC and
            // the values that initBox overwrote.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return returnValue;

        }


        /// <summary>
        /// Initialize box
        /// </summary>
        private void initBox()
        {
            const double ARB_I_DATA = 0;
            const double IQ_I_GAIN_DAC = 0;
            const double IQ_I_OFFSET_DAC = 0;
            const double ARB_Q_DATA = 0;
            const double IQ_Q_GAIN_DAC = 0;
            const double IQ_Q_OFFSET_DAC = 0;
            const double SPIT_I_OFFSET_DAC = 32768;
            const double SPIT_Q_OFFSET_DAC = 32768;
            const double IQ_ARB_MOD_DISABLE = 1;
            const double IQ_EXT_IN_MOD_DISABLE = 1;
            const double PRE_LEVEL_REF_DAC = 32768;


            // Both this frequency and rf bypass are changed outside the saved latch list. The
            // frequency is restored separately in UserRun.
            Dut.Frequency_MHz = 1000;          // Frequency for self test
            SelfTestUtils.rfBypass(false);          // disable rf bypass mode

            // Set the baseband generator to "retain last" mode (ARB_ROUTING_CNTL = 10)
            Dut.WriteLatch("BB: ARB_ROUTING_CNTL", 10);  // Non-smooth transistions

            // Write default latch values

            // Baseband and I/Q self test settings
            Dut.WriteLatch("BB: ARB_I_DATA", ARB_I_DATA);
            // Each of these latches is in latchList, so the values written here are undone by
            // recallLatches when UserRun finishes.
            Dut.WriteLatch("BB: IQ_I_GAIN_DAC", IQ_I_GAIN_DAC);
            Dut.WriteLatch("BB: IQ_I_OFFSET_DAC", IQ_I_OFFSET_DAC);
            Dut.WriteLatch("BB: ARB_Q_DATA", ARB_Q_DATA);
            Dut.WriteLatch("BB: IQ_Q_GAIN_DAC", IQ_Q_GAIN_DAC);
            Dut.WriteLatch("BB: IQ_Q_OFFSET_DAC", IQ_Q_OFFSET_DAC);
            Dut.WriteLatch("BB: SPIT_I_OFFSET_DAC", SPIT_I_OFFSET_DAC);
            Dut.WriteLatch("BB: SPIT_Q_OFFSET_DAC", SPIT_Q_OFFSET_DAC);
            Dut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", IQ_ARB_MOD_DISABLE);
            Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", IQ_EXT_IN_MOD_DISABLE);
            Dut.WriteLatch("BB: PRE_LEVEL_REF_DAC", PRE_LEVEL_REF_DAC);
        }


        // Latches to store
        private static string[] latchList = new string[] {
				"RF: RF_BAND_SEL",      // [3] = 1 center conductor, [3] = 0 modulator
                "BB: ARB_ROUTING_CNTL",
                "BB: ARB_I_DATA",
                "BB: IQ_I_GAIN_DAC",
                "BB: IQ_I_OFFSET_DAC",
                "BB: SPIT_I_OFFSET_DAC",
                "BB: ARB_Q_DATA",
                "BB: IQ_Q_GAIN_DAC",
                "BB: IQ_Q_OFFSET_DAC",
                "BB: SPIT_Q_OFFSET_DAC",
                "BB: IQ_ARB_MOD_DISABLE",
                "BB: IQ_EXT_IN_MOD_DISABLE",
                "BB: PRE_LEVEL_REF_DAC",
                "BB: QUAD_DAC"
								 };

        // Values to save and restore
        private static uint[] latchValues = new uint[latchList.Length];
    }
}
