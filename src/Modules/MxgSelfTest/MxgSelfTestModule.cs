/*
 * Adapts the MXG calibration module to run self tests. It supplies one record-view panel, a
 * results adapter list, an "Interactive Debug" flag with four levels, group names chosen by
 * operation ID range, and a sorted ID list. FilterOperations hides operations that do not fit the
 * DUT, judged from the model number and options reported by IDUTInfoService. Before an operation
 * is performed, and at sequence start, AddTmrServicesToContainer builds one MxgDatapointService
 * through GetDefaultService and adds it to the container. The mWrappedServicesCreated flag keeps
 * that service from being built more than once. Dispose releases the base resources first and then
 * that service.
 */
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Controls;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.Conditions;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.CalTest.Modules.MxgCalibration.Wrappers;
using Agilent.CalTest.Modules.MxgSelfTest.WrapperServices;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Wrappers;
using Agilent.CalTest.Resources;
using Agilent.Apa.MfgTools.MfgDevices;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.Common;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using Agilent.TMFramework.ComponentModel;
using System.ComponentModel;

using System.Diagnostics;


namespace Agilent.CalTest.Modules.MxgSelfTest
{
	public class MxgSelfTestModule : MxgCalibrationModule
	{

		/// <summary>
		/// Set only in AddTmrServicesToContainer and released in Dispose; it stays null until the
		/// first Perform or StartSequence.
		/// </summary>
		private MxgDatapointService mMxgDatapointService;
		/// <summary>
		/// Created on first access to ResultsAdapters and reused, so the list below never holds a
		/// second instance of it.
		/// </summary>
		private TmrResultsAdapter	mResultsAdapter;
		private List<TmrResultsAdapter> mResultsAdapters;
		private Dictionary<string, List<String>> mExpectedFlagsAndValues;

		/// <summary>
		/// Once true, later calls to AddTmrServicesToContainer and Perform skip creating the
		/// datapoint service again.
		/// </summary>
		private bool mWrappedServicesCreated = false;
		private Dictionary<string, Control> mPanels = null;

		public MxgSelfTestModule() : base() { }

		/// <summary>
		/// Built on first access and cached, so every caller gets the same dictionary and the same
		/// RecordView, whose ParentModule points back to this module.
		/// </summary>
		public override Dictionary<string, Control> Panels
	    {
			get 
			{
				if (mPanels == null)
				{
					mPanels = new Dictionary<string, Control>();
					RecordView recordView = new RecordView();
					recordView.ParentModule = this;
					mPanels.Add("Test Record", recordView);
				}
				return mPanels;
			}
	    }

        /// <summary>
        /// Each get makes sure the list exists, creates the adapter once from IStatusService, and
        /// adds it only if absent, so repeated gets leave exactly one entry for it.
        /// </summary>
        protected override List<TmrResultsAdapter> ResultsAdapters
        {
            get
            {
                if (mResultsAdapters == null)
                    mResultsAdapters = new List<TmrResultsAdapter>();

                if (mResultsAdapter == null)
                    mResultsAdapter = new RecordResultsAdapter((IStatusService)GetService(typeof(IStatusService)));
                if (!mResultsAdapters.Contains(mResultsAdapter))
                    mResultsAdapters.Add(mResultsAdapter);
                return mResultsAdapters;
            }
        }

		/// <summary>
		/// Built once on first access; its only key is "Interactive Debug", which allows Off, Low,
		/// Medium or High.
		/// </summary>
		public override Dictionary<string, List<String>> ExpectedFlagsAndValues
		{
			get
			{
				if (mExpectedFlagsAndValues == null)
				{
                    mExpectedFlagsAndValues = new Dictionary<string, List<String>>();
					mExpectedFlagsAndValues.Add("Interactive Debug", new List<String>( new String [] { "Off", "Low", "Medium", "High" } ) );
				}
				return mExpectedFlagsAndValues;
			}
		}

