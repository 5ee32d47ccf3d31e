// Stand-in for the MXG calibration framework's operation base (Agilent.CalTest.Modules.MxgCalibration.Measurements):
// an operation is a component sited in its module's container; the module hands it the instrument under test and
// runs UserSetup, UserRun and UserCleanup. Called members only.
using System;
using System.ComponentModel;
using System.Threading;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [DesignerCategory("Code")]
    public abstract class MxgAdjustmentBase : Component
    {
        protected IMxgAdjustment mDut;
        private readonly CalTestAlgorithmAttribute mAttribute;
        private readonly PauseService mPauseService;

        protected MxgAdjustmentBase()
        {
            mAttribute = MxgCalibrationModule.OperationAttribute(GetType());
            mPauseService = new PauseService();
        }

        protected MxgAdjustmentBase(IContainer container)
            : this()
        {
            container.Add(this);
        }

        public int OperationNumber
        {
            get { return mAttribute == null ? 0 : mAttribute.OperationNumber; }
        }

        public string OperationName
        {
            get { return mAttribute == null ? GetType().Name : mAttribute.OperationName; }
        }

        /// <summary>Set by the host when the user stops the run.</summary>
        public bool AbortRequested { get; set; }

        /// <summary>The condition the operation shows when it pauses.</summary>
        public ConditionResult TestCondition { get; set; }

        protected PauseService PauseService
        {
            get { return mPauseService; }
        }

        protected LogVerbosityEnum LogVerboseEnum
        {
            get
            {
                IConfigurationService configuration = (IConfigurationService)GetService(typeof(IConfigurationService));
                string flag = configuration == null ? null : configuration.GetFlag("LogVerbosity");
                LogVerbosityEnum level;
                if (flag != null && Enum.TryParse(flag, true, out level)) return level;
                return LogVerbosityEnum.Normal;
            }
        }

        // The host's progress bar; the stand-in host shows none.
        protected void SetProgressBarTotalSteps(int steps) { }

        protected void IncrementProgress() { }

        protected T DutAs<T>() where T : class
        {
            return mDut as T;
        }

        protected void Sleep(int milliseconds, out bool abort)
        {
            Thread.Sleep(milliseconds);
            abort = AbortRequested;
        }

        public new object GetService(Type service)
        {
            return base.GetService(service);
        }

        protected virtual void UserSetup() { }

        public abstract PrimaryOutcome UserRun(object[] passParameters);

        protected virtual void UserCleanup() { }

        /// <summary>Runs the operation against the instrument as the host does.</summary>
        internal PrimaryOutcome Run(IMxgAdjustment dut, object[] parameters)
        {
            mDut = dut;
            UserSetup();
            try
            {
                return UserRun(parameters);
            }
            finally
            {
                UserCleanup();
            }
        }
    }

    /// <summary>Shows an operation's condition to the user when the "Interactive Debug" flag asks for pauses. The
    /// message goes through the host's sequence service, which must not block a run that has no one at the screen.</summary>
    public class PauseService
    {
        internal PauseService() { }

        public void Check(MxgAdjustmentBase operation)
        {
            IConfigurationService configuration =
                (IConfigurationService)operation.GetService(typeof(IConfigurationService));
            string flag = configuration == null ? null : configuration.GetFlag("Interactive Debug");
            DiagnosticFlagsEnum level;
            if (flag == null || !Enum.TryParse(flag, true, out level) || level != DiagnosticFlagsEnum.High) return;
            ConditionResult condition = operation.TestCondition;
            ISequenceService sequence = (ISequenceService)operation.GetService(typeof(ISequenceService));
            if (condition == null || sequence == null) return;
            sequence.PopupDialogBox(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} {1}: {2} = {3} (limits {4} to {5})", operation.OperationNumber, operation.OperationName,
                condition.ConditionName, condition.Datum, condition.LowerLimit, condition.UpperLimit), "Cont", "", "", "", "");
        }
    }
}
