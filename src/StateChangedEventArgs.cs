/*
 * Carries the state a state machine moved to into each change handler, readable and replaceable
 * through GetState and SetState.
 */
using System;

public sealed class StateChangedEventArgs: EventArgs
{
    private WorkloadCommand state;

    public StateChangedEventArgs(WorkloadCommand state)
    {
        this.state = state;
    }

    public WorkloadCommand GetState()
    {
        return this.state;
    }

    public void SetState(WorkloadCommand state)
    {
        this.state = state;
    }
}