        // This function returns the groupings of operations: each group can be selected, run, then the results viewed all together in the GUI.
        public override string GetOperationGroupName(int operationID)
        {
            // Ranges are half-open blocks of 100, except 9000 to 9999. For example, 305 falls in
            // [300, 400) and returns "RF: Synthesizer Self Tests". IDs from 1600 to 8999, from
            // 10000 up, or below 100 reach the final else.
            if (operationID >= 100 && operationID < 200)
                return @"RF: Digital Self Tests";
            else if (operationID >= 200 && operationID < 300)
                return @"RF: Reference Self Tests";
            else if (operationID >= 300 && operationID < 400)
                return @"RF: Synthesizer Self Tests";
            else if (operationID >= 400 && operationID < 500)
                return @"RF: Output Self Tests";
            else if (operationID >= 500 && operationID < 600)
                return @"RF: Modulation Self Tests";
            else if (operationID >= 600 && operationID < 700)
                return @"RF: Attenuator Self Tests";
            else if (operationID >= 700 && operationID < 800)
                return @"BB: Digital Self Tests";
            else if (operationID >= 800 && operationID < 900)
                return @"BB: Analog Baseband Self Tests";
            else if (operationID >= 900 && operationID < 1000)
                return @"BB: RF Self Tests";
            else if (operationID >= 1000 && operationID < 1100)
                return @"Power Supply Tests";
            // ALC, Multiplier, Mod Filter, 40GHz Doubler
            else if (operationID >= 1100 && operationID < 1200)
                return @"MW: ALC Self Tests";
            else if (operationID >= 1200 && operationID < 1300)
                return @"MW: Multiplier Self Tests";
            else if (operationID >= 1300 && operationID < 1400)
                return @"MW: Mod Filter Self Tests";
            else if (operationID >= 1400 && operationID < 1500)
                return @"MW: 40GHz Doubler Self Tests";
            else if (operationID >= 1500 && operationID < 1600)
                return @"RT Board Self Tests";
            else if (operationID >= 9000 && operationID < 10000)
                return @"Diagnostic Self Tests";
            else
                return @"MXG Self Tests";
        }

        /// <summary>
        /// Sorts the base list in place so it is ascending; for example, [402, 105, 9001] becomes
        /// [105, 402, 9001].
        /// </summary>
        public override List<int> GetOperationsIDs()
        {
            List<int> idList = base.GetOperationsIDs();
            idList.Sort();
            return idList;
        }

        // This is an override of a base Module function that is called from GetOperations() for every operation.  When true is returned, the
        // operation will not be run and not display in the GUI.
        protected override bool FilterOperations(CalTestAlgorithmAttribute info, Type t)
        {
          
            // Every branch below returns true when it matches, so an operation is hidden if any
            // one condition holds, whatever the branch order. A model matching neither family
            // leaves both flags false, so all of 700–999 and 1100–1499 are hidden for it.
            bool isDCSource = false;
            bool isMWSource = false;

            // When the test menu is first launched, the Dut object is not yet created, so instead we acquire the proper Dut object from the TMR properties resource locator object
            IDUTInfoService IDut = (IDUTInfoService)this.GetService(typeof(IDUTInfoService));

            // These are substring tests, so a model string such as "N5182B" also counts as a DC
            // source. The later "N518" and "N517" checks likewise match every variant that has
            // that prefix.
            if ( IDut.ModelNumber.Contains("N5172") || IDut.ModelNumber.Contains("N5182"))
                isDCSource = true;

            if ( IDut.ModelNumber.Contains("N5173") || IDut.ModelNumber.Contains("N5183"))
                isMWSource = true;



            // Baseband self tests only for N5172/N5182 models
            if (info.OperationNumber >= 700 && info.OperationNumber < 1000 && !isDCSource)
                return true;

            // Microwave self tests only for N5173/N5183 models
            else if (info.OperationNumber >= 1100 && info.OperationNumber < 1500 && !isMWSource)
                return true;

            else if ((IDut.OptionPresent("513") || IDut.OptionPresent("520")) && (info.OperationNumber == 1401 || info.OperationNumber == 1402))
                return true;
                
            else if (IDut.ModelNumber.Contains("N518") && (info.OperationNumber == 206 || info.OperationNumber == 207))
                return true;

            else if ( IDut.ModelNumber.Contains("N517") && (info.OperationNumber == 302 || info.OperationNumber == 303 || info.OperationNumber == 304 || info.OperationNumber == 305 ||
                      info.OperationNumber == 306 || info.OperationNumber == 307 || info.OperationNumber == 308 || info.OperationNumber == 309 || info.OperationNumber == 310 ||
                      info.OperationNumber == 313 || info.OperationNumber == 315 ))
                return true;

            else if (isMWSource && (info.OperationNumber == 403 || info.OperationNumber == 404 || info.OperationNumber == 408 || info.OperationNumber == 409 || info.OperationNumber == 410 ||
                     info.OperationNumber == 411 || info.OperationNumber == 412 || info.OperationNumber == 413 || info.OperationNumber == 602 || info.OperationNumber == 603))
                return true;

            // Do not run modular condition test if RT option not present
            else if (!IDut.OptionPresent("660") && info.OperationNumber >= 1501 && info.OperationNumber < 1601)
                return true;

            else if (!IDut.OptionPresent("UNT") && (info.OperationNumber == 501 ||   info.OperationNumber == 502 || info.OperationNumber == 503 || info.OperationNumber == 504))
                return true; 

            else if (!IDut.OptionPresent("UNT") && !IDut.OptionPresent("UNW") && info.OperationNumber == 506)
                return true;

            else if (!IDut.OptionPresent("UNT") && !IDut.OptionPresent("303") && info.OperationNumber == 505)
                return true;

            else if (!IDut.OptionPresent("UNW") && !IDut.OptionPresent("UNU") && info.OperationNumber == 507)
                return true;

            // 7xx
            // Do not run these tests if no baseband generator is present
            else if (!IDut.OptionPresent("653") && !IDut.OptionPresent("655") && !IDut.OptionPresent("656") && !IDut.OptionPresent("657") && !IDut.OptionPresent("660") && (info.OperationNumber == 705 || info.OperationNumber == 706 || info.OperationNumber == 707))
                return true;
                
            else if (!IDut.OptionPresent("653") && !IDut.OptionPresent("655") && !IDut.OptionPresent("656") && !IDut.OptionPresent("657") && info.OperationNumber == 708)
                return true;
                
            // 1xx
            else if (info.OperationNumber == 106)
                return true;

            else if (info.OperationNumber == 1504)
                return true;
            else
                return false;
        }

