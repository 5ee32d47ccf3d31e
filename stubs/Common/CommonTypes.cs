// Stand-in for the CalTest common types (Agilent.CalTest.Common.CommonTypes): the interactive-debug levels and the
// condition an operation shows when it pauses.
namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>Levels of the "Interactive Debug" flag. The names the operations compare with before they pause to
    /// show a reading all mean the highest level.</summary>
    public enum DiagnosticFlagsEnum
    {
        None = 0, Off = None,
        Low = 1,
        Medium = 2,
        High = 3, Debug = High, Hold = High, DisplayOnly2 = High, InteractiveDebug2 = High, PAUSE_ON_ADJUSTS = High,
        INTERACTION_TRACE_MANUAL_PAUSES = High
    }

    /// <summary>A condition's reading and limits, and what the user chose when it was shown.</summary>
    public class ConditionResult
    {
        public ConditionResult(string conditionName, double datum, double lowerLimit, double upperLimit, bool display)
        {
            ConditionName = conditionName;
            Datum = datum;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
            Display = display;
        }

        public string ConditionName { get; private set; }
        public double Datum { get; private set; }
        public double LowerLimit { get; private set; }
        public double UpperLimit { get; private set; }
        public bool Display { get; private set; }
        public bool RepeatCondition { get; set; }
        public bool RepeatTest { get; set; }
        public bool AbortFlag { get; set; }
    }
}
