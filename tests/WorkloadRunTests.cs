/*
 * Runs configurations through WorkloadRunner against the workload in the test folder and checks
 * what it writes back: statuses, results and timestamps, failing steps, cancellation, a shared
 * stay-alive process, a missing binary, a disabled workload, a wrapper that floods standard error,
 * and the host ending on closed input.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class WorkloadRunTests
{
    [Fact]
    public void SetRunsThroughTheStandInWorkload()
    {
        XElement config = Runs.Config(Preset.PresetLevel.Performance, Runs.Sets(true));
        Runs.Run(config);

        XElement set = Runs.SetResult(config, SettingKeys.GraphicsTest1Name);
        Assert.Equal("0", (string)set.Element("status").Attribute("code"));
        Assert.Equal("OK", (string)set.Element("status"));
        Assert.NotNull(set.Element("time_work_begin"));
        XElement workload = Runs.WorkloadResult(config, SettingKeys.GraphicsTest1Name);
        Assert.True(double.Parse((string)workload.Element("primary_result"), System.Globalization.CultureInfo.InvariantCulture) > 0);
        Assert.Equal("fps", (string)workload.Element("primary_result").Attribute("unit"));
        Assert.NotNull(workload.Element("checksum"));
        Assert.Equal(Runs.Bin, (string)workload.Element("log_path"));
        // The extra time comes strictly before the work end, and each stage's begin is no later
        // than its end.
        Assert.True(DateTime.Parse((string)workload.Element("time_work_extra")) < DateTime.Parse((string)workload.Element("time_work_end")));
        foreach (string stage in new[] { "single_init", "init", "work", "deinit" })
        {
            Assert.True(DateTime.Parse((string)workload.Element("time_" + stage + "_begin")) <= DateTime.Parse((string)workload.Element("time_" + stage + "_end")));
        }
    }

    [Theory]
    [InlineData("singleinit", false, 1, 1, "0")]
    [InlineData("init", false, 2, 2, "0")]
    [InlineData("work", false, 3, 3, "0")]
    [InlineData("init", true, 0, 2, "2.50000")]
    public void FailingStepSetsStatusAndScore(string step, bool allowFail, int setCode, int workloadCode, string primary)
    {
        // fail_step names the step the workload fails in. Without AllowFail the set code is 1, 2
        // or 3 for singleinit, init and work, the workload code matches, the primary result is "0"
        // and a FatalError is raised; with AllowFail a failed init leaves the set at 0, the
        // workload at 2 and the primary result at the 2.5 default, written with five decimals.
        XElement config = Runs.Config(Preset.PresetLevel.Performance, Runs.Sets(true),
            Runs.Setting("fail_step", step), Runs.Setting(ConfigKeys.AllowFail, allowFail ? "1" : "0"), Runs.Setting(ConfigKeys.DefaultFailResult, "2.5"));
        var events = Runs.Run(config);

        Assert.Equal(setCode.ToString(), (string)Runs.SetResult(config, SettingKeys.GraphicsTest1Name).Element("status").Attribute("code"));
        XElement workload = Runs.WorkloadResult(config, SettingKeys.GraphicsTest1Name);
        Assert.Equal(workloadCode.ToString(), (string)workload.Element("status").Attribute("code"));
        Assert.Equal(primary, (string)workload.Element("primary_result"));
        Assert.Equal(!allowFail, events.Any(e => e.EventType == LogSource.DisplayTarget.FatalError));
    }

    [Fact]
    public void CancelStopsTheWorkingWorkload()
    {
        XElement config = Runs.Config(Preset.PresetLevel.Performance, Runs.Sets(true), Runs.Setting(ConfigKeys.Runtime, "60000"));
        Stopwatch clock = Stopwatch.StartNew();
        Runs.Run(config, (runner, status) =>
        {
            // Cancelling on the WorkBegin event must stop a workload whose runtime setting is far
            // longer than the run is allowed, leaving the set with code 4.
            if (status.EventType == LogSource.DisplayTarget.WorkBegin)
                runner.Cancel();
        });

        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30));
        XElement set = Runs.SetResult(config, SettingKeys.GraphicsTest1Name);
        Assert.Equal("4", (string)set.Element("status").Attribute("code"));
        Assert.Equal("Canceled", (string)set.Element("status"));
    }

    [Fact]
    public void StayAliveSharesOneWorkloadProcessAcrossSets()
    {
        // Each workload reports its process id as a quantity.
        Func<XElement, string, string> processOf = (config, set) =>
            (string)Runs.WorkloadResult(config, set).Element("quantities").Elements("quantity").Single(q => (string)q.Attribute("id") == "process_id");

        XElement shared = Runs.Config(Preset.PresetLevel.Performance, Runs.Sets(true, true),
            Runs.Setting(ConfigKeys.StayAlive, "1"), Runs.Setting(ConfigKeys.StayAliveTag, "graphics"));
        Runs.Run(shared);
        XElement separate = Runs.Config(Preset.PresetLevel.Performance, Runs.Sets(true, true));
        Runs.Run(separate);

        // With StayAlive and a shared tag both sets report one process id, and the second still
        // ends with code 0; without them each set starts its own process.
        Assert.Equal(processOf(shared, SettingKeys.GraphicsTest1Name), processOf(shared, SettingKeys.GraphicsTest2Name));
        Assert.NotEqual(processOf(separate, SettingKeys.GraphicsTest1Name), processOf(separate, SettingKeys.GraphicsTest2Name));
        Assert.Equal("0", (string)Runs.SetResult(shared, SettingKeys.GraphicsTest2Name).Element("status").Attribute("code"));
    }

    [Fact]
    public void MissingBinaryFailsItsSetWithAnError()
    {
        XElement config = Runs.Config(Preset.PresetLevel.Performance, Runs.Sets(true));
        // Only the Binary setting changes, so the run gets as far as starting the process and
        // fails there.
        config.Descendants("setting").Single(s => (string)s.Element("name") == ConfigKeys.Binary).Element("value").Value = "missing.exe";
        var events = Runs.Run(config);

        Assert.Contains(events, e => e.EventType == LogSource.DisplayTarget.FatalError && e.Message.EndsWith("Initializing process failed."));
        Assert.Equal("1", (string)Runs.SetResult(config, SettingKeys.GraphicsTest1Name).Element("status").Attribute("code"));
        // The failure ends its set with code 1, yet the run still goes on to BenchmarkEnd as its
        // last event.
        Assert.Equal(LogSource.DisplayTarget.BenchmarkEnd, events.Last().EventType);
    }

    [Fact]
    public void DisabledWorkloadIsSkippedWithoutError()
    {
        XElement config = Runs.Config(Preset.PresetLevel.Performance, Runs.Sets(true));
        // Enabled is set to 0 on the workload itself rather than among the globals.
        config.Descendants("workload").Single().Element("settings").Add(Runs.Setting(ConfigKeys.Enabled, "0"));
        var events = Runs.Run(config);

        Assert.DoesNotContain(events, e => e.EventType == LogSource.DisplayTarget.FatalError);
        Assert.Equal(LogSource.DisplayTarget.BenchmarkEnd, events.Last().EventType);
    }

    /// <summary>
    /// A wrapper that writes more to standard error than a pipe holds before it starts the workload.
    /// </summary>
    [Fact]
    public void ChattyWrapperStillRunsTheWorkload()
    {
        // The shell writes 200000 bytes to standard error and then replaces itself with mono
        // running the workload path it reads from the environment; code 0 shows the workload still
        // started.
        XElement config = Runs.Config(Preset.PresetLevel.Performance, Runs.Sets(true), Runs.Setting(ConfigKeys.IpcTimeout, "5000"),
            Runs.Setting(ConfigKeys.WorkloadWrapperBinary, "/bin/sh"),
            Runs.Setting(ConfigKeys.WorkloadWrapperArguments, "-c 'head -c 200000 /dev/zero >&2; exec mono \"$PCMARK_WORKLOAD_BIN\"'"));
        Runs.Run(config);

        Assert.Equal("0", (string)Runs.SetResult(config, SettingKeys.GraphicsTest1Name).Element("status").Attribute("code"));
    }

    [Fact]
    public void ChildHostEndsCleanlyWhenInputEndsInASettingsBlock()
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + System.IO.Path.Combine(Runs.Bin, "Workload.exe") + "\"");
        start.UseShellExecute = false;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using (Process child = Process.Start(start))
        {
            // Input ends after settings_begin and one settings_more line with no closing line; the
            // host must still print its 0 Ready line and exit with code 0.
            child.StandardInput.Write("settings_begin\nsettings_more runtime 5\n");
            child.StandardInput.Close();
            // ReadToEnd on each stream returns only once the host closes it, so both reads end
            // before the exit check.
            child.StandardError.ReadToEnd();
            Assert.StartsWith("0 Ready", child.StandardOutput.ReadToEnd());
            child.WaitForExit();
            Assert.Equal(0, child.ExitCode);
        }
    }
}
