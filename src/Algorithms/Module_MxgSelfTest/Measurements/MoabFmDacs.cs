using System;

using Agilent.CalTest.Modules.MxgCalibration.MeasurementEquipment;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Enums;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;


namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// FM Dacs Tests
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(503, "FM DACs Test", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    internal class MoabFmDacs : MxgSelfTestBase
    {
        /// <summary>
        /// Latches saved before the run and restored after it. Every latch the run writes (the five
        /// synth latches, FM_CAL_SCALE and FM_CAL_OFFSET) is listed here, so the restore undoes all
        /// of them.
        /// </summary>
        private static string[] latchList = new string[] {"RF: SYNTH_PRESTO_34",
                                                          "RF: SYNTH_PRESTO_51",
                                                          "RF: SYNTH_PRESTO_52",
                                                          "RF: SYNTH_PRESTO_55",
                                                          "RF: SYNTH_PRESTO_56",
                                                          "RF: FM_CAL_OFFSET",
                                                          "RF: FM_CAL_SCALE"};
        /// <summary>
        /// One slot per entry of latchList, in the same order. saveLatches fills it and
        /// recallLatches reads it back. It is static, so every instance of this class shares it.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];


        /// <summary>
        /// <para> 
        /// Class Constuctor that will create a CalTest object from a passed IContainer
        /// object. This constructor is sometimes used to create a test object for use in a GUI environment.
        /// As a result, any code specific to a GUI execution environment should be placed within this function.
        /// Note: GUI related code can be placed within the onSetup function. </para>
        /// </summary>
        /// <param name="container">IContainer that contains all the Supporting Device Objects</param>
        public MoabFmDacs(System.ComponentModel.IContainer container)
            : base(container)
        {
        }


        /// <summary>
        /// <para> 
        /// Default Class constructor required for test adapter creation. This constuctor
        /// will create a CalTest object without being passed an IContainer. This method can
        /// also be used when creating new objects in a GUI environment. Note: Any GUI
        /// related initialization should be placed in the onSetup function. </para>
        /// </summary>
        public MoabFmDacs()
        {
        }

        /// <summary>
        /// <para> This function provides the entry point into the Algorithm. This function contains 
        /// the main calibration code that is to be executed. Any code placed within this function 
        /// should use only supplied utility functions. </para>
        /// </summary>
        /// <param name="passParameters">A string Array of user parameters</param>
        /// <returns>Final Uncalibrated outcome</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool adjAgain = false;
            bool tryAgain = false;

            bool abortFlag = false;         // True = continue test with log file error codes

            int currentTest = OperationNumber;  //GUI
            
            // Must run before the first WriteLatch below, or the restore at the end would bring
            // back the test settings instead of the originals.
            Utilities.SelfTestUtils.saveLatches(latchList, latchValues);  // Save important Latches saved

            string measDesc;                    // Name of Measurement
            double measDoubleVal;               //Double Measurement Value
            int measCount;                      //Number of measurement

            PrimaryOutcome testOutcome;         //Final Outcome


            // Read once for the whole run. When false, every Dac1 (FRACN loop) block is skipped,
            // so test numbers 0, 2, 4, 6 and 8 get no result and only the Dac2 readings run.
            bool triple_loop = Dut.IsTripleLoop;
            // One pass runs all measurements. checkFlagsAndPause can set adjAgain, which skips the
            // rest of the pass and starts it over from the header.
            do  // CAL MUST BE PERFORMED AT LEAST ONCE AND REPEATED UNTIL PASS FOR ADJUSTMENTS !!!!
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                
                // Reset on every pass, so a failure in an earlier pass does not carry into a
                // repeated one.
                testOutcome = PrimaryOutcome.Passed;

                // Must be cleared here; if adjAgain stayed true from the last pass, every block
                // guard below would skip and the loop would never end.
                adjAgain = false;

                // Fixed setup, rewritten on every pass. FM_CAL_OFFSET is not set here because each
                // measurement writes its own offset.
                Dut.WriteLatch("RF: SYNTH_PRESTO_34", 0x00000400);
                Dut.WriteLatch("RF: SYNTH_PRESTO_51", 65535);
                Dut.WriteLatch("RF: SYNTH_PRESTO_52", 0);
                Dut.WriteLatch("RF: SYNTH_PRESTO_55", 65535);
                Dut.WriteLatch("RF: SYNTH_PRESTO_56", 0);
                Dut.WriteLatch("RF: FM_CAL_SCALE", 0);



                //-------------------------- Loop 1 ------------------

                measCount = 0; //This is the Test Number (i.e. value of first measurement)

                // A request to adjust from an earlier block in this pass, or an abort, skips this
                // block. Dac1 blocks also need triple_loop.
                if (!adjAgain && !AbortRequested && triple_loop)
                {
                    // Repeats this one measurement for as long as checkFlagsAndPause returns
                    // tryAgain.
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "FM Dac1 at 0";

                        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0x0000 );
                        // Pause after the offset write so the reading reflects the new setting.
                        MiscUtils.sleep(100);
                        measDoubleVal = Dut.ReadAbus("RF: FM_DAC_FRACN_LOOP", 0x0400, 20, 10);

                        // A failed limit check marks the pass failed but does not stop it; later
                        // blocks still run.
                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    // Only the last reading of the retry loop is recorded.
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }

                //-------------------------- Loop 2 ------------------

                measCount = 1; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested)
                {
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "FM Dac2 at 0";

                        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0x0000 );
                        MiscUtils.sleep(100);
                        measDoubleVal = Dut.ReadAbus("RF: FM_DAC_SUM_LOOP", 0x0400, 20, 10);

                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }


                //-------------------------- Loop 3 ------------------

                measCount = 2; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested && triple_loop)
                {
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "FM Dac1 at 1/2 +MAX";

                        // As a signed 16-bit value, 0x4000 is +16384, about half of the +MAX code
                        // 0x7fff (+32767).
                        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0x4000 );
                        MiscUtils.sleep(100);
                        measDoubleVal = Dut.ReadAbus("RF: FM_DAC_FRACN_LOOP", 0x0400, 20, 10);

                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }


                //-------------------------- Loop 4 ------------------

                measCount = 3; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested)
                {
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "FM Dac2 at 1/2 +MAX";

                        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0x4000 );
                        MiscUtils.sleep(100);
                        measDoubleVal = Dut.ReadAbus("RF: FM_DAC_SUM_LOOP", 0x0400, 20, 10);

                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }


                //-------------------------- Loop 5 ------------------

                measCount = 4; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested && triple_loop)
                {
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "FM Dac1 at +MAX";

                        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0x7fff );
                        MiscUtils.sleep(100);
                        measDoubleVal = Dut.ReadAbus("RF: FM_DAC_FRACN_LOOP", 0x0400, 20, 10);

                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }


                //-------------------------- Loop 6 ------------------

                measCount = 5; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested)
                {
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "FM Dac2 at +MAX";

                        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0x7fff );
                        MiscUtils.sleep(100);
                        measDoubleVal = Dut.ReadAbus("RF: FM_DAC_SUM_LOOP", 0x0400, 20, 10);

                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }


                //-------------------------- Loop 7 ------------------

                measCount = 6; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested && triple_loop)
                {

                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "FM Dac1 at 1/2 -MAX";

                        // As a signed 16-bit value, 0xc000 is -16384, half of the -MAX code 0x8000
                        // (-32768).
                        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0xc000 );
                        MiscUtils.sleep(100);
                        measDoubleVal = Dut.ReadAbus("RF: FM_DAC_FRACN_LOOP", 0x0400, 20, 10);

                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }


                //-------------------------- Loop 8 ------------------

                measCount = 7; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested)
                {
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "FM Dac2 at 1/2 -MAX";

                        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0xc000 );
                        MiscUtils.sleep(100);
                        measDoubleVal = Dut.ReadAbus("RF: FM_DAC_SUM_LOOP", 0x0400, 20, 10);

                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }


                //-------------------------- Loop 9 ------------------

                measCount = 8; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested && triple_loop)
                {

                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "FM Dac1 at -MAX";

                        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0x8000 );
                        MiscUtils.sleep(100);
                        measDoubleVal = Dut.ReadAbus("RF: FM_DAC_FRACN_LOOP", 0x0400, 20, 10);

                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }


                //-------------------------- Loop 10 ------------------

                measCount = 9; //This is the Test Number (i.e. value of first measurement)

                if (!adjAgain && !AbortRequested)
                {
                    do // REPEAT PAUSE UNTIL PASS IN ADJUSTMENTS !!!
                    {
                        measDesc = "FM Dac2 at -MAX";

                        Dut.WriteLatch("RF: FM_CAL_OFFSET", 0x8000 );
                        MiscUtils.sleep(100);
                        measDoubleVal = Dut.ReadAbus("RF: FM_DAC_SUM_LOOP", 0x0400, 20, 10);

                        if (!compareDatumToLimits(measCount, measDoubleVal, measDesc)) testOutcome = PrimaryOutcome.Failed;
                        checkFlagsAndPause(measCount, measDoubleVal, measDesc, out tryAgain, out adjAgain, out abortFlag);
                    } while (tryAgain);
                    addTestResult(measCount, measDoubleVal, measDesc); //End of Measurement Loop -- adds to data table
                }


                // An abort overrides Passed or Failed for this pass.
                if (AbortRequested) testOutcome = PrimaryOutcome.Terminated;


                // Instrument errors are checked at both the start and the end of every pass.
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome);
            } while (adjAgain); // CAL MUST BE PERFORMED AT LEAST ONCE AND REPEATED UNTIL PASS FOR ADJUSTMENTS

            // Runs once, after the last pass, so latches written during repeated passes are
            // restored too.
            SelfTestUtils.recallLatches(latchList, latchValues);
            // Only the outcome of the last pass is returned.
            return testOutcome;
        }
    }
}
