using System;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
    partial class MoabAlcLogger
    {
        /// <summary>
        /// Moves ALC_MOD_OFFSET_DAC until ALC_DET reads the given level, then returns the ALC_LOG_DET reading,
        /// or -999 when the iteration fails.
        /// </summary>
        /// <param name="level">ALC detector level in volts</param>
        private double alcLoggerTest(double level)
        {
            double offsetDac = Dut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            DacSetting dac = new DacSetting(Dut, "RF: ALC_MOD_OFFSET_DAC", offsetDac, 0, 4095, 1);

            double meas1 = 0;
            AbusMeas measurement = new AbusMeas(Dut, "RF: ALC_DET", meas1, 400, 20, 1024);

            meas1 = measurement.MakeMeas();

            double tolerance = 0.001;                 // accepted error in measurement
            double initEstimate = 0;                  // initial estimate of up slope, (use 0.0 if no estimate available)
            int maxNumIterations = 35;                // max number of iterations before giving up
            MinimizeOffsetIteration iteration = new MinimizeOffsetIteration("MinimizeOffset Iteraton - RF: ALC_MOD_OFFSET_DAC",
                dac, measurement, offsetDac, meas1, level, tolerance, initEstimate, maxNumIterations);

            int numIterationsTaken = 0;
            int exitState = 0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, String.Format("Moving ALC_MOD_OFFSET_DAC such that ALC_DET is at {0} V.", level));

            if (!IterationRoutines.minimizeOffset(iteration, out numIterationsTaken, out exitState))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, "Iteration failed....\nReturning -999 as ALC Log Detector.");
                return -999;
            }

            MiscUtils.sleep(250);
            double logVal = Dut.ReadAbus("RF: ALC_LOG_DET", 256, 20, 0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerboseEnum, String.Format("ALC_DET at {0} V:  Measured ALC_LOG_DET is {1}", level, logVal));
            return logVal;
        }
    }
}
