/*
 * Base class for the self-test algorithms, holding the setup, cleanup and limit-checking steps
 * they share. The constructor reads the algorithm's CalTestAlgorithmAttribute by reflection.
 * UserSetup switches the instrument's error queue and status suppression and reads the debug and
 * stop-on-fail flags, and UserCleanup reverses those instrument settings. Services are fetched
 * lazily and cached. For each condition, a subclass calls initSelfTestUtils first, then
 * compareDatumToLimits, checkFlagsAndPause and addTestResult. Each of these looks up limits from
 * the datapoint service, keyed by condition name with the limit index as the value.
 */
using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.MeasurementHardware;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.Collections.Generic;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities;

namespace Agilent.CalTest.Modules.MxgSelfTest.Measurements
{
	public abstract class MxgSelfTestBase : MxgAdjustmentBase
	{
		/// <summary>
		/// Set only by the container constructor, and only when the attribute is found; otherwise
		/// it stays null.
		/// </summary>
		private CalTestAlgorithmAttribute mCalTestAttribute;

		//  intermediate measurement variables
		protected DiagnosticFlagsEnum mInteractiveFlag;
		/// <summary>
		/// Taken from the "StopOnFail" configuration flag, and false when that flag is absent.
		/// </summary>
		protected bool mStopOnFailFlag;

		//  Services
		private IConfigurationService mConfigurationService;
		private IStatusService mStatusService;
		/// <summary>
		/// Cached on first use by MxgDatapointService, like the other two service fields.
		/// </summary>
		private IDatapointService mMxgDatapointService;

		//	"Standard" override methods
		public MxgSelfTestBase(IContainer container)
			: base(container)
		{
			//use reflection to get my attribute
			object[] attributes = this.GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);

			//check and cast to my attribute
			if (attributes.Length > 0)
			{
				// GetCustomAttributes is called with inherit true, so an attribute on a base class
				// also counts; only the first match is kept.
				CalTestAlgorithmAttribute attribute = (CalTestAlgorithmAttribute)attributes[0];

				//now set the base class string variable to my value
				this.mCalTestAttribute = attribute;
			}
		}

        /// <summary>
        /// Leaves mCalTestAttribute null.
        /// </summary>
        public MxgSelfTestBase()
        {
        }


		//  Convenience properties for dependencies
		internal IMxgAdjustment Dut
		{
			get
			{
				return this.mDut;
			}
		}

		protected IConfigurationService ConfigurationService
		{
			get
			{
				// If GetService returns null, nothing is cached and the lookup runs again on the
				// next access.
				if (this.mConfigurationService == null)
					this.mConfigurationService = (IConfigurationService)this.GetService(typeof(IConfigurationService));
				return this.mConfigurationService;
			}
		}

		protected IStatusService StatusService
		{
			get
			{
				if (this.mStatusService == null)
					this.mStatusService = (IStatusService)this.GetService(typeof(IStatusService));
				return this.mStatusService;
			}
		}

		protected IDatapointService MxgDatapointService
		{
			get
			{
				if (this.mMxgDatapointService == null)
					this.mMxgDatapointService = (IDatapointService)this.GetService(typeof(IDatapointService));
				return this.mMxgDatapointService;
			}
		}

		//  overridden TmComponent methods
		protected override void UserSetup()
		{
			base.UserSetup();

			// UserCleanup sets the queue back to PRIMARY and turns the suppression off, in the
			// reverse order.
			this.mDut.WriteDevice("SYST:ERROR:QUEUE ALTERNATE");
			this.mDut.WriteDevice(":DIAG:OPS:STAT:SUPP ON");

			// Covers 1500 through 1599 inclusive, so operation 1599 qualifies and 1303 does not.
			if (this.OperationNumber >= 1500 && this.OperationNumber < 1600)
			{
				//Telling Morpheus that this is an external close loop calibration like YTO
				this.mDut.WriteDevice(":DIAG:EXT:STAT 1");
			}

			string flag = this.ConfigurationService.GetFlag("Interactive Debug");
			if (flag != null)
			{
				// Enum.Parse ignores case here, and a name it does not recognise throws
				// ArgumentException out of setup.
				this.mInteractiveFlag = (DiagnosticFlagsEnum)(Enum.Parse(typeof(DiagnosticFlagsEnum), flag, true));
			}
			else
				this.mInteractiveFlag = 0;
			flag = this.ConfigurationService.GetFlag("StopOnFail");
			if (flag != null)
			{
				// Convert.ToBoolean accepts "true" or "false" in any case; any other text throws
				// FormatException.
				this.mStopOnFailFlag = Convert.ToBoolean(flag);
			}
			else
				this.mStopOnFailFlag = false;
		}

		protected override void UserCleanup()
		{
			// Uses the same range as UserSetup, so the state set there is cleared again.
			if (this.OperationNumber >= 1500 && this.OperationNumber < 1600)
			{
				//Telling Morpheus that this is an external close loop calibration like YTO
				this.mDut.WriteDevice(":DIAG:EXT:STAT 0");
			}

            this.mDut.WriteDevice(":DIAG:OPS:STAT:SUPP OFF");
			this.mDut.WriteDevice("SYST:ERROR:QUEUE PRIMARY");
		}

		protected void initSelfTestUtils()
		{
			// The DUT is stored in a static, so SelfTestUtils works on whichever algorithm called
			// this last.
			SelfTestUtils.Dut = this.mDut;
		}

		protected bool compareDatumToLimits(double datum, double lower, double upper, string conditionName)
		{
			bool allOkay = true;

			//see if the measurement is within the limits, strictly speaking, this is within, not in-spec
			if (datum >= lower && datum <= upper) allOkay = true; else allOkay = false;

			return allOkay;
		}

