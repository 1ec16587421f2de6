using System;

/// <summary>
/// The engine of a workload program, driven by the child side of the channel.
/// </summary>
public interface IEventHost
{
    /// <summary>
    /// The handler is raised when the engine's timed part is done and it waits for Finish.
    /// </summary>
    void Register(EventHandler extraHandler);
    void LoadSettings(IDataRecord settings);
    OperationOutcome SingleInit();
    OperationOutcome Init();
    OperationOutcome Work();
    bool Deinit();
    void Cancel();
    void Finish();
    void Exit();
    string GetResults();
}
