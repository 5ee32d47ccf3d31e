/*
 * Checks a fixed list of digital supply voltages, a fan voltage and two temperature readings by
 * reading each named analog bus node and comparing it to the limit with the same index. Rows are
 * measured in table order inside a restart loop. Each pass resets the outcome, measures every row
 * unless restart or abort is set, and writes a log header and footer around the pass.
 */
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Resources;
using Agilent.CalTest.Modules.MxgCalibration.WrapperServices;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using System.ComponentModel;
using System.Windows.Forms;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Operation 103 falls in the 100–199 range that MxgSelfTestModule groups as RF digital self
    /// tests, and none of that module's filter rules hide 103.
    /// </summary>
    [CalTestAlgorithmAttribute(103, "Digital Voltages Test", Agilent.CalTest.ModuleCommon.OperationTypeEnum.SelfVerification, Agilent.CalTest.ModuleCommon.OperationRecoverTypeEnum.NoRecovery)]
	[System.ComponentModel.DesignerCategory("Code")]
    internal class MoabDigitalVoltages : MxgSelfTestBase
    {
        public MoabDigitalVoltages(IContainer container) : base(container)  { }
        public MoabDigitalVoltages() :  base() { }

        
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();    
            bool restart = false;
            bool testAgain = false;
            bool abortFlag = false;
            int operationNumber = OperationNumber;
            int i;
            double readValue;

            // Column 0 is the name used for the limit check and the result, and column 1 is the
            // analog bus node that is read; the row number is the test index, so inserting or
            // reordering rows shifts which limit entry each reading is checked against.
            string[,] labelList = { { "+5.1V Standby", "RF: 5V1SBF" }, 
                                    { "+3.3V Standby", "RF: 3V3_STBY" },
                                    { "+3.3VDF", "RF: 3V3DF" }, 
                                    { "+5VDF", "RF: 5VDF" }, 
                                    { "+12VDF", "RF: 12VDF" }, 
                                    { "+1.0VD", "RF: VCCINT_1V0" }, 
                                    { "+1.8VD", "RF: 1V8D" },
                                    { "+2.5VD", "RF: VCCAUX_2V5" }, 
                                    { "MGT_AVCC_1.0V", "RF: MGT_AVCC_1V0" }, 
                                    { "MGT_AVCC_PLL_1.2V", "RF: MGT_AVCC_PLL_1V2" }, 
                                    { "MGT_AVTT_1.2V", "RF: MGT_AVTT_1V2" }, 
                                    { "BR_VDD_2.5", "RF: VREFP_2V5" }, 
                                    { "BR_VSS", "RF: VREFN_0V" }, 
                                    { "Fan Voltage", "RF: V_FAN" },
                                    { "Digital Temp Sense", "RF: TEMP_SENSE" },  
                                    { "Power Supply Temp", "RF: SAIL_TEMP" }
                                    };

            PrimaryOutcome localOutcome;
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);


                localOutcome = PrimaryOutcome.Pass;
                restart = false;


                #region analog colectors
                // Once restart or abort is set, the remaining rows are skipped but the loop still
                // runs to its end.
                for (i = 0; i < labelList.GetLength(0); i++)
                {
                    if (!restart && !AbortRequested)
                    {
                        do
                        {
                            // Every row is read with the same ReadAbus settings, and a repeat
                            // requested by checkFlagsAndPause reads the node again.
                            readValue = mDut.ReadAbus(labelList[i, 1], 128, 20.0, 1.0);
                            if (!compareDatumToLimits(i, readValue, labelList[i, 0]))
                                localOutcome = PrimaryOutcome.Fail;

                            checkFlagsAndPause(i, readValue, labelList[i, 0], out testAgain, out restart, out abortFlag);
                        } while (testAgain);
                        // Only the last reading of a repeated row is recorded, while a Fail from
                        // any repeat stays in localOutcome.
                        addTestResult(i, readValue, labelList[i, 0]);
                    }
                }
                #endregion
 

                // An abort replaces Pass or Fail for the whole pass.
                if (AbortRequested)
                    localOutcome = PrimaryOutcome.Aborted;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, localOutcome);
            } while (restart);


            return localOutcome;
        }
    }
}
