/// <summary>
/// Logs run statuses within a session opened by BeginSession and closed by EndSession; subscribers
/// receive text events.
/// </summary>
public interface IReportQueue
{
    void Subscribe(ResultEventHandler handler);
    void BeginSession(string resultsPath, string fileTimeStamp, string fileName, bool bufferLog, int maxResults, IItemFormatter formatter);
    void LogStatus(LogSource source);
    void EndSession();
    string LogDirectory { get; }
}
