/*
 * Runs a self-test on the microwave multiplier's first RF path. For a fixed list of 19 conditions
 * it tunes the instrument to filter-edge frequencies and measures output-minus-input detector
 * readings. From those it derives input-detector values and deltas between neighbouring
 * frequencies, adds a temperature correction and checks each value against limits. UserRun drives
 * the sequence and calls multDetDelta for each measured frequency, while derived conditions reuse
 * earlier entries of savedDatum and the last input reading, so the list order matters. The MULT20
 * latches and the front panel frequency are saved before the run and restored after it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.ExceptionHandling;
using Agilent.CalTest.Common.UserResponse;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [CalTestAlgorithm(1202, "Mw Multiplier First RF Paths Test")]
    [DesignerCategory("Code")]
    class MwMultiplierFirstRFPaths : MxgSelfTestBase
    {
        /// <summary>
        /// Latches that multDetDelta changes; UserRun saves their values before measuring and
        /// writes them back at the end.
        /// </summary>
        private static string[] latchList = { "MW: MULT20_ATTEN1", "MW: MULT20_ATTEN2", "MW: MULT20_SW" };
        /// <summary>
        /// Static, so the saved values belong to the class rather than to one instance; its length
        /// always equals latchList's.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        public MwMultiplierFirstRFPaths(System.ComponentModel.IContainer container)
            : base(container)
        {          
        }

        public MwMultiplierFirstRFPaths()
        {
        }

        /// <summary>
        /// Returns Passed, Failed or Aborted for the last pass through the condition list, after
        /// restoring the frequency and latches.
        /// </summary>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool loopAgainFlag = false;
            bool repeatTestFlag = false;
            bool skipReportFlag = false;
            double datumValueProper = 0.0;
            double detDeltaReading = 0.0;
            double tempRead, deltaTemp;
            // multDetDelta retunes the instrument for every measured condition, so the starting
            // frequency is kept here and restored after the loop.
            double savedFrequency = Dut.Frequency_MHz;
            // Indexed by condition index; Delta conditions read entries stored by earlier Filter
            // Edge conditions, so those must come first in the list.
            double[] savedDatum = new double[19];
            int i1 = 0;
            int opNumber = OperationNumber;

            SelfTestUtils.saveLatches(latchList, latchValues);
            // Matches the 19 entries in testConditions, with one IncrementProgress per condition.
            SetProgressBarTotalSteps(19);

            string loggingString;
            PrimaryOutcome outcome = PrimaryOutcome.Passed;

            // define the test structure/parameters  
            testParams[] testConditions = new testParams[19];

            // Each entry holds name, temperature coefficient, correction sign and frequency in
            // MHz; a frequency of 0 marks a derived condition that takes no measurement. The names
            // select the branch below, by exact match for this first entry and by "Input Detector"
            // or "Delta" substrings for the others, so renaming one changes how it is handled.
            testConditions[0] = new testParams("Filter Edge 3.20 GHz", 0.8495, -1, 3200.0);
            testConditions[1] = new testParams("Input Detector @3.20 GHz", 0.1454, 1, 0.0);
            testConditions[2] = new testParams("Filter Edge 5.00 GHz", 0.6034, -1, 5000.0);
            testConditions[3] = new testParams("Filter 5-3.2 GHz Delta", 0.2466, 1, 0.0);
            testConditions[4] = new testParams("Filter Edge 5.01 GHz", 1.478, -1, 5010.0);
            testConditions[5] = new testParams("Input Detector @5.01 GHz", 0.1577, 1, 0.0);
            testConditions[6] = new testParams("Filter 5.01-5 GHz Delta", 0.8737, 1, 0.0);
            testConditions[7] = new testParams("Filter Edge 6.40 GHz", 1.2300, -1, 6400.0);
            testConditions[8] = new testParams("Filter 6.4-5.01 GHz Delta", 0.2759, 1, 0.0);
            testConditions[9] = new testParams("Filter Edge 6.41 GHz", 1.2138, -1, 6410.0);
            testConditions[10] = new testParams("Filter 6.41-6.4 GHz Delta", 0.0129, -1, 0.0);
            testConditions[11] = new testParams("Filter Edge 8.00 GHz", 0.8737, -1, 8000.0);
            testConditions[12] = new testParams("Filter 8-6.41 GHz Delta", 0.3394, 1, 0.0);
            testConditions[13] = new testParams("Filter Edge 8.01 GHz", 0.8615, -1, 8010.0);
            testConditions[14] = new testParams("Input Detector @8.01 GHz", 0.0772, 1, 0.0);
            testConditions[15] = new testParams("Filter 8.01-8 GHz Delta", 0.0117, 1, 0.0);
            testConditions[16] = new testParams("Filter Edge 10.0 GHz", 0.9070, -1, 10000.0);
            testConditions[17] = new testParams("Input Detector @10.0 GHz", 0.0684, 1, 0.0);
            testConditions[18] = new testParams("Filter 10-8.01 GHz Delta", 0.0462, -1, 0.0);

            // turn off distribution (dirty harmonic spur)
            Dut.WriteDevice("diag:fmwr:test 3103,0,4,''");

            // get the current temperature
            tempRead = Dut.ReadAbus("RF: ALC_TC", 1024, 20.0) * 100.0;
            // This single reading sets the temperature correction for every condition and every
            // rerun.
            loggingString = string.Format("Measured box temperature is {0} C.\n", tempRead);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, loggingString);

            // Reruns the whole condition list while checkFlagsAndPause sets loopAgainFlag.
            do
            {   // write the logfile header information
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);  
                // Reset on each pass so that a failure in an earlier pass does not carry into the
                // rerun's result.
                outcome = PrimaryOutcome.Passed;
                loopAgainFlag = false;
                
                if ((!loopAgainFlag) && (!AbortRequested))
                { 
                    String tempString;

                    // setup the limits and other test conditions for each test
                    for (int i = 0; i < testConditions.Length; i++)
                    {   // {testname, temp coefficient, temperature compensation sign,frequency}
                        i1 = i;

                        tempString = string.Format("Test Condition: {0}",testConditions[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, tempString);

                        tempString = string.Format("  Temperature Scale Sign: {0}",testConditions[i].tempScaleSign);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, tempString);

                        tempString = string.Format("  Temperature Scale Value: {0}",testConditions[i].tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, tempString);

                        tempString = string.Format("  Test Frequency: {0}",testConditions[i].testFrequency);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, tempString);

                        // calculate the temperature correction factor     
                        deltaTemp = testConditions[i].tempScaleSign * (((tempRead - 38.6) * testConditions[i].tempScaleFactor) / 55.0);

                        // From the formula above, at 48.6 C the first entry gets -1 * ((48.6 -
                        // 38.6) * 0.8495 / 55) = -0.1545, and at 38.6 C every correction is zero.
                        tempString = string.Format("  Temperature Correction: {0}",deltaTemp);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, tempString);

                        // Repeats the same condition while repeatTestFlag is set; only the value
                        // from the final repetition is reported.
                        do
                        {  // calculate datum (specialized for the different test conditions)
                            // Handled the same way as the final else branch: measure at the
                            // entry's frequency and store the uncorrected value.
                            if (testConditions[i].testConditionName.Equals("Filter Edge 3.20 GHz"))
                            {
                                savedDatum[i] = multDetDelta(testConditions[i].testFrequency, out detDeltaReading);

                                datumValueProper = savedDatum[i] + deltaTemp;

                                tempString = string.Format("  ** DATUM value + temp correction = {0}",datumValueProper);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, tempString);
                            }
                            else if (testConditions[i].testConditionName.Contains("Input Detector"))
                            {
                                // detDeltaReading is the raw input-detector reading from the most
                                // recent multDetDelta call. Index 1, for example, reuses the
                                // reading taken at 3200 MHz for index 0. A repeat of this
                                // condition reuses that reading rather than measuring again.
                                savedDatum[i] = detDeltaReading;

                                datumValueProper = savedDatum[i] + deltaTemp;

                                tempString = string.Format("  ** DATUM value + temp correction = {0}",datumValueProper);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, tempString);
                            }
                            else if (testConditions[i].testConditionName.Contains("Delta"))
                            {
                                // Each case subtracts the uncorrected datums of two neighbouring
                                // Filter Edge entries and adds this entry's own correction; case
                                // 3, for example, is the 5000 MHz datum minus the 3200 MHz datum.
                                // The indices are fixed, so reordering the list requires updating
                                // them. A Delta index missing here would leave datumValueProper at
                                // its previous value.
                                switch (i1)
                                {
                                    case 3:
                                        datumValueProper = savedDatum[2] - savedDatum[0] + deltaTemp;
                                        break;
                                    case 6:
                                        datumValueProper = savedDatum[4] - savedDatum[2] + deltaTemp;
                                        break;
                                    case 8:
                                        datumValueProper = savedDatum[7] - savedDatum[4] + deltaTemp;
                                        break;
                                    case 10:
                                        datumValueProper = savedDatum[9] - savedDatum[7] + deltaTemp;
                                        break;
                                    case 12:
                                        datumValueProper = savedDatum[11] - savedDatum[9] + deltaTemp;
                                        break;
                                    case 15:
                                        datumValueProper = savedDatum[13] - savedDatum[11] + deltaTemp;
                                        break;
                                    case 18:
                                        datumValueProper = savedDatum[16] - savedDatum[13] + deltaTemp;
                                        break;
                                }

                                tempString = string.Format("  ** DATUM value + temp correction = {0}", datumValueProper);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, tempString);
                            }
                            else  // just save the datum
                            {
                                savedDatum[i] = multDetDelta(testConditions[i].testFrequency, out detDeltaReading);

                                datumValueProper = savedDatum[i] + deltaTemp;

                                tempString = string.Format("  ** DATUM value + temp correction = {0}", datumValueProper);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, tempString);
                            }


                            // A failure marks the outcome but the remaining conditions still run.
                            if (!compareDatumToLimits(i1, datumValueProper, testConditions[i].testConditionName))
                            {
                                outcome = PrimaryOutcome.Failed;
                            }

                            // The returned flags decide whether this condition repeats and whether
                            // the whole list runs again after this pass.
                            checkFlagsAndPause(i1, datumValueProper, testConditions[i].testConditionName,
                                out repeatTestFlag, out loopAgainFlag, out skipReportFlag);
                        } while (repeatTestFlag);

                        // send the results back to the executive
                        addTestResult(i1, datumValueProper, testConditions[i].testConditionName);

                        IncrementProgress();
                    }                            
                }
  
                // An abort overrides a pass or a failure.
                if (AbortRequested) outcome = PrimaryOutcome.Aborted;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this,outcome);
            }
            while (loopAgainFlag); // done the while

            // restore the front panel frequency
            Dut.Frequency_MHz = savedFrequency;
            // Reads the frequency back from the instrument for the log, rather than logging the
            // saved value.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed,
                "Setting front panel frequency back to " + Dut.Frequency_MHz + " MHz");     

            // Puts back the MULT20 attenuator and switch settings that multDetDelta overwrote.
            SelfTestUtils.recallLatches(latchList, latchValues);

            return outcome;
        }

        /// <summary>
        /// Tunes to freq and returns the output detector reading minus the input detector reading.
        /// The raw input reading is also returned through detIn for the Input Detector conditions.
        /// The RF switch is restored before returning, but the attenuator latches are left at 47.
        /// </summary>
        private double multDetDelta(double freq, out double detIn)
        {
            double swState = 0.0;
            double detOut = 0.0;
            double detDelta = 0.0;

            // set the test frequency
            Dut.Frequency_MHz = freq;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed,
                "Setting front panel frequency to " + freq + " MHz");

            // address MULT20_ATTEN
            Dut.WriteLatch("MW: MULT20_ATTEN1", 47.0);
            // Both attenuators get the same setting before the output detector is read.
            Dut.WriteLatch("MW: MULT20_ATTEN2", 47.0);
            SelfTestUtils.detSettled("MW: MULT20_OUTP", 0.3, 30, 200);

            // read the output detector
            MiscUtils.sleep(400);
            // The output reading is taken while the switch is still in its original path.
            detOut = Dut.ReadAbus("MW: MULT20_OUTP");

            // read the current setting of the RF path
            swState = Dut.ReadLatch("MW: MULT20_SW");

            // read the input detector
            Dut.WriteLatch("MW: MULT20_SW", 3.0);
            // After the switch is set to 3, the input detector is given time to settle before it
            // is read.
            SelfTestUtils.detSettled("MW: MULT20_INP", 0.3, 30, 200);
            detIn = Dut.ReadAbus("MW: MULT20_INP");

            // output minus input detector reading
            detDelta = detOut - detIn;

            // switch back to previous RF path
            Dut.WriteLatch("MW: MULT20_SW", swState);

            // For example, an output reading of 1.20 with an input reading of 0.35 returns 0.85.
            return detDelta;
        }

        /// <summary>
        /// One row of the test table; UserRun keys its branch choice on testConditionName and skips
        /// measurement when testFrequency is 0.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double tempScaleFactor;
            /// <summary>
            /// Either 1 or -1 in the shown table; it flips the direction of the temperature
            /// correction.
            /// </summary>
            public int tempScaleSign;
            /// <summary>
            /// In MHz; multDetDelta uses it only for non-derived conditions.
            /// </summary>
            public double testFrequency;

            public testParams(string condName, double scaleFactor, int scaleSign, double frequency)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
                testFrequency = frequency;
            }
        }
    }
}
