/// <summary>
/// One side of the workload channel. The parent drives the child through the same calls: SingleInit,
/// Leave (init), Start (work), Stop (finish), Pause (deinit), Resume (cancel) and Reset (exit).
/// </summary>
public interface IStateMachine
{
    WorkloadCommand State { get; }
    void Push(ChangeHandler handler);
    bool TryPush(int timeout);
    bool TryPop(int timeout);
    HandleResult LastResult();
    HandleResult Peek(out string message);
    void Enter(string settingsText);
    string Results { get; }
    void SingleInit();
    void Leave();
    void Start();
    void Stop();
    void Pause();
    void Resume();
    void Reset();
}
