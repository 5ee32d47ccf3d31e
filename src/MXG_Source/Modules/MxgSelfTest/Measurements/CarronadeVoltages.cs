/*
 * Runs a board supply-voltage check. For each rail it reads a voltage with ReadAbus at a mux
 * point, compares the reading with the limit of the same index, and records it. The index is also
 * the measurement selector passed to compareDatumToLimits, checkFlagsAndPause and addTestResult. A
 * single reading can be repeated while okToRetest is set, and the whole pass is repeated while
 * doRetest is set.
 */
using System.ComponentModel;
using System.Windows.Forms;

using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute( 701, "BB Board Voltages Test",
                               OperationTypeEnum.CommonPerUut,
                               OperationRecoverTypeEnum.AlwaysRestartProcess)]
    [DesignerCategory("Code")]
    class CarronadeVoltages : MxgSelfTestBase
    {
        public CarronadeVoltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CarronadeVoltages()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool doRetest = false;
            bool okToRetest = false;
            bool abortFlag = false;
            int measurementIndex = OperationNumber;

            double value;
            PrimaryOutcome outcome;
            // Limit names, kept in step with muxPointArray by index. The loop bound comes from
            // this array, so muxPointArray must hold at least as many entries in the same order.
            // Otherwise a rail is read against the wrong limit, or indexing throws.
            string[] limitsArray = {
                "+10V Reference Voltage",
                "-10V Reference Voltage",
                "+12VD",
                "+15VA",
                "+0V9_VTT",
                "+1V2D",
                "+1V8DF_B",
                "+2V5D",
                "+2V5R",
                "+1V0D",
                "+3V3A",
                "+3V3D",
                "+5VA",
                "+9VA",
                "-15VA",
                "-6VA",
                "-6VA_I",
                "-7VA"
            };
            string[] muxPointArray = {
                "BB: +10VP",
                "BB: -10VP",
                "BB: +12VD",
                "BB: +15VA",
                "BB: +0V9_VTT",
                "BB: +1V2D",
                "BB: +1V8DF_B",
                "BB: +2V5D",
                "BB: +2V5R",
                "BB: +1V0D",
                "BB: +3V3A",
                "BB: +3V3D",
                "BB: +5VA",
                "BB: +9VA",
                "BB: -15VA",
                "BB: -6VA",
                "BB: -6VA_I",
                "BB: -7VA"
            };
            // Repeats the whole pass while checkFlagsAndPause sets doRetest. outcome and doRetest
            // are reset at the top, so a repeated pass is judged only on its own readings.
            do
            {
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileHeader(this);
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(Dut);
                outcome = PrimaryOutcome.Pass;
                doRetest = false;

                #region Volts tests
                    for (int measurementSelectorV = 0; measurementSelectorV < limitsArray.Length; measurementSelectorV++)
                    {
                        // Once doRetest is set or an abort is requested, the remaining rails are
                        // skipped. The pass then ends and the outer loop can restart it.
                        if (!doRetest & !AbortRequested)
                        {
                            do
                            {
                                // The arguments 128, 20 and 1 are passed as given. A new reading
                                // is taken on each inner repeat, and only the last one reaches
                                // addTestResult.
                                value = mDut.ReadAbus(muxPointArray[measurementSelectorV], 128, 20, 1);
                                if (!compareDatumToLimits(measurementSelectorV, value, limitsArray[measurementSelectorV])) outcome = PrimaryOutcome.Fail;
                                checkFlagsAndPause(measurementSelectorV, value, limitsArray[measurementSelectorV], out okToRetest, out doRetest, out abortFlag);
                            }
                            while (okToRetest);
                            addTestResult(measurementSelectorV, value, limitsArray[measurementSelectorV]);
                        }
                    }
                #endregion Volts tests

                // An abort overrides a Fail, so the footer and the returned outcome show Abort.
                if (AbortRequested)
                    outcome = PrimaryOutcome.Abort;
                MxgCalibration.Utilities.MxgCalUtils.checkInstErrors(Dut);
                MxgCalibration.Utilities.MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (doRetest);
            return outcome;
          }
    }
}
