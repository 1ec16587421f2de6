/// <summary>
/// Reply codes of the workload line protocol. Each goes over the channel as its number.
/// </summary>
public enum HandleResult
{
    Ready,
    UnknownCommand,
    Timeout,
    NotRunning,
    StatusOk,
    WatchdogOk,
    WatchdogFailed,
    SettingsOk,
    SettingsFailed,
    SingleInitBegin,
    SingleInitOk,
    SingleInitCancel,
    SingleInitError,
    InitBegin,
    InitOk,
    InitCancel,
    InitError,
    WorkBegin,
    WorkOk,
    WorkCancel,
    WorkError,
    WorkExtra,
    BatteryDepleted,
    DeinitBegin,
    DeinitOk,
    DeinitError,
    ResultsBegin,
    ResultsLine,
    ResultsEnd,
    ExitOk
}
