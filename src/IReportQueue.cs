public interface IReportQueue
{
    void Subscribe(ResultEventHandler handler);
    void Enqueue(string resultsPath, string fileTimeStamp, string fileName, bool dateInLogName, int maxResults, IItemFormatter formatter);
    void EnqueueItem(LogSource source);
    void EndSession();
    string LogDirectory { get; }
}
