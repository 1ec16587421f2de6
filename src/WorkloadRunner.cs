using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Xml.Linq;
using DisplayTarget = LogSource.DisplayTarget;

internal sealed partial class WorkloadRunner : IEventBus
{
	internal WorkloadRunner()
	{
		messenger = new WindowMessenger("Minotec.BenchmarkUtility");
	}
	public static Dictionary<ResultCode, string> StatusMessages = new Dictionary<ResultCode, string>
	{
		{ ResultCode.Ok,				"OK"},
		{ ResultCode.SingleInitError,	"SingleInit failed"},
		{ ResultCode.InitError,			"Init failed"},
		{ ResultCode.WorkError,			"Work failed"},
		{ ResultCode.Interrupted,		"Canceled"},
	};

	private int userRepeat = 1;
	private bool printLog;
	private string logDir = string.Empty;
	private List<TestSet> workSets = new List<TestSet>();
	private LogSource currentStatus = new LogSource();
	private WindowMessenger messenger;

	private XElement resultStructure;
	private XElement result;
	/// <summary>
	/// Written by the caller's thread and the worker thread, hence volatile.
	/// </summary>
	private volatile bool doCancel;
	private volatile bool busy;

	private XElement globalSettings;

	private event ItemEventHandler StatusEvent;
	public void Subscribe(ItemEventHandler handler)
	{
		StatusEvent += handler;
	}
	public void Unsubscribe(ItemEventHandler handler)
	{
		StatusEvent -= handler;
	}

	/// <summary>
	/// Results are written into this same tree in place, so GetResult returns the root passed here.
	/// It must be called before Start.
	/// </summary>
	public void SetConfiguration(XElement root)
	{
		resultStructure = root;
		result = resultStructure;
	}
	public XElement GetResult()
	{
		return result;
	}

	public bool IsBusy
	{
		get { return busy; }
	}

	// Some helper functions to ease event sending.
	private void Error(string message) 
	{
		if (doCancel)					// If already cancelled, do not report anything.
			return;
		doCancel = true;
		currentStatus.Message = message;
		PostStatusEvent(DisplayTarget.Error);
	}

	private void Error(System.Exception e)
	{
		Fail(e.ToString());
	}

	// Report a failure and stop the benchmark.
	private void Fail(string message)
	{
		currentStatus.Message = message;
		PostStatusEvent(DisplayTarget.FatalError);
		doCancel = true;
	}

	// Post a work set specific event.
	private void PostStatusEvent(DisplayTarget ev, TestSet workSet)
	{
		currentStatus.WorkSetName = workSet.setName;
		// Set-level events never carry a message.
		currentStatus.Message = string.Empty;					// Make sure this is empty going forward.
		PostStatusEvent(ev);
		messenger.SendDisplayNotification(workSet.windowMessageId, ev);
	}

	// Make the workload current in the status structure.
	private void SelectWorkload(WorkloadItem workload)
	{
		currentStatus.Workload = workload.name;
	}

	// Post a workload specific event.
	private void PostStatusEvent(DisplayTarget ev, WorkloadItem workload)
	{
		SelectWorkload(workload);
		currentStatus.Message = string.Empty;					// Make sure this is empty going forward.
		PostStatusEvent(ev);
	}

	private void PostResultXmlEvent(WorkloadItem workload, string message)
	{
		currentStatus.Workload = workload.name;
		currentStatus.Message = message;
		PostStatusEvent(DisplayTarget.Result);
	}

	private void PostLogEvent(WorkloadItem workload, string message)
	{
		currentStatus.Workload = workload.name;
		currentStatus.Message = message;
		PostStatusEvent(DisplayTarget.Log);
	}

	/// <summary>
	/// Listeners all receive the same shared currentStatus object. Message is cleared right after
	/// dispatch, so a handler must copy what it needs during the call.
	/// </summary>
	private void PostStatusEvent(DisplayTarget ev)
	{
		currentStatus.EventType = ev;
		if (StatusEvent != null)
			StatusEvent(this, currentStatus);
		currentStatus.Message = string.Empty;
	}

