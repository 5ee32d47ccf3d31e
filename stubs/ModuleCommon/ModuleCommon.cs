// Stand-in for the CalTest host framework's module contracts (Agilent.CalTest.ModuleCommon): the operation attribute,
// its enums, the status the host records, and the services a module asks its host for. Called members only.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Agilent.CalTest.ModuleCommon
{
    public enum OperationTypeEnum
    {
        None, Unknown, NA, Other, General, Description, SelfTest, SelfVerification, Test, TestBlock, Manual,
        Automatic, Adjustment, ADJUSTMENT = Adjustment, PerformanceTest, AcceptanceTest, CalibrationAndVerification,
        CommonPerUut, SeqCapableComponentTestAlgorithm, UserRun, UIBased, InstrumentOutput, All, SMT, Normal,
        normal = Normal, MwMultiplierSecondRFPaths
    }

    public enum OperationRecoverTypeEnum
    {
        None, none = None, Normal, NoRecover, NoRecovery = NoRecover, CalculateNoRecover, NeverUsed, Ignore, ByPassFlag,
        RetryAll, RetestAndRecal, RepeatOperation, RESTART_OPERATION = RepeatOperation, RestartCurrentRangeOfTest,
        RESTART_CAL, RepairTestDefault, ResetToDefault, Reset, AlwaysRestartProcess, MustRun, RESUME, Abort, Stop,
        AutomaticallyReverifyAllTestsPriorToThisOperation
    }

    /// <summary>The status the host records for a condition or an operation.</summary>
    public enum CalTestStatusEnum
    {
        NotRun,
        Pass,
        Fail,
        Aborted,
        Error
    }

    /// <summary>Marks a class as one of a module's operations, with its number and name.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class CalTestAlgorithmAttribute : Attribute
    {
        public CalTestAlgorithmAttribute(int operationNumber, string operationName)
            : this(operationNumber, operationName, OperationTypeEnum.None, OperationRecoverTypeEnum.None) { }

        public CalTestAlgorithmAttribute(int operationNumber, string operationName, OperationTypeEnum operationType)
            : this(operationNumber, operationName, operationType, OperationRecoverTypeEnum.None) { }

        public CalTestAlgorithmAttribute(int operationNumber, string operationName, OperationTypeEnum operationType,
            OperationRecoverTypeEnum recoverType)
        {
            OperationNumber = operationNumber;
            OperationName = operationName;
            OperationType = operationType;
            RecoverType = recoverType;
        }

        public int OperationNumber { get; private set; }
        public string OperationName { get; private set; }
        public OperationTypeEnum OperationType { get; private set; }
        public OperationRecoverTypeEnum RecoverType { get; private set; }
    }

    /// <summary>The host's run-time settings ("flags"); null for a flag that is not set.</summary>
    public interface IConfigurationService
    {
        string GetFlag(string flagName);
    }

    /// <summary>The host's record of each condition an operation measures.</summary>
    public interface IStatusService
    {
        void UpdateConditionStatus(object operation, string conditionName, double datum, double upperLimit,
            double lowerLimit, CalTestStatusEnum status);
    }

    /// <summary>Gives the limits of an operation's condition.</summary>
    public interface IDatapointService
    {
        void GetLimits(object operation, Dictionary<string, object> conditions, out double lowerLimit, out double upperLimit);
    }

    /// <summary>The framework's datapoint service: it knows no limits, so every limit is NaN.</summary>
    [DesignerCategory("Code")]
    public class DatapointService : Component, IDatapointService
    {
        public virtual void GetLimits(object operation, Dictionary<string, object> conditions, out double lowerLimit,
            out double upperLimit)
        {
            lowerLimit = double.NaN;
            upperLimit = double.NaN;
        }
    }

    /// <summary>Shows a message to whoever runs the sequence; returns the button chosen.</summary>
    public interface ISequenceService
    {
        string PopupDialogBox(string message, string button1, string button2, string button3, string button4, string button5);
    }

    /// <summary>Receives each condition result of a module's operations for a kind of test record.</summary>
    public abstract class TmrResultsAdapter
    {
        public abstract void UpdateConditionStatus(object operation, string conditionName, double datum,
            double upperLimit, double lowerLimit, CalTestStatusEnum status);
    }

    /// <summary>Where the current run's results are filed.</summary>
    public class RunInfoService
    {
        public RunInfoService()
        {
            RootFieldPath = "/";
            CurrentFieldPath = RootFieldPath;
        }

        public string RootFieldPath { get; private set; }
        public string CurrentFieldPath { get; set; }
    }
}
