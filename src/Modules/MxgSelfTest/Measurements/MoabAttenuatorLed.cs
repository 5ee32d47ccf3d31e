/*
 * Checks the attenuator LED by reading two analog bus points and deriving a current. Test 0 reads
 * the LED bus voltage. Test 1 reads the POS_5VF point and reports (supply − LED voltage) / 3.3 ×
 * 1000 under a name marked mA. Each test has its own redo loop, and both sit inside a header,
 * measure and footer block that repeats on request. The code writes no latches and saves none.
 */
using System.ComponentModel;

using Agilent.CalTest.Common.UI;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// -----------------------------------------------------------------
    /// <CalTestAlgorithm
    ///     Score = "602"
    ///     MenuItemCaption = "LEDs Test"
    ///     IsFactorySelection = "FALSE">
    /// </CalTestAlgorithm>
    /// -----------------------------------------------------------------
    [CalTestAlgorithm(602, "LEDs Test")]
    [DesignerCategory("Code")]
    internal class MoabAttenuatorLed : MxgSelfTestBase
    {
        /// <summary>
        /// Initializes a new instance of the MoabAttenuatorLed class.
        /// </summary>
        /// <param name="container"></param>
        public MoabAttenuatorLed(IContainer container) : base(container) { }

        /// <summary>
        /// Initializes a new instance of the MoabAttenuatorLed class.
        /// </summary>
        public MoabAttenuatorLed() : base() { }

        /// <summary>
        /// User run method.
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Returns Pass, Fail if either reading is outside its limits, or Aborted when an abort
            // was requested. A test skipped because of an abort or a pending repeat is not
            // recorded.
            initSelfTestUtils();
            bool testRepeat = false;
            bool redo = false;
            bool abortFlag = false;
            int opNum = base.OperationNumber;

            string testName;
            double measured;

            // LED voltage variables
            double ledVolt=0;
            // LED current variables
            double ledController=0;

            int testnum;
            PrimaryOutcome outcome;

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;

                testRepeat = false;

                testnum = 0;
                // Skipped when an abort has already been requested.
                if (!testRepeat && !base.AbortRequested)
                {
                    do
                    {
                        testName = "Attenuator LED Voltage";
                        // ledVolt is declared outside the pass loop so that test 1 can use it.
                        ledVolt = ((ISourceAdjustment)Dut).ReadAbus(
                                "RF: ABUS_LEDBUS",
                                256,
                                20.0,
                                0.0);
                        measured = ledVolt;
                        if (!compareDatumToLimits(testnum, measured, testName))
                                outcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testnum, measured, testName, out redo, out testRepeat, out abortFlag);
                    } while (redo); // do while redo

                    addTestResult(testnum, measured, testName);
                }

                testnum = 1;
                // If a repeat was requested during test 0, this test is skipped and the pass
                // restarts from test 0.
                if (!testRepeat && !base.AbortRequested)
                {
                    do
                    {
                        testName = "Attenuator LED Current mA";
                        ledController = ((ISourceAdjustment)Dut).ReadAbus(
                                "RF: POS_5VF",
                                256,
                                20.0,
                                0.0);
                        // Uses the latest ledVolt from test 0, so a redo here rereads only the
                        // supply point; e.g. readings of 5.0 and 1.7 give (3.3 / 3.3) × 1000 =
                        // 1000.
                        measured = ((ledController - ledVolt)/3.3)*1000;
                        if (!compareDatumToLimits(testnum, measured, testName))
                                outcome = PrimaryOutcome.Fail;

                        checkFlagsAndPause(testnum, measured, testName, out redo, out testRepeat, out abortFlag);
                    } while (redo); // do while redo

                    addTestResult(testnum, measured, testName);
                }

                // An abort overrides Fail as the reported outcome.
                if (base.AbortRequested) outcome = PrimaryOutcome.Aborted;
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (testRepeat);
            return outcome;

        }
    }
}
