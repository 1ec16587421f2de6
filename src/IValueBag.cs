/// <summary>
/// The system information collected for a run.
/// </summary>
public interface IValueBag
{
    void Initialize();
    void BeginCollect();
    bool IsCollecting { get; }
    string GetXML();
    string GetGuid();
    string GetCPUString();
    string GetGPUString();
    string GetOSString();
    ulong GetPhysicalMemory();
    string GetStorageInfo();
    string GetResultsBinVersion();
}