	private bool ReadConfiguration()
	{
		globalSettings = resultStructure.Element("settings");

		IDataRecord settingsTree = ChecksumFactory.CreateRecord();
		settingsTree.Load(globalSettings);

		userRepeat = (int)settingsTree.GetLong(ConfigKeys.RepeatCount, 1);
		printLog = settingsTree.GetBool(ConfigKeys.VerboseLog, false);
		logDir = settingsTree.GetString(ConfigKeys.BaseLogPath, string.Empty);

		workSets.Clear();
		// Parse workload sets
		foreach (XElement workSetNode in resultStructure.Element("sets").Elements())
		{
			TestSet ws = new TestSet();
			ws.setElement = workSetNode;
			ws.nameElement = workSetNode.Element("name");
			ws.setName = ws.nameElement.Value;
			ws.settingsElement = workSetNode.Element("settings");

			// The set settings are merged onto the global ones here, and each workload is later
			// merged onto this result, so values cascade global, then set, then workload. The
			// set's XML node itself is not replaced; only this field is.
			OverwriteSettings(ref ws.settingsElement, globalSettings);
			settingsTree.Load(ws.settingsElement);
			
			ws.enabled							= settingsTree.GetBool(ConfigKeys.Enabled, true);
			ws.preWorkSleepMs					= (int)settingsTree.GetLong(ConfigKeys.PreWorkSleep, 0);
			ws.preWorkProgram					= settingsTree.GetString(ConfigKeys.PreWorkCommandBinary);
			ws.preWorkArguments					= settingsTree.GetString(ConfigKeys.PreWorkCommandArguments);
			// Timeouts default to 600000 ms, which is 10 minutes per command.
			ws.preWorkTimeoutMs					= (int)settingsTree.GetLong(ConfigKeys.PreWorkCommandTimeout, 600000);
			ws.postWorkProgram					= settingsTree.GetString(ConfigKeys.PostWorkCommandBinary);
			ws.postWorkArguments				= settingsTree.GetString(ConfigKeys.PostWorkCommandArguments);
			ws.postWorkTimeoutMs				= (int)settingsTree.GetLong(ConfigKeys.PostWorkCommandTimeout, 600000);
			ws.workingDirectory					= settingsTree.GetString(ConfigKeys.BaseBinaryPath, string.Empty);
			// The WindowMessageId setting supplies the value passed with every set event to the
			// window messenger.
			ws.windowMessageId					= (uint)settingsTree.GetLong(ConfigKeys.WindowMessageId, 0);
			workSets.Add(ws);

			// Parse workloads in this work set.
			foreach (XElement workloadNode in workSetNode.Element("workloads").Elements())
			{
				WorkloadItem work = new WorkloadItem();
				work.element = workloadNode;
				work.nameElement = workloadNode.Element("name");
				work.name = work.nameElement.Value;
				work.settings = workloadNode.Element("settings");

				OverwriteSettings(ref work.settings, ws.settingsElement);
				settingsTree.Load(work.settings);
				
				work.enabled			= settingsTree.GetBool(ConfigKeys.Enabled, true);
				work.shareHandle		= settingsTree.GetBool(ConfigKeys.StayAlive, false);
				work.handleKey			= settingsTree.GetString(ConfigKeys.StayAliveTag, string.Empty);
				work.ignoreErrors		= settingsTree.GetBool(ConfigKeys.AllowFail, false);
				work.defaultFailResult	= settingsTree.GetDouble(ConfigKeys.DefaultFailResult, 1.0);
				work.logPath			= settingsTree.GetString(ConfigKeys.LogPath, string.Empty);

				ws.workloads.Add(work);
			}
		}
		return true;
	}

	/// <summary>
	/// The workload's own settings win over its parent's. The parent is copied, and each child
	/// entry replaces the copy's entry with the same "name" child or is appended. The merged copy
	/// then takes the place of toUpdate. For example, global Enabled=true and set Enabled=false
	/// give false for the set. A null toUpdate inherits the parent copy unchanged.
	/// </summary>
	private void OverwriteSettings(ref XElement toUpdate, XElement overwriter)
	{
		XElement toUpdateCopy = new XElement(overwriter);
		OverwriteSettingsChildrenRecursive(toUpdateCopy, toUpdate);
		toUpdate = toUpdateCopy;
	}

	private void OverwriteSettingsChildrenRecursive(XElement toUpdate, XElement overwriter)
	{
		if (overwriter == null)
			return;
		foreach (XElement element in overwriter.Elements())
		{
			// Every settings entry on both sides needs a "name" child, or this comparison throws.
			IEnumerable<XElement> results = from candidate in toUpdate.Elements()
				where candidate.Element("name").Value == element.Element("name").Value
				select candidate;
			if (results.FirstOrDefault() != null)
				results.FirstOrDefault().ReplaceWith(element);
			else
				toUpdate.Add(element);
		}
	}

