/// <summary>
/// Holds key name strings for the application's identity, the install, run and result identifiers,
/// the system's hardware, storage and OS, the finish time and the default settings. InstallId and
/// BenchmarkRunId hold the same text as the ConfigKeys fields of those names.
/// </summary>
public sealed class RunKeys
{ 
    public RunKeys() { }

    public static string ApplicationName = "application_name";
    public static string ApplicationVersion = "application_version";
    public static string ApplicationEdition = "application_edition";
    public static string InstallId = "install_id";
    public static string BenchmarkRunId = "benchmark_run_id";
    public static string ResultId = "result_id";
    public static string UpgradeKey = "upgrade_key";

    public static string SystemCpu = "system_cpu";
    public static string SystemGpu = "system_gpu";
    public static string SystemMemory = "system_memory";
    public static string SystemStorage = "system_storage";
    public static string SystemStoragePath = "system_storage_path";
    public static string SecondaryStoragePath = "secondary_storage_path";
    public static string SystemOs = "system_os";

    public static string BenchmarkFinishTime = "benchmark_finish_time";

    public static string DefaultSettings = "default_settings";
}
