/*
 * Runs one pass/fail check of the JTAG chain. UserRun wraps jtagTest in the framework's
 * limit-compare, operator-verify and repeat loops, then sends one last firmware test command.
 * jtagTest sends two setup commands and then calls readId sixteen times. Each call returns one
 * 32-bit ID built from a bit string the device sends back. matchJtagPart looks each ID up in a
 * table of known parts and logs it. The sixteen table indices are compared with the expected
 * sequence for the instrument type, and the result is reported as 1 for a match or 0 otherwise.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.Modules.CalTest.Utilities.FrequencyList;
using Agilent.CalTest.Common.Debug;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Utilities.PowerCal;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.DataStoreInterface;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DeviceInterface;
using Agilent.TMFramework.DeviceInterface.Interfaces.RmtData;
using Agilent.TMFramework.DeviceInterface.Instrument;
using Agilent.TMFramework.DeviceInterface.Instrument.Attributes;
using Agilent.TMFramework.DeviceInterface.Instrument.Constants;
using Agilent.TMFramework.ExceptionService;
using Agilent.CalTest.Modules.Utilities.Interfaces;
using Agilent.Etms.MeasurementDrivers;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(102, "Digital JTAG Test", OperationTypeEnum.Automatic, OperationRecoverTypeEnum.None),
    DesignerCategory("Code")]
    internal class MoabDigitalJtag : MxgSelfTestBase
    {
        public MoabDigitalJtag(IContainer container)
            : base(container)
        {
        }

        public MoabDigitalJtag()
        {
        }

 
        /// <summary>
        /// The outer loop reruns the whole test while checkFlagsAndPause sets testRepeat. The inner
        /// loop takes the measurement again while it sets promptToVerify. The outcome is reset to
        /// Pass at the start of each pass, and an abort request overrides Pass or Fail.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();

            bool testRepeat = false;
            bool promptToVerify = false;
            bool abortFlag = false;

            int testIndex = OperationNumber;
            PrimaryOutcome testOutcome;

            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                testOutcome = PrimaryOutcome.Pass;
                testRepeat = false;

                string criteria;
                double measResult;


                // Test for "JTAG Chain" RF: Feldspar RF: Sail Bridge ESCL: SerDes FPGA, ATHENA & RF: XCF32
                int iiDataPoint = 0;
                // testRepeat was cleared just above, so in practice this guard only checks for an
                // abort request.
                if (false == testRepeat && !AbortRequested)
                {
                    do
                    {
                        criteria = "JTAG Chain";

                        // The limits for data point 0 decide whether the 1/0 chain result passes.
                        measResult = jtagTest()? 1 : 0;

                        if (false == compareDatumToLimits(iiDataPoint, measResult, criteria))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }
                        checkFlagsAndPause(iiDataPoint, measResult, criteria, out promptToVerify,
                                           out testRepeat, out abortFlag);
                    }
                    while (promptToVerify == true);
                    // check limits, user retest, set flags
                    addTestResult(iiDataPoint, measResult, criteria);
                }





                if (AbortRequested)
                {
                    testOutcome = PrimaryOutcome.Abort;
                }

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome);
            }
            while (testRepeat == true);

            // This runs once, after the final pass, and also after an aborted one.
            Dut.WriteDevice(":DIAG:FMWR:TEST 2106,0,0,\"\""); //Turn off all testmode states

            return testOutcome;
        }
        
        private bool jtagTest()
        {
            bool isDigital = false, isMicrowave = false, isescl = false;

            // IsDigital is checked before IsuWave, and any instrument that is neither uses the
            // ESCL table.
            if (Dut.IsDigital)
                isDigital = true;
            else if (Dut.IsuWave)
                isMicrowave = true; 
            else
                isescl = true;

            bool passedLimits = true;

            // The zero entry at the end is the sentinel that stops the search in matchJtagPart.
            // This table must keep the same length and order as idName. The expected-result arrays
            // hold indices into it, so inserting an entry shifts every expected value.
            uint[] idNumber = {  0x05044093, //XCF01S
                                 0x05045093, //XCF02S
                                 0x05046093, //XCF04S
                                 0x05058093, //XCF16P
                                 0x05059093, //XCF32P
                                 0x01414093, //XC3S200
                                 0x0141C093, //XC3S400
                                 0x01428093, //XC3S1000
                                 0x01434093, //XC3S1500
                                 0x009D006D, //FELDSPAR
                                 0x02A56093, //XC5VLX20T
                                 0x02A6E093, //XC5VLX30T
                                 0x02896093, //XC5VLX50
                                 0x00000000   }; //Not Recognized

            string[] idName = { "XCF01S","XCF02S","XCF04S","XCF16P","XCF32P",
                                "XC3S200","XC3S400","XC3S1000","XC3S1500",
                                "Feldspar",
                                "XC5VLX20T","XC5VLX30T","XC5VLX50",
                                "unrecognized" };

            // Each array lists sixteen table indices in the order the chain is read. Index 13 is
            // the zero entry, so it expects a position whose masked ID reads as zero.
            int[] jtagExpectedDigitalResult = { 9,12, 4,11, 5, 0, 8, 0, 2, 7, 2, 10, 1, 2, 13, 13 };
            int[] jtagExpectedEsclResult = {    5, 0, 8, 0, 2, 7, 2, 10, 1, 2, 13, 13, 13, 13, 13, 13 };
            int[] jtagExpectedMicrowaveResult = { 10, 1, 2, 5, 0, 8, 0, 2, 7, 2, 10, 1, 2, 13, 13, 13 };

            int[] jtagResultIndex = new int[16];
            
            //  Ask for list of chain ids and turn off JTAG H-bridge
            Dut.WriteDevice(":DIAG:FMWR:TEST 2100,2,0");

            Dut.WriteDevice(":DIAG:FMWR:TEST 2103,1,1,\"11111010\"");

            for (int iiPos = 0; iiPos < 16; iiPos++)
            {
                // Each readId call returns the next ID in the chain, so position iiPos holds the
                // iiPos-th ID read.
                uint rawIdResult = readId();
                int matchIdNumber;
                if (matchJtagPart(rawIdResult, idNumber, idName, out matchIdNumber))
                {
                    jtagResultIndex[iiPos] = matchIdNumber;
                }
                else
                {
                    // 9999 appears in no expected table, so any nonzero ID that isn't in the table
                    // makes the comparison fail.
                    jtagResultIndex[iiPos] = 9999;	//Position with no device found..set to 9999.
                }
            }
            if(isescl)
                passedLimits = SelfTestUtils.intArrayCmp(jtagResultIndex, jtagExpectedEsclResult);
            else if(isMicrowave)
                passedLimits = SelfTestUtils.intArrayCmp(jtagResultIndex, jtagExpectedMicrowaveResult);
            else if(isDigital)
                passedLimits = SelfTestUtils.intArrayCmp(jtagResultIndex, jtagExpectedDigitalResult);
            else
                passedLimits = false;

            return passedLimits;
        }



        /// <summary>
        /// The search is linear and compares only the low 28 bits, so IDs that differ only in the
        /// top four bits still match. For example, 0x15059093 masks to 0x05059093 and gives index 4
        /// (XCF32P). An ID that masks to zero matches the sentinel at index 13 and returns true.
        /// Any other unknown ID stops at the sentinel with false and index 13, and is logged as
        /// "unrecognized".
        /// </summary>
        private bool matchJtagPart(uint jtagId, uint[] idNumber, string[] idName, out int jtagIdIndex)
        {
            bool idMatched = false;
            jtagIdIndex = 0;
            while (true)
            {
                if ((jtagId & 0x0FFFFFFF) == idNumber[jtagIdIndex])
                {
                    idMatched = true;
                    break;
                }
                if (idNumber[jtagIdIndex] == 0x00000000)
                {
                    break;
                }
            
                jtagIdIndex++;
            }
            string info;
            info = String.Format("0x{0:X8}    {1}", jtagId, idName[jtagIdIndex]);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, info);

            return (idMatched);
        }

        /// <summary>
        /// The reply must have at least 32 characters, each a digit that Convert.ToUInt32 accepts,
        /// or Substring or the conversion throws. The first character ends up as bit 0, so "1"
        /// followed by 31 "0"s gives 0x00000001.
        /// </summary>
        private uint readId() //Get back an 8 character hex number for part id
        {
            uint pos;
            uint readIdResult = 0;
            string outString;

            Dut.WriteDevice("DIAG:FMWR:TEST 2103, 1, 1, \"0\"");
            Dut.WriteDevice("DIAG:FMWR:TEST? 2102, 31, 0");

            outString = Dut.ReadDevice();

            for (int ii = 0; ii < 32; ii++)
            {
                pos = Convert.ToUInt32(outString.Substring(ii, 1));
                // Each new bit enters at bit 31 and every earlier bit moves one place down. After
                // 32 rounds, the first bit read sits in bit 0.
                readIdResult = (readIdResult >> 1) | (pos << 31);
            }
            return readIdResult;
        }
    }
}
