using System.Text;

/// <summary>
/// One log line for a run status: "event set/workload: message", leaving out the parts it lacks.
/// </summary>
internal sealed class StatusFormatter : IItemFormatter
{
    public string FormatItem(LogSource source)
    {
        StringBuilder line = new StringBuilder(source.EventType.ToString());
        if (!string.IsNullOrEmpty(source.WorkSetName))
            line.Append(' ').Append(source.WorkSetName);
        if (!string.IsNullOrEmpty(source.Workload))
            line.Append('/').Append(source.Workload);
        if (!string.IsNullOrEmpty(source.Message))
            line.Append(": ").Append(source.Message);
        return line.ToString();
    }
}
