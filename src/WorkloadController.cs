/*
 * Runs a workload in a child process and drives it from the parent side of the line protocol.
 * SingleInit starts the child on first use, waits for its Ready and watchdog replies, sends the
 * loaded settings, and sends singleinit only on SettingsOk; Init, Work and Deinit set their state
 * and queue their command. Pool threads write commands to the child's standard input through
 * ProcessCommand. Replies arrive on the process's output event, where OnOutputReceived stores the
 * code and message, moves the state and signals responseEvent. WaitReady and WaitDone block until
 * a step is reported done or the child signals extra work.
 */
using System;
using System.Diagnostics;
using System.Threading;

internal sealed class WorkloadController: IStateMachine
{
    /// <summary>
    /// Milliseconds that WaitForResult waits for one reply line. LoadSettings may replace it from
    /// settings.
    /// </summary>
    private int ipcTimeout = 60000;

    /// <summary>
    /// Set while the state is Idle or Exit, so it starts set; SetState keeps it in step.
    /// </summary>
    public EventWaitHandle ReadyEvent = new EventWaitHandle(true, EventResetMode.ManualReset);
    public EventWaitHandle DoneEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
    /// <summary>
    /// Auto-reset, so each ResultsEnd releases one waiting Results read.
    /// </summary>
    public EventWaitHandle ResultsFinishedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
    /// <summary>
    /// Signalled after each reply line. WaitForResult consumes it, and LastResult resets it so that
    /// a later wait needs a fresh reply.
    /// </summary>
    private EventWaitHandle responseEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
    private volatile WorkloadCommand state = WorkloadCommand.Idle;

    /// <summary>
    /// Also serves as the lock for writing to the child and for killing it, so a kill cannot land
    /// in the middle of a write.
    /// </summary>
    private Process process = new Process();
    private bool started;
    private ConfigStore settings = new ConfigStore();

    private ChangeHandler changeHandlers;
    private HandleResult lastResult;
    private volatile string lastMessage = null;
    /// <summary>
    /// Cached result text; empty means not fetched yet, so the Results getter asks the child again.
    /// </summary>
    private string results = String.Empty;

    internal WorkloadController()
    {
    }
    /// <summary>
    /// Runs Exit if the object is collected while the child still runs.
    /// </summary>
    ~WorkloadController()
    {
        this.Exit();
    }

    /// <summary>
    /// Asks the child to exit from a pool thread, then waits up to one second for it to exit. The
    /// child is killed only if it is still running then.
    /// </summary>
    public void Exit()
    {
        if (this.started && !this.process.HasExited)
        {
            ThreadPool.QueueUserWorkItem(this.ProcessCommand,
                new PendingCommand(WorkloadCommand.Exit, "exit"));

            if (!this.process.WaitForExit(1000))
            {
                lock(this.process)
                {
                    this.process.Kill();
                }
            }
        }
    }

    public WorkloadCommand State
    {
        get
        {
            return this.state;
        }
    }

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

