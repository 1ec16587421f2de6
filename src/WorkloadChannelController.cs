/*
 * Drives an IEventHost through its lifecycle steps on the child side of the channel. SingleInit,
 * Init, Work and Deinit each set the matching state and queue a runner on the thread pool. The
 * runner calls the host, turns the outcome into a HandleResult, stores it and returns to Idle.
 * Each state change reaches the subscribed handlers on the thread that made it, and an Idle
 * notification reports a finished step, so handlers read LastResult at that moment. ReadyEvent is
 * open in Idle and Exit and DoneEvent only in Extra, which the host triggers through the OnExtra
 * callback registered at construction.
 */
using System;
using System.Threading;

internal sealed class WorkloadChannelController: IStateMachine
{
    private IEventHost host;
    /// <summary>
    /// Written by the caller's thread and by pool threads, and read by runners to check that their
    /// step is still current.
    /// </summary>
    private volatile WorkloadCommand state;
    private ChangeHandler changeHandlers;
    private HandleResult lastResult;
    /// <summary>
    /// Holds the text of the last exception from the host; reading it through LastResult(out)
    /// clears it, so each message is reported once.
    /// </summary>
    private volatile string lastMessage = String.Empty;

    public EventWaitHandle ReadyEvent = new EventWaitHandle(true, EventResetMode.ManualReset);
    public EventWaitHandle DoneEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

    public WorkloadChannelController(IEventHost host)
    {
        this.host = host;
        this.host.Register(this.OnExtra);
    }

    public WorkloadCommand State
    {
        get
        {
            return this.state;
        }
    }

    /// <summary>
    /// Exit is final: once it is reached, the state stays Exit and no handler runs, though the
    /// events are still set to match. For example, with the state at Exit, SetState(Work) leaves
    /// Exit, sets ReadyEvent, resets DoneEvent and notifies nobody.
    /// </summary>
    public void SetState(WorkloadCommand newState)
    {
        bool changed = false;
        if (this.state != WorkloadCommand.Exit)
        {
            this.state = newState;
            changed = true;
        }

        if (this.state == WorkloadCommand.Idle || this.state == WorkloadCommand.Exit)
        {
            this.ReadyEvent.Set();
        }
        else
        {
            this.ReadyEvent.Reset();
        }

        if (this.state == WorkloadCommand.Extra)
        {
            this.DoneEvent.Set();
        }
        else
        {
            this.DoneEvent.Reset();
        }

        // Handlers run synchronously here, so the caller of SetState waits until every handler
        // returns.
        if (changed && this.changeHandlers != null)
        {
            this.changeHandlers(this, new StateChangedEventArgs(this.state));
        }
    }

    public void Subscribe(ChangeHandler handler)
    {
        // Lock-free update: Combine builds a new delegate from the value read, and CompareExchange
        // installs it only if no other thread replaced the field in between; otherwise the loop
        // retries with the newer value.
        ChangeHandler expected, current = this.changeHandlers;
        do
        {
            expected = current;
            ChangeHandler combined = (ChangeHandler) System.Delegate.Combine(expected, handler);
            current = System.Threading.Interlocked.CompareExchange(ref this.changeHandlers, combined, expected);
        }
        while (current != expected);
    }

    public void Unsubscribe(ChangeHandler handler)
    {
        ChangeHandler expected, current = this.changeHandlers;
        do
        {
            expected = current;
            ChangeHandler remaining = (ChangeHandler) System.Delegate.Remove(expected, handler);
            current = System.Threading.Interlocked.CompareExchange(ref this.changeHandlers, remaining, expected);
        }
        while (current != expected);
    }

    public bool WaitReady(int timeout)
    {
        return this.ReadyEvent.WaitOne(timeout);
    }

    public bool WaitDone(int timeout)
    {
        return this.DoneEvent.WaitOne(timeout);
    }

    public HandleResult LastResult()
    {
        return this.lastResult;
    }

    public HandleResult LastResult(out string message)
    {
        message = this.lastMessage;
        this.lastMessage = String.Empty;

        return this.lastResult;
    }

    public void LoadSettings(string settingsText)
    {
        // Each call loads the settings into a new record and hands it to the host.
        var record = ChecksumFactory.CreateRecord();
        record.Load(settingsText);
        this.host.LoadSettings(record);
    }

    public string Results
    {
        get
        {
            return this.host.GetResults();
        }
    }

