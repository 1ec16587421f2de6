using System.Text;

/// <summary>
/// One log line for a run status: "event set/workload: message". The status keeps the last set and
/// workload, so run events leave both out and set events the workload.
/// </summary>
internal sealed class StatusFormatter : IItemFormatter
{
    public string FormatItem(LogSource source)
    {
        bool runEvent = source.EventType == LogSource.DisplayTarget.BenchmarkBegin || source.EventType == LogSource.DisplayTarget.BenchmarkEnd;
        bool setEvent = source.EventType >= LogSource.DisplayTarget.WorkSetBegin && source.EventType <= LogSource.DisplayTarget.WorkSetEnd;
        StringBuilder line = new StringBuilder(source.EventType.ToString());
        if (!runEvent && !string.IsNullOrEmpty(source.WorkSetName))
            line.Append(' ').Append(source.WorkSetName);
        if (!runEvent && !setEvent && !string.IsNullOrEmpty(source.Workload))
            line.Append('/').Append(source.Workload);
        if (!string.IsNullOrEmpty(source.Message))
            line.Append(": ").Append(source.Message);
        return line.ToString();
    }
}
