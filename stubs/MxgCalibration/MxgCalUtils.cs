// Stand-in for the MXG calibration framework's utilities (Agilent.CalTest.Modules.MxgCalibration.Utilities): the log
// file's header and footer around each operation, and the reading of the instrument's error queue.
using System;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Utilities
{
    public static class MxgCalUtils
    {
        public static LogVerbosityEnum LogLevel
        {
            get { return LogVerbosityEnum.Normal; }
        }

        public static void writeLogfileHeader(MxgAdjustmentBase operation)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogLevel, string.Format("==== {0} {1}: started {2:yyyy-MM-dd HH:mm:ss}",
                operation.OperationNumber, operation.OperationName, DateTime.Now));
        }

        public static void writeLogfileFooter(MxgAdjustmentBase operation, PrimaryOutcome outcome)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogLevel, string.Format("==== {0} {1}: {2}",
                operation.OperationNumber, operation.OperationName, outcome));
        }

        /// <summary>Reads the instrument's error queue until it is empty; true when there were errors.</summary>
        public static bool checkInstErrors(IMxgAdjustment dut)
        {
            bool errorsPresent = false;
            while (true)
            {
                dut.WriteDevice("SYST:ERR?");
                string error = dut.ReadDevice().Trim();
                if (error.Length == 0 || error.StartsWith("+0") || error.StartsWith("0")) return errorsPresent;
                errorsPresent = true;
                LoggingUtils.WriteTextBasedOnVerbosity(LogLevel, "Instrument error: " + error);
            }
        }
    }
}
