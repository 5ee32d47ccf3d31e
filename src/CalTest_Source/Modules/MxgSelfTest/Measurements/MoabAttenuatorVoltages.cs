/*
 * Reads six analog-bus voltages from the instrument one after another, judges each against its
 * limits and records it, giving Pass, Fail, or Incomplete when an abort is requested. The channels
 * and limitUnitStrings arrays are paired by index, so step i reads channels[i] and is judged and
 * logged under limitUnitStrings[i]. An inner loop re-reads a channel while checkFlagsAndPause
 * reports pause. When it reports repeat, the remaining channels are skipped and the outer loop
 * restarts the whole pass with a fresh log header and outcome.
 */
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.SystemModel;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using System.Windows.Forms;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(601, "Attenuator Voltages Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.RetryAll)]
    [System.ComponentModel.DesignerCategory("Code")]
    class MoabAttenuatorVoltages : MxgSelfTestBase
    {
        #region Initialization
        public MoabAttenuatorVoltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public MoabAttenuatorVoltages(): base() { }

        #endregion Initialization

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool repeat = false;
            bool pause = false;
            bool abortOp = false;
            int opNum = OperationNumber;

            // Intermediate max/min values and unit wrappers
            double temp = 0;

            // Must keep the same length and order as channels. The loop bound comes from this
            // array, so a shorter channels array would throw when indexed.
            string[] limitUnitStrings = {"+5VF_ATTEN", "+15VAF", "-15VAF", "+10VF", "-10VF", "ACOM"};
            string[] channels = { "RF: POS_5VF", "RF: POS_15VAF", "RF: NEG_15VAF", "RF: POS_10VF", "RF: NEG_10VF", "RF: ATTEN_ACOM" };

            int selftestIndex;

            PrimaryOutcome outcome;
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                // Reset on every pass so that a repeated run is judged only on its own readings;
                // one failing reading keeps the pass at Fail.
                outcome = PrimaryOutcome.Pass;

                repeat = false;
                for(selftestIndex = 0; selftestIndex < limitUnitStrings.Length; selftestIndex++)
                {
                    // Once a step sets repeat, every later index in this pass is skipped and
                    // nothing more is recorded until the outer loop reruns all six.
                    if ((!repeat) && (!AbortRequested))
                    {
                        do
                        {
                            // get reading
                            temp = mDut.ReadAbus(channels[selftestIndex], 0x0080, 20.0, 1);

                            if (!compareDatumToLimits(selftestIndex, temp, limitUnitStrings[selftestIndex]))
                            {
                                outcome = PrimaryOutcome.Fail;
                            }

                            checkFlagsAndPause(selftestIndex, temp, limitUnitStrings[selftestIndex], out pause, out repeat, out abortOp);
                        } while (pause);

                        // Only the last reading taken before pause cleared is recorded, once per
                        // channel.
                        addTestResult(selftestIndex, temp, limitUnitStrings[selftestIndex]);
                    }
                }

                if (AbortRequested)
                {
                    outcome = PrimaryOutcome.Incomplete;
                }

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);

            } while (repeat);

            return outcome;
        }
    }
}
