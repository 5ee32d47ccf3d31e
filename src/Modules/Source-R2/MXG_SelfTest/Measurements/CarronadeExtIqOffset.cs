using Agilent.CalTest.ModuleCommon.Diagnostics;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;      // for MiscUtils, LoggingUtils
using Agilent.Apa.MfgTools.MxgUtils;      // for DVMxgUtilities
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.Collections.Generic;


namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    /// <summary>
    /// Created to diagnose bb blocks parked against the inside of their band,
    /// it takes measurements of the external IQ outputs at min and max cal dac values,
    /// and ~min and ~max requant dac values.
    /// 
    /// By taking the difference between min and max, and between ~min and ~max, 
    /// you can deduce the value of the requant stage.
    /// 
    /// To be thorough, furthermore, it measures min and max for both fine and normal disable,
    /// and for I vs Ibar, and Q vs Qbar - you may see only one or the other, for example if P470 is
    /// enabled only Q and Qbar sigs are exercised. 
    /// </summary>
    [CalTestAlgorithmAttribute(803,
       "External IQ Offset Test", // test name
       OperationTypeEnum.Adjustment, // operation type
       OperationRecoverTypeEnum.Normal // recover type
       )]
    [System.ComponentModel.DesignerCategory("Code")]
    class CarronadeExtIqOffset : MxgSelfTestBase
    {
        /// <summary>
        /// Latches that UserRun saves before touching the board and writes back at the end. Every
        /// latch this class writes directly is in this list, and the two hardware-id-1 latches join
        /// it only once UserSetup appends them. Because the array is static, it is shared by all
        /// instances, and UserSetup replaces it rather than editing it in place.
        /// </summary>
        private static string[] latchList = new string[] {
            "BB: ARB_INTERRUPT_MASK", 
            "RF: RF_BAND_SEL", 
            "BB: IQ_DAC_REG_0C",  // contrains marker dac values on bb tdvs
            "BB: IQ_DAC_REG_10",  // contrains marker dac values on bb tdvs
            "BB: IQ_DAC_REG_0E",  // contrains marker dac values on bb tdvs
            "BB: IQ_DAC_REG_12",  // contrains marker dac values on bb tdvs
            "BB: ARB_ROUTING_CNTL", 
            "BB: ARB_I_DATA", 
            "BB: IQ_I_GAIN_DAC", 
            "BB: IQ_I_OFFSET_DAC",
            "BB: IQ_I_OFFSET_POLARITY",
            "BB: ARB_Q_DATA", 
            "BB: IQ_Q_GAIN_DAC", 
            "BB: IQ_Q_OFFSET_DAC",
            "BB: IQ_Q_OFFSET_POLARITY",
            "BB: ARB_MULT_COEFF_A", 
            "BB: ARB_MULT_COEFF_B",
            "BB: ARB_MULT_COEFF_C",
            "BB: ARB_MULT_COEFF_D", 
            "BB: IQ_ARB_MOD_DISABLE", 
            "BB: IQ_EXT_IN_MOD_DISABLE", 
            "BB: IQ_EXT_IN_ENABLE", 
            "BB: IQ_EXT_I_CM_DAC", 
            "BB: IQ_EXT_Q_CM_DAC", 
            "BB: IQ_CM_DAC_FINE_ENABLE" };
        /// <summary>
        /// Holds the saved latch values, matched to latchList by position, so its length must
        /// always equal latchList.Length. It starts with 25 slots, one per name above, and
        /// UserSetup reallocates it whenever it grows the list.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];




        double mRefI;
        /// <summary>
        /// Reference reading of ADC_EXT_I_BAR in the same normal state, used by testOffset when iq
        /// is 0, invert is 1 and fine is off.
        /// </summary>
        double mRefIbar;
        /// <summary>
        /// Reference reading of ADC_EXT_Q in the normal state, subtracted from Q readings by
        /// testOffset with fine off and by testDacToExtOut.
        /// </summary>
        double mRefQ;
        /// <summary>
        /// Reference reading of ADC_EXT_Q_BAR in the normal state, used when iq is nonzero, invert
        /// is 1 and fine is off.
        /// </summary>
        double mRefQbar;
        /// <summary>
        /// Fine references follow: they are read in the same state as the normal ones, except that
        /// IQ_CM_DAC_FINE_ENABLE is 1. getRefV returns them whenever fineEnable is nonzero.
        /// </summary>
        double mRefFineI;
        /// <summary>
        /// Fine-mode reading of ADC_EXT_I_BAR. None of the measurement blocks calls testOffset with
        /// both fine and invert set, so this field is only logged.
        /// </summary>
        double mRefFineIbar;
        /// <summary>
        /// Fine-mode reading of ADC_EXT_Q, subtracted from the Q fine min and max readings
        /// (measNumber 29 and 30).
        /// </summary>
        double mRefFineQ;
        /// <summary>
        /// Fine-mode reading of ADC_EXT_Q_BAR; like the I-bar fine reference, no measurement block
        /// subtracts it.
        /// </summary>
        double mRefFineQbar;

        /// <summary>
        /// Most legacys have been "fixed" to use combo box latches with a value of:
        /// "<latch value="0" delta="2.72556693950262E-06" />" This will confuse this TI by PUTTING BACK
        /// the latch change we said not to be able to change! As a quick fix, we check a latch
        /// "BB: IQ_EXT_IN_IQ_CAL_DAC", the presence of which indicates the change is in the system.
        /// We incorporate that latch in the array above in compensation logic.
        /// </summary>
        bool mIsBbHel = false; 

        /// <summary>
        /// Passes the container to the base class and does nothing else; all board work waits for
        /// UserSetup and UserRun.
        /// </summary>
        public CarronadeExtIqOffset(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Parameterless constructor with no body; state is prepared later by UserSetup and
        /// initBox.
        /// </summary>
        public CarronadeExtIqOffset()
        {
        }


        /// <summary>
        /// Runs the base setup, then reads the BB hardware id. When the id is 1, it marks the
        /// instance and appends the two extra latches so that they are saved and restored along
        /// with the others.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            // identify bbhel and skedgy to tack on the cal dac lacthes needed for proper persnality comp
            if (MxgUtilities.getHwId(Dut, "BB") == 1)
            {
                // Nothing in this class clears the flag again, so it governs initBox and
                // testOffset for the rest of the instance's life.
                mIsBbHel = true;
                // Builds the new list from whatever the static array holds at the time of the
                // call, and appends the two names to it.
                List<string> blist = new List<string>(latchList);
                blist.Add("BB: IQ_EXT_IN_IQ_CAL_DAC");
                blist.Add("BB: IQ_EXT_Q_BAR_CM_DAC");
                // Assigning the static field changes the list for every instance. On this path the
                // list grows from 25 names to 27.
                latchList = blist.ToArray();
                // A new array is needed because the two arrays are passed together to saveLatches
                // and recallLatches, and must keep one value slot per latch name.
                latchValues = new uint[latchList.Length];
            }
        }

        /// <summary>
        /// Returns Failed if any limit check failed in the last pass, Aborted if an abort was
        /// requested, and Passed otherwise. The whole block sequence reruns for as long as a block
        /// asks for a test repeat.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Runs before any SelfTestUtils call: the latch save below, and the rfBypass call
            // inside initBox.
            initSelfTestUtils();

            // these two flags must be inited before used
            bool testRepeat = false;
            // Set by checkFlagsAndPause; when true, only the current block's inner loop runs
            // again, with a fresh reading.
            bool condRepeat = false;
            bool abortFlag = false;

            // allow for the meas to sometime not start from the beginning, i.e. on NotCalibrated/Bypass when user wants Cal
            int start = this.OperationNumber;

            // Label for the current block, passed to the limit check, the flag check and the
            // result record.
            string measName;	// used in check limits and check flags, format set in the measurement function
            double retVal;
            // The same number goes to compareDatumToLimits, checkFlagsAndPause and addTestResult
            // within one block, and the blocks use 0 through 33 in order.
            int measNumber;  // used to zero the tester struct row num

            // value1 to value4 carry readings from earlier blocks into the delta blocks
            // (measNumber 10, 11, 14, 27, 28 and 31). A delta therefore uses whichever block last
            // assigned the variable, not the block with the matching name.
            double value1 = 0.0;
            double value2 = 0.0;
            double value3 = 0.0;
            double value4 = 0.0;

            /********************************************************************
             *  Special Initialization 
             * only used serially of course, because the dc offsets track 
             * together the i vs ibar and q vs qbar bg-caps/regulators,
             * so two instances need two bgs needed to run at the same time,
             * and should be analog instead.
             * *****************************************************************/
            SelfTestUtils.saveLatches(latchList, latchValues);

            // The latches have already been saved above, before initBox writes anything.
            // recallLatches after the loop therefore restores the pre-test values, however many
            // passes run.
            PrimaryOutcome out_outcome;

            // One pass runs every block in order. The loop goes round again only if a
            // checkFlagsAndPause call left testRepeat true.
            do // begin RUN label
            {
                // The header is written again on every pass, so each repeat of the whole group is
                // logged separately.
                MxgCalUtils.writeLogfileHeader(this);  // new consistent method, no return type required also prints the program type

                // Checks the instrument for errors at the start of each pass; a matching check
                // runs before the footer.
                MxgCalUtils.checkInstErrors(Dut);  // new consistent method, no return type required
                // The outcome is reset on every pass. A failure from an earlier pass is therefore
                // dropped if a repeated pass meets all its limits.
                out_outcome = PrimaryOutcome.Passed;
                // Cleared here because every block skips itself while testRepeat is true. If it
                // stayed true, a repeated pass would run no blocks and the loop would never end.
                testRepeat = false;

                    ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_INTERRUPT_MASK", 0);

                    // Runs on every pass, so the board state and all eight reference fields are
                    // rebuilt before the first testOffset of each repeat.
                    initBox();

                    #region Min Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 0;
                    
                    // Once any block sets testRepeat, or an abort is requested, this block and
                    // every later one are skipped, and the pass goes straight to the outcome and
                    // footer.
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        // Repeats the measurement while checkFlagsAndPause returns condRepeat
                        // true. Only the last reading is passed to addTestResult after the loop.
                        do // begin Repeat
                        {
                            measName = "Ext Out I Offset Min";
                            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 0);

                            // Calls testOffset with iq 0, invert 0, fine 0 and code 0. It writes
                            // IQ_EXT_I_CM_DAC to 0, reads ADC_EXT_I and returns that reading minus
                            // mRefI.
                            value1 = testOffset(0,0,0,0);

                            retVal = value1;

                            // A limit failure marks the outcome Failed but does not stop the
                            // sequence; every later block still runs.
                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            // Outputs that decide what happens next: condRepeat reruns this block,
                            // and testRepeat skips the remaining blocks and restarts the pass.
                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        // Records the result once per block, after any reruns, with the final
                        // retVal.
                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion


                    #region Ibar Min Test
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 0 ---
                    measNumber = 1;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Bar Offset Min";
                            value2 = testOffset(0,1,0,0);

                            retVal = value2;

                            // Same limit handling as the first block: a miss only marks the
                            // outcome Failed.
                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region 1Quart Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 2;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Offset 1/4 Max";
                            value1 = testOffset(0,0,0,16384);

                            retVal = value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar 1Quart Test
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 0 ---
                    measNumber = 3;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Bar Offset 1/4 Max";
                            // Stored in value2 for the I-bar half delta. With hardware id 1, code
                            // 16384 becomes 8192 + ((4096 - 8192) / 2) = 6144 on
                            // IQ_EXT_IN_IQ_CAL_DAC.
                            value2 = testOffset(0,1,0,16384);

                            retVal = value2;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Mid Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 4;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Offset Mid";
                            // Code 32768 is the value initBox wrote before taking mRefI, so
                            // without hardware id 1 this offset measures the drift from the
                            // reference state. The reading is not stored for any delta.
                            retVal = testOffset(0,0,0,32768);

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar Mid Test
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 0 ---
                    measNumber = 5;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Bar Offset Mid";
                            // With hardware id 1, code 32768 maps to 8192 + ((8192 - 8192) / 2) =
                            // 8192, the same value initBox gave IQ_EXT_IN_IQ_CAL_DAC before
                            // reading mRefIbar.
                            retVal = testOffset(0,1,0,32768);

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region 3Quart Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 6;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Offset 3/4 Max";
                            value3 = testOffset(0,0,0,49152);

                            retVal = value3;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar 3Quart Test
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 0 ---
                    measNumber = 7;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Bar Offset 3/4 Max";
                            // With hardware id 1, code 49152 becomes 8192 + ((12288 - 8192) / 2) =
                            // 10240. The result is stored in value4 for the I-bar half delta.
                            value4 = testOffset(0,1,0,49152);

                            retVal = value4;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Max Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 8;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Offset Max";
                            // Top code 65535. Only retVal holds it, so no delta uses the max
                            // reading.
                            retVal = testOffset(0, 0,0,65535);

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar Max Test
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 0 ---
                    measNumber = 9;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Bar Offset Max";
                            // With hardware id 1, code 65535 becomes 8192 + ((16383 - 8192) / 2) =
                            // 12287, since integer division truncates 8191 / 2 to 4095.
                            retVal = testOffset(0,1,0,65535);

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Weird Deltas - Should be the same if all 4 are close to at same point in range
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 10;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Offset 1/2 Delta";
                            // Three-quarter minus quarter reading. Both had mRefI subtracted, so
                            // the reference cancels and this equals the raw ADC_EXT_I difference
                            // across half the code span.
                            retVal = value3 - value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar Weird Deltas - Should be the same if all 4 are close to at same point in range
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 0 ---
                    measNumber = 11;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Bar Offset 1/2 Delta";
                            // Same half-span difference for I-bar. With hardware id 1, the latch
                            // codes behind it were 10240 and 6144, a step of 4096 rather than
                            // 32768.
                            retVal = value4 - value2;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Fine Enable Mins
                    //  --- fine ? 1 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 12;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Fine Offset Min";
                            // Fine mode: testOffset sets IQ_CM_DAC_FINE_ENABLE to 1 and subtracts
                            // mRefFineI. value1 now holds the fine min reading for the fine delta.
                            value1 = testOffset(0, 0,1,0);

                            retVal = value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Fine Enable Maxes
                    //  --- fine ? 1 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 13;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Fine Offset Max";
                            // Fine max reading with code 65535, stored in value3 as the other end
                            // of the fine delta.
                            value3 = testOffset(0, 0,1,65535);

                            retVal = value3;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Fine Deltas - Should differ from normal ~above by *10
                    //  --- fine ? 1 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 14;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out I Fine Offset Delta";
                            // Fine max minus fine min (measNumber 13 minus 12). Both subtract
                            // mRefFineI, so the fine reference cancels.
                            retVal = value3 - value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region I Dac To Ext Out - Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 15;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "I DAC -MAX To Ext Out";
                            // testDacToExtOut drives ARB_I_DATA to 32768, labelled -MAX, with the
                            // CM DACs parked at 32768 and fine off, and returns ADC_EXT_I minus
                            // mRefI. No delta block reads value1 before the Q min block overwrites
                            // it.
                            value1 = testDacToExtOut(0, 32768);

                            retVal = value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region I Bar Dac To Ext Out -  Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 0 ---
                    measNumber = 16;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "I DAC +MAX To Ext Out";
                            // 32767 is labelled +MAX, the other end of a signed 16-bit code from
                            // 32768. No later block in this pass writes ARB_I_DATA, so it stays at
                            // 32767 through the Q blocks.
                            value1 = testDacToExtOut(0, 32767);

                            retVal = value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Min Q
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 17;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Offset Min";
                            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 0);

                            value1 = testOffset(1,0,0,0);

                            retVal = value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar Min Q
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 1 ---
                    measNumber = 18;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Bar Offset Min";
                            // Q-bar min reading. With hardware id 1, the code goes to
                            // IQ_EXT_Q_BAR_CM_DAC, mapped from 0 to 4096; otherwise it goes to
                            // IQ_EXT_Q_CM_DAC, read on ADC_EXT_Q_BAR.
                            value2 = testOffset(1,1,0,0);

                            retVal = value2;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region 1Quart Q Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 19;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Offset 1/4 Max";
                            // Q quarter reading. This overwrites value1, so the Q half delta
                            // (measNumber 27) uses it instead of the Q min.
                            value1 = testOffset(1,0,0,16384);

                            retVal = value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar 1Quart Q Test 
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 1 ---
                    measNumber = 20;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Bar Offset 1/4 Max";
                            // Q-bar quarter reading, stored in value2 for the Q-bar half delta.
                            value2 = testOffset(1,1,0,16384);

                            retVal = value2;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Mid Q Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 21;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Offset Mid";
                            // Q at code 32768, the setting used for mRefQ; the reading is kept
                            // only in retVal.
                            retVal = testOffset(1,0,0,32768);

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar Mid Q Test
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 1 ---
                    measNumber = 22;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Bar Offset Mid";
                            // Q-bar at mid. With hardware id 1, this writes 8192 to
                            // IQ_EXT_Q_BAR_CM_DAC, matching what initBox set before reading
                            // mRefQbar.
                            retVal = testOffset(1,1,0,32768);

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region 3Quart Q Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 23;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Offset 3/4 Max";
                            // Q three-quarter reading in value3, the upper end of the Q half
                            // delta.
                            value3 = testOffset(1,0,0,49152);

                            retVal = value3;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar 3Quart Q Test
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 1 ---
                    measNumber = 24;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Bar Offset 3/4 Max";
                            // Q-bar three-quarter reading in value4, the upper end of the Q-bar
                            // half delta.
                            value4 = testOffset(1,1,0,49152);

                            retVal = value4;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Max Q Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 25;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Offset Max";
                            // Q at top code 65535; not used by any delta.
                            retVal = testOffset(1, 0,0,65535);

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar Max Q Test
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 1 ---
                    measNumber = 26;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Bar Offset Max";
                            // Q-bar at top code. With hardware id 1, this becomes 12287 on
                            // IQ_EXT_Q_BAR_CM_DAC.
                            retVal = testOffset(1,1,0,65535);

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Weird Q Deltas - Should be the same if all 4 are close to at same point in range
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 27;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Offset 1/2 Delta";
                            // Q three-quarter minus quarter reading (measNumber 23 minus 19);
                            // mRefQ cancels out of the difference.
                            retVal = value3 - value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Ibar Weird Q Deltas - Should be the same if all 4 are close to at same point in range
                    //  --- fine ? 0 --- Invert ? 1 --- IQ ? 1 ---
                    measNumber = 28;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Bar Offset 1/2 Delta";
                            // Q-bar three-quarter minus quarter reading (measNumber 24 minus 20);
                            // mRefQbar cancels out.
                            retVal = value4 - value2;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Fine Enable Mins Q
                    //  --- fine ? 1 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 29;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Fine Offset Min";
                            // Q fine min: fine enable is set to 1 and mRefFineQ is subtracted.
                            // value1 is overwritten for the Q fine delta.
                            value1 = testOffset(1, 0,1,0);

                            retVal = value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Fine Enable Maxes Q
                    //  --- fine ? 1 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 30;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Fine Offset Max";
                            // Q fine max with code 65535, stored in value3.
                            value3 = testOffset(1, 0,1,65535);

                            retVal = value3;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Fine Deltas Q - Should differ from normal ~above by *10
                    //  --- fine ? 1 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 31;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Ext Out Q Fine Offset Delta";
                            // Q fine max minus Q fine min (measNumber 30 minus 29); mRefFineQ
                            // cancels.
                            retVal = value3 - value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region  Q Dac To Ext Out  - Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 32;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Q DAC -MAX To Ext Out";
                            // Drives ARB_Q_DATA to 32768 with the CM DACs parked at mid and fine
                            // off, and returns ADC_EXT_Q minus mRefQ.
                            value1 = testDacToExtOut(1, 32768);

                            retVal = value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region Q Bar Dac To Ext Out -  Test
                    //  --- fine ? 0 --- Invert ? 0 --- IQ ? 1 ---
                    measNumber = 33;
                    
                    if (!testRepeat && !(this.AbortRequested))
                    {
                        do // begin Repeat
                        {
                            measName = "Q DAC +MAX To Ext Out";
                            // Drives ARB_Q_DATA to 32767, the opposite end of the signed code, and
                            // measures it the same way.
                            value1 = testDacToExtOut(1, 32767);

                            retVal = value1;

                            if (!compareDatumToLimits(measNumber, retVal, measName))
                            {
                                out_outcome = PrimaryOutcome.Failed;
                            }

                            checkFlagsAndPause(measNumber, retVal, measName, 
                                out condRepeat, out testRepeat, out abortFlag);
                        } while (condRepeat); // end Repeat

                        addTestResult(measNumber, retVal, measName);
                    }

                    #endregion

                    #region set the outcome set for the return
                    // Checked after all blocks, so an abort overrides an earlier Failed, and a run
                    // that stopped early reports Aborted.
                    if (this.AbortRequested)
                        out_outcome = PrimaryOutcome.Aborted;
                    #endregion

                /***********************************************************
                 *  End normal case run of everything
                 ***********************************************************/
                #region Finish Up
                MxgCalUtils.checkInstErrors(Dut);

                // The footer carries this pass's outcome; a repeated pass writes its own footer.
                MxgCalUtils.writeLogfileFooter(this, out_outcome);    // new consistent method, no return type required
                #endregion

                // run this whole group of tests as many times as the experts says
            }
            while (testRepeat);


            // Writes back the values saved before the loop. This runs once, after the last pass,
            // so intermediate passes keep the board in its test state.
            SelfTestUtils.recallLatches(latchList, latchValues);
            
            // Returns the outcome of the final pass only.
            return out_outcome;

        } // end of UserRun method



        #region BoxInit Helpers - setTapRouting & initBox


        /// <summary>
        /// Method to initialize the box
        /// </summary>
        private void initBox()
        {
            // *** pull RF out of loop so that band is set properly ***
            SelfTestUtils.rfBypass(true);

            // *** Zero The Tap Dacs ***
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_DAC_REG_0C", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_DAC_REG_10", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_DAC_REG_0E", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_DAC_REG_12", 0);

            // *** clear the bypass setup so these latches have a (mx2a)pre-cal chance in hell ***
            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_ROUTING_CNTL", 10);
            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_I_DATA", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_GAIN_DAC", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_DAC", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_I_OFFSET_POLARITY", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_Q_DATA", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_GAIN_DAC", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_DAC", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_Q_OFFSET_POLARITY", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_MULT_COEFF_A", 16384);
            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_MULT_COEFF_B", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_MULT_COEFF_C", 0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: ARB_MULT_COEFF_D", 16384);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_EXT_IN_ENABLE",  0);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_EXT_I_CM_DAC", 32768);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_EXT_Q_CM_DAC", 32768);
            // With hardware id 1, the two extra latches start at 8192, the value testOffset maps
            // code 32768 to. The bar references are therefore read with those paths at their own
            // mid setting.
            if (mIsBbHel)
            {
                // tack on more cal dac latches for the non-affected-by-change paths...
                ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192);
                ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_EXT_Q_BAR_CM_DAC", 8192);
            }
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);
            // Waits 100 ms between the last latch write and the reference reads.
            MiscUtils.sleep(100);

            // take the ref measurements, i vs ibar, q vs qbar
            mRefI = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_EXT_I", 20, 20, 0);
            // Each reference read uses the same ReadAbus arguments as testOffset and
            // testDacToExtOut, so subtracting the reference removes this baseline from later
            // readings.
            mRefIbar = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_EXT_I_BAR", 20, 20, 0);
            mRefQ = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_EXT_Q", 20, 20, 0);
            mRefQbar = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_EXT_Q_BAR", 20, 20, 0);
            // The four normal references are formatted into one message for the log and for an
            // optional display.
            string s = string.Format(
                  "   Normal reference voltages for this series of measurments:\n" +
                "      EXT_I     = {0}\n" +
                "      EXT_I_BAR = {1}\n" +
                "      EXT_Q     = {2}\n" +
                "      EXT_Q_BAR = {3}",
                mRefI, mRefIbar, mRefQ, mRefQbar);
            // Logged at Normal verbosity, so the references appear next to the per-measurement
            // lines that testOffset writes.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, s);
            // The operator sees the values only in the manual-pause trace mode; otherwise they go
            // to the log alone.
            if (mInteractiveFlag == DiagnosticFlagsEnum.INTERACTION_TRACE_MANUAL_PAUSES)
                displayMessage(s);


            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 1);
            // Fine enable has just been set to 1; the code waits another 100 ms before reading the
            // fine set.
            MiscUtils.sleep(100);

            // take the ref measurements, i vs ibar, q vs qbar, FINE
            mRefFineI = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_EXT_I", 20, 20, 0);
            // The fine references are read with the CM DACs still at 32768. Afterwards fine enable
            // is returned to 0, so the board leaves initBox in normal mode.
            mRefFineIbar = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_EXT_I_BAR", 20, 20, 0);
            mRefFineQ = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_EXT_Q", 20, 20, 0);
            mRefFineQbar = ((ISourceAdjustment)Dut).ReadAbus("BB: ADC_EXT_Q_BAR", 20, 20, 0);
            s = string.Format(
                   "   Fine reference voltages for this series of measurments:\n" +
                "      EXT_I     = {0}\n" +
                "      EXT_I_BAR = {1}\n" +
                "      EXT_Q     = {2}\n" +
                "      EXT_Q_BAR = {3}",
                mRefFineI, mRefFineIbar, mRefFineQ, mRefFineQbar);

            // The fine set is logged the same way as the normal set.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, s);

            // Shown to the operator only in manual-pause trace mode, as with the normal
            // references.
            if (mInteractiveFlag == DiagnosticFlagsEnum.INTERACTION_TRACE_MANUAL_PAUSES)
                displayMessage(s);

            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);
        } // ends void initBox()

        #endregion

        #region test methods

        // Run through following matrix for Fine = [0 or 1], IQ = [0 or 1], Invert = [0 or 1]
        // for each permutation, set the DAC value to each test value[0, 1/4, 1/2, 3/4, 1]
        // Read the out value on the corresponding stimulus line
        private double testOffset( int iq, int invert, int fineEnable, int dacValue)
        {
            // sel the latch and value
            string latchName;
            // The latch to write and the ADC to read are chosen from iq and invert. The tests
            // differ: the latch uses invert == 1 and the ADC uses invert == 0, and they agree
            // because every caller passes only 0 or 1.
            string abus_name;
            if (iq == 0)
            {
                // if bbhel, switch na path for na-free invert latch control ara boo
                if (mIsBbHel && (invert==1))
                {
                    latchName = "BB: IQ_EXT_IN_IQ_CAL_DAC";
                    // Compresses the 0 to 65535 code onto 4096 to 12287 around 8192. For example,
                    // 16384 >> 2 = 4096, and 4096 - 8192 = -4096, halved to -2048, gives 6144.
                    // Code 0 gives 4096.
                    dacValue = 8192 + (((dacValue >> 2) - 8192) / 2);
                }
                else 
                    latchName = "BB: IQ_EXT_I_CM_DAC";

                // Selects the ADC channel; the reference that getRefV returns follows the same
                // invert flag.
                if (invert == 0)
                    abus_name = "BB: ADC_EXT_I";
                else
                    abus_name = "BB: ADC_EXT_I_BAR";
            }
            else
            {
                // Q counterpart: on hardware id 1, Q-bar gets its own latch, IQ_EXT_Q_BAR_CM_DAC.
                if (mIsBbHel && (invert == 1))
                {
                    latchName = "BB: IQ_EXT_Q_BAR_CM_DAC";
                    // Same mapping as the I-bar path; for example, 65535 >> 2 = 16383, and 8192 +
                    // (8191 / 2) = 12287.
                    dacValue = 8192 + (((dacValue >> 2) - 8192) / 2);
                }
                else
                    latchName = "BB: IQ_EXT_Q_CM_DAC";
                // Reads ADC_EXT_Q or ADC_EXT_Q_BAR according to invert.
                if (invert == 0)
                    abus_name = "BB: ADC_EXT_Q";
                else
                    abus_name = "BB: ADC_EXT_Q_BAR";
            }

            // Sel the fineEnable - only way to sel compare ALREADY done in calling loop
            if (fineEnable == 0)
            {
                // Fine enable is written on every call, so each reading's mode depends on
                // fineEnable alone, not on the previous block.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                    "Normal Offset (BB: IQ_CM_DAC_FINE_ENABLE = 0)");
                ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);
            }
            else
            {
                // Any nonzero fineEnable turns fine mode on and, through getRefV, selects the fine
                // references.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                    "Fine Offset (BB: IQ_CM_DAC_FINE_ENABLE = 1)");
                ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 1);
            }



            // Logs the code actually written, after any hardware-id-1 mapping, rather than the
            // caller's value.
            string s = string.Format("Latch {0} to {1}", latchName, dacValue);
            // Logged at Normal verbosity.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, s);

            // write
            ((ISourceAdjustment)Dut).WriteLatch(latchName, dacValue);
            // Waits 50 ms after the write before reading, half the settling time that initBox
            // uses.
            MiscUtils.sleep(50);
            // Reads the chosen external output using the same ReadAbus arguments as the reference
            // reads.
            double meas = ((ISourceAdjustment)Dut).ReadAbus(abus_name, 20, 20, 0);
            // Logs the raw reading, before the reference is subtracted.
            s = string.Format("Measured abus {0} is {1}", abus_name, meas);
            // The return value is this reading minus getRefV for the same iq, invert and fine
            // values; a reading equal to mRefI gives 0.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, s);

            // readback and RETURN
            return meas - getRefV(iq, invert, fineEnable);
        } // ends testOffset()



        // Run through following matrix for DAC = [Min or Max],  IQ = [0 or 1]
        // Select ARB path (disable CM_DAC regulator path)
        // Read the out value on the corresponding stimulus line
        private double testDacToExtOut( int iq, uint dacValue)
        {
            // park the CM dacs at mid and disable fine
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_EXT_I_CM_DAC", 32768);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_EXT_Q_CM_DAC", 32768);
            ((ISourceAdjustment)Dut).WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);

            // sel the latch name
            string latchName;
            // The CM DACs have just been parked at 32768 with fine off, the state initBox used for
            // mRefI and mRefQ, so only the ARB data code differs from the reference.
            string abus_name;
            // iq 0 selects ARB_I_DATA with ADC_EXT_I, and any other value selects the Q pair. Only
            // the non-inverted outputs are read here.
            if (iq == 0)
            {
                latchName = "BB: ARB_I_DATA";
                abus_name = "BB: ADC_EXT_I";
            }
            else
            {
                // Q data latch and its matching non-inverted ADC channel.
                latchName = "BB: ARB_Q_DATA";
                abus_name = "BB: ADC_EXT_Q";
            }

            // Logs the raw uint code written to the data latch.
            string s = string.Format("Latch {0} to {1}", latchName, dacValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, s);

            // write
            ((ISourceAdjustment)Dut).WriteLatch(latchName, dacValue);
            // Uses the same 50 ms settling as testOffset.
            MiscUtils.sleep(50);
            // Reads the non-inverted output for the selected path.
            double meas = ((ISourceAdjustment)Dut).ReadAbus(abus_name, 20, 20, 0);
            s = string.Format("Measured abus {0} is {1}", abus_name, meas);
            // The return value subtracts getRefV(iq, 0, 0), the normal non-inverted reference. For
            // example, a Q reading 0.1 above mRefQ returns 0.1.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, s);


            // readback and RETURN
            return meas - getRefV(iq, 0, 0);
        } // ends testDacToExtOut()

        double getRefV(int iq, int invert, int fineEnable)
        {

            // The normal references come first; every nonzero fineEnable falls through to the fine
            // set below.
            if (fineEnable == 0)
            {
                if (iq == 0)
                {
                    // Only invert equal to 1 returns the bar reference; an invert of 0 or any
                    // other value returns mRefI.
                    if (invert == 1)
                        return mRefIbar;
                    return mRefI;
                }
                // Normal Q branch, reached for any nonzero iq.
                if (invert == 1)
                    return mRefQbar;
                // For example, testDacToExtOut with iq 1 gets mRefQ here.
                return mRefQ;
            }
            // Fine set, reached when fineEnable is nonzero.
            if (iq == 0)
            {
                // Fine I-bar: reached only by a fine call with invert 1, which no measurement
                // block makes.
                if (invert == 1)
                    return mRefFineIbar;
                return mRefFineI;
            }
            // Fine Q-bar, also not requested by any block.
            if (invert == 1)
                return mRefFineQbar;
            // Final fallback: any nonzero iq and fineEnable with invert other than 1, such as (1,
            // 0, 1), returns mRefFineQ.
            return mRefFineQ;
        } // ends getRefV
        #endregion


    } // ends class CarronadeExtIqOffset : MxgSelfTestBase
} // ends namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