        /// <summary>
        /// The services are created before the base runs the operation, so the datapoint service
        /// exists even if StartSequence was never called.
        /// </summary>
        public override CalTestStatusEnum Perform(int operationID, object[] vars)
        {
            if (!mWrappedServicesCreated)
            {
                AddTmrServicesToContainer();
            }
            return base.Perform(operationID, vars);
        }

        /// <summary>
        /// Only requests for IDatapointService, MxgDatapointService, or types assignable to them
        /// are replaced. The incoming service argument is then ignored and a new
        /// MxgDatapointService is returned; every other type goes to the base.
        /// </summary>
        protected override System.ComponentModel.IComponent GetDefaultService(Type serviceType, System.ComponentModel.IComponent  service)
        {
            if (typeof(IDatapointService).IsAssignableFrom(serviceType) || typeof(MxgDatapointService).IsAssignableFrom(serviceType))
            {
                 // Passes the configuration service, the sequence service and a "DUT" submodule.
                 // The submodule is fetched as IMxgAdjustment through a wrapper SubModuleService
                 // built from the equipment service, and the cast to IMxgAdjustment fails if that
                 // submodule does not implement it.
                 service = new MxgDatapointService((IConfigurationService)GetService(typeof(IConfigurationService)),   
                      (IMxgAdjustment)((Agilent.CalTest.Common.Services.SubModuleService)new Agilent.CalTest.Modules.MxgCalibration.WrapperServices.SubModuleService((IEquipmentService)GetService(typeof(IEquipmentService)))).GetSubmodule(this, "DUT", typeof(IMxgAdjustment), true), (ISequenceService)GetService(typeof(ISequenceService)));
                return service;
            }
            else
                return base.GetDefaultService(serviceType, service);
        }
        /// <summary>
        /// The base services are added on every call; only the wrapped datapoint service is guarded
        /// by the flag.
        /// </summary>
        protected override void AddTmrServicesToContainer()
        {
            base.AddTmrServicesToContainer();

            if(!mWrappedServicesCreated)
            {
                // Add new services (MxgDatapointService)
                IComponent  service = null;
                // Asking for IDatapointService makes this class's GetDefaultService build an
                // MxgDatapointService, which is what makes the cast two lines below succeed.
                service = GetDefaultService(typeof(IDatapointService), service);
                Add(service); // <-- IMPORTANT!! services must be added to the container for framework to clean them up afterwards (i.e. Dispose() is called)
                mMxgDatapointService = (MxgDatapointService)service;
                mWrappedServicesCreated = true; // <-- Must set this flag so that subsequent calls to this function don't add new wrapped services
            }	
        }
        /// <summary>
        /// The base is disposed first. The null check covers a module that never ran Perform or
        /// StartSequence, so no datapoint service was created.
        /// </summary>
        public override void  Dispose()
        {
            base.Dispose();
            if (null != mMxgDatapointService)
                mMxgDatapointService.Dispose();
        }

        /// <summary>
        /// Place any required intialization here. This is presently called through IModule.StartSequence.
        /// </summary>
        public override void  StartSequence()
        {
            // Creates the services up front. A later Perform then finds the flag already set and
            // does not call AddTmrServicesToContainer again.
            AddTmrServicesToContainer();
            // Resets the run-info field path to its root so each sequence starts at the top level.
            RunInfoService.CurrentFieldPath = RunInfoService.RootFieldPath; 	// may be able to remove this once RunInfoService becomes Dispose'able
        }

        /// <summary>
        /// Close resources, etc. This is presently called through IModule.EndSequence.
        /// </summary>
        public override void  EndSequence()
        {
        }

	}
}
