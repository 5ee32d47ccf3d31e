using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataAccess;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.CaltestDB.DataAccess;
using Agilent.CalTest.Modules;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.ContainerIntegration;
using Agilent.CalTest.Modules.MxgCalibration.Instruments;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgSelfTest;
using Agilent.CalTest.Modules.MxgSelfTest.Instruments;
using Agilent.CalTest.Modules.MxgSelfTest.Measurements;
using Agilent.CalTest.Modules.MxgSelfTest.ContainerIntegration;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.Conditions.DataAccess;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils.Measurements;
using Agilent.Apa.MfgTools.MxgUtils.Instruments;
using Agilent.Apa.MfgTools.MxgUtils.Instruments.RfConverters;
using static Agilent.CalTest.Modules.MxgSelfTest.Utilities.SelfTestUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Based on datasheet "Carronade_Ext_IQ_in_Cal_Test".
    /// </summary>
    [CalTestAlgorithmAttribute(804, "External In IQ Cal Test", OperationTypeEnum.TestBlock,
        OperationRecoverTypeEnum.NoRecovery)]
    [DesignerCategory("Code")]
    class CarronadeExtIqInCal : MxgSelfTestBase
    {
        /// <summary>
        /// Holds RF: RF_BAND_SEL and every latch this class writes by name, in the order
        /// saveLatches stores their values into latchValues and recallLatches writes them back. The
        /// trailing comments give each position. Entries [18] and [21] are the names testExtInCal
        /// builds by concatenation. A latch write added to this class also needs an entry here, or
        /// it stays outside the save and restore around the test.
        /// </summary>
        private static String[] latchList = new String[]
        {
            "RF: RF_BAND_SEL",              // [0]      RF_BAND
            "BB: ARB_ROUTING_CNTL",         // [1]      IQ_ROUTING
            "BB: ARB_I_DATA",               // [2]      IQ_I_DATA
            "BB: IQ_I_GAIN_DAC",            // [3]      IQ_I_GAIN_DAC
            "BB: IQ_I_OFFSET_DAC",          // [4]      IQ_I_OFFSET_DAC
            "BB: IQ_I_OFFSET_POLARITY",     // [5]      IQ_I_OFFSET_POL
            "BB: ARB_Q_DATA",               // [6]      Q_DATA
            "BB: IQ_Q_GAIN_DAC",            // [7]      IQ_Q_GAIN_DAC
            "BB: IQ_Q_OFFSET_DAC",          // [8]      IQ_Q_OFFSET_DAC
            "BB: IQ_Q_OFFSET_POLARITY",     // [9]      IQ_Q_OFFSET_POL
            "BB: IQ_ARB_MOD_DISABLE",       // [10]     IQ_ARB_MOD_DISABLE
            "BB: SPIT_I_OFFSET_DAC",        // [11]     SPIT_I_OFFSET_DAC
            "BB: SPIT_Q_OFFSET_DAC",        // [12]     SPIT_Q_OFFSET_DAC
            "BB: IQ_EXT_IN_MOD_DISABLE",    // [13]     IQ_EXT_IN_MOD_DISABLE
            "BB: IQ_EXT_IN_ENABLE",         // [14]     IQ_EXT_IN_ENABLE
            "BB: IQ_EXT_IN_IQ_CAL_DAC",     // [15]     IQ_EXT_IN_IQ_CAL_DAC
            "BB: IQ_EXT_IN_I_EXT_ON",       // [16]     IQ_EXT_IN_I_EXT_ON
            "BB: IQ_EXT_IN_I_FINE_ADJ_DAC", // [17]     IQ_EXT_IN_I_FINE_ADJ_DAC
            "BB: IQ_EXT_IN_I_RMS_ON",       // [18]     IQ_EXT_IN_I_RMS_ON
            "BB: IQ_EXT_IN_Q_EXT_ON",       // [19]     IQ_EXT_IN_Q_EXT_ON
            "BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", // [20]     IQ_EXT_IN_Q_FINE_ADJ_DAC
            "BB: IQ_EXT_IN_Q_RMS_ON",       // [21]     IQ_EXT_IN_Q_RMS_ON
            "BB: IQ_EXT_IN_STEP_ATTEN_I",   // [22]     IQ_EXT_IN_STEP_ATTEN_I
            "BB: IQ_EXT_IN_STEP_ATTEN_Q"    // [23]     IQ_EXT_IN_STEP_ATTEN_Q
        };

        // need array for storing values from before the test
        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Holds the Ext In I Cal Disabled reading (RMS off), which is also recorded as datum 4. It
        /// is set again on every pass, including a retry.
        /// </summary>
        private double mRefI = 0;
        /// <summary>
        /// Holds the Ext In I Bar Cal Disabled reading, datum 5.
        /// </summary>
        private double mRefIbar = 0;
        /// <summary>
        /// Holds the Ext In Q Cal Disabled reading, datum 23.
        /// </summary>
        private double mRefQ = 0;
        /// <summary>
        /// Holds the Ext In Q Bar Cal Disabled reading, datum 24.
        /// </summary>
        private double mRefQbar = 0;

        /// <summary>
        /// Constructor.
        /// </summary>
        public CarronadeExtIqInCal(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor for code.
        /// </summary>
        public CarronadeExtIqInCal()
        {
        }

        /// <summary>
        /// [Position=0]
        /// </summary>
        public override PrimaryOutcome UserRun(Object[] passParameters)
        {
            // Sets up the shared SelfTestUtils helpers before the latch save below and before the
            // rfBypass call in initBox, both of which are SelfTestUtils calls.
            initSelfTestUtils();

            // Set by checkFlagsAndPause. When it is true, every later step in the pass is skipped
            // and the outer loop starts again from datum 0 with a fresh initBox.
            bool retryOperation = false;    // operation execution/retry control
            // When it is true, the inner loop of the current step repeats the same configuration
            // and reading before its result is recorded.
            bool pauseRequested = false;    // operation pause requested
            bool abortFlag = false;     // operation skip control

            // store the current operation number in the case it is changed with the "Operations List"
            int localOperationNumber = OperationNumber;

            // Saved once, before the retry loop, so a retry does not capture latch values the test
            // itself wrote. recallLatches after the loop writes these values back.
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Declared outside the loop because the outcome of the last pass is the one returned.
            PrimaryOutcome outcome;
            // Each pass runs the whole sequence. The loop repeats only when a step requested a
            // retry, and the new pass begins again from datum 0.
            do
            {
                // A header and footer bracket each pass in the log, so a retried run logs a second
                // header.
                MxgCalUtils.writeLogfileHeader(this);
                // Instrument errors are checked at the start of each pass and again at its end.
                MxgCalUtils.checkInstErrors(Dut);

                double mdata;
                String strTestName;
                int datumNumber;

                // Reset on each pass so a failure in an abandoned pass does not carry into the
                // retry. Any failing step below sets Fail, and nothing in the pass sets it back.
                outcome = PrimaryOutcome.Pass;

                // Cleared here so the step guards below let the new pass run.
                retryOperation = false;

                // Puts the baseline latch state in place before the first step. The cal DAC, step
                // attenuator, fine adjust and RMS latches are not part of it; they are first
                // written by the testExtInCal call in the first step.
                initBox();

                //Disable external I input
                datumNumber = 0;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Disabled";
                        testExtInCal(0, 0, 7, 8192, 0x3000, 1);
                        // MOD_DISABLE 1 with ENABLE 1 sets this step apart from the Not Enabled
                        // steps (0, 0) and the Cal Disabled steps (0, 1).
                        Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
                        Dut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 1);
                        // The 250 ms pause separates the two latch writes from the reading.
                        MiscUtils.sleep(250);
                        mdata = Dut.ReadAbus("BB: ADC_INT_I", 20);
                        // A failed comparison only marks the outcome; the step still continues and
                        // its reading is still recorded.
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        // Sets the pause, retry and abort flags from this reading. A pause repeats
                        // this step's do loop, including its latch writes.
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    // Recorded after the loop, so a paused step adds one result, holding its last
                    // reading.
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Bar Disabled";
                        // No latches are written here. The step reads the BAR ADC input with the
                        // state the previous step left, so it must stay directly after that step.
                        mdata = Dut.ReadAbus("BB: ADC_INT_I_BAR", 20);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }
                
                //Disable external I input
                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Not Enabled";
                        // Both latches are cleared. The cal DAC, attenuator, fine adjust and RMS
                        // latches keep the values written in the first step.
                        Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
                        Dut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 0);
                        MiscUtils.sleep(250);
                        mdata = Dut.ReadAbus("BB: ADC_INT_I", 20);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Bar Not Enabled";
                        // Relies on the latch state left by Ext In I Not Enabled, in the same way
                        // the I Bar Disabled step relies on its predecessor.
                        mdata = Dut.ReadAbus("BB: ADC_INT_I_BAR", 20);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                //RMS cal disabled
                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Cal Disabled";
                        // Returns to MOD_DISABLE 0, ENABLE 1, the same pair initBox writes, before
                        // the calibration steps.
                        Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
                        Dut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 1);
                        MiscUtils.sleep(250);

                        // Uses the same latch values as the first step but with calEnable 0, so
                        // IQ_EXT_IN_I_RMS_ON is written 0 for this reading.
                        mdata = testExtInCal(0, 0, 7, 8192, 0x3000, 0);
                        mRefI = mdata;
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Bar Cal Disabled";
                        // invert 1 selects BB: ADC_INT_I_BAR. The latch writes repeat the previous
                        // step's values, so only the read point differs.
                        mdata = testExtInCal(0, 1, 7, 8192, 0x3000, 0);
                        mRefIbar = mdata;
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Cal Min";
                        // The cal DAC is swept with step atten 4, fine adjust 8192 and RMS on.
                        // This step writes 0, Mid writes 8192 and Max writes 0x3FFF.
                        mdata = testExtInCal(0, 0, 4, 8192, 0, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Bar Cal Min";
                        // Rewrites the same latches as Ext In I Cal Min and reads the BAR input
                        // instead.
                        mdata = testExtInCal(0, 1, 4, 8192, 0, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Cal Mid";
                        // 8192 is 0x2000, which is 16383 / 2 = 8191.5 rounded up, halfway between
                        // the Min value 0 and the Max value 0x3FFF (16383).
                        mdata = testExtInCal(0, 0, 4, 8192, 8192, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Bar Cal Mid";
                        mdata = testExtInCal(0, 1, 4, 8192, 8192, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Cal Max";
                        // Fine adjust 0x2000 is the same value as the 8192 used in Min and Mid, so
                        // only the cal DAC changes across the three steps.
                        mdata = testExtInCal(0, 0, 4, 0x2000, 0x3fff, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Bar Cal Max";
                        mdata = testExtInCal(0, 1, 4, 0x2000, 0x3FFF, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Step Atten 0";
                        // The step attenuator latch takes 0, 1, 2 and 4 across these four steps,
                        // matching the number in each name, with fine adjust 0x2000, cal DAC
                        // 0x3FFF and RMS on.
                        mdata = testExtInCal(0, 0, 0, 0x2000, 0x3FFF, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Step Atten 1";
                        mdata = testExtInCal(0, 0, 1, 0x2000, 0x3FFF, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Step Atten 2";
                        mdata = testExtInCal(0, 0, 2, 0x2000, 0x3FFF, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Step Atten 4";
                        // Uses the same arguments as Ext In I Cal Max, so this step repeats that
                        // configuration under its own datum.
                        mdata = testExtInCal(0, 0, 4, 0x2000, 0x3FFF, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Fine Adjust Min";
                        // The fine adjust DAC takes 0, 8192 and 0x3FFF across these three steps,
                        // with step atten 0 and cal DAC 0x3000.
                        mdata = testExtInCal(0, 0, 0, 0, 0x3000, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Fine Adjust Mid";
                        mdata = testExtInCal(0, 0, 0, 8192, 0x3000, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In I Fine Adjust Max";
                        mdata = testExtInCal(0, 0, 0, 0x3fff, 0x3000, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Disabled";
                        testExtInCal(1, 0, 7, 8192, 0x3000, 1);
                        Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
                        Dut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 1);
                        MiscUtils.sleep(250);
                        mdata = Dut.ReadAbus("BB: ADC_INT_Q", 20);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Bar Disabled";
                        // Like the I Bar Disabled step, this writes no latches and reads BB:
                        // ADC_INT_Q_BAR in the state left by Ext In Q Disabled.
                        mdata = Dut.ReadAbus("BB: ADC_INT_Q_BAR", 20);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }
                
                //Disable external Q input
                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Not Enabled";
                        // Clears both enable latches for Q. The Q attenuator, fine adjust and RMS
                        // latches keep the values from datum 19.
                        Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
                        Dut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 0);
                        MiscUtils.sleep(250);
                        mdata = Dut.ReadAbus("BB: ADC_INT_Q", 20);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Bar Not Enabled";
                        // Reads the BAR input in the state left by Ext In Q Not Enabled.
                        mdata = Dut.ReadAbus("BB: ADC_INT_Q_BAR", 20);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                //RMS cal disabled
                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Cal Disabled";
                        // Returns to MOD_DISABLE 0, ENABLE 1 for the Q calibration steps, as at
                        // datum 4 for I.
                        Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
                        Dut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 1);
                        MiscUtils.sleep(250);

                        mdata = testExtInCal(1, 0, 7, 8192, 0x3000, 0);
                        mRefQ = mdata;
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Bar Cal Disabled";
                        mdata = testExtInCal(1, 1, 7, 8192, 0x3000, 0);
                        mRefQbar = mdata;
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                           out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Cal Min";
                        mdata = testExtInCal(1, 0, 4, 8192, 0, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Bar Cal Min";
                        // Rewrites the same Q latches as Ext In Q Cal Min and reads BB:
                        // ADC_INT_Q_BAR instead.
                        mdata = testExtInCal(1, 1, 4, 8192, 0, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Cal Mid";
                        mdata = testExtInCal(1, 0, 4, 8192, 8192, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Bar Cal Mid";
                        mdata = testExtInCal(1, 1, 4, 8192, 8192, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Cal Max";
                        mdata = testExtInCal(1, 0, 4, 0x2000, 0x3fff, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Bar Cal Max";
                        mdata = testExtInCal(1, 1, 4, 0x2000, 0x3FFF, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Step Atten 0";
                        // Q step attenuator takes 0, 1, 2 and 4 with fine adjust 0x2000, cal DAC
                        // 0x3FFF and RMS on.
                        mdata = testExtInCal(1, 0, 0, 0x2000, 0x3FFF, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Step Atten 1";
                        mdata = testExtInCal(1, 0, 1, 0x2000, 0x3FFF, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Step Atten 2";
                        mdata = testExtInCal(1, 0, 2, 0x2000, 0x3FFF, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Step Atten 4";
                        // Uses the same arguments as Ext In Q Cal Max, so this step repeats that
                        // configuration under its own datum.
                        mdata = testExtInCal(1, 0, 4, 0x2000, 0x3FFF, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Fine Adjust Min";
                        // Q fine adjust DAC takes 0, 8192 and 0x3FFF with step atten 0 and cal DAC
                        // 0x3000.
                        mdata = testExtInCal(1, 0, 0, 0, 0x3000, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Fine Adjust Mid";
                        mdata = testExtInCal(1, 0, 0, 8192, 0x3000, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }

                datumNumber++;
                if (!retryOperation && !AbortRequested)
                {
                    do
                    {
                        strTestName = "Ext In Q Fine Adjust Max";
                        // This is the last step, datum 37. After it the Q-side latches hold step
                        // atten 0, fine adjust 0x3FFF and cal DAC 0x3000 until recallLatches runs.
                        mdata = testExtInCal(1, 0, 0, 0x3fff, 0x3000, 1);
                        if (!compareDatumToLimits(datumNumber, mdata, strTestName)) outcome = PrimaryOutcome.Fail;
                        checkFlagsAndPause(datumNumber, mdata, strTestName, out pauseRequested, out retryOperation,
                                            out abortFlag);
                    } while (pauseRequested);
                    addTestResult(datumNumber, mdata, strTestName);
                }
                // An abort overrides Pass or Fail for this pass. The steps after the abort were
                // skipped by their guards.
                if (AbortRequested) outcome = PrimaryOutcome.Abort;

                MxgCalUtils.checkInstErrors(Dut);

                // The footer logs the outcome of this pass, including a pass that is about to be
                // retried.
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (retryOperation);

            // Runs once, after the final pass, and writes back the values saved before the loop.
            SelfTestUtils.recallLatches(latchList, latchValues);
            // Only the last pass's outcome is returned. A retried pass sets the outcome back to
            // Pass before it starts.
            return outcome;
        }

        /// <summary>
        /// Writes a fixed baseline at the start of each pass: RF bypass on, ARB I/Q data and the
        /// gain and offset DACs zeroed, ARB modulation disabled, SPIT offsets at 0x8000, the
        /// external input enabled with MOD_DISABLE 0, and both EXT_ON latches cleared. Every latch
        /// it writes by name is in latchList.
        /// </summary>
        private void initBox()
        {
            // RF bypass is set through the SelfTestUtils helper rather than through a latch write
            // in this class.
            SelfTestUtils.rfBypass(true);

            // The routing value 10 is written as given. The ARB data, gain and offset latches that
            // follow are all set to zero.
            Dut.WriteLatch("BB: ARB_ROUTING_CNTL", 10);
            Dut.WriteLatch("BB: ARB_I_DATA", 0);
            Dut.WriteLatch("BB: IQ_I_GAIN_DAC", 0x0000);
            Dut.WriteLatch("BB: IQ_I_OFFSET_DAC", 0x0000);
            Dut.WriteLatch("BB: IQ_I_OFFSET_POLARITY", 0x0000);
            Dut.WriteLatch("BB: ARB_Q_DATA", 0);
            Dut.WriteLatch("BB: IQ_Q_GAIN_DAC", 0x0000);
            Dut.WriteLatch("BB: IQ_Q_OFFSET_DAC", 0x0000);
            Dut.WriteLatch("BB: IQ_Q_OFFSET_POLARITY", 0x0000);
            // ARB modulation is disabled here, and nothing later in this class writes this latch
            // again before recallLatches.
            Dut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1);
            // Both SPIT offset DACs get 0x8000 rather than zero, unlike the IQ offset DACs above.
            Dut.WriteLatch("BB: SPIT_I_OFFSET_DAC", 0x8000);
            Dut.WriteLatch("BB: SPIT_Q_OFFSET_DAC", 0x8000);
            // MOD_DISABLE 0 with ENABLE 1 is the same pair the Cal Disabled steps write again
            // before their readings.
            Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
            Dut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 1);
            // Both EXT_ON latches are cleared here and are not written anywhere else in this
            // class.
            Dut.WriteLatch("BB: IQ_EXT_IN_I_EXT_ON", 0);
            Dut.WriteLatch("BB: IQ_EXT_IN_Q_EXT_ON", 0);
        }

        private double testExtInCal(int iq, int invert, int stepAtten, int fineAdjust, int calDac, int calEnable)
        {
            string abusName;

            // Used only to build the RMS_ON latch name. 'I' gives BB: IQ_EXT_IN_I_RMS_ON and 'Q'
            // gives BB: IQ_EXT_IN_Q_RMS_ON, matching latchList entries [18] and [21].
            char iqChar = iq == 0 ? 'I' : 'Q';

            // The cal DAC latch is shared by both channels. It is written on every call whichever
            // channel is chosen, so the last call's value applies to both.
            Dut.WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", calDac);

            if (iq == 0)
            {
                Dut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", stepAtten);
                Dut.WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", fineAdjust);
                if (invert == 0)
                    abusName = "BB: ADC_INT_I";
                else
                    abusName = "BB: ADC_INT_I_BAR";
                
            }
            else
            {
                Dut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", stepAtten);
                Dut.WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", fineAdjust);
                if (invert == 0)
                    abusName = "BB: ADC_INT_Q";
                else
                    abusName = "BB: ADC_INT_Q_BAR";
            }
            
            // Only 0 turns the RMS path off; a calEnable of 1 or any other nonzero value writes 1.
            if (calEnable == 0)
            {
                Dut.WriteLatch("BB: IQ_EXT_IN_" + iqChar + "_RMS_ON", 0);
            }
            else
            {
                Dut.WriteLatch("BB: IQ_EXT_IN_" + iqChar + "_RMS_ON", 1);
            }
            // The 50 ms pause comes after all of this call's latch writes and before the reading.
            MiscUtils.sleep(50);
            // Every ReadAbus call in this class passes 20 as the second argument.
            double rval = Dut.ReadAbus(abusName, 20);
            String msg = String.Format("Measured abus {0} is {1}", abusName, rval);
            // Written at the verbosity level that MxgCalUtils.LogLevel gives, so whether the line
            // appears depends on that setting.
            LoggingUtils.WriteTextBasedOnVerbosity(MxgCalibration.Utilities.MxgCalUtils.LogLevel, msg);
            // The caller compares this value against the datum's limits; this method does no
            // checking of its own.
            return rval;
        }
    }
}
