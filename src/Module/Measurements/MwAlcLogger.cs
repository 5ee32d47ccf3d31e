/*
 * Characterizes the microwave ALC logger. Three table rows set a start value for the modulation
 * offset DAC and measure the ratio of DET_LVL change to LOBx10 detector change between two servoed
 * detector targets. A fourth row does the same between two different level DAC codes. The last row
 * measures the LOBx10 level at 1000 MHz minus the HIBx10 level at 2500 MHz. Every result gets a
 * box-temperature correction before it is compared with limits and recorded. UserRun walks the
 * testParams table. loggerSlope and loggerV servo DACs through IterationRoutines.minimizeOffset
 * and read the analog bus, while initAndSet re-establishes the frequency and fixed latch values.
 * The latches this class writes are saved first, then restored at the end together with the
 * original frequency.
 */
#region using
using System;
using System.ComponentModel;

using Agilent.TMDeveloper.ComponentModel.Standard;
using Agilent.TMDeveloper.ComponentModel.LimitsManager;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataPersistence.CalResultDescription;
using Agilent.TMFramework.DataPersistence.CalResult;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils.MeasurementDrivers.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
#endregion
namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{    
    [CalTestAlgorithmAttribute(1107, "Mw Alc Logger Test",
        OperationTypeEnum.UserRun,
        OperationRecoverTypeEnum.Abort)]
    [DesignerCategory("Code")]
    class MwAlcLogger : MxgSelfTestBase
    {
        #region constructors
        public MwAlcLogger(IContainer container)
            : base(container)
        {
        }

        public MwAlcLogger()
            : base()
        {
        }
        #endregion

        /// <summary>
        /// Every latch that initAndSet, loggerV, loggerSlope, setDetLvl and UserRun write directly
        /// appears here, so recallLatches undoes their changes.
        /// </summary>
        static string[] latchList = new string[] { "RF: ALC_MOD_GAIN_DAC", 
                                                   "RF: ALC_MOD_OFFSET_DAC", 
                                                   "MW: ALC_BULK_R_DAC", 
                                                   "MW: ALC_LVL_DAC",
                                                   "MW: ALC_OPEN_LOOP_H",
                                                   "MW: ALC_RF_OFF_L",
                                                   "MW: DET_OFFSET_DAC",
                                                   "MW: LOG_BREAKPT_DAC" };
        /// <summary>
        /// Values are parallel to latchList by index and shared by every instance, since the array
        /// is static.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        #region method override - UserRun
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            initSelfTestUtils();
            bool testRepeat = false;
            bool retry = false;
            bool aborted = false;            
            double currentModTemp;
            double MeasResult;
            // Captured before initAndSet changes the frequency, so it can be put back after the
            // test.
            double origFreq = Dut.Frequency_MHz;
            // The array must hold at least testArray.Length entries, because it is indexed by the
            // row number.
            double[] MeasResultArray = new double[5];  
            // Always set equal to i. It serves as the limit and result index for the current row.
            int failedIndex = 0;
            int myOpnum = OperationNumber;
            PrimaryOutcome testOutcome;

            //test variables
            testParams[] testArray = new testParams[]
            {//cond name tempSVal tempSSign  ModOffsetDAC descDetV1 Level1  DesiredDetV2 level2
                new testParams("ALC Logger High Slope",      0.088, 1, 1900, -1.0, 31000, -1.3, 31000),
                new testParams("ALC Logger Mid Slope",       0.287, 1, 2048, -0.2, 16000, -0.25, 16000),
                new testParams("ALC Logger Low Slope",       2.07,  1, 2100, -0.02, 1000, -0.03, 1000),
                new testParams("ALC Logger High-Low Slope",  0.2489, 1, 2048, -1.1,31000, -0.02, 1000),
                new testParams("ALC Logger HiB-LoB Delta",   193.5, 1, 0, 0, 0, 0, 0),
             };

            //Initialize Settings and Read Temp----------------

            //Save off current state of operation flags before continuing
            SelfTestUtils.saveLatches(latchList, latchValues);

            //Initialize and set the desired frequency
            SetProgressBarTotalSteps(testArray.Length);
            // The temperature read and the slope rows all run at 1000 MHz. Only the Delta row
            // moves the frequency.
            initAndSet(1000);
            
            //Read box Temperature value from box and display            
            currentModTemp = Dut.ReadAbus("RF: ALC_TC", 1024, 20, 0.0) * 100.0;

            string userPrompt1 = string.Format("Measured box temperature is {0} C.\n",currentModTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, userPrompt1);

            do
            {
                //Write selftest logfile header
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);

                //Initialize test outcome to pass
                testOutcome = PrimaryOutcome.Pass;
                // Because testRepeat is cleared here, only AbortRequested can skip the row loop
                // below. It is checked once per pass, not before each row.
                testRepeat = false;

                //Executing Tests---------------------------------
                if (!testRepeat && !AbortRequested)
                for (int i = 0; i < testArray.Length; i++)
                {
                    failedIndex = i;
                    string Msg = string.Format("Test Condition: {0}",testArray[i].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);
                    Msg = string.Format("  Temperature Scale Value: {0}",testArray[i].tempScaleFactor);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);
                    Msg = string.Format("  Temperature Scale Sign: {0}",testArray[i].tempScaleSign);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);
                    Msg = string.Format("  RF: MOD_OFFSET_DAC: {0}",testArray[i].modOffsetDac);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);
                    Msg = string.Format("  Desired Detector Voltage 1: {0}",testArray[i].desiredDetVoltage1);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);
                    Msg = string.Format("  Level DAC 1: {0}",testArray[i].lvlDac1);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);
                    Msg = string.Format("  Desired Detector Voltage 2: {0}",testArray[i].desiredDetVoltage2);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);
                    Msg = string.Format("  Level DAC 2: {0}",testArray[i].lvlDac2);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);

                    //calc correction factor and display test conditions
                    double correctionFactor = testArray[i].tempScaleSign * ((currentModTemp - 38.6) * testArray[i].tempScaleFactor / 55.0);
                    Msg = string.Format("  Temperature Correction: {0}",correctionFactor);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);

                    do
                    {
                        // The Delta row is recognized by its name, not its index, so renaming it
                        // would send it down the slope path.
                        if(testArray[i].testConditionName.Contains("Delta"))
                        {
                            // HIB is servoed at 2500 MHz and LOB at 1000 MHz, each from its own
                            // offset DAC start value and with the level DAC starting at 27000. The
                            // difference is scaled by 1000. A -999 failure value from either
                            // loggerV call passes into the difference unchanged.
                            initAndSet(2500.0);
                            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 1750);
                            Dut.WriteLatch("MW: ALC_LVL_DAC", 27000);
                            double HibDatum = loggerV(-0.4, "MW: HIBx10");
                            initAndSet(1000.0);
                            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2300);
                            Dut.WriteLatch("MW: ALC_LVL_DAC", 27000);
                            MeasResultArray[i] = (loggerV(-0.4, "MW: LOBx10") - HibDatum)*1000.0;
                            MeasResult = MeasResultArray[i] + correctionFactor;
                            Msg = string.Format("  ** DATUM value + temp correction = {0}",MeasResult);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);
                        }
                        else
                        {
                            // The table's offset DAC value is the starting point for the servo
                            // inside setDetLvl.
                            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", testArray[i].modOffsetDac);
                            MeasResultArray[i] = loggerSlope(testArray[i].desiredDetVoltage1, testArray[i].lvlDac1,
                                testArray[i].desiredDetVoltage2, testArray[i].lvlDac2, "MW: LOBx10");
                            MeasResult = MeasResultArray[i] + correctionFactor;
                            Msg = string.Format("  ** DATUM value + temp correction = {0}",MeasResult);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, Msg);
                        }

                        //Check if datum is within limits - force test to fail if limits are exceeded
                        if (!compareDatumToLimits(failedIndex, MeasResult, testArray[i].testConditionName))
                            testOutcome = PrimaryOutcome.Fail;

                        //Suspend or Abort test depending on flag status
                        checkFlagsAndPause(failedIndex, MeasResult, testArray[i].testConditionName,
                                           out retry, out testRepeat, out aborted);
                    } while (retry);

                    // The result is recorded only after all retries finish. Progress advances once
                    // per row, matching the total set from testArray.Length.
                    addTestResult(failedIndex, MeasResult, testArray[i].testConditionName);
                    IncrementProgress();
                } //ALC Logger Loop (i)


                if (AbortRequested) testOutcome = PrimaryOutcome.Abort;

                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, testOutcome);
            }//do
            while (testRepeat);

            // _____Return resources to default state_____
            Dut.Frequency_MHz = origFreq;
            // The frequency is restored before the latches are recalled.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, "Setting front panel frequency back to "
                                + Dut.Frequency_MHz.ToString() + " MHz");
            SelfTestUtils.recallLatches(latchList, latchValues);            
            return testOutcome;
        }
        #endregion 

        #region method: loggerV
        /// <summary>
        /// Works in two servo stages against the same detector. First, the modulation offset DAC
        /// (450 to 4095) is moved until the detector reads vDesiredDetVoltage, with 0.01 passed in
        /// the tolerance slot. Next, the level DAC (0 to 40000) is moved to the same target with
        /// 0.0001. After a 250 ms wait, the method returns the DET_LVL reading, not the detector's.
        /// If either stage fails, that DAC is parked at the bound named in the log and -999 is
        /// returned.
        /// </summary>
        private double loggerV(double vDesiredDetVoltage, string detector)
        {
            double C;
            string s;
            double testL = 0.0;

            // The DAC's present value is the servo's starting point, so callers set it before
            // calling.
            double detRead = Dut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            DacSetting offsetDacSetting = new DacSetting(Dut, "RF: ALC_MOD_OFFSET_DAC", detRead, 450, 4095, 1);            
            AbusMeas abusingDetMeas = new AbusMeas(Dut, detector, testL, 750, 20, 1024);
            // testL is passed into the AbusMeas constructor while still 0.0, then replaced by a
            // real reading to seed the iteration.
            testL = abusingDetMeas.MakeMeas();
            double measAsSet = 0.0;
            double vDesiredVoltage = .01;
            int maxIterCount = 35;
            MinimizeOffsetIteration minoffit = new MinimizeOffsetIteration(
                "MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC",
                offsetDacSetting, abusingDetMeas, detRead, testL, vDesiredDetVoltage, vDesiredVoltage, measAsSet, maxIterCount);

            int iterations = 0; int rtStatus = 0;
            s = "Moving RF: ALC_MOD_OFFSET_DAC such that "
                + detector + " detector is at " + vDesiredDetVoltage
                + " volts.";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, s);
            // On failure the offset DAC is left at 4095, its upper bound here, and the level DAC
            // stage is not attempted.
            if (!IterationRoutines.minimizeOffset(minoffit, out iterations, out rtStatus))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal,
                    "Iteration failed....\n" +
                    "Setting RF: ALC_MOD_OFFSET_DAC at 4095 and returning -999 as Logger voltage.");
                Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095);
                return -999;
            }


            //Read DAC Value
            detRead = Dut.ReadLatch("MW: ALC_LVL_DAC");
            // This reuses abusingDetMeas, so the second stage targets the same detector as the
            // first.
            DacSetting detector1DacSetting = new DacSetting(Dut, "MW: ALC_LVL_DAC", detRead, 0, 40000, 1);
            testL = 0.0;
            // A fresh reading is taken, because the first stage changed the detector output.
            testL = abusingDetMeas.MakeMeas();
            measAsSet = 0.0;
            vDesiredVoltage = .0001;
            maxIterCount = 35;
            MinimizeOffsetIteration minoffit1 = new MinimizeOffsetIteration(
                "MinimizeOffset Iteration - MW: ALC_LVL_DAC",
                detector1DacSetting, abusingDetMeas, detRead, testL, vDesiredDetVoltage, vDesiredVoltage, measAsSet, maxIterCount);

            iterations = 0;
            rtStatus = 0;
            s = "Moving MW: ALC_LVL_DAC such that "
                + detector + " detector is at " + vDesiredDetVoltage
                + " volts.";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, s);
            // On failure the level DAC is parked at 0, its lower bound.
            if (!IterationRoutines.minimizeOffset(minoffit1, out iterations, out rtStatus))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal,
                    "Iteration failed....\n" +
                    "Setting MW: ALC_LVL_DAC at 0 and returning -999 as Logger voltage.");
                Dut.WriteLatch("MW: ALC_LVL_DAC", 0);
                return -999;
            }
            //wait
            MiscUtils.sleep(250);

            //Read Output Voltage
            C = Dut.ReadAbus("MW: DET_LVL", 1024, 10, 0.0);

            return C;//return value.
        }
        // Level measurement function. Returns an output voltage that can be correlated to input power levels.

        #endregion

        #region method: loggerSlope
        private double loggerSlope(double vDesiredDetVoltage1, double lvlDac1, double vDesiredDetVoltage2, double lvlDac2, string detector)
        {
            // Returns ΔDET_LVL / Δdetector between the two settings. Each setting writes the level
            // DAC, waits for settling and servos the offset DAC so the detector hits its target.
            // For example, if the detector goes from -1.0 to -1.3 while DET_LVL rises by 0.6, the
            // result is -2. A -999 is returned if either servo fails. Zero detector change yields
            // an infinity or NaN from the floating-point division.
            double D = 0.0;//return value.
            double Vout1; //output voltage
            double Vout2; //output voltage

            //Set LVL DAC
            Dut.WriteLatch("MW: ALC_LVL_DAC", lvlDac1);
            
            //wait for detector to stabilize
            SelfTestUtils.detSettled("MW: LOBx10", 0.7, 40, 150);

            
            //abus detector
            if (!setDetLvl(vDesiredDetVoltage1,detector))
                return -999;

            // These first readings are the baseline for the deltas below.
            Vout1 = Dut.ReadAbus(detector, 1024, 10.0, 0.0);
            Vout2 = Dut.ReadAbus("MW: DET_LVL", 1024, 10.0, 0.0);
            String s = String.Format("Measured {0} detector voltage is {1}, \nMeasured DET_LVL is " +
                "{2} \n", detector, Vout1, Vout2);
            LoggingUtils.WriteTextBasedOnVerbosity(
                LogVerbosityEnum.normal, s);


            //set LVL DAC
            Dut.WriteLatch("MW: ALC_LVL_DAC", lvlDac2);
            // Settling is judged on MW: LOBx10, which is also the only detector this class passes
            // in.
            SelfTestUtils.detSettled("MW: LOBx10", 0.7, 40, 150);

            
            //abus detector
            if (!setDetLvl(vDesiredDetVoltage2, detector))
                return -999;

            // Subtracting the baselines turns the second readings into changes. Three rows use the
            // same level DAC code twice, so there the change comes only from the offset DAC servo.
            Vout1 = Dut.ReadAbus(detector, 1024, 10.0, 0.0) - Vout1;
            Vout2 = Dut.ReadAbus("MW: DET_LVL", 1024, 10.0, 0.0) - Vout2;
            s = String.Format("Measured {0} detector delta voltage is {1}, \nMeasured DET_LVL delta is " +
                "{2} \n", detector, Vout1, Vout2);
            LoggingUtils.WriteTextBasedOnVerbosity(
                LogVerbosityEnum.normal, s);
 
            D = Vout2 / Vout1;

            return D;
        }
        // Level measurement function. Returns an output voltage that can be correlated to input power levels.
        #endregion

        #region method: setDetLvl
		private bool setDetLvl(double vDesiredVoltage, string detector)
		{
			// Servos the modulation offset DAC (500 to 4095) until the detector reads
			// vDesiredVoltage and reports whether that succeeded. delta is 0.0 when passed to
			// AbusMeas.
			double delta = 0.0;
			string s;
			double detRead = Dut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
			DacSetting offsetDacSetting = new DacSetting(Dut, "RF: ALC_MOD_OFFSET_DAC", detRead, 500, 4095, 1);
			AbusMeas abusingDetMeas = new AbusMeas(Dut, detector, delta, 750, 20, 1024);
			double testL = abusingDetMeas.MakeMeas();
			double measAsSet = 0.0;
			// The tolerance is 1/200 of the target and keeps its sign, so -1.3 gives -0.0065 and
			// -0.02 gives -0.0001.
			double vTolerance = vDesiredVoltage/200;
			int maxIterCount = 35;
			MinimizeOffsetIteration minoffit = new MinimizeOffsetIteration(
				"MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC",
				offsetDacSetting, abusingDetMeas, detRead, testL, vDesiredVoltage, vTolerance, measAsSet, maxIterCount);

			int iterations = 0; int rtStatus = 0;
			s = "Moving RF: ALC_MOD_OFFSET_DAC such that "
				+ detector + " detector is at " + vDesiredVoltage
				+ " volts.";
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, s);
			// On failure the DAC is parked at 4095 and false is returned, which makes loggerSlope
			// return -999.
			if (!IterationRoutines.minimizeOffset(minoffit, out iterations, out rtStatus))
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal,
					"Iteration failed....\n" +
					"Setting RF: ALC_MOD_OFFSET_DAC at 4095 and returning 0 for fail flag.");
				Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 4095);
				return false;
			}
			else
				return true;
		}
        
		#endregion

        #region method: initAndSet
        /// <summary>
        /// Sets the frequency, initializes the output and writes fixed values to six latches. It
        /// runs at start-up and before each half of the Delta measurement. It leaves
        /// ALC_MOD_OFFSET_DAC and ALC_LVL_DAC for callers to set afterward.
        /// </summary>
        private void initAndSet(double setFreqMhz)
        {
            Dut.Frequency_MHz = setFreqMhz;
            LoggingUtils.WriteTextBasedOnVerbosity(
                LogVerbosityEnum.normal, "Setting frequency to " + Dut.Frequency_MHz + " MHz");
            SelfTestUtils.initOutput();
            Dut.WriteLatch ("MW: ALC_BULK_R_DAC", 0);
            Dut.WriteLatch("MW: DET_OFFSET_DAC", 2048);
            Dut.WriteLatch("MW: LOG_BREAKPT_DAC", 1800);
            Dut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
            Dut.WriteLatch("MW: ALC_RF_OFF_L", 1);
            Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 1250);
        }
        #endregion

        #region test condition structure
        /// <summary>
        /// One row of the UserRun table. The constructor parameters map to the fields in
        /// declaration order. tempScaleSign multiplies the temperature correction, and modOffsetDac
        /// is written before the slope servo starts.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;           
            public double tempScaleFactor;
            public int tempScaleSign;
            public double modOffsetDac;
            
            public double desiredDetVoltage1;
            public double lvlDac1;             
            public double desiredDetVoltage2;
            public double lvlDac2;
            
            //Constructor
            public testParams(string condName, double scaleFactor, int scaleSign, double offsetDac, double detVolt1,
                double dac1, double detVolt2, double dac2)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
                modOffsetDac = offsetDac;

                desiredDetVoltage1 = detVolt1;
                lvlDac1 = dac1;
                desiredDetVoltage2 = detVolt2;
                lvlDac2 = dac2;
            }
        }

        #endregion


    }// MwAlcLogger class
}//namespace
