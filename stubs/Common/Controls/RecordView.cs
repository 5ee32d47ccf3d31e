// Stand-in for the CalTest "Test Record" panel (Agilent.CalTest.Common.Controls.RecordView): a Windows Forms list of
// every condition result its module's record adapters hold, updated as operations run.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Wrappers;

namespace Agilent.CalTest.Common.Controls
{
    public class RecordView : UserControl
    {
        private readonly ListView mList = new ListView();
        private MxgCalibrationModule mParentModule;

        public RecordView()
        {
            mList.Dock = DockStyle.Fill;
            mList.View = View.Details;
            mList.FullRowSelect = true;
            foreach (string column in new[] { "Operation", "Condition", "Value", "Lower", "Upper", "Status" })
                mList.Columns.Add(column, column == "Operation" || column == "Condition" ? 220 : 90);
            Controls.Add(mList);
        }

        public MxgCalibrationModule ParentModule
        {
            get { return mParentModule; }
            set
            {
                mParentModule = value;
                mList.Items.Clear();
                foreach (RecordResultsAdapter adapter in value.RecordAdapters)
                {
                    foreach (ConditionRecord record in adapter.Records) AddRow(record);
                    adapter.RecordAdded += OnRecordAdded;
                }
            }
        }

        private void OnRecordAdded(ConditionRecord record)
        {
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(new Action<ConditionRecord>(AddRow), record);
            else
                AddRow(record);
        }

        private void AddRow(ConditionRecord record)
        {
            ListViewItem item = new ListViewItem(record.OperationNumber + " " + record.OperationName);
            item.SubItems.Add(record.ConditionName);
            item.SubItems.Add(record.Datum.ToString("G6", CultureInfo.InvariantCulture));
            item.SubItems.Add(record.LowerLimit.ToString("G6", CultureInfo.InvariantCulture));
            item.SubItems.Add(record.UpperLimit.ToString("G6", CultureInfo.InvariantCulture));
            item.SubItems.Add(record.Status.ToString());
            if (record.Status != Agilent.CalTest.ModuleCommon.CalTestStatusEnum.Pass) item.ForeColor = Color.Red;
            mList.Items.Add(item);
        }
    }
}
