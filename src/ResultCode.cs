/// <summary>
/// Status of a set or workload in the run's result. Ok comes first, so a new status is Ok.
/// </summary>
public enum ResultCode
{
    Ok,
    SingleInitError,
    InitError,
    WorkError,
    Interrupted
}