    private void RunSingleInit(object item)
    {
        // If another command replaced the state before this pool thread ran, the host is not
        // called and the step reports an error.
        if (this.State == WorkloadCommand.SingleInit)
        {
            // Starts as Failed, so an exception from the host maps to SingleInitError and its text
            // is kept in lastMessage.
            OperationOutcome outcome = OperationOutcome.Failed;
            try
            {
                outcome = this.host.SingleInit();
            }
            catch (Exception ex)
            {
                this.lastMessage = ex.ToString();
            }

            switch (outcome)
            {
                case OperationOutcome.Success:
                    this.lastResult = HandleResult.SingleInitOk;
                    break;
                case OperationOutcome.Cancelled:
                    this.lastResult = HandleResult.SingleInitCancel;
                    break;
                case OperationOutcome.Failed:
                    this.lastResult = HandleResult.SingleInitError;
                    break;
                // Any other outcome leaves lastResult as it was before the step.
                default:
                    break;
            }
        }
        else
        {
            this.lastResult = HandleResult.SingleInitError;
        }

        // lastResult must be assigned before this, because the Idle notification reads it through
        // LastResult.
        this.SetState(WorkloadCommand.Idle);
    }

    private void RunInit(object item)
    {
        if (this.State == WorkloadCommand.Init)
        {
            OperationOutcome outcome = OperationOutcome.Failed;
            try
            {
                outcome = this.host.Init();
            }
            catch (Exception ex)
            {
                this.lastMessage = ex.ToString();
            }

            switch (outcome)
            {
                case OperationOutcome.Success:
                    this.lastResult = HandleResult.InitOk;
                    break;
                case OperationOutcome.Cancelled:
                    this.lastResult = HandleResult.InitCancel;
                    break;
                case OperationOutcome.Failed:
                    this.lastResult = HandleResult.InitError;
                    break;
                default:
                    break;
            }
        }
        else
        {
            this.lastResult = HandleResult.InitError;
        }

        this.SetState(WorkloadCommand.Idle);
    }

    private void RunWork(object item)
    {
        if (this.State == WorkloadCommand.Work)
        {
            OperationOutcome outcome = OperationOutcome.Failed;
            try
            {
                outcome = this.host.Work();
            }
            catch (Exception ex)
            {
                this.lastMessage = ex.ToString();
            }

            switch (outcome)
            {
                case OperationOutcome.Success:
                    this.lastResult = HandleResult.WorkOk;
                    break;
                case OperationOutcome.Cancelled:
                    this.lastResult = HandleResult.WorkCancel;
                    break;
                // Only Work maps BatteryDepleted; in the other runners that outcome falls to the
                // default case.
                case OperationOutcome.BatteryDepleted:
                    this.lastResult = HandleResult.BatteryDepleted;
                    break;
                case OperationOutcome.Failed:
                    this.lastResult = HandleResult.WorkError;
                    break;
                default:
                    break;
            }
        }
        else
        {
            this.lastResult = HandleResult.WorkError;
        }

        this.SetState(WorkloadCommand.Idle);
    }

    private void RunDeinit(object item)
    {
        if (this.State == WorkloadCommand.Deinit)
        {
            // Deinit reports success as a bool, so both an exception and false give DeinitError.
            bool succeeded = false;
            try
            {
                succeeded = this.host.Deinit();
            }
            catch (Exception ex)
            {
                this.lastMessage = ex.ToString();
            }

            if (succeeded)
            {
                this.lastResult = HandleResult.DeinitOk;
            }
            else
            {
                this.lastResult = HandleResult.DeinitError;
            }
        }
        else
        {
            this.lastResult = HandleResult.DeinitError;
        }

        this.SetState(WorkloadCommand.Idle);
    }

    /// <summary>
    /// Returns at once; the outcome arrives later as an Idle notification from the pool thread.
    /// </summary>
    public void SingleInit()
    {
        this.SetState(WorkloadCommand.SingleInit);
        ThreadPool.QueueUserWorkItem(this.RunSingleInit);
    }

    public void Init()
    {
        this.SetState(WorkloadCommand.Init);
        ThreadPool.QueueUserWorkItem(this.RunInit);
    }

    public void Work()
    {
        this.SetState(WorkloadCommand.Work);
        ThreadPool.QueueUserWorkItem(this.RunWork);
    }

    public void Finish()
    {
        // Forwarded to the host without a state change. Cancel behaves the same way.
        this.host.Finish();
    }

    public void Deinit()
    {
        this.SetState(WorkloadCommand.Deinit);
        ThreadPool.QueueUserWorkItem(this.RunDeinit);
    }

    public void Cancel()
    {
        this.host.Cancel();
    }

    public void Exit()
    {
        this.host.Exit();
    }

    /// <summary>
    /// Registered with the host in the constructor. Moving to Extra opens DoneEvent and sends a
    /// notification, and the runner still sets Idle when the host returns.
    /// </summary>
    public void OnExtra(Object sender, EventArgs e)
    {
        this.SetState(WorkloadCommand.Extra);
    }
}
