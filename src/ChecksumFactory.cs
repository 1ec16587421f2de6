/// <summary>
/// Creates the program's parts behind the interfaces their callers hold, one method for each.
/// </summary>
internal static class ChecksumFactory
{
    public static IValueBag CreateValueBag()
    {
        return new SystemInfoHost();
    }

    public static FileChecksums CreateFileChecksums()
    {
        return new FileChecksums();
    }

    public static IReportSections CreateReportSections()
    {
        return new ApplicationInfoBuilder();
    }

    /// <summary>
    /// A workload's settings, read by the runner and by the workload itself.
    /// </summary>
    public static IDataRecord CreateRecord()
    {
        return new ConfigStore();
    }

    public static IStateMachine CreateStateMachine()
    {
        return new WorkloadController();
    }

    public static IResultBuilder CreateResultBuilder()
    {
        return new ReportBuilder();
    }

    public static IUploader GetCipherWrapper()
    {
        return new ServerApiClient();
    }

    public static IProfileStore CreateResultReceiver()
    {
        return new ResultReceiver();
    }
}