	// Bring up the benchmark engine thread
	public void Start()
	{
		if (ReadConfiguration())
		{
			doCancel = false;
			busy = true;
			System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(WorkerFunction));
		}
	}

	// Cancel the current benchmark.
	public void Cancel()
	{
		if (false == doCancel)
		{
			doCancel = true;
			LogSource cancelStatus = new LogSource();
			cancelStatus.EventType = DisplayTarget.Error;
			if (StatusEvent != null)
				StatusEvent(this, cancelStatus);
		}

	}

	// Worker thread method
	private void WorkerFunction(object stateInfo)
	{
		try
		{
			RunInternal(stateInfo);
		}
		catch (System.Exception e)
		{
			Error(e);					// Submit the error to parent thread.
			busy = false;
		}
	}

	private void RunInternal(object stateInfo)
	{
		IDictionary<string, IStateMachine> sharedHandles = new Dictionary<string, IStateMachine>();

		// Reset status structure
		currentStatus.Clear();
		currentStatus.WorkSetCount = workSets.Count;
		currentStatus.Repeat = userRepeat;
		PostStatusEvent(DisplayTarget.BenchmarkBegin);

		// The finally also releases the shared handles when an exception leaves the loop.
		try
		{
			for (int repeat = 1; repeat <= userRepeat; ++repeat)
			{
				currentStatus.CurrentRepeat = repeat;	// Report current repeat to GUI
				currentStatus.CurrentSet = 0;
				foreach (TestSet ws in workSets)
				{
					// A cancel skips the remaining sets of every pass, but BenchmarkEnd is still
					// posted and busy cleared.
					if (doCancel)
						break;
					// Counts disabled sets too, so it matches the position in workSets.
					currentStatus.CurrentSet++;
					if (ws.enabled)
					{
						ws.ResetStatus();
						PostStatusEvent(DisplayTarget.WorkSetBegin, ws);

						PostStatusEvent(DisplayTarget.WorkSetInitBegin, ws);
						ws.initBegin = System.DateTime.Now;

						AssignHandles(ws, repeat, sharedHandles);		// Setup which workloads will share a handle during this workSet.

						SingleInit(ws);		/* ------------- Call workloads SingleInit() ------------- */
						if (ws.HaveRunningWorkload())
							Init(ws);		/* ------------- Call workloads Init() ------------- */

						ws.initEnd = System.DateTime.Now;
						PostStatusEvent(DisplayTarget.WorkSetInitEnd, ws);

						// The pre-work delay, both commands and the Work stage are skipped when
						// nothing passed Init or a cancel is pending. Collect and DeInit still run for
						// every enabled workload.
						if (ws.HaveRunningWorkload() && ws.passedWorkloads.Count > 0 && !doCancel)
						{
							// Waits the configured number of milliseconds before the pre-work command
							// runs; the default is 0.
							System.Threading.Thread.Sleep(ws.preWorkSleepMs);

							RunApp(ws.preWorkProgram, ws.preWorkArguments, ws.workingDirectory, ws.preWorkTimeoutMs);
													/* ------------- Kick in setup binary ------------- */

							PostStatusEvent(DisplayTarget.WorkSetWorkBegin, ws);
							ws.workBegin = System.DateTime.Now;		// Remember when workloads started to work.

							Work(ws);							/* ------------- Call workloads Work() ------------- */
							ws.workEnd = System.DateTime.Now;		// Remember when workloads ended.
							PostStatusEvent(DisplayTarget.WorkSetWorkEnd, ws);

							RunApp(ws.postWorkProgram, ws.postWorkArguments, ws.workingDirectory, ws.postWorkTimeoutMs);
													/* ------------- Kick in teardown binary ------------- */

						}
						// Collect must run before DeInit because it reads each workload's result from
						// its handle. ReleaseUnsharedHandles runs after DeInit so handles are reset
						// only once deinitialisation has finished.
						Collect(ws, repeat);				/* ------------- Collect results from workloads ------------- */

						PostStatusEvent(DisplayTarget.WorkSetDeInitBegin, ws);
						ws.deinitBegin = System.DateTime.Now;
						DeInit(ws);				/* ------------- Call workloads DeInit() ------------- */

						// Unregister workloads that do not share their handle
						ReleaseUnsharedHandles(ws, sharedHandles);
						ws.deinitEnd = System.DateTime.Now;
						PostStatusEvent(DisplayTarget.WorkSetDeInitEnd, ws);

						PostStatusEvent(DisplayTarget.WorkSetEnd, ws);

						AddResults(ws, repeat);
						AddSetupRunResult(ws, repeat);
					}

				}
			}
		}
		finally
		{
			// Destroy all shared handles left in dictionary.
			foreach (IStateMachine api in sharedHandles.Values)
			{
				api.Exit();
			}
		}
		PostStatusEvent(DisplayTarget.BenchmarkEnd);
		busy = false;
	}

	// Give every enabled workload a handle, reusing shared ones by their tag.
	private void AssignHandles(TestSet ws, int repeat, IDictionary<string, IStateMachine> sharedHandles)
	{
		foreach (WorkloadItem work in ws.workloads)
		{
			if (work.enabled)
			{
				IStateMachine handle = null;
				string tag = work.handleKey;
				if (work.shareHandle && tag != string.Empty && sharedHandles.ContainsKey(tag))
				{
					handle = sharedHandles[tag];
				}
				if (handle == null)
				{
					handle = ChecksumFactory.CreateStateMachine();
					// Save for future workloads using the same tag string
					if (work.shareHandle && tag != string.Empty)
						sharedHandles[tag] = handle;
				}
				work.handle = handle;
				handle.LoadSettings(work.settings.ToString());
			}
		}
	}

	// Call the Single init of all the workloads and validate the return value.
	private void SingleInit(TestSet ws)
	{
		foreach (WorkloadItem work in ws.workloads)
		{
			SelectWorkload(work);
			if (false == work.enabled)
				continue;

			IStateMachine api = work.handle;
			PostStatusEvent(DisplayTarget.SingleInitBegin, work);

			work.singleInitStart = System.DateTime.Now;
			api.SingleInit();	/* ------------- Call workloads SingleInit() ------------- */
			// Polls in 100 ms slices. After a cancel, Cancel is called on every slice until the
			// workload answers.
			while (!api.WaitReady(100))
			{
				if (doCancel)
					api.Cancel();
			}
			work.singleInitEnd = System.DateTime.Now;

			PostStatusEvent(DisplayTarget.SingleInitEnd, work);

			string message;
			HandleResult singleInitResult = api.LastResult(out message);
			if (singleInitResult != HandleResult.SingleInitOk)
			{
				// An abort returns at once, so later workloads in the set get no SingleInit.
				if (singleInitResult == HandleResult.SingleInitCancel)
				{
					work.SetResult(ResultCode.Interrupted);
					this.Error(message);
					return;
				}
				// With ignoreErrors the failed workload is still added to passedWorkloads below,
				// so it goes on to Init. Init, by contrast, keeps only workloads that returned
				// InitOk.
				work.SetResult(ResultCode.SingleInitError);
				if (!work.ignoreErrors)
				{
					ws.SetResult(ResultCode.SingleInitError);
					Fail("Workload Single init returned error message: " + message);
					return;
				}
			}
			if (doCancel)							// If cancelled, don't wait for others
			{
				ws.SetResult(ResultCode.Interrupted);
				return;
			}
			ws.passedWorkloads.Add(work);
		}
	}

	private void Init(TestSet ws)
	{
		System.Collections.Generic.List<WorkloadItem> runningInternals = ws.passedWorkloads;
		System.Collections.Generic.List<WorkloadItem> initializedWorkloads = new System.Collections.Generic.List<WorkloadItem>();

		Dictionary<WorkloadItem, bool> areRunning = new Dictionary<WorkloadItem, bool>();			// To check if all are done.

		// All Init calls are started first and then polled together, so workloads initialise
		// concurrently.
		foreach (WorkloadItem work in runningInternals)
		{
			SelectWorkload(work);
			if (!doCancel && work.enabled)
			{
				PostStatusEvent(DisplayTarget.InitBegin, work);
				work.initStart = System.DateTime.Now;
				work.handle.Init();							/* ------------- Call workload Init() ------------- */
				areRunning[work] = true;
			}
			else
			{
				areRunning[work] = false;
			}
		}

		while(true)													// This continues until all internals are complete
		{
			Dictionary<WorkloadItem, bool>.ValueCollection state = areRunning.Values;
			if (false == state.Any(x => x))							// Check is running.
				break;												// Done!
			foreach (WorkloadItem work in runningInternals)				// Keep looking at all of them since some might complete earlier
			{
				SelectWorkload(work);
				if (areRunning[work] == true)							// Is this one still running?
				{
					IStateMachine api = work.handle;
					if (api.WaitReady(100))
					{
						work.initEnd = System.DateTime.Now;
						PostStatusEvent(DisplayTarget.InitEnd, work);

						areRunning[work] = false;					// This is done.
						string message;
						HandleResult initResult = api.LastResult(out message);
						if (initResult == HandleResult.InitOk)
						{
							initializedWorkloads.Add(work);			// Keep in the list which will pass to 'Work'
						}
						else if (initResult == HandleResult.InitCancel)
						{
							work.SetResult(ResultCode.Interrupted);
							Error(message);
						}
						else
						{
							work.SetResult(ResultCode.InitError);
							if (!work.ignoreErrors)
							{
								ws.SetResult(ResultCode.InitError);
								Fail("Workload init failed with error message: " + message);
							}
						}
					}
					if (doCancel)
						api.Cancel();
				}
			}
		}

		if (doCancel)
		{
			ws.SetResult(ResultCode.Interrupted);
		}
		// Only workloads that reached InitOk go on to Work. Failures are dropped even when their
		// errors are ignored.
		ws.passedWorkloads = initializedWorkloads;								// Remove workloads that failed to init from list
	}

	private void Work(TestSet ws)
	{
		Dictionary<WorkloadItem, bool> areRunning = new Dictionary<WorkloadItem, bool>();			// To check if all are done.
		Dictionary<WorkloadItem, bool> requireFinalize = new Dictionary<WorkloadItem, bool>();		// To check if ones that were done need finalizing

		foreach (WorkloadItem work in ws.passedWorkloads)
		{
			requireFinalize[work] = false;								// Not until we know...
			if (!doCancel && work.enabled)
			{
				PostStatusEvent(DisplayTarget.WorkBegin, work);
				work.workStart = System.DateTime.Now;
				work.handle.Work();														/* ------------- Call workload Work() ------------- */
				areRunning[work] = true;
			}
			else
			{
				areRunning[work] = false;
			}
		}

		while (true)												// This continues until all internals are complete
		{
			Dictionary<WorkloadItem, bool>.ValueCollection state = areRunning.Values;
			if (false == state.Any(x => x))							// Check is running.
				break;												// loop finished
			foreach (WorkloadItem work in ws.passedWorkloads)			// Keep looking at all of them since some might complete earlier
			{
				SelectWorkload(work);
				if (areRunning[work] == true)						// Is this one still running?
				{
					IStateMachine api = work.handle;
					// A workload that answers WaitDone needs finalizing. It is stamped with
					// workExtra and stopped only after the main loop. One that answers WaitReady
					// instead finished on its own, so workExtra equals workEnd and it skips
					// finalizing.
					if (api.WaitDone(50))
					{
						work.workExtra = System.DateTime.Now;
						PostStatusEvent(DisplayTarget.WorkExtra, work);
						areRunning[work] = false;
						requireFinalize[work] = true;				// This we need to finalize..
					}
					else
					{
						if (api.WaitReady(10))
						{
							work.workEnd = System.DateTime.Now;
							work.workExtra = work.workEnd;
							PostStatusEvent(DisplayTarget.WorkEnd, work);
							areRunning[work] = false;				// This is done.
							requireFinalize[work] = false;			// No need to waste time finalizing it.

							string message;
							HandleResult workResult = api.LastResult(out message);
							if (workResult != HandleResult.WorkOk)
							{
								if (workResult == HandleResult.WorkCancel)
								{
									work.SetResult(ResultCode.Interrupted);
									Error(message);
								}
								else
								{
									work.SetResult(ResultCode.WorkError);
									if (!work.ignoreErrors)
									{
										ws.SetResult(ResultCode.WorkError);
										Fail("Workload work failed with error message: " + message);
									}
								}
							}
						}
						if (doCancel)
							api.Cancel();
					}
				}
			}
		}


		// Stop those that still need finalizing
		foreach (WorkloadItem work in ws.passedWorkloads)
		{
			if(requireFinalize[work])
				work.handle.Finish();
		}

		while (true)												// This continues until all finalizing is complete
		{
			Dictionary<WorkloadItem, bool>.ValueCollection state = requireFinalize.Values;
			if (false == state.Any(x => x))
				break;
			foreach (WorkloadItem work in ws.passedWorkloads)
			{
				SelectWorkload(work);
				if (requireFinalize[work] == true)
				{
					IStateMachine api = work.handle;
					if (api.WaitReady(50))
					{
						work.workEnd = System.DateTime.Now;
						PostStatusEvent(DisplayTarget.WorkEnd, work);
						requireFinalize[work] = false;

						string message;
						HandleResult workResult = api.LastResult(out message);
						if (workResult != HandleResult.WorkOk)
						{
							if (workResult == HandleResult.WorkCancel)
							{
								work.SetResult(ResultCode.Interrupted);
								Error(message);
							}
							else
							{
								work.SetResult(ResultCode.WorkError);
								if (!work.ignoreErrors)
								{
									ws.SetResult(ResultCode.WorkError);
									Fail("Workload work failed with error message:" + message);
								}
							}
						}
					}
					if (doCancel)
						api.Cancel();
				}
			}
		}

		if (doCancel)
		{
			ws.SetResult(ResultCode.Interrupted);
		}
	}

	private void DeInit(TestSet ws)
	{
		Dictionary<WorkloadItem, bool> areRunning = new Dictionary<WorkloadItem, bool>();			// To check if all are done.

		// DeInit covers every enabled workload, including ones that failed SingleInit or Init. It
		// has no cancel check and waits until all of them answer.
		foreach (WorkloadItem work in ws.workloads)
		{
			if (false == work.enabled)
			{
				areRunning[work] = false;
			}
			else
			{
				work.deinitStart = System.DateTime.Now;
				PostStatusEvent(DisplayTarget.DeInitBegin, work);
				work.handle.Deinit();									/* ------------- Call workload DeInit() ------------- */
				areRunning[work] = true;
			}
		}

		while(true)				// This continues until all workloads are complete
		{
			Dictionary<WorkloadItem, bool>.ValueCollection state = areRunning.Values;
			if (false == state.Any(x => x))
				break;					// Done!
			foreach (WorkloadItem work in ws.workloads)				// Keep looking at all of them since some might complete earlier
			{
				if (areRunning[work] == true)			// Is this one still running?
				{
					IStateMachine api = work.handle;
					if (api.WaitReady(100))
					{
						work.deinitEnd = System.DateTime.Now;
						PostStatusEvent(DisplayTarget.DeInitEnd, work);
						areRunning[work] = false;
						api.LastResult();
					}
				}
			}
		}
	}

	// Release handles of workloads that do not share them.
	private void ReleaseUnsharedHandles(TestSet ws, IDictionary<string, IStateMachine> sharedHandles)
	{
		foreach (WorkloadItem work in ws.workloads)
		{
			// Disabled workloads were never given a handle.
			if (work.enabled && work.shareHandle == false)
			{
				sharedHandles.Remove(work.handleKey);
				work.handle.Exit();
				work.handle = null;
			}
		}
	}

	// -------------------------------- Result XML support ---------------------------

	private void AddXmlLogTimeStamp(XElement results, Nullable<DateTime> time, string name)
	{
		if(time.HasValue)
		{
			XElement timeStamp = new XElement(name);
			// The round-trip format keeps fractional seconds and time-zone information. Unset
			// stages are left out of the XML.
			timeStamp.Value = time.Value.ToString("o");				// Using "XML round-trip format" should be parsable by .NET DateTime.Parse(string)
			results.Add(timeStamp);
		}
	}

	private void AddResults(TestSet ws, int iteration)
	{
		foreach (WorkloadItem work in ws.workloads)
		{
			XElement result = GetResultStructure(work.element, iteration);
			AddXmlLogTimeStamp(result, work.singleInitStart, "time_single_init_begin");
			AddXmlLogTimeStamp(result, work.singleInitEnd, "time_single_init_end");
			AddXmlLogTimeStamp(result, work.initStart, "time_init_begin");
			AddXmlLogTimeStamp(result, work.initEnd, "time_init_end");
			AddXmlLogTimeStamp(result, work.workStart, "time_work_begin");
			AddXmlLogTimeStamp(result, work.workExtra, "time_work_extra");
			AddXmlLogTimeStamp(result, work.workEnd, "time_work_end");
			AddXmlLogTimeStamp(result, work.deinitStart, "time_deinit_begin");
			AddXmlLogTimeStamp(result, work.deinitEnd, "time_deinit_end");
		}
		XElement resultWs = GetResultStructure(ws.setElement, iteration);
		AddXmlLogTimeStamp(resultWs, ws.initBegin, "time_init_begin");
		AddXmlLogTimeStamp(resultWs, ws.initEnd, "time_init_end");
		AddXmlLogTimeStamp(resultWs, ws.workBegin,	"time_work_begin");
		AddXmlLogTimeStamp(resultWs, ws.workEnd,	"time_work_end");
		AddXmlLogTimeStamp(resultWs, ws.deinitBegin, "time_deinit_begin");
		AddXmlLogTimeStamp(resultWs, ws.deinitEnd, "time_deinit_end");
	}

	private void AddSetupRunResult(TestSet ws, int iteration)
	{
		XElement status = new XElement("status");
		status.Add(new XAttribute("code", ((int)(ws.resultCode)).ToString()));
		// The indexer throws for a code that has no entry in StatusMessages, so every ResultCode
		// that can reach here needs one.
		status.Value = StatusMessages[ws.resultCode];
		
		XElement result = GetResultStructure(ws.setElement, iteration);
		// Replacing keeps a single status per pass.
		if (result.Element("status") != null)
		{
			result.Element("status").ReplaceWith(status);
		}
		else
		{
			result.AddFirst(new XElement(status));
		}
	}

	private void Collect(TestSet ws, int iteration)
	{
		foreach (WorkloadItem work in ws.workloads)
		{
			// A disabled workload has no handle and no results.
			if (false == work.enabled)
				continue;

			XElement workResultLog = null;
			string rawResult;
			try
			{
				rawResult = work.handle.Results;
				workResultLog = XElement.Parse(rawResult);
			}
			catch (System.Exception e)
			{
				// A missing or malformed result still gets a status and score, from an empty
				// workload_result.
				if (!work.ignoreErrors)
					Error(e);
				workResultLog = new XElement("workload_result");
			}

			XElement result = GetResultStructure(work.element, iteration);
			XElement res = new XElement("status");
			res.Add(new XAttribute("code", ((int)work.resultCode).ToString()));
			string line = string.Empty;
			StatusMessages.TryGetValue(work.resultCode, out line);
			res.Value = line;
			result.AddFirst(res);
			if (work.resultCode == ResultCode.Ok && workResultLog.Element("primary_result") != null)
			{
				result.Add(workResultLog.Element("primary_result"));
				if (workResultLog.Element("checksum") != null)
					result.Add(workResultLog.Element("checksum"));
			}
			else if (work.ignoreErrors)
			{
				if (workResultLog.Element("primary_result") != null)
				{
					XElement primary = workResultLog.Element("primary_result");
					double? primaryValue = NumericText.ParseDouble(primary.Value);
					// Under ignoreErrors, an unparseable primary result or one below 1e-05 in
					// magnitude is replaced by defaultFailResult. For example, "0.000001" becomes the
					// default 1.0. Without ignoreErrors a failed workload scores "0".
					if (!primaryValue.HasValue || Math.Abs(primaryValue.Value) < 1e-05)
					{
						primary.Value = NumericText.FormatDouble(work.defaultFailResult);
					}
					result.Add(primary);
				}
				else
					result.Add(new XElement("primary_result", NumericText.FormatDouble(work.defaultFailResult)));
			}
			else
			{
				result.Add(new XElement("primary_result", "0"));	// To indicate failure in score
			}
			// Both element names are accepted and copied if present.
			if (workResultLog.Element("deviation_time") != null)
			{
				result.Add(workResultLog.Element("deviation_time"));
			}
			if (workResultLog.Element("time_deviation") != null)
			{
				result.Add(workResultLog.Element("time_deviation"));
			}
            if (workResultLog.Element("secondary_results") != null)
			{
				result.Add(workResultLog.Element("secondary_results"));
			}
			if (workResultLog.Element("log") != null)
			{
				result.Add(workResultLog.Element("log"));
			}
			if (workResultLog.Element("quantities") != null)
			{
				result.Add(workResultLog.Element("quantities"));
			}

			result.Add(new XElement("log_path", work.logPath));

			if (result.Element("primary_result") != null)
			{
				// Value plus optional unit, for example "42.5 fps".
				string progress = result.Element("primary_result").Value;
				XAttribute unit = result.Element("primary_result").Attribute("unit");
				if (unit != null)
					progress = progress + " " + unit.Value;
				PostResultXmlEvent(work, progress);			// Tell the world what you just did!
			}

			// Log lines are forwarded when the verbose log is on or the workload did not finish
			// OK.
			if (printLog || work.resultCode != ResultCode.Ok)
			{
				XElement log = workResultLog.Element("log");
				if (log != null)
				{
					foreach (XElement node in log.Elements())
					{
						StringBuilder s = new StringBuilder();
						if (node.Attribute("t") != null)
						{
							s.Append("t=");
							s.Append(node.Attribute("t").Value);
							s.Append(" ");
						}
						if (node.Attribute("q") != null)
						{
							s.Append("q=");
							s.Append(node.Attribute("q").Value);
							s.Append(" ");
						}
						if (node.Attribute("u") != null)
						{
							s.Append("u=");
							s.Append(node.Attribute("u").Value);
							s.Append(" ");
						}
						// A prefixed line gets a second space before its text. For example, t="5"
						// u="ms" with text "done" gives "t=5 u=ms  done".
						if (s.Length > 0)
							s.Append(" ");
						s.Append(node.Value);
						PostLogEvent(work, s.ToString());
					}
				}
			}
		}
	}

	/// <summary>
	/// Finds or creates results/result[repeat=N], so repeated calls for the same pass share one
	/// element. Every existing result element must carry a repeat attribute.
	/// </summary>
	private XElement GetResultStructure(XElement root, int repeat)
	{
		XElement resultsNode = root.Element("results");
		if (resultsNode == null)
		{
			resultsNode = new XElement("results");
			root.Add(resultsNode);
		}
		IEnumerable<XElement> results = resultsNode.Elements("result").Where(x => x.Attribute("repeat").Value == repeat.ToString());
		XElement result = results.FirstOrDefault();
		if (result == null)
		{
			result = new XElement("result");
			result.Add(new XAttribute("repeat", repeat.ToString()));
			resultsNode.Add(result);
		}
		return result;
	}

	private void RunApp(string app, string arg, string workDir, int timeOut)
	{
		// An empty command is skipped. Otherwise the run waits up to timeOut ms, kills the process
		// on expiry, and ignores its exit code.
		if (app == string.Empty)
			return;

		Process process = new Process();
		ProcessStartInfo psi = process.StartInfo;
		psi.CreateNoWindow = true;
		psi.UseShellExecute = false;
		psi.FileName = app;
		psi.Arguments = arg;
		psi.WorkingDirectory = workDir;

		if (process.Start() && !process.WaitForExit(timeOut))
			process.Kill();
		process.Dispose();
	}

	private sealed partial class TestSet
	{
		public XElement setElement;
		public string setName;
		public XElement nameElement;
		public XElement settingsElement;
		public bool enabled;
		public int preWorkSleepMs;
		public string preWorkProgram;
		public string preWorkArguments;
		public int preWorkTimeoutMs;
		public string postWorkProgram;
		public string postWorkArguments;
		public int postWorkTimeoutMs;
		public string workingDirectory;
		public uint windowMessageId;
		public Nullable<DateTime> initBegin;
		public Nullable<DateTime> initEnd;
		public Nullable<DateTime> workBegin;
		public Nullable<DateTime> workEnd;
		public Nullable<DateTime> deinitBegin;
		public Nullable<DateTime> deinitEnd;
		public ResultCode resultCode;
		public List<WorkloadItem> workloads = new List<WorkloadItem>();
		public List<WorkloadItem> passedWorkloads = new List<WorkloadItem>();
	}

	private sealed partial class WorkloadItem
	{
		public XElement element;
		public string name;
		public XElement nameElement;
		public XElement settings;
		public IStateMachine handle;
		public bool enabled;
		public bool shareHandle;
		public string handleKey;
		public bool ignoreErrors;
		public double defaultFailResult;
		public Nullable<DateTime> singleInitStart;
		public Nullable<DateTime> singleInitEnd;
		public Nullable<DateTime> initStart;
		public Nullable<DateTime> initEnd;
		public Nullable<DateTime> workStart;
		public Nullable<DateTime> workExtra;
		public Nullable<DateTime> workEnd;
		public Nullable<DateTime> deinitStart;
		public Nullable<DateTime> deinitEnd;
		public ResultCode resultCode;
		public string logPath;
	}
}
