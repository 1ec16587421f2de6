/// <summary>
/// What a workload engine's step returned.
/// </summary>
public enum OperationOutcome
{
    Success,
    Cancelled,
    Failed,
    BatteryDepleted
}
