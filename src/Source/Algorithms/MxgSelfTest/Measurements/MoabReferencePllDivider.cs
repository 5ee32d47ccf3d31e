/*
 * Checks the reference PLL divider by setting the reference N.f just below and just above 40 and
 * measuring how far MUAT_TUNE_VOLT moves from its value at exactly 40. UserRun saves the listed
 * latches and the current N.f, masks RF: INT_ENABLE, initializes the reference and runs
 * zeroMuatTune before taking the 40.0 baseline. Both sub-results are the tune voltage minus that
 * baseline. Each pass ends with N.f at 40 and INT_ENABLE written back, and the saved N.f and
 * latches are restored once the loop ends.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgSelfTest.Measurements;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithmAttribute(206,"Reference PLL Divider Test",OperationTypeEnum.NA, OperationRecoverTypeEnum.RepeatOperation)]
    [System.ComponentModel.DesignerCategory("Code")]
    class MoabReferencePllDivider : MxgSelfTestBase
    {
        /// <summary>
        /// Static, so latchValues is shared by every instance and holds the most recent save;
        /// INT_ENABLE is not in this list and is restored separately.
        /// </summary>
        static string[] latchList = { "RF: ATTEN", "RF: REF_DIVIDER", "RF: REF_CTL", "RF: REF_PLL_GAIN_BW", "RF: REF_INT_REF_OSC_TUNE_DAC" };
        static uint[] latchValues = new uint[latchList.Length];

        public MoabReferencePllDivider(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public MoabReferencePllDivider()
            : base()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool forceRepeat = false;
            bool abortFlag = false;
            bool condRepeat;


            int operationID = OperationNumber;

            // Preserve the state of these latch settings
            SelfTestUtils.saveLatches(latchList, latchValues);

            // The caller's N.f, saved here because every pass leaves it at 40.
            double nf = SelfTestUtils.getRefNf();
            
            string text;
            double meas, rel2zero;
            int srNumber;
            PrimaryOutcome retVal;
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                retVal = (PrimaryOutcome)Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
                forceRepeat = false;

                // INT_ENABLE is ANDed with 0x367 for the duration of the pass and the value read
                // here is written back before the pass ends.
                int ref_int_enable = (int)Dut.ReadLatch("RF: INT_ENABLE");
                Dut.WriteLatch("RF: INT_ENABLE", ref_int_enable & 0x367);

                SelfTestUtils.initReference();

                int muatTune = 0x8000;
                SelfTestUtils.zeroMuatTune(ref muatTune);

                // Baseline at N.f 40; for example a baseline of 1.20 V and 1.05 V at the low
                // setting give -0.15 V.
                rel2zero = measureTuneVolt(40.0);

                srNumber = 0;

                if (!forceRepeat && !base.AbortRequested)
                {

                    do
                    {
                        text = "Ref Divider Low";
                        // 39.9997 and 40.0003 sit 0.0003 either side of the baseline N.f.
                        meas = measureTuneVolt(39.9997) - rel2zero;
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);

                }

                srNumber = 1;
                if (!forceRepeat && !base.AbortRequested)
                {
                    do
                    {
                        text = "Ref Divider High";
                        meas = measureTuneVolt(40.0003) - rel2zero;
                        if (!compareDatumToLimits(srNumber, meas, text)) retVal = PrimaryOutcome.Fail;
                        checkFlagsAndPause(srNumber, meas, text, out condRepeat, out forceRepeat, out abortFlag);
                    }
                    while (condRepeat);

                    addTestResult(srNumber, meas, text);
                }

                if (this.AbortRequested) retVal = PrimaryOutcome.Abort;
                // N.f returns to 40 after every pass; the value saved in nf is restored only after
                // the last pass.
                SelfTestUtils.setRefNf(40d); //Revert back to normal

                Dut.WriteLatch("RF: INT_ENABLE", ref_int_enable);

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, retVal);

            } while (forceRepeat);

            SelfTestUtils.setRefNf(nf); // Reset NF back to actual value.   

            // Recall the state of the latch settings
            SelfTestUtils.recallLatches(latchList, latchValues);


            return retVal;
        }

        /// <summary>
        /// Sets N.f, waits 250 ms, reads MUAT_TUNE_VOLT and logs it with N.f to ten decimals; in
        /// Hold mode it also shows both values in a "Test is paused" message before returning the
        /// voltage.
        /// </summary>
        private double measureTuneVolt(double nf)
        {
            SelfTestUtils.setRefNf(nf);

            MiscUtils.sleep(250);
            string text;

            double muatTuneVolt = Dut.ReadAbus("RF: MUAT_TUNE_VOLT", 128, 20, 1);
            text = String.Format("N.f = {0,-12:f10}   Muat Tune Volt = {1}",nf,muatTuneVolt);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, text);
            if (mInteractiveFlag == DiagnosticFlagsEnum.Hold)
            {
                String displayString = String.Format("Test is paused...\n\nN.f = {0:g}\nMuat Tune Volt = {1} V", nf, muatTuneVolt);
                displayMessage(displayString);
            }

            return muatTuneVolt;
        }

    }
}
