// Stand-in for the MXG calibration framework's module base (Agilent.CalTest.Modules.MxgCalibration): what the CalTest
// host does with a module. Its operations are the classes of the module's assembly that carry a CalTestAlgorithm
// attribute, less those FilterOperations drops; Perform creates one, sites it in the module's container (which answers
// its service requests), hands it the "DUT" submodule, runs it and turns its outcome into a status.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.CalTest.Wrappers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration
{
    public class MxgCalibrationModule : IDisposable
    {
        private readonly Dictionary<Type, object> mHostServices = new Dictionary<Type, object>();
        private readonly ModuleContainer mContainer;
        private readonly StatusRouter mStatusRouter;
        private readonly RunInfoService mRunInfoService = new RunInfoService();
        private Dictionary<int, Type> mOperations;

        public MxgCalibrationModule()
        {
            mContainer = new ModuleContainer(this);
            mStatusRouter = new StatusRouter(this);
        }

        /// <summary>The host hands the module a service (configuration, status, DUT info, equipment, sequence).</summary>
        public void AddService(Type serviceType, object service)
        {
            mHostServices[serviceType] = service;
        }

        /// <summary>A host service, else a component of the module's container that provides it.</summary>
        public object GetService(Type serviceType)
        {
            object service;
            if (mHostServices.TryGetValue(serviceType, out service)) return service;
            return mContainer.Components.Cast<IComponent>().FirstOrDefault(serviceType.IsInstanceOfType);
        }

        public void Add(IComponent component)
        {
            mContainer.Add(component);
        }

        protected RunInfoService RunInfoService
        {
            get { return mRunInfoService; }
        }

        public virtual Dictionary<string, Control> Panels
        {
            get { return new Dictionary<string, Control>(); }
        }

        protected virtual List<TmrResultsAdapter> ResultsAdapters
        {
            get { return new List<TmrResultsAdapter>(); }
        }

        internal IEnumerable<RecordResultsAdapter> RecordAdapters
        {
            get { return ResultsAdapters.OfType<RecordResultsAdapter>(); }
        }

        public virtual Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get { return new Dictionary<string, List<string>>(); }
        }

        public virtual string GetOperationGroupName(int operationID)
        {
            return GetType().Name;
        }

        public virtual List<int> GetOperationsIDs()
        {
            return Operations.Keys.ToList();
        }

        protected virtual bool FilterOperations(CalTestAlgorithmAttribute info, Type t)
        {
            return false;
        }

        /// <summary>The name of an operation the module offers.</summary>
        public string GetOperationName(int operationID)
        {
            return OperationAttribute(Operations[operationID]).OperationName;
        }

        public virtual CalTestStatusEnum Perform(int operationID, object[] vars)
        {
            Type type;
            if (!Operations.TryGetValue(operationID, out type))
                throw new ArgumentException("The module offers no operation " + operationID + ".");
            IMxgAdjustment dut = (IMxgAdjustment)new SubModuleService((IEquipmentService)GetService(typeof(IEquipmentService)))
                .GetSubmodule(this, "DUT", typeof(IMxgAdjustment), true);
            MxgAdjustmentBase operation = (MxgAdjustmentBase)Activator.CreateInstance(type, new object[] { mContainer });
            try
            {
                return ToStatus(operation.Run(dut, vars ?? new object[0]));
            }
            finally
            {
                mContainer.Remove(operation);
                operation.Dispose();
            }
        }

        internal static CalTestStatusEnum ToStatus(PrimaryOutcome outcome)
        {
            switch (outcome)
            {
                case PrimaryOutcome.Pass: return CalTestStatusEnum.Pass;
                case PrimaryOutcome.Fail:
                case PrimaryOutcome.FailUserAbort: return CalTestStatusEnum.Fail;
                case PrimaryOutcome.Aborted:
                case PrimaryOutcome.Cancel: return CalTestStatusEnum.Aborted;
                case PrimaryOutcome.SystemError: return CalTestStatusEnum.Error;
                default: return CalTestStatusEnum.NotRun;
            }
        }

        protected virtual IComponent GetDefaultService(Type serviceType, IComponent service)
        {
            return service;
        }

        protected virtual void AddTmrServicesToContainer()
        {
        }

        public virtual void StartSequence() { }

        public virtual void EndSequence() { }

        public virtual void Dispose()
        {
            mContainer.Dispose();
        }

        private Dictionary<int, Type> Operations
        {
            get
            {
                if (mOperations == null)
                {
                    mOperations = new Dictionary<int, Type>();
                    foreach (Type t in GetType().Assembly.GetTypes())
                    {
                        CalTestAlgorithmAttribute info = OperationAttribute(t);
                        if (info != null && !t.IsAbstract && typeof(MxgAdjustmentBase).IsAssignableFrom(t) && !FilterOperations(info, t))
                            mOperations[info.OperationNumber] = t;
                    }
                }
                return mOperations;
            }
        }

        internal static CalTestAlgorithmAttribute OperationAttribute(Type t)
        {
            return (CalTestAlgorithmAttribute)Attribute.GetCustomAttribute(t, typeof(CalTestAlgorithmAttribute), false);
        }

        /// <summary>Sites the module's operations and services; answers their service requests from the module, except
        /// the status service, whose results go through the module's results adapters.</summary>
        private class ModuleContainer : Container
        {
            private readonly MxgCalibrationModule mModule;

            public ModuleContainer(MxgCalibrationModule module)
            {
                mModule = module;
            }

            protected override object GetService(Type service)
            {
                if (service == typeof(ContainerFilterService)) return null;  // asked for by Components itself
                if (service == typeof(IStatusService)) return mModule.mStatusRouter;
                return mModule.GetService(service) ?? base.GetService(service);
            }
        }

        /// <summary>Hands each condition result to the module's results adapters, or to the host's status service when
        /// the module has none.</summary>
        private class StatusRouter : IStatusService
        {
            private readonly MxgCalibrationModule mModule;

            public StatusRouter(MxgCalibrationModule module)
            {
                mModule = module;
            }

            public void UpdateConditionStatus(object operation, string conditionName, double datum, double upperLimit,
                double lowerLimit, CalTestStatusEnum status)
            {
                List<TmrResultsAdapter> adapters = mModule.ResultsAdapters;
                foreach (TmrResultsAdapter adapter in adapters)
                    adapter.UpdateConditionStatus(operation, conditionName, datum, upperLimit, lowerLimit, status);
                if (adapters.Count == 0)
                {
                    IStatusService host = (IStatusService)mModule.GetService(typeof(IStatusService));
                    if (host != null) host.UpdateConditionStatus(operation, conditionName, datum, upperLimit, lowerLimit, status);
                }
            }
        }
    }
}
