/*
 * Serves the child end of a line protocol over standard input and output. Serve wraps the given
 * machine, subscribes to its state changes, announces Ready, then reads one command per line,
 * matches it by prefix and hands it to the machine. Reading stops on exit, at end of input, or
 * once the watched parent process has gone, and the machine's Exit is called after that. Replies
 * are single lines holding a numeric HandleResult code, a space and a message. Step outcomes are
 * sent by OnStateChanged, which runs on whichever thread changed the machine's state, not by the
 * read loop.
 */
using System;
using System.IO;
using System.Text;

internal sealed class WorkloadChildHost: IAttachable
{
    private IStateMachine machine;
    private WorkloadCommand lastState;

    private StreamReader reader;
    private StreamWriter writer;
    private bool finished;
    private bool parentExited;

    public WorkloadChildHost()
    {
    }

    public void Serve(IEventHost host)
    {
        // A channel controller wraps the host, so steps run on pool threads while this thread
        // keeps reading commands.
        IStateMachine controller = new WorkloadChannelController(host);
        this.Serve(controller);
    }

    public void Serve(IStateMachine controller)
    {
        this.machine = controller;
        this.lastState = controller.State;

        // Subscribing before Ready is sent means no state change after the announcement goes
        // unreported.
        machine.Subscribe(this.OnStateChanged);

        // UTF8Encoding(false) writes no byte order mark, which would otherwise come before the
        // first reply line.
        reader = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false));
        writer = new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false));

        this.Send(HandleResult.Ready, "Ready");

        // parentExited is checked only here, before each read, so a read that is already waiting
        // is not interrupted by the parent's exit.
        while (!finished)
        {
            if (parentExited)
            {
                // Parent process has exited
                break;
            }

            String line = this.ReadLine();
            // A null line means end of input and, like exit, ends the loop. Matching is by prefix,
            // so text after a command word is ignored except where it is parsed below.
            if (line != null && !line.StartsWith("exit"))
            {
                if (line.StartsWith("singleinit"))
                {
                    machine.SingleInit();
                }
                else if (line.StartsWith("init"))
                {
                    machine.Init();
                }
                else if (line.StartsWith("work"))
                {
                    machine.Work();
                }
                else if (line.StartsWith("deinit"))
                {
                    machine.Deinit();
                }
                else if (line.StartsWith("status"))
                {
                    // Answered directly without touching the machine, so it works while a step is
                    // running.
                    this.Send(HandleResult.StatusOk, "OK");
                }
                else if (line.StartsWith("cancel"))
                {
                    machine.Cancel();
                }
                else if (line.StartsWith("finish"))
                {
                    machine.Finish();
                }
                else if (line.StartsWith("results"))
                {
                    // The text is split on CR and LF with empty lines dropped, and each remaining
                    // line becomes one ResultsLine reply between ResultsBegin and ResultsEnd, so
                    // blank lines in the results are never sent.
                    String text = this.machine.Results;
                    var separators = new Char[] {'\r', '\n'};

                    String[] resultLines = text.Split(separators, StringSplitOptions.RemoveEmptyEntries);

                    this.Send(HandleResult.ResultsBegin, "Results coming up");

                    foreach (String resultLine in resultLines)
                    {
                        this.Send(HandleResult.ResultsLine, resultLine);
                    }

                    this.Send(HandleResult.ResultsEnd, "Results finished");
                }
                else if (line.StartsWith("settings_begin"))
                {
                    var sb = new System.Text.StringBuilder();
                    // Reads until a line that does not start with settings_more, or the end of
                    // input. Substring keeps the separating space, so each setting line reaches
                    // LoadSettings with a leading space.
                    while ((line = this.ReadLine()) != null && line.StartsWith("settings_more"))
                    {
                        sb.AppendLine(line.Substring("settings_more".Length));
                    }

                    if (line != null && line.StartsWith("settings_end"))
                    {
                        // The acknowledgement goes out before LoadSettings applies the settings.
                        this.Send(HandleResult.SettingsOk, "Settings OK");
                        this.machine.LoadSettings(sb.ToString());
                    }
                    else
                    {
                        // Any other line ends the block, and that line is consumed without being
                        // dispatched. At the end of input the next read ends the loop.
                        this.Send(HandleResult.SettingsFailed, "Settings failed");
                    }
                }
                else if (line.StartsWith("watchdog"))
                {
                    try
                    {
                        // The rest of the line holds the parent's process id after a space, which
                        // Parse accepts as leading white space; "watchdog 4242" parses to 4242. A
                        // bad number or a process that is not running throws and is answered with
                        // WatchdogFailed.
                        int parentId = Int32.Parse(line.Substring("watchdog".Length));
                        var parent = System.Diagnostics.Process.GetProcessById(parentId);

                        if (parent != null)
                        {
                            // EnableRaisingEvents must be on for Exited to fire.
                            parent.EnableRaisingEvents = true;
                            parent.Exited += OnParentExited;
                            this.Send(HandleResult.WatchdogOk, "Watchdog OK");
                        }
                        else
                        {
                            this.Send(HandleResult.WatchdogFailed, "Watchdog failed");
                        }
                    }
                    catch (Exception)
                    {
                        this.Send(HandleResult.WatchdogFailed, "Watchdog failed");
                    }
                }
                else
                {
                    this.Send(HandleResult.UnknownCommand, "Unknown command");
                }
            }
            else
            {
                finished = true;
            }
        }
        // Reached in the same way after exit, end of input or the parent's exit.
        machine.Exit();
    }

    public void OnParentExited(Object sender, System.EventArgs e)
    {
        parentExited = true;
    }
    /// <summary>
    /// Send(HandleResult.Ready, "Ready") writes the enum's numeric value, a space and Ready.
    /// Flushing each line lets the reader see it at once.
    /// </summary>
    private void Send(HandleResult result, String message)
    {
        writer.WriteLine("{0} {1}", (long) result, message);
        writer.Flush();
    }

    private String ReadLine()
    {
        return reader.ReadLine();
    }

    /// <summary>
    /// Translates notifications into replies: entering a step sends its Begin code, Extra sends
    /// WorkExtra, Exit sends ExitOk, and Idle sends the result of the step that just ended.
    /// </summary>
    public void OnStateChanged(Object sender, StateChangedEventArgs args)
    {
        WorkloadCommand state;

        switch (state = args.GetState())
        {
            case WorkloadCommand.Idle:
                String message;
                // This read clears the machine's message, so the error text goes out with this
                // reply only.
                HandleResult result = machine.LastResult(out message);

                switch (result)
                {
                    case HandleResult.SingleInitOk:
                        this.Send(HandleResult.SingleInitOk, "SingleInit OK");
                        break;
                    case HandleResult.SingleInitCancel:
                        this.Send(HandleResult.SingleInitCancel, "SingleInit cancel");
                        break;
                    case HandleResult.SingleInitError:
                        // Error replies append ": " and the message only when one was recorded,
                        // such as an exception text from the host.
                        this.Send(HandleResult.SingleInitError, "SingleInit Error" + (message == String.Empty ? String.Empty : ": " + message));
                        break;
                    case HandleResult.InitOk:
                        this.Send(HandleResult.InitOk, "Init OK");
                        break;
                    case HandleResult.InitCancel:
                        this.Send(HandleResult.InitCancel, "Init cancel");
                        break;
                    case HandleResult.InitError:
                        this.Send(HandleResult.InitError, "Init error" + (message == String.Empty ? String.Empty : ": " + message));
                        break;
                    case HandleResult.WorkOk:
                        this.Send(HandleResult.WorkOk, "Work OK");
                        break;
                    case HandleResult.WorkCancel:
                        this.Send(HandleResult.WorkCancel, "Work cancel");
                        break;
                    case HandleResult.WorkError:
                        this.Send(HandleResult.WorkError, "Work error" + (message == String.Empty ? String.Empty : ": " + message));
                        break;
                    case HandleResult.WorkExtra:
                        this.Send(HandleResult.WorkExtra, "Work extra");
                        break;
                    case HandleResult.BatteryDepleted:
                        this.Send(HandleResult.BatteryDepleted, "Battery depleted");
                        break;
                    case HandleResult.DeinitOk:
                        this.Send(HandleResult.DeinitOk, "Deinit ok");
                        break;
                    case HandleResult.DeinitError:
                        this.Send(HandleResult.DeinitError, "Deinit Error" + (message == String.Empty ? String.Empty : ": " + message));
                        break;
                    // Any other result sends no reply.
                    default:
                        break;
                }
                break;
            case WorkloadCommand.SingleInit:
                this.Send(HandleResult.SingleInitBegin, "Begin SingleInit");
                break;
            case WorkloadCommand.Init:
                this.Send(HandleResult.InitBegin, "Begin Init");
                break;
            case WorkloadCommand.Work:
                this.Send(HandleResult.WorkBegin, "Begin Work");
                break;
            case WorkloadCommand.Extra:
                this.Send(HandleResult.WorkExtra, "Work extra");
                break;
            case WorkloadCommand.Deinit:
                this.Send(HandleResult.DeinitBegin, "Begin Deinit");
                break;
            case WorkloadCommand.Exit:
                this.Send(HandleResult.ExitOk, "Exit OK");
                break;
        }

        this.lastState = args.GetState();
    }
}
