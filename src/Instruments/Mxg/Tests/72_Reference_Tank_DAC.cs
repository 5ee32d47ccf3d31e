using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Self-test that checks the reference tank DAC latch and the temperature-corrected 100 MHz
    /// detector reading against limits.
    /// </summary>
    [CalTestAlgorithmAttribute(202, "Reference 100MHz Tank DAC Test", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]  // MOAB Id = 4211
    [DesignerCategory("Code")]
    class MoabReferenceMuatTankDac : MxgSelfTestBase
    {
        #region Member Functions/Procedures

        public MoabReferenceMuatTankDac(IContainer container)
            : base(container)
        {
        }

        public MoabReferenceMuatTankDac()
            : base()
        {
        }


        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool testRepeat = false;
            bool pauseFlag = false;
            bool abortFlag = false;

            int iteration = OperationNumber;
            double val;
            int latchVal;
            string testStr;
            string msg;

            // Save latches
            SelfTestUtils.saveLatches(latchList, latchValues);

            // Captured before the loop, so the reference tuning is restored once, however many
            // passes the operator asks for.
            double origNf = SelfTestUtils.getRefNf();

            PrimaryOutcome status;
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                // Reset on every pass, so the returned status reflects only the last pass.
                status = PrimaryOutcome.Pass;
                testRepeat = false;   // we want to keep checking limits until the operator says verification is over

                // Turn off internal loops
                latchVal = (int)((ISourceAdjustment)Dut).ReadLatch("RF: INT_ENABLE");
                ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", latchVal & 0x0367);

                // Set up 100 MHz output
                SelfTestUtils.initReference();

                // Scaling the reading by 100 gives degrees C, so a reading of 0.483 means 48.3 C.
                // It is taken once per pass, after the loops are masked and the reference is set
                // up, and it feeds the detector correction below.
                double temp = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_TC", 128, 20, 1) * 100;
                msg = "\nBox temp is " + temp + " C.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityDebug, msg);

                iteration = 0;
                if (!testRepeat && !AbortRequested)
                {
                    // The same measurement repeats while the operator keeps it paused. Only the
                    // final value is recorded by addTestResult.
                    do
                    {
                        // Set up for first test in operation
                        testStr = "100MHz Tank DAC Adjust";

                        // Get measurement
                        val = ((ISourceAdjustment)Dut).ReadLatch("RF: REF_MUAT_TANK_DAC");

                        // Compare to limit
                        if (!compareDatumToLimits(iteration, val, testStr)) status = PrimaryOutcome.Fail;

                        // check flag and set up to loop again if specified
                        checkFlagsAndPause(iteration, val, testStr, out pauseFlag, out testRepeat, out abortFlag);
                    } while (pauseFlag);


                    addTestResult(iteration, val, testStr);

                }

                // The iteration index selects which limit row the datum is compared against.
                iteration = 1;

                if (!testRepeat && !AbortRequested)
                {
                    // The detector reading is corrected to the adjustment temperature by 0.022 per
                    // 55 C away from 38.3 C. For example, at 48.3 C it adds 10 * 0.022 / 55 =
                    // 0.004.
                    do
                    {
                        // Set up for second test in operation
                        testStr = "100MHz Detector";

                        // Get measurement
                        // Corelate measurement to adjustment temp
                        val = ((ISourceAdjustment)Dut).ReadAbus("RF: 100MHZ_DET", 128, 20, 1)+(temp-38.3)*0.022/55;

                        // Compare to limit
                        if (!compareDatumToLimits(iteration, val, testStr)) status = PrimaryOutcome.Fail;

                        // check flag and set up to loop again if specified
                        checkFlagsAndPause(iteration, val, testStr, out pauseFlag, out testRepeat, out abortFlag);
                    } while (pauseFlag);

                    addTestResult(iteration, val, testStr);

                }

                // Check to see if we should abort
                if (AbortRequested) status = PrimaryOutcome.Abort;

                ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", latchVal);

                MxgCalUtils.checkInstErrors(Dut);

                MxgCalUtils.writeLogfileFooter(this, status);

            } while (testRepeat);  // this test is tricky, so we might want to test it twice

            // Restore the ref from internal
            SelfTestUtils.setRefNf(origNf);


            // Restore latches
            SelfTestUtils.recallLatches(latchList, latchValues);

            return status;
        }  // UserRun


        #endregion Member Functions/Procedures

        #region Member Data

        static private string[] latchList = { "RF: ATTEN", "RF: REF_DIVIDER", "RF: REF_CTL", "RF: REF_PLL_GAIN_BW", "RF: REF_INT_REF_OSC_TUNE_DAC"};
        /// <summary>
        /// INT_ENABLE is not in this list. It is masked with 0x0367 inside each pass and written
        /// back from latchVal before the pass ends.
        /// </summary>
        static private uint[] latchValues = new uint[latchList.Length];

        #endregion Member Data
    }
}
