/// <summary>
/// Formats a LogSource status as text; the launcher hands one to a report queue's session.
/// </summary>
public interface IItemFormatter
{
    string FormatItem(LogSource source);
}
