/// <summary>
/// One side of the workload channel. The parent drives the child through the same calls, each named
/// after the command it sends.
/// </summary>
public interface IStateMachine
{
    WorkloadCommand State { get; }
    void Subscribe(ChangeHandler handler);
    bool WaitReady(int timeout);
    bool WaitDone(int timeout);
    HandleResult LastResult();
    HandleResult LastResult(out string message);
    void LoadSettings(string settingsText);
    string Results { get; }
    void SingleInit();
    void Init();
    void Work();
    void Finish();
    void Deinit();
    void Cancel();
    void Exit();
}
