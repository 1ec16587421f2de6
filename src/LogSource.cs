/// <summary>
/// The run status that WorkloadRunner fills and hands to its listeners with every event.
/// </summary>
public sealed class LogSource
{
    /// <summary>
    /// The kinds of event a LogSource carries; the launcher's onStatus acts only on WorkSetBegin.
    /// </summary>
    public enum DisplayTarget
    {
        None,
        BenchmarkBegin,
        BenchmarkEnd,
        WorkSetBegin,
        WorkSetInitBegin,
        WorkSetInitEnd,
        WorkSetWorkBegin,
        WorkSetWorkEnd,
        WorkSetDeInitBegin,
        WorkSetDeInitEnd,
        WorkSetEnd,
        SingleInitBegin,
        SingleInitEnd,
        InitBegin,
        InitEnd,
        WorkBegin,
        WorkExtra,
        WorkEnd,
        DeInitBegin,
        DeInitEnd,
        Result,
        Log,
        Error,
        FatalError,
        FAILED,
        // The run-state broadcast names the set events it reports.
        CREATED = WorkSetBegin,
        /// <summary>
        /// CREATED, RUNNING and FINISHED share values with WorkSetBegin, WorkSetWorkBegin and
        /// WorkSetEnd, so comparisons treat the two names alike, and one switch can't list both as
        /// case labels.
        /// </summary>
        RUNNING = WorkSetWorkBegin,
        FINISHED = WorkSetEnd
    }

    public DisplayTarget EventType;
    public string Message = string.Empty;
    public string WorkSetName = string.Empty;
    public string Workload = string.Empty;
    public int WorkSetCount;
    public int Repeat;
    public int CurrentRepeat;
    /// <summary>
    /// The launcher reads this as counting from 1 out of WorkSetCount.
    /// </summary>
    public int CurrentSet;

    /// <summary>
    /// Resets every field so a reused instance carries nothing over from the previous event.
    /// </summary>
    public void Clear()
    {
        EventType = DisplayTarget.None;
        Message = string.Empty;
        WorkSetName = string.Empty;
        Workload = string.Empty;
        WorkSetCount = 0;
        Repeat = 0;
        CurrentRepeat = 0;
        CurrentSet = 0;
    }
}
