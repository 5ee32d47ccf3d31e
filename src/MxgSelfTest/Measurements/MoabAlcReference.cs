/*
 * Runs two self-test algorithms for the RF board's ALC circuitry and scores each reading against
 * per-test limits. Each UserRun saves the latches named in its class's latchList, drives the board
 * into a test state, and runs six numbered measurements. Each measurement can be redone on its
 * own, or the whole sequence can be repeated, and the latches are restored at the end.
 * MoabAlcReference reads ALC_REF_PLUS_AM and ALC_FEEDFOR at three ALC_REF_DAC settings and scales
 * each reading by a factor computed from the ALC_TC temperature reading. MoabAlcIntegrator checks
 * blanking, zeroes the loop integrator, then steps ALC_MOD_OFFSET_DAC and compares how the
 * integrator responds with and without hold.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;


namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    #region MOAB application tests

    /// <summary>
    /// This algorithm initiates the execution of the ALC reference test 
    /// on an Option 040 instrument 
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(404, "ALC Reference Test",
                               OperationTypeEnum.InstrumentOutput,
                               OperationRecoverTypeEnum.RESTART_CAL)]
    internal class MoabAlcReference : MxgSelfTestBase
    {
        //------------------------------------------------------------------------
        //		VARIABLES
        static string[] latchList = new string[] { "RF: ATTEN",
                                                   "RF: RF_BAND_SEL",
                                                   "RF: ALC_AM_ENABLE",
                                                   "RF: ALC_BLANK_L",
                                                   "RF: ALC_MOD_LIN_DAC",
                                                   "RF: ALC_TC_ADJ_DAC",
                                                   "RF: ALC_MOD_OFFSET_DAC",
                                                   "RF: ALC_MOD_GAIN_DAC",
                                                   "RF: ALC_HI_DIST_DAC",
                                                   "RF: ALC_LO_DIST_DAC",
                                                   "RF: ALC_DIST_ADJ_HI_DAC",
                                                   "RF: ALC_DIST_ADJ_LO_DAC",
                                                   "RF: ALC_MOD_LIN_DAC",
                                                   "RF: ALC_BULK_R_DAC",
                                                   "RF: ALC_AM_INPUT_GAIN_DAC",
                                                   "RF: ALC_REF_DAC",
                                                   "RF: ALC_DETECTOR_OFFSET_DAC",
                                                   "RF: ALC_DET_BW_SEL",
                                                   "RF: ALC_INT_GATE_HOLD_L",
                                                   "RF: ALC_HOLD_MUX",
                                                   "RF: ALC_INT_BW_CTL",
                                                   "RF: ALC_MOD_DRV_CTL",
                                                   "RF: ALC_OPEN_LOOP_H",
                                                   "RF: ALC_RF_OFF_L",
                                                   "RF: RF_PULSE_MOD_MUX",
                                                   "RF: MOD_PATH_LATCH",
                                                   "RF: ALC_POWER_LIMIT_DAC"
                                                 };

        /// <summary>
        /// Holds one saved value per entry of latchList, at the same index. saveLatches fills it
        /// before testing and recallLatches writes it back afterwards. Every latch that UserRun
        /// writes directly appears in latchList, so all of them are returned to their prior values.
        /// Because the field is static, there is one buffer for the class rather than one per
        /// instance.
        /// </summary>
        static uint[] latchValues = new uint[ latchList.Length ];
        //-------------------------------------------------------------------------

        #region Constructors
        /// <summary>
        /// Required for designer support - do not remove from calibration algorithms
        /// </summary>
        /// <param name="container"></param>
        public MoabAlcReference(IContainer container)
            : base( container ) { }

        /// <summary>
        /// General Constructor
        /// </summary>
        public MoabAlcReference() { }
        #endregion


        #region Overridden Methods

        /// <summary>
        /// User-defined algorithm code is placed
        /// inside of this method.
        /// </summary>
        /// <param name="passParameters">optional method paramters</param>
        /// <returns>Enumeration that determines pass or failure of the algorithm</returns>
        public override PrimaryOutcome UserRun( object[] passParameters )
        {

            // local variable declarations
            initSelfTestUtils();
            // testRepeat is set by checkFlagsAndPause and, when true, skips the remaining tests
            // and reruns the whole outer loop. redoTest repeats only the current measurement.
            bool testRepeat = false;
            bool redoTest = false;
            bool abortFlag = false;
            // Each test block overwrites this with its own index, 0 to 5. compareDatumToLimits and
            // addTestResult then use that index to select the limits and the result slot.
            int operNumber = this.OperationNumber;
            string testName;
            double measuredValue = 0.0;

            //We should do this in a more reasonable place, but this gets us there in the end
            SelfTestUtils.saveLatches( latchList, latchValues );

            // Assigned fresh on every pass of the outer loop, so the returned value reflects only
            // the last pass.
            PrimaryOutcome outcome;

            //Start the loop
            do
            {
                // Every pass opens with a log header and an instrument error check. The matching
                // error check and footer close the pass after the six tests.
                MxgCalUtils.writeLogfileHeader( this );
                MxgCalUtils.checkInstErrors( Dut );
                // Reset to Pass on every pass, so failures from an earlier repeated pass do not
                // carry over. Any failed limit check sets Fail, and an abort later overrides it
                // with Aborted.
                outcome = PrimaryOutcome.Pass;  // default
                testRepeat = false;

                //Throw warning to the read on the screen
                SelfTestUtils.initOutput();

                /********************************************
                 *	Send the instrument into the correct state
                 ********************************************/

                //Fix pulse off so it doesn't matter
                Dut.WriteLatch( "RF: RF_PULSE_MOD_MUX", 0 );
                //Setting all these things minimize the coupling from one signal to another
                Dut.WriteLatch( "RF: ALC_MOD_OFFSET_DAC", 4095 );
                // Together with the two writes above, these set the modulation offset, gain, TC
                // adjust and RF-off latches once for the whole sequence. All of them are in
                // latchList and are restored after the loop.
                Dut.WriteLatch( "RF: ALC_MOD_GAIN_DAC", 0 );
                Dut.WriteLatch( "RF: ALC_TC_ADJ_DAC", 1992 );
                // None of the six tests below writes these latches again. The only latch the
                // measurement helpers change is ALC_REF_DAC.
                Dut.WriteLatch( "RF: ALC_RF_OFF_L", 1 );


                /********************************************
                 *	Do the self testing
                 ********************************************/

                //0
                if(!testRepeat && !AbortRequested)
                {
                    // Shared pattern for tests 0 to 5. The inner do/while repeats the measurement
                    // while checkFlagsAndPause sets redoTest, and only the last value is passed to
                    // addTestResult. The outer guard skips this test once a full repeat has been
                    // requested or an abort is pending.
                    operNumber = 0;
                    do
                    {
                        testName = "ALC Ref Min";
                        // The DAC values 0, 32768 and 65535 used by these tests are the ends and
                        // midpoint of the range that getTempFactor scales by dividing by 65536.
                        measuredValue = alcRefTest(0);

                        // A failed limit check marks the outcome but does not stop the sequence,
                        // so all six results are still recorded.
                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    // Runs after the redo loop ends, so a redone measurement records only its
                    // final value.
                    addTestResult(operNumber, measuredValue, testName);
                }

                //1
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 1;
                    do
                    {
                        testName = "ALC Ref Feed Forward Min";
                        // Each helper writes ALC_REF_DAC itself, so this test does not rely on the
                        // DAC value left by test 0.
                        measuredValue = alcRefFeedForwardTest(0);

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    addTestResult(operNumber, measuredValue, testName);
                }

                //2
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 2;
                    do
                    {
                        testName = "ALC Ref Mid";
                        // At 32768, vRefDac in getTempFactor is exactly half of vaddr with
                        // opposite sign. That cancels the vaddr term, so the computed r_pack and
                        // r_refdac both come out 0 before clamping.
                        measuredValue = alcRefTest(32768);

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    addTestResult(operNumber, measuredValue, testName);
                }


                //3
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 3;
                    do
                    {
                        testName = "ALC Ref Feed Forward Mid";
                        measuredValue = alcRefFeedForwardTest(32768);

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    addTestResult(operNumber, measuredValue, testName);
                }

                //4
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 4;
                    do
                    {
                        testName = "ALC Ref Max";
                        measuredValue = alcRefTest(65535);

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    addTestResult(operNumber, measuredValue, testName);
                }

                //5
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 5;
                    do
                    {
                        testName = "ALC Ref Feed Forward Max";
                        measuredValue = alcRefFeedForwardTest(65535);

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    addTestResult(operNumber, measuredValue, testName);
                }

                // Checked after all six blocks, so an abort takes precedence over Fail in the
                // reported outcome.
                if(AbortRequested)
                {
                    outcome = PrimaryOutcome.Aborted;
                }

                // Any instrument errors raised during the six tests are picked up here before the
                // footer is written.
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter( this, outcome );
            } while(testRepeat);

            //restore the latches
            SelfTestUtils.recallLatches( latchList, latchValues );

            // Returned only after the latches have been restored.
            return outcome;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// This method returns the total error of ALC RF reference at the requested DAC setting
        /// 
        /// Arguments:		The reference DAC setting
        /// </summary>
        /// <param name="refDac"></param>
        /// <returns></returns>
        private double alcRefTest( int refDac )
        {
            // Writes the DAC, waits, reads ALC_REF_PLUS_AM, and scales the reading by
            // getTempFactor for the same DAC value.
            string msg;
            double loopAmpl = 0.0;

            // Change ALC_REF_DAC to move ALC_REF_PLUS_AM voltage.
            // Measure ALC_REF_PLUS_AM.
            // Temperature compensate ALC_REF_PLUS_AM.
            // Return temp comp value.

            Dut.WriteLatch( "RF: ALC_REF_DAC", refDac );
            // A 100 ms pause after the DAC write lets the node settle before it is read. The
            // feed-forward test uses the same sequence.
            MiscUtils.sleep( 100 );
            loopAmpl = Dut.ReadAbus( "RF: ALC_REF_PLUS_AM", 256, 20, 1 );

            msg = String.Format( "\nALC_REF_DAC at {0}:\nMeasured ALC_REF_PLUS_AM is {1}", refDac, loopAmpl );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            // The raw reading is logged, but the value returned is the reading multiplied by the
            // temperature factor. For example, 4.0 times a factor of 0.9163 gives about 3.665.
            return ( loopAmpl * getTempFactor( refDac, 0 ) );
        }



        /// <summary>
        /// 
        /// This method returns the total error of ALC feed forward (and RF) path, with ref at a dac value
        /// 
        /// Arguments:		4 digit DAC value
        /// Dependencies:	Ref path is setup
        /// 
        /// </summary>
        /// <param name="refDac"></param>
        /// <returns></returns>
        private double alcRefFeedForwardTest( int refDac )
        {

            // Fixed constants used only in the scaling factor gf below.
            double vref_volt = 40200;
            double rt = 11000;

            string msg;
            double testvalue;


            // Sets ALC_REF_DAC itself, so it does not depend on the value alcRefTest left behind.
            Dut.WriteLatch( "RF: ALC_REF_DAC", refDac );
            MiscUtils.sleep( 100 );
            testvalue = Dut.ReadAbus( "RF: ALC_FEEDFOR", 256, 20, 1 );
            msg = String.Format( "\nALC_REF_DAC at {0}:\nMeasured ALC_FEEDFOR is {1}", refDac, testvalue );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            // The same ALC_TC reading that getTempFactor uses. It is logged multiplied by 100 as
            // the box temperature.
            double tempC = Dut.ReadAbus( "RF: ALC_TC", 256, 20, 0 );
            msg = "Measured box temperature is " + tempC * 100;
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            // gf is 1 when tempC is 0 and shrinks as tempC grows. For example, tempC 0.25 gives
            // 2.4876e-4 / (2.4876e-4 + 2.2727e-5) ≈ 0.9163.
            double gf = ( 10.0 / vref_volt ) / ( 10.0 / vref_volt + ( tempC / rt ) );
            msg = "Scaling factor is " + gf;
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            // Returns the ALC_FEEDFOR reading scaled by gf. For example, 5.0 times 0.9163 gives
            // about 4.58.
            return ( testvalue * gf );
        }

        /// <summary>
        /// This function calculates the temperature dependence for vrefplus based on measurements at box temperature and at 0 C.
        /// The R12 measurement is not done at 0 C.
        /// </summary>
        /// <param name="refDac">DAC value for ALC_REF_PLUS_AM</param>
        /// <param name="logOffsetDac">DAC value for ALC_MOD_OFFSET_DAC</param>
        /// <returns></returns>
        private double getTempFactor( int refDac, int logOffsetDac )
        {

            string msg;

            // Fixed component values fed into the network equations below. dr5a starts at
            // double.MaxValue, which makes 1/dr5a effectively 0, so dr5 alone sets the parallel
            // term in denom0.
            double rc20 = 1500;
            double rc21 = 100;
            double dr5 = 4640;
            double dr5a = double.MaxValue;
            double dr8 = 4640;
            double dr9 = 4640;
            double rt3 = 133;
            double dr12 = 4020;
            double rt1 = 4640;

            // The RF board's module revision, converted to an int, selects the dr5a value below.
            int milRev = Convert.ToInt32( Dut.ModuleOfRev( MxgBoardNameEnum.BOARD_RF ) );

            // Because && binds tighter than ||, this is true for any uWave instrument and for a
            // non-uWave board at revision 1 or higher. Only a non-uWave board below revision 1
            // keeps dr5a at double.MaxValue.
            if( !Dut.IsuWave && milRev >= 1 || Dut.IsuWave )
                dr5a = 90900;

            double tadr = 0;
            double vaddr = 0;
            double vaddr0 = 0;
            double vRefDac = 0;
            double vRefDac0 = 0;
            double vNeg15 = 0;
            double r_pack = 0;
            double r_refdac = 0;
            double denom0 = 0;
            double rgf = 0;
            double R1234 = 0;

            // Both vaddr and vaddr0 come from this reading. vaddr uses it directly, and vaddr0 is
            // the same formula evaluated with the reading at 0.
            tadr = Dut.ReadAbus( "RF: ALC_TC", 256, 20, 0 );
            msg = "Measured box temperature is " + tadr * 100;
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            //Note: we solve for the REF_PLUS_AM voltage at the box temperature we measured
            //      and again at 0 deg C
            vaddr = ( 0.24875621890547261 + tadr / 11 ) * 33;
            // With tadr 0.25, vaddr = (0.248756 + 0.022727) × 33 ≈ 8.959, while vaddr0 ≈ 8.209 for
            // any tadr.
            vaddr0 = 0.24875621890547261 * 33;

            // Scales by refDac/65536 with negative sign. refDac 0 gives 0, and refDac 32768 gives
            // half of vaddr, negated, which is about -4.479 in the example above.
            vRefDac = -refDac / 65536.0 * vaddr;
            vRefDac0 = -refDac / 65536.0 * vaddr0;
            // Only denom0 uses this reading. It sets the lower floor for the computed voltages.
            vNeg15 = Dut.ReadAbus( "RF: NEG_15VAF", 256, 20, 1 );

            // With refDac 0 and vaddr 8.959, r_pack = -4153 × (8.959 / 9280) ≈ -4.009. r_refdac
            // uses the 0-degree values in the same formula and gives ≈ -3.674.
            r_pack = -( dr12 + rt3 ) * ( vaddr / ( dr8 + dr9 ) + vRefDac / rt1 );
            r_refdac = -( dr12 + rt3 ) * ( vaddr0 / ( dr8 + dr9 ) + vRefDac0 / rt1 );
            // R1234 is the parallel combination of (dr12 + rt3) = 4153 and (rc20 + rc21) = 1600,
            // about 1155.
            R1234 = 1.0 / ( 1.0 / ( dr12 + rt3 ) + 1.0 / ( rc20 + rc21 ) );
            // denom0 scales the reading by R1234 over R1234 plus the dr5/dr5a parallel value. That
            // ratio is about 0.207 when dr5a is 90900 and about 0.199 when dr5a is MaxValue. A
            // reading of -15 would give denom0 ≈ -3.11.
            denom0 = R1234 / ( R1234 + 1.0 / ( 1.0 / dr5 + 1.0 / dr5a ) ) * vNeg15;

            // If the computed voltage at box temperature is at or below the floor, both values are
            // raised to at least denom0 and their ratio is used. Note that r_refdac is clamped
            // only inside this branch.
            if( r_pack <= denom0 )
            {
                r_pack = denom0;

                if( r_refdac <= denom0 )
                {
                    r_refdac = denom0;
                }

                // Ratio of the 0-degree value to the box-temperature value. The divisor is passed
                // through MiscUtils.denom with 1e-6 rather than r_pack being used directly.
                rgf = r_refdac / MiscUtils.denom( r_pack, 1e-6 );
            }
            else
            {
                // Otherwise the factor depends only on temperature. With tadr 0.25 it is 8.209 /
                // 8.959 ≈ 0.9163, the same value gf gives in the feed-forward test.
                rgf = vaddr0 / MiscUtils.denom( vaddr, 1e-6 );
            }

            // Logs r_pack and r_refdac after any clamping, so these are the values that produced
            // rgf.
            msg = "Calculated REF_PLUS_AM at box temp is " + r_pack;
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            msg = "Calculated REF_PLUS_AM at 0 C is " + r_refdac;
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            msg = "Scaling factor is " + rgf;
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            return rgf;
        }
        #endregion

    }
    #endregion

    #region MOAB Analog tests

    /// <summary>
    /// This algorithm executes the MOAB ALC Integrator tests
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(411, "ALC Integrator Test",
                               OperationTypeEnum.InstrumentOutput,
                               OperationRecoverTypeEnum.RESTART_CAL)]
    internal class MoabAlcIntegrator : MxgSelfTestBase
    {
        //------------------------------------------------------------------------
        //		VARIABLES
        static string[] latchList = new string[] { 
                                                "RF: ATTEN",
                                                "RF: RF_BAND_SEL",
                                                "RF: ALC_AM_ENABLE",
                                                "RF: ALC_BLANK_L",
                                                "RF: ALC_MOD_LIN_DAC",
                                                "RF: ALC_TC_ADJ_DAC",
                                                "RF: ALC_MOD_OFFSET_DAC",
                                                "RF: ALC_MOD_GAIN_DAC",
                                                "RF: ALC_HI_DIST_DAC",
                                                "RF: ALC_LO_DIST_DAC",
                                                "RF: ALC_DIST_ADJ_HI_DAC",
                                                "RF: ALC_DIST_ADJ_LO_DAC",
                                                "RF: ALC_MOD_LIN_DAC",
                                                "RF: ALC_BULK_R_DAC",
                                                "RF: ALC_AM_INPUT_GAIN_DAC",
                                                "RF: ALC_REF_DAC",
                                                "RF: ALC_DETECTOR_OFFSET_DAC",
                                                "RF: ALC_DET_BW_SEL",
                                                "RF: ALC_INT_GATE_HOLD_L",
                                                "RF: ALC_HOLD_MUX",
                                                "RF: ALC_INT_BW_CTL",
                                                "RF: ALC_MOD_DRV_CTL",
                                                "RF: ALC_OPEN_LOOP_H",
                                                "RF: ALC_RF_OFF_L",
                                                "RF: RF_PULSE_MOD_MUX",
                                                "RF: BURST_PULSE_MUX",
                                                "RF: MOD_PATH_LATCH",
                                                "RF: ALC_POWER_LIMIT_DAC"
                                                 };

        /// <summary>
        /// Holds one saved value per entry of this class's latchList. This list also covers
        /// BURST_PULSE_MUX, which setModLatches writes, so that latch is restored at the end too.
        /// </summary>
        static uint[] latchValues = new uint[ latchList.Length ];

        /// <summary>
        /// Set from the RF board serial number in UserRun. When true, the modulation gain DAC drops
        /// from 1350 to 750 for every test.
        /// </summary>
        private bool mIsMoabProto = false;

        //-------------------------------------------------------------------------

        #region Constructors

        /// <summary>
        /// Required for designer support - do not remove from calibration algorithms
        /// </summary>
        /// <param name="container"></param>
        public MoabAlcIntegrator(IContainer container)
            : base( container ) { }

        /// <summary>
        /// General Constructor
        /// </summary>
        public MoabAlcIntegrator() { }

        #endregion Constructors


        #region Overridden Methods

        /// <summary>
        /// User-defined algorithm code is placed
        /// inside of this method.
        /// </summary>
        /// <param name="passParameters">optional method paramters</param>
        /// <returns>Enumeration that determines pass or failure of the algorithm</returns>
        public override PrimaryOutcome UserRun( object[] passParameters )
        {

            // local variable declarations
            initSelfTestUtils();
            // Same repeat and redo flags as the reference test: testRepeat reruns the whole
            // sequence, and redoTest repeats one measurement.
            bool testRepeat = false;
            bool redoTest = false;
            bool abortFlag = false;
            int operNumber = this.OperationNumber;
            string testName;
            double measuredValue = 0.0;

            // Filled by zeroLoopInt in test 1 and written into ALC_MOD_OFFSET_DAC by setModLatches
            // in tests 2 to 5. Those tests therefore depend on test 1 having run earlier in the
            // same pass.
            int logOffsetDac = 0;
            // Test 1's measured result, also produced by zeroLoopInt.
            double freqD0val = 0.0;

            // Default ALC_MOD_GAIN_DAC value for tests 1 to 5. It may be replaced by 750 below.
            int modGainDac = 1350;

            SelfTestUtils.saveLatches( latchList, latchValues );

            //Remember the frequency so it can be restored afterwards
            double priorFrequency_MHz = Dut.Frequency_MHz;

            // ALC boards with serial numbers below 1131 need ALC_MOD_GAIN_DAC at 750 to make it through this test
            {
                // Parses four characters starting at index 2 of the RF board serial as an integer.
                // Any exception, such as a short string or non-digit characters, is swallowed and
                // leaves mIsMoabProto at its current value.
                try
                {
                    // For example, if those four characters are 1130, then 1130 < 1131, so the
                    // board is treated as a prototype.
                    int numSerialNumber = Convert.ToInt32( MxgUtilities.getBoardSerialNumber( Dut, "RF" ).Substring( 2, 4 ) );
                    mIsMoabProto = ( numSerialNumber < 1131 );
                }
                catch { }
            }
            // Decided once before the loop, so every repeated pass uses the same gain DAC value.
            if( mIsMoabProto )
                modGainDac = 750;

            PrimaryOutcome outcome;

            //Start the loop
            do
            {
                MxgCalUtils.writeLogfileHeader( this );
                MxgCalUtils.checkInstErrors( Dut );
                outcome = PrimaryOutcome.Pass;  // default
                testRepeat = false;

                // Set to 1000 MHz on every pass. The frequency captured before the loop is
                // restored only after the last pass.
                Dut.Frequency_MHz = 1000;

                //Throw warning to the read on the screen
                SelfTestUtils.initOutput();

                // Six steps to match the six IncrementProgress calls. Those calls run even when a
                // test is skipped, so the bar still reaches its total.
                base.SetProgressBarTotalSteps( 6 );

                /********************************************
                 *	Do the self testing
                 ********************************************/

                //0
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 0;
                    do
                    {

                        testName = "ALC Blank";

                        // Blanking is asserted by writing 0 to the active-low latch, followed by a
                        // 500 ms settle before the integrator is read. Test 1's setModLatches
                        // writes 1 to clear blanking again.
                        Dut.WriteLatch( "RF: ALC_BLANK_L", 0 );
                        MiscUtils.sleep( 500 );
                        measuredValue = Dut.ReadAbus( "RF: ALC_LOOP_INT", 256, 20, 0 );

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);

                    addTestResult(operNumber, measuredValue, testName);
                }

                base.IncrementProgress();

                //1
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 1;
                    do
                    {
                        testName = "ALC Integrator Zeroed";
                        // Starts with ALC_MOD_OFFSET_DAC at 2048, half of the 4096-step range.
                        // zeroLoopInt then returns the offset it settled on and the value reported
                        // as this test's result.
                        setModLatches( 32768, modGainDac, 2048 );
                        SelfTestUtils.zeroLoopInt( out logOffsetDac, out freqD0val );

                        measuredValue = freqD0val;

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    addTestResult(operNumber, measuredValue, testName);
                }

                base.IncrementProgress();

                //2
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 2;
                    do
                    {
                        testName = "ALC Integrator Neg Error";
                        // Tests 2 to 5 each call setModLatches again before measuring. The
                        // previous test leaves ALC_MOD_OFFSET_DAC stepped, and the hold tests
                        // leave ALC_INT_GATE_HOLD_L at 0, so this rewrite restores the starting
                        // state.
                        setModLatches( 32768, modGainDac, logOffsetDac );
                        measuredValue = alcIntegratorTest( 0 );

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    addTestResult(operNumber, measuredValue, testName);
                }

                base.IncrementProgress();

                //3
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 3;
                    do
                    {
                        testName = "ALC Integrator Pos Error";
                        setModLatches( 32768, modGainDac, logOffsetDac );
                        // Direction 1 steps ALC_MOD_OFFSET_DAC down instead of up, so the
                        // calculated and measured changes flip sign relative to test 2.
                        measuredValue = alcIntegratorTest( 1 );

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    addTestResult(operNumber, measuredValue, testName);
                }

                base.IncrementProgress();

                //4
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 4;
                    do
                    {
                        testName = "ALC Integrator Hold Low";
                        setModLatches( 32768, modGainDac, logOffsetDac );
                        // Hold tests step the offset by 300 counts while the integrator is held.
                        // The result is the raw change rather than a difference from a calculated
                        // value.
                        measuredValue = alcIntHoldTest( 0 );

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    addTestResult(operNumber, measuredValue, testName);
                }

                base.IncrementProgress();

                //5
                if(!testRepeat && !AbortRequested)
                {
                    operNumber = 5;
                    do
                    {
                        testName = "ALC Integrator Hold High";
                        setModLatches( 32768, modGainDac, logOffsetDac );
                        measuredValue = alcIntHoldTest( 1 );

                        if(!compareDatumToLimits(operNumber, measuredValue, testName))
                        {
                            outcome = PrimaryOutcome.Fail;
                        }

                        /*** Checks for any flags ***/
                        checkFlagsAndPause(operNumber, measuredValue, testName, out redoTest, out testRepeat, out abortFlag);
                    } while(redoTest);
                    addTestResult(operNumber, measuredValue, testName);
                }

                base.IncrementProgress();

                // Checked after all six blocks, so an abort replaces Fail as the reported outcome.
                if(AbortRequested)
                {
                    outcome = PrimaryOutcome.Aborted;
                }

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter( this, outcome );
            } while(testRepeat);


            //Restore the frequency
            Dut.Frequency_MHz = priorFrequency_MHz;

            //Restore the latches
            SelfTestUtils.recallLatches( latchList, latchValues );
            // Returned after the frequency and latches have been restored, carrying the outcome of
            // the last pass.
            return outcome;
        }

        #endregion

        #region Private methods


        /// <summary>
        /// This method configures the ALC latches for the integrator tests
        /// and waits for the detector to settle.
        /// </summary>
        private void setModLatches( int refDac, int gainDac, int offsetDac )
        {
            // Writes the full ALC state used by tests 1 to 5 in one fixed sequence: closed loop,
            // hold released, unblanked, RF on, plus the given reference, gain and offset DACs. It
            // then blocks in detSettled until the detector stops moving.
            Dut.WriteLatch( "RF: ALC_REF_DAC", refDac );
            Dut.WriteLatch( "RF: ALC_MOD_GAIN_DAC", gainDac );
            Dut.WriteLatch( "RF: ALC_MOD_OFFSET_DAC", offsetDac );
            Dut.WriteLatch( "RF: ALC_OPEN_LOOP_H", 0 );
            Dut.WriteLatch( "RF: ALC_INT_GATE_HOLD_L", 1 );
            Dut.WriteLatch( "RF: ALC_BLANK_L", 1 );
            Dut.WriteLatch( "RF: ALC_RF_OFF_L", 1 );
            Dut.WriteLatch( "RF: BURST_PULSE_MUX", 1 );
            Dut.WriteLatch( "RF: ALC_HOLD_MUX", 1 );
            Dut.WriteLatch( "RF: ALC_INT_BW_CTL", 2 );
            detSettled();
        }


        /// <summary>
        /// This method returns the difference between the calculated and the measured
        /// change of the ALC loop integrator when ALC_MOD_OFFSET_DAC is stepped.
        /// </summary>
        /// <param name="direction"></param>
        /// <returns></returns>
        private double alcIntegratorTest( int direction )
        {
            string msg;
            double boardTemp;
            double vForwardAll, modOffsetVoltage, loopIntWorstV;

            // Fixed values, both in millivolts, whose ratio sets the expected integrator gain.
            // Because only the ratio is used, the result comes out in the same units as
            // vForwardAll.
            double vLoopIn = 1000.0;// millivolts
            double maxVIntegratorV = 681.0;   //millivolts

            //Show RF board temperature
            boardTemp = Dut.ReadAbus( "RF: ALC_TC", 256, 20, 0 ) * 100;
            // The reading is multiplied by 100 for logging and by 0.01 here, which gives back the
            // raw reading. This matches vaddr in getTempFactor. For example, a reading of 0.25
            // gives about 8.959.
            vForwardAll = ( 0.24875621890547261 + boardTemp * 0.01 / 11 ) * 33;

            msg = String.Format( "\nBox temp is {0} C.  Calculated PTAT voltage is {1} V.", boardTemp, vForwardAll );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            //Tweak mod_offset_dac to move integrator

            int modOffsetStep = 100;
            // The step is taken from whatever value setModLatches left in the latch, which in
            // tests 2 and 3 is the offset found by zeroLoopInt.
            int modOffsetDac = (int)Dut.ReadLatch( "RF: ALC_MOD_OFFSET_DAC" );
            if( direction == 1 )
            {
                modOffsetStep = -modOffsetStep;
            }

            // The latch is bounded to 0..4095. If the step would leave that range, the latch is
            // not touched and the sentinel -999 is returned, which the caller then compares
            // against limits.
            if( modOffsetDac + modOffsetStep < 0 || modOffsetDac + modOffsetStep > 4095 )
            {
                msg = String.Format( "\nModOffset DAC value ({0}) is out of range, returning -999.", modOffsetDac + modOffsetStep );
                LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );
                return -999.0;
            }

            msg = String.Format( "RF: ALC_MOD_OFFSET_DAC currently at {0}.  Will move by {1}.", modOffsetDac, modOffsetStep );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            // With a step of 100 and vForwardAll 8.959, modOffsetVoltage = -100/4096 × 8.959 ≈
            // -0.2187. loopIntWorstV = -(1000/681) × -0.2187 ≈ +0.3212. Direction 1 flips both
            // signs.
            modOffsetVoltage = -modOffsetStep / 4096.0 * vForwardAll;
            loopIntWorstV = -vLoopIn / maxVIntegratorV * modOffsetVoltage;

            msg = String.Format( "Integrator voltage should change by {0} V (calculated).", loopIntWorstV );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            // The baseline is read before the step, and the second reading is taken only after
            // detSettled reports the detector has settled.
            double before1 = Dut.ReadAbus( "RF: ALC_LOOP_INT", 256, 20, 0 );
            msg = String.Format( "ALC loop integrator at {0} V.", before1 );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            double loopIntChangeWorst = 0;

            //Actually move stuff
            Dut.WriteLatch( "RF: ALC_MOD_OFFSET_DAC", modOffsetDac + modOffsetStep );
            // Waits for the loop to settle after the offset change. Without this wait the second
            // reading could catch the integrator mid-slew.
            detSettled();

            //Measure the result
            loopIntChangeWorst = Dut.ReadAbus( "RF: ALC_LOOP_INT", 256, 20, 0 ) - before1;

            msg = String.Format( "Integrator voltage changed by {0} V (measured).", loopIntChangeWorst );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            // Returns calculated change minus measured change, so 0 means the integrator moved
            // exactly as predicted.
            return loopIntWorstV - loopIntChangeWorst;
        }


        /// <summary>
        /// This method returns the change of the ALC loop integrator while the
        /// integrator is held and ALC_MOD_OFFSET_DAC is stepped.
        /// </summary>
        /// <param name="direction"></param>
        /// <returns></returns>
        private double alcIntHoldTest( int direction )
        {
            string msg;

            // The baseline is taken before hold is asserted, so the returned value covers any
            // movement from the moment hold is applied onwards.
            double before = Dut.ReadAbus( "RF: ALC_LOOP_INT", 256, 20, 0 );
            msg = String.Format( "ALC loop integrator at {0} V.", before );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            int modOffsetDac = 0;
            int modOffsetCurrent = (int)Dut.ReadLatch( "RF: ALC_MOD_OFFSET_DAC" );
            // Direction 1 moves the offset down 300 and direction 0 moves it up 300, clamped to
            // 0..4095. For example, a current value of 100 with direction 1 gives -200, which is
            // clamped to 0.
            if( direction == 1 )
            {
                modOffsetDac = modOffsetCurrent - 300;
                if( modOffsetDac < 0 )
                {
                    modOffsetDac = 0;
                }
            }
            else
            {
                modOffsetDac = modOffsetCurrent + 300;
                if( modOffsetDac > 4095 )
                {
                    modOffsetDac = 4095;
                }
            }

            msg = String.Format( "RF: ALC_MOD_OFFSET_DAC currently at {0}.  Will change to {1}.\n", modOffsetCurrent, modOffsetDac );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            double loopIntChangeWorst = 0;

            // Hold is asserted, with the active-low latch written to 0, before the offset changes,
            // so a held integrator should show little change. The latch stays at 0 after return
            // until the next setModLatches writes it back to 1.
            Dut.WriteLatch( "RF: ALC_INT_GATE_HOLD_L", 0 );
            Dut.WriteLatch( "RF: ALC_MOD_OFFSET_DAC", modOffsetDac );
            // Waits only 5 ms before reading, unlike the detSettled wait used in
            // alcIntegratorTest.
            MiscUtils.sleep( 5 );
            loopIntChangeWorst = Dut.ReadAbus( "RF: ALC_LOOP_INT", 256, 20, 0 ) - before;

            msg = String.Format( "Integrator voltage changed by {0} V (measured).", loopIntChangeWorst );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

            return loopIntChangeWorst;
        }

        /// <summary>
        /// Blocks until two ALC_DET readings taken 100 ms apart differ by less than 1% of the first
        /// reading, then adds a final 50 ms wait.
        /// </summary>
        private void detSettled()
        {
            double det = 0;
            int count = 0;
            bool stayInLoop = true;
            do
            {
                det = Dut.ReadAbus( "RF: ALC_DET", 256, 20, 0 );
                MiscUtils.sleep( 100 );
                // The change is expressed as a percentage of the first reading. For example, 0.500
                // then 0.503 gives 0.6%, which ends the loop.
                det = ( Dut.ReadAbus( "RF: ALC_DET", 256, 20, 0 ) - det ) / det * 100;

                string msg = String.Format( "ALC detector settled within {0} % after 100ms.", det );
                LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed, msg );

                count++;

                // The loop ends once the change is within ±1%, or once count passes 30, which
                // allows at most 31 passes of roughly 100 ms each. No error is raised if the
                // detector never settles.
                if( ( det < 1 && det > -1 ) || count > 30 )
                {
                    stayInLoop = false;
                }
            } while( stayInLoop );

            // An extra 50 ms pause after the detector is judged settled, before the caller takes
            // its reading.
            MiscUtils.sleep( 50 );
        }

        #endregion
    }
    #endregion
}