        if (changed && this.changeHandlers != null)
        {
            this.changeHandlers(this, new StateChangedEventArgs(this.state));
        }
    }

    public void Subscribe(ChangeHandler handler)
    {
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
        this.responseEvent.Reset();
        return this.lastResult;
    }

    public HandleResult LastResult(out string message)
    {
        this.responseEvent.Reset();
        message = this.lastMessage;
        return this.lastResult;
    }

    public void LoadSettings(string settingsText)
    {
        this.settings.Load(settingsText);
        // The setting is a long narrowed to int, and the current timeout is the default when the
        // key is absent.
        this.ipcTimeout = (int) this.settings.GetLong(ConfigKeys.IpcTimeout, this.ipcTimeout);
        // Clearing the cache makes the next Results read fetch the text from the child again.
        this.results = String.Empty;
    }

    public string Results
    {
        get
        {
            // Sends results as an Idle command, so it goes out in any state but Exit, then waits
            // at most 5000 ms for ResultsEnd and returns whatever arrived even on timeout. Reply
            // lines are appended without separators because the child drops the line breaks.
            if (this.results == String.Empty)
            {
                this.QueueCommand(WorkloadCommand.Idle, "results");
                const int resultsTimeout = 5000;
                this.ResultsFinishedEvent.WaitOne(resultsTimeout);
            }
            return this.results;
        }
    }

    private HandleResult WaitForResult()
    {
        if (this.started && !this.process.HasExited)
        {
            // Times out after ipcTimeout milliseconds without a reply line, which is one minute
            // with the 60000 default.
            if (!this.responseEvent.WaitOne(this.ipcTimeout))
            {
                return HandleResult.Timeout;
            }
            return this.lastResult;
        }
        return HandleResult.NotRunning;
    }

    private void OnOutputReceived(Object sender, DataReceivedEventArgs e)
    {
        try
        {
            // Null Data marks the end of the output stream; returning here also skips
            // responseEvent, so no waiter is released for it.
            if (e.Data == null)
            {
                return;
            }

            var separators = new Char[] {' '};
            // Splits at the first space only, so "12 Work OK" gives code 12 and message "Work OK".
            // A line with no space or with a non-numeric code throws and is recorded below as
            // UnknownCommand, with the whole line as the message.
            var parts = e.Data.Split(separators, 2);

            // lastResult is stored before SetState, so handlers notified of the change read the
            // new code through LastResult.
            this.lastResult = (HandleResult) Int64.Parse(parts[0]);
            this.lastMessage = parts[1];

            // Completion codes return the state to Idle, which releases WaitReady waiters. WorkExtra
            // moves to Extra. The Results codes only build the result text.
            switch (this.lastResult)
            {
                case HandleResult.Ready:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.SingleInitOk:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.SingleInitCancel:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.SingleInitError:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.InitOk:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.InitCancel:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.InitError:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.WorkOk:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.WorkCancel:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.WorkError:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.WorkExtra:
                    this.SetState(WorkloadCommand.Extra);
                    break;
                case HandleResult.BatteryDepleted:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.DeinitOk:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.DeinitError:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.ResultsBegin:
                    this.results = string.Empty;
                    break;
                case HandleResult.ResultsLine:
                    this.results += this.lastMessage;
                    break;
                case HandleResult.ResultsEnd:
                    this.ResultsFinishedEvent.Set();
                    break;
                case HandleResult.SettingsOk:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                case HandleResult.SettingsFailed:
                    this.SetState(WorkloadCommand.Idle);
                    break;
                // The child's ExitOk makes Exit final here as well, so later commands are dropped.
                case HandleResult.ExitOk:
                    this.SetState(WorkloadCommand.Exit);
                    break;
                default:
                    break;
            }
        }
        catch (Exception)
        {
            this.lastResult = HandleResult.UnknownCommand;
            this.lastMessage = e.Data == null ? String.Empty : e.Data;
        }
        // Signalled for each non-null line, parsed or not, so a pending WaitForResult wakes for
        // it.
        this.responseEvent.Set();
    }

    private void OnErrorReceived(Object sender, DataReceivedEventArgs e)
    {
    }

    /// <summary>
    /// Only an exit that comes before the state reaches Exit counts as unexpected. The move to Exit
    /// opens ReadyEvent, so waiters such as the settings loop in SingleInit end.
    /// </summary>
    private void OnProcessExited(Object sender, EventArgs e)
    {
        if (this.State != WorkloadCommand.Exit)
        {
            this.lastResult = HandleResult.NotRunning;
            this.lastMessage = "Process exited unexpectedly";
            this.SetState(WorkloadCommand.Exit);
        }
    }

    private void Write(String line)
    {
        lock(this.process)
        {
            if (this.started && !this.process.HasExited)
            {
                // The text goes to the base stream as UTF-8 bytes, bypassing the writer's encoder,
                // and only the newline goes through the writer. The two stay in order because each
                // call flushes the writer before the lock is released.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line);
                this.process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                this.process.StandardInput.WriteLine();
                this.process.StandardInput.Flush();
            }
        }
    }

    /// <summary>
    /// Returns at once; the write happens later on a pool thread, so commands queued close together
    /// may reach the child in either order.
    /// </summary>
    public void QueueCommand(WorkloadCommand command, String argument)
    {
        ThreadPool.QueueUserWorkItem(this.ProcessCommand, new PendingCommand(command, argument));
    }

    public void ProcessCommand(Object item)
    {
        var pending = (PendingCommand) item;

        // Once the state is Exit nothing more is written, not even exit itself.
        if (this.State == WorkloadCommand.Exit)
        {
            return;
        }

        switch (pending.Command)
        {
            case WorkloadCommand.Settings:
                // Lifecycle commands are written only if the state still names them when the pool
                // thread runs, so a later SetState in between drops this one.
                if (this.State == pending.Command)
                {
                    this.Write(pending.Argument + "_begin");
                    var separators = new Char[] {'\r', '\n'};
                    var lines = this.settings.ToString().Split(separators, StringSplitOptions.RemoveEmptyEntries);

                    foreach (String line in lines)
                    {
                        // Each setting line goes out as settings_more, a space and the line taken
                        // from the ConfigStore text, which is the form the child host's block
                        // reader expects.
                        this.Write(pending.Argument + "_more " + line);
                    }
                    this.Write(pending.Argument + "_end");
                }
                break;
            case WorkloadCommand.SingleInit:
            case WorkloadCommand.Init:
            case WorkloadCommand.Work:
            case WorkloadCommand.Deinit:
                if (this.State == pending.Command)
                {
                    this.Write(pending.Argument);
                }
                break;
            case WorkloadCommand.Extra:
                break;
            // Idle and Exit carry results, cancel, finish and exit, which are written in any state
            // but Exit.
            case WorkloadCommand.Idle:
            case WorkloadCommand.Exit:
                this.Write(pending.Argument);
                break;
        }
    }

    /// <summary>
    /// Pairs the state a command belongs to with the text to write, so both pass through the thread
    /// pool's single object argument.
    /// </summary>
    private class PendingCommand
    {
        public WorkloadCommand Command;
        public string Argument;

        public PendingCommand(WorkloadCommand command, string argument)
        {
            this.Command = command;
            this.Argument = argument;
        }
    }

    public void SingleInit()
    {
        this.results = String.Empty;
        if (this.StartProcess())
        {
            this.SetState(WorkloadCommand.Settings);
            this.QueueCommand(WorkloadCommand.Settings, "settings");
            // Waits in 100 ms steps, with no overall limit, until the settings reply returns the
            // state to Idle or the child's exit sets Exit.
            do
            {
            }
            while(!this.WaitReady(100));

            // SettingsOk goes on to singleinit; any other reply leaves the state Idle with that
            // code in lastResult.
            var result = this.LastResult();
            if (HandleResult.SettingsOk == result)
            {
                this.SetState(WorkloadCommand.SingleInit);
                this.QueueCommand(WorkloadCommand.SingleInit, "singleinit");
            }
        }
        else
        {
            this.lastResult = HandleResult.SingleInitError;
            this.lastMessage = "Initializing process failed.";
            this.SetState(WorkloadCommand.Exit);
        }
    }

    private bool StartProcess()
    {
        // Starts the child only once; later calls report success without checking that it still
        // runs.
        if (this.started)
        {
            return true;
        }

        var success = true;
        var previousErrorMode = SetErrorMode(SemFailCriticalErrors | SemNoGpFaultErrorBox);

        String binary = this.settings.GetPath(ConfigKeys.Binary);
        String wrapper = this.settings.GetString(ConfigKeys.WorkloadWrapperBinary);
        String wrapperArguments = this.settings.GetString(ConfigKeys.WorkloadWrapperArguments);

        // Set in this process so the wrapper's argument text can name them in %NAME% form for
        // ExpandEnvironmentVariables, and so the child inherits them.
        Environment.SetEnvironmentVariable("PCMARK_WORKLOAD_BIN", binary);
        Environment.SetEnvironmentVariable("PCMARK_WRAPPER_BIN", wrapper);

        String fileName;
        String arguments;

        // With a wrapper, the wrapper runs with its expanded arguments and gets the binary path
        // only through the environment; otherwise the binary runs with no arguments.
        if (wrapper != String.Empty)
        {
            fileName = wrapper;
            arguments = wrapperArguments;
            arguments = Environment.ExpandEnvironmentVariables(arguments);
        }
        else
        {
            fileName = binary;
            arguments = String.Empty;
        }

        var startInfo = process.StartInfo;
        {
            startInfo.CreateNoWindow = true;
            startInfo.FileName = fileName;
            startInfo.Arguments = arguments;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = new System.Text.UTF8Encoding(false);
        }

        process.OutputDataReceived += this.OnOutputReceived;
        process.ErrorDataReceived += this.OnErrorReceived;
        process.Exited += this.OnProcessExited;
        // Needed for Exited to fire, which is how an unexpected exit moves this controller to
        // Exit.
        process.EnableRaisingEvents = true;

        // A binary or wrapper that cannot be started counts as a start that failed.
        bool launched = false;
        try
        {
            launched = this.process.Start();
        }
        catch (Exception)
        {
        }

        if (launched)
        {
            this.started = true;
            // An optional pause in milliseconds after start; it is 0 when the setting is absent.
            int debugSleep = (int) this.settings.GetLong(ConfigKeys.DebugSleep, 0L);
            if (debugSleep != 0)
            {
                System.Threading.Thread.Sleep(debugSleep);
            }

            this.process.BeginOutputReadLine();
            // Standard error is read and dropped, so a child that writes much there does not block
            // on a full pipe.
            this.process.BeginErrorReadLine();
            if (HandleResult.Ready == this.WaitForResult())
            {
                // Sends this process's id so the child can stop when the parent exits.
                this.Write("watchdog " + System.Diagnostics.Process.GetCurrentProcess().Id);
                if (HandleResult.WatchdogOk != this.WaitForResult())
                {
                    this.lastResult = HandleResult.SingleInitError;
                    this.lastMessage = "Workload watchdog did not start properly";
                    success = false;
                }
            }
            else
            {
                this.lastResult = HandleResult.SingleInitError;
                this.lastMessage = "Workload did not salute properly";
                success = false;
            }
        }
        else
        {
            // Nothing runs, so the handlers come off again and a later call subscribes them once.
            process.OutputDataReceived -= this.OnOutputReceived;
            process.ErrorDataReceived -= this.OnErrorReceived;
            process.Exited -= this.OnProcessExited;
            this.lastResult = HandleResult.SingleInitError;
            this.lastMessage = "Workload process did not start properly";
            success = false;
        }

        // The error mode saved before the start is restored before returning.
        SetErrorMode(previousErrorMode);

        return success;
    }

    /// <summary>
    /// Win32 SetErrorMode flags that turn off the system's critical-error and fault dialogs while
    /// the child starts.
    /// </summary>
    private const int SemFailCriticalErrors = 0x0001;
    private const int SemNoGpFaultErrorBox = 0x0002;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern int SetErrorMode(int wMode);

    public void Init()
    {
        // The state is set before queueing because ProcessCommand writes the command only if the
        // state still matches.
        this.SetState(WorkloadCommand.Init);
        this.QueueCommand(WorkloadCommand.Init, "init");
    }

    public void Work()
    {
        this.SetState(WorkloadCommand.Work);
        this.QueueCommand(WorkloadCommand.Work, "work");
    }

    public void Deinit()
    {
        this.SetState(WorkloadCommand.Deinit);
        this.QueueCommand(WorkloadCommand.Deinit, "deinit");
    }

    public void Cancel()
    {
        // Queued as Idle so it is written whatever step is running; the state is not changed here.
        this.QueueCommand(WorkloadCommand.Idle, "cancel");
    }

    public void Finish()
    {
        this.QueueCommand(WorkloadCommand.Idle, "finish");
    }

     public void Shutdown()
    {
        // Unlike Exit, this only queues exit and neither waits for the child nor kills it.
        this.QueueCommand(WorkloadCommand.Exit, "exit");
    }
}
