/*
 * Holds configuration key names as public static string fields, with no instance state, so the
 * empty public constructor builds an object that carries nothing. Most values are the field name
 * in lowercase with underscores between words.
 */
using System;

public sealed class ConfigKeys
{
    public ConfigKeys() { }

    /// <summary>
    /// These fields are not readonly, so an assignment anywhere changes the key text for every
    /// later reader.
    /// </summary>
    public static string BaseBinaryPath = "base_binary_path";
    public static string BaseDataPath = "base_data_path";
    public static string BaseTempPath = "base_temp_path";
    public static string BaseLogPath = "base_log_path";
    public static string DefaultSavePath = "default_save_path";
    /// <summary>
    /// Platform holds the same text as PlatformKey.Platform, and InstallId and BenchmarkRunId match
    /// the RunKeys fields of those names.
    /// </summary>
    public static string Platform = "platform";
    public static string VerboseLog = "verbose_log";
    public static string BufferedLog = "buffered_log";
    public static string WorkloadFileLog = "workload_file_log";
    public static string BenchmarkRunId = "benchmark_run_id";
    public static string SystemInfoId = "systeminfo_id";
    public static string InstallId = "install_id";
    public static string RepeatCount = "repeat_count";
    public static string Runtime = "runtime";
    public static string DebugSleep = "debug_sleep";
    public static string PreWorkSleep = "pre_work_sleep";
    public static string WindowMessageId = "window_message_id";
    public static string LogPath = "log_path";

    /// <summary>
    /// The pre-work and post-work groups each name a binary, its arguments and a timeout, and their
    /// key names differ only in the prefix.
    /// </summary>
    public static string PreWorkCommandBinary = "pre_work_command_binary";
    public static string PreWorkCommandArguments = "pre_work_command_arguments";
    public static string PreWorkCommandTimeout = "pre_work_command_timeout";

    public static string PostWorkCommandBinary = "post_work_command_binary";
    public static string PostWorkCommandArguments = "post_work_command_arguments";
    public static string PostWorkCommandTimeout = "post_work_command_timeout";

    /// <summary>
    /// Unlike the pre-work and post-work groups, the wrapper group has no timeout key.
    /// </summary>
    public static string WorkloadWrapperBinary = "workload_wrapper_binary";
    public static string WorkloadWrapperArguments = "workload_wrapper_arguments";

    public static string Enabled = "enabled";
    public static string StayAlive = "stay_alive";
    public static string StayAliveTag = "stay_alive_tag";
    public static string AllowFail = "allow_fail";
    public static string DefaultFailResult = "default_fail_result";

    public static string IpcTimeout = "ipc_timeout";

    public static string Archive = "archive";
    public static string Binary = "binary";
    public static string MmcssTask = "mmcss_task";
    public static string WindowXPosition = "window_x_position";
    public static string WindowYPosition = "window_y_position";
    public static string WindowXSize = "window_x_size";
    public static string WindowYSize = "window_y_size";
    public static string WindowLock = "window_lock";
    public static string WindowTitle = "window_title";

    public static string Action = "action";

    public static string EnableDump = "enable_dump";
}
