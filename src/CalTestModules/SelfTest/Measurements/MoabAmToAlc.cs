#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.DataTypes;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

#endregion

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    ///<summary>
    ///Class to measure and evaluate the results of a Test.
  /* Reason for violating Coding Rule C#1015: Need the attribute for the component 
   * and the test list editor needs it */
    ///</summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    [CalTestAlgorithm(502, "AM To ALC Test", OperationTypeEnum.Test, OperationRecoverTypeEnum.Stop)]
    [System.ComponentModel.DesignerCategory("Code")]

    internal class MoabAmToAlc : MxgSelfTestBase
    {
        #region Private Member Variables
        // latches to save/recall
        private static string[] latchList = {
                "RF: ALC_RF_OFF_L",
                "RF: ATTEN",
                "RF: ALC_REF_DAC",
                "RF: ALC_TC_ADJ_DAC",
                "RF: ALC_OPEN_LOOP_H",
                "RF: ALC_AM_INPUT_GAIN_DAC",
                "RF: ALC_CONTROL"
              };
     
        /// <summary>
        /// One slot per entry of latchList, in the same order. Because it is static, all instances
        /// share the saved values. saveLatches fills it at the start of UserRun and recallLatches
        /// writes it back at the end.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        
      /// <summary>
      /// This is read from the ALC_CONTROL latch on every pass of the outer loop. A repeated pass
      /// therefore starts from the value this test last wrote, not the saved one.
      /// </summary>
      private int mAlcControl;
        #endregion

        #region Constructors
        ///<summary>
        /// Test constructor.
        ///</summary>
        ///<param name="container">container</param>
        public MoabAmToAlc(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        ///<summary>
        /// Test constructor.
        ///</summary>
        public MoabAmToAlc()
        {
        }
        #endregion

        #region Protected Methods
        ///<summary>
        /// Main starting point for the test.
        ///</summary>
        ///<param name="passParameters">list of parameters</param>
        ///<returns>test results</returns>
        [SuppressMessage("Microsoft.Usage", "CA2202:DoNotDisposeObjectsMultipleTimes")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters")]
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
			// Initializations.
			initSelfTestUtils();
            // This must run before initTest and every WriteLatch below; otherwise the saved values
            // would already be the test settings.
            SelfTestUtils.saveLatches( latchList, latchValues );
            var measurementName = this.OperationNumber; // consumed
            string measurementDetailValue;
            double measurementValue = 0;

            bool retest = false;
			bool testRepeat = false;
			bool abort = false;
          // initTest forces 1000 MHz, and this value is written back after the outer loop.
          double curFreq_MHz = ((ISourceAdjustment) Dut).Frequency_MHz;      // Save instrument settings.
		  PrimaryOutcome functionResult;

		  // Each pass reruns all 19 points. The loop repeats only when checkFlagsAndPause reported
		  // testRepeat during the pass. functionResult is reset at the start of each pass, so only
		  // the last pass's outcome is returned.
		  do	// Retest loop (number of times selfTest is run).
          {
		   	
		   	// Write log file header.
            MxgCalUtils.writeLogfileHeader(this);
            //Clear instrument errors
            MxgCalUtils.checkInstErrors(Dut);
            			functionResult = PrimaryOutcome.Pass;
			
			// Initialize test repeat flag.
            testRepeat = false;

            // Read ALC control word
            mAlcControl = (int) ((ISourceAdjustment)Dut).ReadLatch("RF: ALC_CONTROL");
			// 19 matches the points at indices 0 to 18 passed to compareDatumToLimits and
			// addTestResult. Inserting or removing a point shifts every later index and changes
			// this count.
			base.SetProgressBarTotalSteps(19);
			initTest();
            int testIdx = 0;
			// retest is always false here, because each inner loop exits only once it is false.
			if (!retest && !AbortRequested)
			{	// First time into this measurement.
                do
                {    // Measurement loop (Number of times measurement is run).
                    measurementDetailValue = "AM Disabled";

                    //
                    // Algorithm step 1:
                    // set AM to zero level, verify ALC fully attenuates
                    //
                    
                    ((ISourceAdjustment)Dut).WriteLatch("RF: AM_CAL_OFFSET", 0x7fff);
                  
                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 0xfff);
                    
                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_CONTROL",
                        (mAlcControl & 0xfd) | 0x01);
                    
                    // The ALC_CONTROL write above sets bit 0 and clears bit 1. Linear points set
                    // both bits and exponential points clear both. Masks 0xfd and 0xfc also drop
                    // every bit above bit 7, while | 0x3 keeps them. This 100 ms wait is the only
                    // pause before a reading in the whole test.
                    MiscUtils.sleep(100);
            
                    measurementValue = ((ISourceAdjustment)Dut).ReadAbus(
                        "RF: ALC_REF_PLUS_AM", 1024, 20, 10);
                    
                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    // retest repeats this point only. testRepeat makes every remaining point skip
                    // and the outer loop start over. The value recorded is the last reading taken.
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
            }
              
			base.IncrementProgress();
			testIdx++;
			// Once testRepeat or an abort is set, the remaining points are skipped, but testIdx
			// and the progress count still advance.
			if (!testRepeat && !AbortRequested)
			{	// First time into this test point.
				do
				{

                    //
                    // Algorithm step 5:
                    // set AM MIN, full negative swing
                    //
                    measurementDetailValue = "AM- Lin Input DAC Min";
                  
                    ((ISourceAdjustment)Dut).WriteLatch("RF: AM_CAL_OFFSET", 0x8000);

                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 0);
                    
                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_CONTROL", mAlcControl | 0x3);
                    
                    measurementValue = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_REF_PLUS_AM", 1024, 20, 10);
                    
                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
				} while (retest);
              	addTestResult(testIdx, measurementValue, measurementDetailValue);
			}
            IncrementProgress();
			testIdx++;
			
			if (!testRepeat && !AbortRequested)
			{	// First time into this test.
				// This relies on AM_CAL_OFFSET 0x8000 and ALC_CONTROL bits 0 and 1 written at the
				// previous point; only the gain DAC changes here. DAC codes 0x400, 0x800, 0xc00
				// and 0xfff are 1024, 2048, 3072 and 4095 out of 4096.
				do
				{

                    //
                    // Algorithm step 8:
                    // set AM -octave.  AM DAC set to 1/4 max
                    //

                    measurementDetailValue = "AM- Lin Input DAC 1/4 Max";
                    
                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 0x400);
                    measurementValue = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_REF_PLUS_AM", 1024, 20, 10);
                    
                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
			}
            IncrementProgress();
			testIdx++;
			
			if (!testRepeat && !AbortRequested)
			{	// First time into this test.

				do
				{

					//
                    // Algorithm step 8:
                    // set AM -1/2 max.  AM DAC set to 1/2 max
                    //
                    measurementDetailValue = "AM- Lin Input DAC 1/2 Max";

                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 0x800);
                    measurementValue = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_REF_PLUS_AM", 1024, 20, 10);
                    
                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
				} while (retest);
              	addTestResult(testIdx, measurementValue, measurementDetailValue);
			}
            IncrementProgress();
			testIdx++;
			
			if (!testRepeat && !AbortRequested)
			{	// First time into this test.
				do
				{
					//
                    // Algorithm step 8:
                    // set AM -3/4 max.  AM DAC to 3/4 max
                    //
                    measurementDetailValue = "AM- Lin Input DAC 3/4 Max";

                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 0xc00);
                    measurementValue = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_REF_PLUS_AM", 1024, 20, 10);
                    
                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
				} while (retest);
              	addTestResult(testIdx, measurementValue, measurementDetailValue);
			}
            IncrementProgress();
			testIdx++;
			
			if (!testRepeat && !AbortRequested)
			{	// First time into this test.
				do
				{
					
					//
                    // Algorithm step 9:
                    // set AM MAX, full positive swing
                    //
                    measurementDetailValue = "AM- Lin Input DAC Max";

                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 0xfff);
                    measurementValue = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_REF_PLUS_AM", 1024, 20, 10);
                    
                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
				} while (retest);
              	addTestResult(testIdx, measurementValue, measurementDetailValue);
			}
            IncrementProgress();
			testIdx++;

            if (!testRepeat && !AbortRequested)
            {	// First time into this test.

                //
                // Algorithm step 12:
                // verify AM +oct. AM dac set to 1/4 max
                //
                do
                {
                    // This switches the offset to 0x7fff for the AM+ linear points. ALC_CONTROL
                    // keeps bits 0 and 1 set from the AM- linear points, and the three points
                    // after this one change only the gain DAC.
                    measurementDetailValue = "AM+ Lin Input DAC 1/4 Max";
                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 0x400);
                    ((ISourceAdjustment)Dut).WriteLatch("RF: AM_CAL_OFFSET", 0x7fff);
                    measurementValue = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_REF_PLUS_AM", 1024, 20, 10);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
            }
            IncrementProgress();
            testIdx++;

            if (!testRepeat && !AbortRequested)
            {	// First time into this test.
                do
                {

                    //
                    // Algorithm step 12:
                    // verify AM +oct.  AM DAC set to 1/2 max
                    //
                    measurementDetailValue = "AM+ Lin Input DAC 1/2 Max";

                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 0x800);
                    measurementValue = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_REF_PLUS_AM", 1024, 20, 10);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
            }
            IncrementProgress();
            testIdx++;

            if (!testRepeat && !AbortRequested)
            {	// First time into this test.

                //
                // Algorithm step 12:
                // verify AM +oct.  AM DAC set to 3/4 max
                //
                do
                {
                    measurementDetailValue = "AM+ Lin Input DAC 3/4 Max";

                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 0xc00);
                    measurementValue = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_REF_PLUS_AM", 1024, 20, 10);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
            }
            IncrementProgress();
            testIdx++;

            if (!testRepeat && !AbortRequested)
            {	// First time into this test.
                do
                {
                    //
                    // Algorithm step 13:
                    // verify AM +oct.  AM DAC set to max
                    //
                    measurementDetailValue = "AM+ Lin Input DAC Max";

                    ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", 0xfff);
                    measurementValue = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_REF_PLUS_AM", 1024, 20, 10);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
            }
            IncrementProgress();
            testIdx++;
            
            if (!testRepeat && !AbortRequested)
            {	// First time into this test.
                do
                {
                    //
                    // Algorithm steps 15-19: Verify exponential AM DAC Min
                    //                   

                    measurementDetailValue = "AM- Exp Input DAC Min";

                    // Exponential points write offset, gain and control themselves, so they do not
                    // depend on state left by earlier points. AM+ has no Min point.
                    measurementValue = testExpAm(0, false);
                    
                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
              	addTestResult(testIdx, measurementValue, measurementDetailValue);
			}
            IncrementProgress();
			testIdx++;
			
			if (!testRepeat && !AbortRequested)
			{	// First time into this test.
				do
				{
                    //
                    // Algorithm steps 15-19: Verify exponential AM DAC 1/4 Max
                    //
                    measurementDetailValue = "AM- Exp Input DAC 1/4 Max";

                    measurementValue = testExpAm(0x400, false);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
				} while (retest);
              	addTestResult(testIdx, measurementValue, measurementDetailValue);
			}
            IncrementProgress();
			testIdx++;
			
			if (!testRepeat && !AbortRequested)
			{	// First time into this test.
				do
				{

                    //
                    // Algorithm steps 15-19: Verify exponential AM DAC 1/2 Max
                    //
                    measurementDetailValue = "AM- Exp Input DAC 1/2 Max";
                    measurementValue = testExpAm(0x800, false);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
				} while (retest);
              	addTestResult(testIdx, measurementValue, measurementDetailValue);
			}
            IncrementProgress();
			testIdx++;
			
			if (!testRepeat && !AbortRequested)
			{	// First time into this test.
				do
				{

                    //
                    // Algorithm steps 15-19: Verify exponential AM DAC 3/4 Max
                    //
                    measurementDetailValue = "AM- Exp Input DAC 3/4 Max";
                    measurementValue = testExpAm(0xc00, false);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
				} while (retest);
              	addTestResult(testIdx, measurementValue, measurementDetailValue);
			}
            IncrementProgress();
			testIdx++;
			
			if (!testRepeat && !AbortRequested)
			{	// First time into this test.
				do
				{

                    //
                    // Algorithm steps 15-19: Verify exponential AM DAC Max
                    //
                    measurementDetailValue = "AM- Exp Input DAC Max";
                    measurementValue = testExpAm(0xfff, false);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
            }
            IncrementProgress();
            testIdx++;

            if (!testRepeat && !AbortRequested)
            {	// First time into this test.
                do
                {

                    //
                    // Algorithm steps 21-25: Verify exponential AM DAC 1/4 Max
                    //                   
                    measurementDetailValue = "AM+ Exp Input DAC 1/4 Max";
                    measurementValue = testExpAm(0x400, true);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
            }
            IncrementProgress();
            testIdx++;

            if (!testRepeat && !AbortRequested)
            {	// First time into this test.
                do
                {

                    //
                    // Algorithm steps 21-25: Verify exponential AM DAC 1/2 Max
                    //
                    measurementDetailValue = "AM+ Exp Input DAC 1/2 Max";
                    measurementValue = testExpAm(0x800, true);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
            }
            IncrementProgress();
            testIdx++;

            if (!testRepeat && !AbortRequested)
            {	// First time into this test.
                do
                {

                    //
                    // Algorithm steps 21-25: Verify exponential AM DAC 3/4 Max
                    //
                    measurementDetailValue = "AM+ Exp Input DAC 3/4 Max";
                    measurementValue = testExpAm(0xc00, true);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
            }
            IncrementProgress();
            testIdx++;

            if (!testRepeat && !AbortRequested)
            {	// First time into this test.
                do
                {

                    //
                    // Algorithm steps 21-25: Verify exponential AM DAC Max
                    //
                    measurementDetailValue = "AM+ Exp Input DAC Max";
                    measurementValue = testExpAm(0xfff, true);

                    if (!compareDatumToLimits(testIdx, measurementValue, measurementDetailValue)) functionResult = PrimaryOutcome.Fail;
                    checkFlagsAndPause(testIdx, measurementValue, measurementDetailValue, out retest, out testRepeat, out abort);
                } while (retest);
                addTestResult(testIdx, measurementValue, measurementDetailValue);
            }
            IncrementProgress();

            //
			// SelfTest Early Exit.
			//
			if (AbortRequested) 
				functionResult = PrimaryOutcome.Abort;
		    
  
                // Clear Errors
                MxgCalUtils.checkInstErrors(Dut);
            
			// Write log file footer.
            MxgCalUtils.writeLogfileFooter(this, functionResult);
		} while (testRepeat);
       
        // Restore instrument states.

          ((ISourceAdjustment)Dut).Frequency_MHz = curFreq_MHz;
                
          // Only the latches in latchList are restored. AM_CAL_OFFSET and AM_CAL_SCALE keep the
          // values this test wrote.
          SelfTestUtils.recallLatches( latchList, latchValues );
                // Return resultant value.
                return functionResult;
		}
        #endregion

        #region Private Methods

        ///<summary>
        ///Initializes algorithm.
        ///</summary>
        private void initTest()
        {
            ((ISourceAdjustment)Dut).Frequency_MHz = 1000;
            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_RF_OFF_L", 0);
            ((ISourceAdjustment)Dut).WriteLatch("RF: ATTEN", 1);
            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_REF_DAC", 0x8000U);
            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_TC_ADJ_DAC", 1992); // max temperature
            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_OPEN_LOOP_H", 0);
            ((ISourceAdjustment)Dut).WriteLatch("RF: AM_CAL_SCALE", 0);
        }

        /// <summary>
        /// Exponential-mode reading. It clears ALC_CONTROL bits 0 and 1, sets the offset (0x7fff
        /// for AM+, 0x8000 for AM-) and the gain DAC, then returns the raw REF_PLUS_AM reading
        /// multiplied by getTempFactor. The value logged is the unscaled one.
        /// </summary>
        double testExpAm(int amInputGainDac, bool amPositive)
        {
            
            // set the amplitude modulation offset
            if (amPositive)
                ((ISourceAdjustment)Dut).WriteLatch("RF: AM_CAL_OFFSET", 0x7fff);
            else
                ((ISourceAdjustment)Dut).WriteLatch("RF: AM_CAL_OFFSET", 0x8000);
                    
            // set the amplitude modulation DAC
            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", amInputGainDac);

            ((ISourceAdjustment)Dut).WriteLatch("RF: ALC_CONTROL",
                (mAlcControl & 0xfc));

            double measurementValue = ((ISourceAdjustment)Dut).ReadAbus(
                "RF: ALC_REF_PLUS_AM", 1024, 20, 10);            

            string dbg = string.Format("Measured REF_PLUS_AM is {0}", measurementValue);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, dbg);

            // getTempFactor takes its own ALC_TC and NEG_15VAF readings after this one, so each
            // exponential point performs three Abus reads.
            double scalingFactor = getTempFactor(amInputGainDac, amPositive);

            // Inside the clamp bounds at 25 °C the factor is 1 and the reading is returned
            // unchanged.
            return measurementValue * scalingFactor;
        }

        /*
         * Scaling factor inputs are box temp and amInputGainDac.
         * None are well calibrated yet.
         * Use the box temp reading to calculate gain_DAC and REF_PLUS_AM voltages
         */

        ///<summary>
        /// Provide the REF_PLUS_AM scaling factor - based on a formula derived from the
        /// AMU circuit diagram.
        /// Parameters that affect the scaling factor are: AMU level, AMU temperature,
        /// and measured control voltages (NEG_15VAF and gain_DAC)
        ///</summary>
        ///<param name="amInputGainDac">AM input gain DAC setting</param> 
        ///<param name="amPositive">true for positive AM, false for negative AM</param> 
        double getTempFactor(int amInputGainDac, bool amPositive)   // private for now
        {
            string dbg;
            // AM- sets a negative sign for the dac
            double amplitudeMod = 4.90586;  // maximum magnitude of the AM at the AMU gain_DAC output
            // Flipping the sign makes the DAC voltage come out positive for AM- and negative for
            // AM+.
            if (!amPositive)
                amplitudeMod = -amplitudeMod;

            // Despite the name, this is used only as the upper clamp for both computed voltages.
            const double nega15vmax = 10;

            // equivalent resistors of the AMU board
            const double req1 = 909;
            const double req2 = 3830;
            const double r411 = 619;
            const double r413 = 10e3;
            const double ri39 = 4110.0;
            double ri38;
            const double r416 = 68.1e3;
            const double r415 = 1500;
            const double r415a = 100;
            const double r414 = 4640;
            const double r412 = 4020;
            const double twi9 = 3e3;
            double r409 = 0.133e3;
            double ri12ModPwrOn = double.MaxValue;
            int rfMotherRev = System.Convert.ToInt32(Dut.ModuleOfRev(MxgBoardNameEnum.RFMother));
            // Only boards failing both conditions keep ri12ModPwrOn at double.MaxValue. Its
            // reciprocal is then effectively zero, so that branch drops out of the r414 parallel
            // (about 4640 ohm instead of 4415), and the floor moves to about 0.199 × NEG_15VAF.
            if ((Dut.IsuWave == false && rfMotherRev >= 1) || Dut.IsuWave == true)
                ri12ModPwrOn = 90.9e3;

            // The DAC voltage below is -(code / 4096) × amplitudeMod. For 0x800 with AM+ it is
            // -0.5 × 4.90586 ≈ -2.453, and AM- flips the sign. All four values are overwritten
            // before use.
            double box_temp = 0, amInputGainDAC_gain = 0, negaFifteenVA = 0, amInputGainDAC_ref = 0;
            double tcVal = 0;

            // Get box temp (from TC)
            box_temp = ((ISourceAdjustment)Dut).ReadAbus("RF: ALC_TC", 256, 20, 0);   
            // box_temp is used scaled by 100 as degrees C throughout, both here and in the 25 °C
            // offset for ri38. A reading of 0.35 is 35 °C.
            dbg = "Measured box temperature is "+(box_temp*100);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, dbg);
            
            
            // Get amInputGainDAC voltage
            amInputGainDAC_gain = (-((double)amInputGainDac / 4096.0) * amplitudeMod);

            // Get the output voltage of the -15VA power supply 
            negaFifteenVA = ((ISourceAdjustment)Dut).ReadAbus("RF: NEG_15VAF", 256, 20, 1);

            // Adjust the voltage from amInputGainDac to take into account how much the temperature has
            // changed from 25C to the AMU's current box_temp
            ri38 = r413 + r413 * (ri39 / 1e6) * ((box_temp * 100) - 25);

            // ri38 above is r413 drifting by ri39 parts per million per degree away from 25 °C. At
            // 35 °C that is 10000 + 10000 × 0.00411 × 10 = 10411. For the 25 °C factor, (619 +
            // 10000) in parallel with 68100 is about 9186.5, and dividing by 909 + 3830 = 4739
            // gives -1.9385.
            double amScaleFactor25C = -(1.0 / (1.0 / (r411 + r413) + 1.0 / r416)) / (req1 + req2);
            double amScaleFactor_TempCorrected = -(1.0 / (1.0 / (r411 + ri38) + 1.0 / r416)) / (req1 + req2);
            // -(4020 + 133) / 3000 ≈ -1.3843. Multiplied by the 25 °C factor this is about 2.6835,
            // so the reference is roughly the DAC voltage × 2.68.
            double amGainVoltage25C = -(r412 + r409) / twi9;

            // Calculate the amGain voltage at the current temp
            amInputGainDAC_ref = amInputGainDAC_gain * amScaleFactor25C * amGainVoltage25C;
            // This must stay after the reference value is computed. That computation reads the
            // unscaled DAC voltage from this same variable, so swapping the two lines would build
            // the reference from the already corrected value.
            amInputGainDAC_gain = amInputGainDAC_gain * amScaleFactor_TempCorrected * amGainVoltage25C;

            double vdac2_pwrOn =
                1.0 / (1.0 / (r412 + r409) + 1.0 / (r415 + r415a));
            double vsn_dc_pwrOn = vdac2_pwrOn / (vdac2_pwrOn + 1.0 / (1.0 / r414 + 1.0 / ri12ModPwrOn)) *
                                  negaFifteenVA;
            bool aboveMin = true;

            // The lower bound comes from the supply divider. With NEG_15VAF reading -15 and
            // ri12ModPwrOn at 90.9e3, vdac2_pwrOn is about 1155 and the floor is about 1155 /
            // (1155 + 4415) × -15 ≈ -3.11. AM+ at DAC 0x800 gives about -6.58 here, so it is
            // clamped and the factor becomes ref / gain.
            if (amInputGainDAC_gain <= vsn_dc_pwrOn)
            {
                amInputGainDAC_gain = vsn_dc_pwrOn;
                aboveMin = false;
            }
            // When both values hit the same bound the ratio is 1. When only one does, the factor
            // is the bound divided by the unclamped value.
            if (amInputGainDAC_ref <= vsn_dc_pwrOn)
            {
                amInputGainDAC_ref = vsn_dc_pwrOn;
                aboveMin = false;
            }

            // The upper bound is the fixed nega15vmax of 10, not a reading. AM- at DAC 0xfff
            // reaches about 13.2, so it is clamped as well.
            if (amInputGainDAC_gain >= nega15vmax)
            {
                amInputGainDAC_gain = nega15vmax;
                aboveMin = false;
            }
            if (amInputGainDAC_ref >= nega15vmax)
            {
                amInputGainDAC_ref = nega15vmax;
                aboveMin = false;
            }

            // aboveMin is cleared by either bound, not only the lower one. Inside both bounds the
            // factor depends only on temperature. At 35 °C ri38 is 10411, giving about 1.9385 /
            // 2.0031 ≈ 0.968, and at 25 °C it is exactly 1. With DAC code 0 both voltages are 0,
            // which lies inside the bounds for a negative supply reading, so Min points still get
            // the pure temperature ratio.
            if (aboveMin)
            {
                // Calculate scaling factor  (AMU_TEMP = 25C)
                tcVal = amScaleFactor25C / amScaleFactor_TempCorrected;
            }
            else
            {
                // calculate at minimum 
                tcVal = amInputGainDAC_ref / MiscUtils.denom(amInputGainDAC_gain, 0.000001);
            }

            dbg = "Calculated REF_PLUS_AM at box temp is " + amInputGainDAC_gain;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, dbg);

            dbg = "Calculated REF_PLUS_AM at 25 C is " + amInputGainDAC_ref;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, dbg);
            dbg = "Scaling factor is " + tcVal;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, dbg);

            return tcVal;
        }

        #endregion
    }
}
