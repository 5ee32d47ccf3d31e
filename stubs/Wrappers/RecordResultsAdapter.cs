// Stand-in for the CalTest results adapter (Agilent.CalTest.Wrappers.RecordResultsAdapter): keeps each condition
// result as a row of the module's "Test Record" and passes it on to the host's status service.
using System;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;

namespace Agilent.CalTest.Wrappers
{
    public class ConditionRecord
    {
        public int OperationNumber;
        public string OperationName;
        public string ConditionName;
        public double Datum;
        public double LowerLimit;
        public double UpperLimit;
        public CalTestStatusEnum Status;
    }

    public class RecordResultsAdapter : TmrResultsAdapter
    {
        private readonly IStatusService mStatusService;
        private readonly List<ConditionRecord> mRecords = new List<ConditionRecord>();

        public RecordResultsAdapter(IStatusService statusService)
        {
            mStatusService = statusService;
        }

        public event Action<ConditionRecord> RecordAdded;

        public IList<ConditionRecord> Records
        {
            get { return mRecords.AsReadOnly(); }
        }

        public override void UpdateConditionStatus(object operation, string conditionName, double datum,
            double upperLimit, double lowerLimit, CalTestStatusEnum status)
        {
            MxgAdjustmentBase op = operation as MxgAdjustmentBase;
            ConditionRecord record = new ConditionRecord
            {
                OperationNumber = op == null ? 0 : op.OperationNumber, OperationName = op == null ? "" : op.OperationName,
                ConditionName = conditionName, Datum = datum, LowerLimit = lowerLimit, UpperLimit = upperLimit, Status = status
            };
            lock (mRecords) mRecords.Add(record);
            if (RecordAdded != null) RecordAdded(record);
            if (mStatusService != null)
                mStatusService.UpdateConditionStatus(operation, conditionName, datum, upperLimit, lowerLimit, status);
        }
    }
}
