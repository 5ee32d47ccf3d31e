// Stand-in for the TM framework's operation outcome (Agilent.TMFramework.ComponentModel.PrimaryOutcome).
// Names that say the same outcome share its value, so the host reads each as what it says.
namespace Agilent.TMFramework.ComponentModel
{
    public enum PrimaryOutcome
    {
        Incomplete = 0,
        Skipped = 1,
        SystemError = 2,
        Pass = 3, PASS = Pass, Passed = Pass, Success = Pass, Normal = Pass,
        Fail = 4, FAIL = Fail, Failed = Fail, Failure = Fail, FailLimitChk = Fail, FailUnspecified = Fail,
        FailUserAbort = 5,
        Cancel = 6, UserStop = Cancel,
        Aborted = 7, Abort = Aborted, ABORT = Aborted, AbortExternal = Aborted, Terminated = Aborted
    }
}