		//version that fetches from LDS
		protected bool compareDatumToLimits(int limIndex, double datum, string conditionName)
		{
			double lower, upper;
			// The key is the condition name and the value is the limit index, and GetLimits uses
			// this pair to find the limits.
			Dictionary<string, object> acqInfo = new Dictionary<string, object>();
			acqInfo.Add(conditionName, limIndex);

			MxgDatapointService.GetLimits(this, acqInfo, out lower, out upper);
			return this.compareDatumToLimits(datum, lower, upper, conditionName);
		}

		protected bool compareDatumToDeltaLimits(int limIndex, double datum, string conditionName, double scaleFactor)
		{
			bool allOkay = true;
			double limit, tempLower, tempUpper;
			tempLower = 0.0;
			tempUpper = 0.0;
			double lower = 0.0;
			double upper = 0.0;

			Dictionary<string, object> acqInfo = new Dictionary<string, object>();
			acqInfo.Add(conditionName, limIndex);

			// Here the first out value is a nominal value and the second a half-width. For
			// example, nominal 10, half-width 0.5 and scaleFactor 2 give limits of 9 to 11.
			MxgDatapointService.GetLimits(this, acqInfo, out limit, out tempUpper);
			lower = limit - (tempUpper * scaleFactor);
			upper = limit + (tempUpper * scaleFactor);
			allOkay = this.compareDatumToLimits(datum, lower, upper, conditionName);
			return allOkay;
		}

		//	make a record in the status database
		protected void addTestResult(int limIndex, double datum, string conditionName)
		{
			double lower, upper;
			Dictionary<string, object> acqInfo = new Dictionary<string, object>();
			acqInfo.Add(conditionName, limIndex);

			MxgDatapointService.GetLimits(this, acqInfo, out lower, out upper);
			// Uses the same inclusive test as compareDatumToLimits, so the recorded status agrees
			// with the returned pass/fail.
			CalTestStatusEnum status = ((datum >= lower) && (datum <= upper)) ? CalTestStatusEnum.Pass: CalTestStatusEnum.Fail;
			// Upper is passed before lower in this call.
			StatusService.UpdateConditionStatus(this, conditionName, datum, upper, lower, status);
		}
		protected void addTestResult_DeltaLimits(int limIndex, double datum, string conditionName, double scaleFactor)
		{
			double limit, tempUpper, lower, upper;

			Dictionary<string, object> acqInfo = new Dictionary<string, object>();
			acqInfo.Add(conditionName, limIndex);

			MxgDatapointService.GetLimits(this, acqInfo, out limit, out tempUpper);
			lower = limit - (tempUpper * scaleFactor);
			upper = limit + (tempUpper * scaleFactor);
			// Same scaled nominal-plus-or-minus band as compareDatumToDeltaLimits.
			CalTestStatusEnum status = ((datum >= lower) && (datum <= upper)) ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail;
			StatusService.UpdateConditionStatus(this, conditionName, datum, upper, lower, status);
		}

		protected void checkFlagsAndPause(double datum, double lower, double upper, string conditionName, out bool condRepeat, out bool testRepeat, out bool abortFlag)
		{
			// TestCondition is set before the pause check so the pause service can read it. The
			// repeat and abort flags are read back from it afterwards.
			base.TestCondition = new ConditionResult(conditionName, datum, lower, upper, true);
			try
			{
				this.PauseService.Check(this);

				condRepeat = base.TestCondition.RepeatCondition;
				testRepeat = base.TestCondition.RepeatTest;
				abortFlag = base.TestCondition.AbortFlag;
			}
			catch
			{
				// Any exception from the pause check is treated as an abort, with no condition or
				// test repeat.
				condRepeat = false;
				testRepeat = false;
				abortFlag = true;
			}
		}

		protected void checkFlagsAndPause(int limIndex, double datum, string conditionName, out bool condRepeat, out bool testRepeat, out bool abortFlag)
		{
			double lower, upper;
			string opName = this.OperationName;
			int opNum = this.OperationNumber;

			Dictionary<string, object> acqInfo = new Dictionary<string, object>();
			acqInfo.Add(conditionName, limIndex);

			// Limits are fetched again on every call, using the same lookup as
			// compareDatumToLimits.
			MxgDatapointService.GetLimits(this, acqInfo, out lower, out upper);

			checkFlagsAndPause(datum, lower, upper, conditionName, out condRepeat, out testRepeat, out abortFlag);
		}
		protected void checkFlagsAndPauseDelta(int limIndex, double datum, string conditionName, double scaleFactor, out bool condRepeat, out bool testRepeat, out bool abortFlag)
		{
			double limit, tempUpper, lower, upper;
			string opName = this.OperationName;
			int opNum = this.OperationNumber;

			Dictionary<string, object> acqInfo = new Dictionary<string, object>();
			acqInfo.Add(conditionName, limIndex);

			MxgDatapointService.GetLimits(this, acqInfo, out limit, out tempUpper);
			lower = limit - (tempUpper * scaleFactor);
			// Builds the same band as the other delta methods before running the shared pause
			// check.
			upper = limit + (tempUpper * scaleFactor);

			checkFlagsAndPause(datum, lower, upper, conditionName, out condRepeat, out testRepeat, out abortFlag);
		}

		protected void displayMessage(string message)
		{
			ISequenceService seqService = (ISequenceService)this.GetService(typeof(ISequenceService));
			// With no sequence service, the message is skipped silently; the dialog shows only a
			// "Cont" button.
			if (null != seqService)
				seqService.PopupDialogBox(message, "Cont", "", "", "", "");
		}
	}
}
