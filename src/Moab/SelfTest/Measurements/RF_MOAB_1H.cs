/*
 * Runs one self-test datum that checks the path from RF to the main board. It sets the baseband
 * and ALC latches to a fixed state, reads one analog bus node and compares the reading with the
 * limits for datum 0. UserRun passes latchList and latchValues to SelfTestUtils.saveLatches before
 * any latch is written, and to recallLatches after the retry loop. It also saves Dut.Frequency_MHz
 * before the loop and sets it back afterwards. testRfToMoab does all the hardware setup and the
 * read, so UserRun only handles logging, limit checks, pause, retry and abort. The latch names and
 * the saved values are kept in two static arrays that every instance of the class shares.
 */
using System.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(905, "RF To Main Board Test")]
    class CarronadeRfToMoab : MxgSelfTestBase
    {
        public CarronadeRfToMoab(IContainer container)
            : base(container)
        {
        }

        public CarronadeRfToMoab()
        {
        }

        /// <summary>
        /// Returns Pass unless the reading misses its limits (Fail) or an abort is requested
        /// (Abort). A retry reported by checkFlagsAndPause repeats the whole header, measure and
        /// footer pass.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // initialization
            initSelfTestUtils();
            bool retry = false;
            bool pause = false;
            bool abortFlag = false;
            // save the current operation mode
            int origOperationMode = base.OperationNumber;

            // Saved once before the retry loop, so a retried pass starts from the latches
            // testRfToMoab left behind, and only the final recall puts the saved values back.
            SelfTestUtils.saveLatches(latchList, latchValues);

            PrimaryOutcome outcome;
            double originalFrequency = Dut.Frequency_MHz;  // save the frequency to restore later
            do
            {
                MxgCalUtils.writeLogfileHeader(this);
                MxgCalUtils.checkInstErrors(Dut);
                // Reset on every pass, so a failure from an earlier, retried pass does not carry
                // into the returned result.
                outcome = PrimaryOutcome.Pass;

                retry = false;

                string measDesc;
                double measValue;
                int datumIndex;

                // SelfTest does not have TPC flags; the set below is done only once. 
                Dut.WriteLatch("BB: ARB_INTERRUPT_MASK", 0);  // clear all BB interrupts

                // Index 0 selects both the limit entry used by compareDatumToLimits and the result
                // slot used by addTestResult.
                datumIndex = 0;
                if (!retry && !AbortRequested)
                {
                    // Repeats the measurement while checkFlagsAndPause sets pause; retry, set by
                    // the same call, ends this step and makes the outer loop run again.
                    do
                    {
                        // description of measurement
                        measDesc = "RF To Main Board";
                        // make measurement
                        measValue = testRfToMoab();
                        // evaluate results
                        if (!compareDatumToLimits(datumIndex, measValue, measDesc))
                            outcome = PrimaryOutcome.Fail;
                        // check pause conditions
                        checkFlagsAndPause(datumIndex, measValue, measDesc, out pause, out retry, out abortFlag);
                    } while (pause);

                    // Recorded once, after the pause loop, with the last reading taken.
                    addTestResult(datumIndex, measValue, measDesc);
                }

                IncrementProgress();

                // Checked after the measurement, so an abort overrides a Pass or Fail already set
                // in this pass.
                if (AbortRequested)
                {
                    outcome = PrimaryOutcome.Abort;
                }
                MxgCalUtils.checkInstErrors(Dut);
                MxgCalUtils.writeLogfileFooter(this, outcome);
            } while (retry);

            // reset Dut frequency
            Dut.Frequency_MHz = originalFrequency;

            // Restored after the frequency, using the values captured before the first pass.
            SelfTestUtils.recallLatches(latchList, latchValues);
            return outcome;
        }

        /// <summary>
        /// Applies a fixed stimulus and returns the raw ALC_DET analog bus reading. It takes no
        /// arguments and sets the frequency and every latch it needs itself, so each pause repeat
        /// starts from the same state.
        /// </summary>
        private double testRfToMoab()
        {
            Dut.Frequency_MHz = 1000;

            SelfTestUtils.rfBypass(false);

            Dut.WriteLatch("BB: FILTER_SELECT", 0xFC);

            Dut.WriteLatch("BB: ARB_ROUTING_CNTL", 0xA);
            Dut.WriteLatch("BB: ARB_I_DATA", 0);
            Dut.WriteLatch("BB: IQ_I_GAIN_DAC", 0);
            Dut.WriteLatch("BB: IQ_I_OFFSET_DAC", 0);
            Dut.WriteLatch("BB: ARB_Q_DATA", 0);
            Dut.WriteLatch("BB: IQ_Q_GAIN_DAC", 0);
            Dut.WriteLatch("BB: IQ_Q_OFFSET_DAC", 0);
            Dut.WriteLatch("BB: SPIT_I_OFFSET_DAC", 0x8000);
            Dut.WriteLatch("BB: SPIT_Q_OFFSET_DAC", 0x8000);
            Dut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);
            Dut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
            Dut.WriteLatch("BB: PRE_LEVEL_REF_DAC", 0x8000);
            Dut.WriteLatch("BB: QUAD_DAC", 0x8000);
            Dut.WriteLatch("BB: VBLO_DAC", 0x8000);

            SelfTestUtils.zeroIQIntOffset('I');
            SelfTestUtils.zeroIQIntOffset('Q');

            Dut.WriteLatch("BB: ARB_I_DATA", 0x1000);
            Dut.WriteLatch("BB: ARB_Q_DATA", 0);

            Dut.WriteLatch("BB: ARB_MULT_COEFF_A", 0x4000);
            Dut.WriteLatch("BB: ARB_MULT_COEFF_B", 0);
            Dut.WriteLatch("BB: ARB_MULT_COEFF_C", 0);
            Dut.WriteLatch("BB: ARB_MULT_COEFF_D", 0x4000);

            // The ALC block is set up only after the baseband path is in place.
            Dut.WriteLatch("RF: ALC_AM_ENABLE", 0);
            Dut.WriteLatch("RF: ALC_BLANK_L", 1);
            Dut.WriteLatch("RF: ALC_TC_ADJ_DAC", 1992);
            Dut.WriteLatch("RF: ALC_MOD_OFFSET_DAC", 2048);
            Dut.WriteLatch("RF: ALC_MOD_GAIN_DAC", 900);
            Dut.WriteLatch("RF: ALC_HI_DIST_DAC", 0);
            Dut.WriteLatch("RF: ALC_LO_DIST_DAC", 0);
            Dut.WriteLatch("RF: ALC_DIST_ADJ_HI_DAC", 2048);
            Dut.WriteLatch("RF: ALC_DIST_ADJ_LO_DAC", 2048);
            Dut.WriteLatch("RF: ALC_MOD_LIN_DAC", 0);
            Dut.WriteLatch("RF: ALC_REF_DAC", 48000);
            Dut.WriteLatch("RF: ALC_DET_BW_SEL", 1);
            Dut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);
            Dut.WriteLatch("RF: ALC_RF_OFF_L", 1);
            Dut.WriteLatch("RF: BURST_PULSE_MUX", 1);
            Dut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1);

            // Waits 250 ms after the last latch write so the detector settles before it is read.
            MiscUtils.sleep(250);

            double measuredAtp = Dut.ReadAbus("RF: ALC_DET", 256, 20, 0);

            return measuredAtp;
        }
        /// <summary>
        /// Names every latch saved before the test and restored after it; latchValues is sized from
        /// this array's length, so adding a name here also grows the buffer.
        /// </summary>
        static string[] latchList = new string[]{"BB: ARB_INTERRUPT_MASK", 
                                                 "RF: RF_BAND_SEL", 
                                                 "BB: FILTER_SELECT",
                                                 "BB: ARB_ROUTING_CNTL",
                                                 "BB: ARB_I_DATA",
                                                 "BB: IQ_I_GAIN_DAC",      
                                                 "BB: IQ_I_OFFSET_DAC",            
                                                 "BB: ARB_Q_DATA",         
                                                 "BB: IQ_Q_GAIN_DAC",      
                                                 "BB: IQ_Q_OFFSET_DAC",    
                                                 "BB: SPIT_I_OFFSET_DAC",  
                                                 "BB: SPIT_Q_OFFSET_DAC",  
                                                 "BB: IQ_ARB_MOD_DISABLE",           
                                                 "BB: IQ_EXT_IN_MOD_DISABLE",      
                                                 "BB: PRE_LEVEL_REF_DAC",  
                                                 "BB: QUAD_DAC",           
                                                 "BB: VBLO_DAC",           
                                                 "BB: ARB_MULT_COEFF_A",   
                                                 "BB: ARB_MULT_COEFF_B",   
                                                 "BB: ARB_MULT_COEFF_C",   
                                                 "BB: ARB_MULT_COEFF_D",   
                                                 "RF: ALC_AM_ENABLE",  
                                                 "RF: ALC_BLANK_L",        
                                                 "RF: ALC_TC_ADJ_DAC",     
                                                 "RF: ALC_MOD_OFFSET_DAC", 
                                                 "RF: ALC_MOD_GAIN_DAC",           
                                                 "RF: ALC_REF_DAC",        
                                                 "RF: ALC_DET_BW_SEL",     
                                                 "RF: ALC_OPEN_LOOP_H",   
                                                 "RF: ALC_RF_OFF_L",      
                                                 "RF: RF_PULSE_MOD_MUX",  
                                                 "RF: BURST_PULSE_MUX"    
                                                };

        /// <summary>
        /// Passed with latchList to saveLatches and recallLatches; because it is static, every
        /// instance of the class shares it.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
    }
}
