/*
 * Checks the Logger: a session writes timestamped status lines to a log file inside a named run
 * folder and hands each same line to subscribers, and a new session removes run folders beyond its
 * limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class RunLogTests : IDisposable
{
    /// <summary>
    /// The run history lives in the user's isolated storage; the tests keep theirs apart from the
    /// launcher's, whose pruning would otherwise reach real run folders.
    /// </summary>
    public RunLogTests()
    {
        // xUnit makes a new instance for each test and disposes it afterwards, so the prefix is
        // set before every test and cleared after it.
        InstallStore.SetFilePrefix("tests");
    }

    public void Dispose()
    {
        InstallStore.SetFilePrefix(string.Empty);
    }

    [Fact]
    public void LinesGoToTheFileAndSubscribers()
    {
        // A fresh temporary folder per test keeps runs apart and is deleted at the end.
        string results = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        IReportQueue logger = new Logger();
        List<string> seen = new List<string>();
        logger.Subscribe((sender, e) => seen.Add(e.GetText()));
        logger.BeginSession(results, "run1", "run.log", false, 5, new StatusFormatter());
        LogSource status = new LogSource { EventType = LogSource.DisplayTarget.Result, WorkSetName = "GraphicsTest1", Workload = "GraphicsTest1", Message = "42.5 fps" };
        logger.LogStatus(status);
        logger.EndSession();

        string line = File.ReadAllLines(Path.Combine(results, "run1", "run.log"))[0];
        // The line is a timestamp up to the first space, then the event type, set and workload
        // joined by a slash, and the message.
        Assert.EndsWith(" Result GraphicsTest1/GraphicsTest1: 42.5 fps", line);
        Assert.True(DateTime.TryParse(line.Substring(0, line.IndexOf(' ')), out DateTime unused));
        Assert.Equal(new[] { line }, seen);
        Directory.Delete(results, true);
    }

    [Fact]
    public void OldRunFoldersArePrunedPastMaxResults()
    {
        string results = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Logger logger = new Logger();
        logger.BeginSession(results, "old", "run.log", false, 5, new StatusFormatter());
        logger.EndSession();
        // A session with a limit of 1 removes the older run folder and keeps only the new one.
        logger.BeginSession(results, "new", "run.log", false, 1, new StatusFormatter());
        logger.EndSession();

        Assert.False(Directory.Exists(Path.Combine(results, "old")));
        Assert.True(File.Exists(Path.Combine(results, "new", "run.log")));
        Directory.Delete(results, true);
    }
}
