/// <summary>
/// States of both sides of the workload channel. Idle comes first, so a new state machine starts
/// Idle.
/// </summary>
public enum WorkloadCommand
{
    Idle,
    Settings,
    SingleInit,
    Init,
    Work,
    Extra,
    Deinit,
    Exit
}
