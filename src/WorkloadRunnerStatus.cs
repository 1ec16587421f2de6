using System.Collections.Generic;
using System.Linq;

internal sealed partial class WorkloadRunner
{
	private sealed partial class TestSet
	{
		/// <summary>
		/// Clears what the previous pass left: the set's and its workloads' status and stage times.
		/// </summary>
		public void ResetStatus()
		{
			resultCode = ResultCode.Ok;
			passedWorkloads = new List<WorkloadItem>();
			initBegin = initEnd = workBegin = workEnd = deinitBegin = deinitEnd = null;
			foreach (WorkloadItem work in workloads)
			{
				work.resultCode = ResultCode.Ok;
				work.singleInitStart = work.singleInitEnd = work.initStart = work.initEnd = null;
				work.workStart = work.workExtra = work.workEnd = work.deinitStart = work.deinitEnd = null;
			}
		}

		/// <summary>
		/// The first failure is kept, so a cancel that follows it does not hide it.
		/// </summary>
		public void SetResult(ResultCode code)
		{
			if (resultCode == ResultCode.Ok)
				resultCode = code;
		}

		/// <summary>
		/// True while an enabled workload's process has not exited.
		/// </summary>
		public bool HaveRunningWorkload()
		{
			return workloads.Any(work => work.enabled && work.handle != null && work.handle.State != WorkloadCommand.Exit);
		}
	}

	private sealed partial class WorkloadItem
	{
		public void SetResult(ResultCode code)
		{
			if (resultCode == ResultCode.Ok)
				resultCode = code;
		}
	}
}
