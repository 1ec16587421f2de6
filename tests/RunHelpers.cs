/*
 * Helpers shared by the test classes: build a configuration from a preset and chosen sets, run it
 * on a WorkloadRunner while recording every event, pick set and workload results out of the
 * configuration the run fills in, and make report fragments, an adapter and scored reports from
 * fixed values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// Builds and runs configurations the way the launcher does, against the stand-in workloads beside
/// the test assembly.
/// </summary>
internal static class Runs
{
    /// <summary>
    /// Workloads and logs are looked up in the folder the test assembly runs from.
    /// </summary>
    public static string Bin { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    /// <summary>
    /// Only the three flags set here change; every other option keeps its default.
    /// </summary>
    public static ExclusiveOptions Sets(bool graphicsTest1, bool graphicsTest2 = false, bool physicsTest = false)
    {
        ExclusiveOptions options = new ExclusiveOptions();
        options.GraphicsTest1 = graphicsTest1;
        options.GraphicsTest2 = graphicsTest2;
        options.PhysicsTest = physicsTest;
        return options;
    }

    public static XElement Setting(string name, string value)
    {
        return new XElement("setting", new XElement("name", name), new XElement("value", value));
    }

    /// <summary>
    /// The launcher's configuration for a preset and sets, plus its globals and a short runtime.
    /// </summary>
    public static XElement Config(Preset.PresetLevel preset, ExclusiveOptions sets, params XElement[] globals)
    {
        RenderSettings settings = new RenderSettings();
        settings.ApplyPreset(new Preset(preset));
        XElement config = XmlConverter.ToXElement(new BenchmarkConfigWriter().BuildDocument(settings, sets, new FakeValueBag()));
        // Caller globals follow the settings the writer generated, and then come the binary path,
        // log path and a runtime of 300, which point the run at the workloads in the test folder.
        config.Element("settings").Add(globals);
        config.Element("settings").Add(Setting(ConfigKeys.BaseBinaryPath, Bin), Setting(ConfigKeys.LogPath, Bin), Setting(ConfigKeys.Runtime, "300"));
        return config;
    }

    public static List<LogSource> Run(XElement config, Action<WorkloadRunner, LogSource> onEvent = null)
    {
        List<LogSource> events = new List<LogSource>();
        WorkloadRunner runner = new WorkloadRunner();
        runner.SetConfiguration(config);
        // The handler may run on the runner's own threads, so list additions are locked; onEvent
        // runs outside the lock, so it can call back into the runner, as Cancel does.
        runner.Subscribe((sender, status) =>
        {
            lock (events)
                events.Add(new LogSource { EventType = status.EventType, Message = status.Message, WorkSetName = status.WorkSetName, Workload = status.Workload });
            if (onEvent != null)
                onEvent(runner, status);
        });
        runner.Start();
        Stopwatch clock = Stopwatch.StartNew();
        // The runner writes its results into config itself, which callers read afterwards; the
        // loop polls every 50 ms and fails the test once the run passes 90 seconds.
        while (runner.IsBusy)
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(90), "the run did not end");
            Thread.Sleep(50);
        }
        return events;
    }

    public static XElement SetResult(XElement config, string set)
    {
        // Single throws unless exactly one set has the name; the first result of that set's
        // results element is returned.
        return config.Element("sets").Elements("set").Single(s => (string)s.Element("name") == set).Element("results").Element("result");
    }

    public static XElement WorkloadResult(XElement config, string set)
    {
        // The set must hold exactly one workload anywhere below it.
        return config.Element("sets").Elements("set").Single(s => (string)s.Element("name") == set).Descendants("workload").Single().Element("results").Element("result");
    }

    /// <summary>
    /// A run's sets with one primary result each, as AppendFragment takes them.
    /// </summary>
    public static string Fragment(params string[] setsAndResults)
    {
        XElement sets = new XElement("sets");
        // Arguments are read as name, value pairs, so an odd count throws at i + 1; each set gets
        // one workload of the same name with a single repeat whose primary result is in fps.
        for (int i = 0; i < setsAndResults.Length; i += 2)
        {
            sets.Add(new XElement("set", new XElement("name", setsAndResults[i]),
                new XElement("workloads", new XElement("workload", new XElement("name", setsAndResults[i]),
                    new XElement("results", new XElement("result", new XAttribute("repeat", "1"),
                        new XElement("primary_result", new XAttribute("unit", "fps"), setsAndResults[i + 1])))))));
        }
        return new XElement("benchmark", sets).ToString();
    }

    public static GraphicsAdapter Adapter()
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml("<Adapter><Description>Adapter</Description><VendorId>4318</VendorId><DeviceId>7</DeviceId><SubSysId>0</SubSysId><Revision>1</Revision>"
            + "<DedicatedVideoMemory>256</DedicatedVideoMemory><DedicatedSystemMemory>0</DedicatedSystemMemory><SharedSystemMemory>512</SharedSystemMemory>"
            + "<AdapterLuid>2,1</AdapterLuid><DxFeatureLevel>11.0</DxFeatureLevel><Output><Mode>800,600</Mode></Output></Adapter>");
        return new GraphicsAdapter(0, doc.DocumentElement);
    }

    /// <summary>
    /// A scored report of a Performance run, as the launcher builds it.
    /// </summary>
    public static BenchmarkReport Report(string fragment)
    {
        Preset preset = new Preset(Preset.PresetLevel.Performance);
        BenchmarkReport report = new BenchmarkReport();
        report.AppendFragment(fragment);
        report.AppendScores(preset);
        // The key hash is the literal "keyhash", which the run report lists as UpgradeKey.
        report.BuildRunReport("1.0.0.0", Bin, "keyhash", preset, Adapter(), new FakeValueBag(), "en-US", "console");
        return report;
    }
}

/// <summary>
/// System information for the parts below SystemInfoHost, which cannot run under Mono.
/// </summary>
internal sealed class FakeValueBag : IValueBag
{
    public void Initialize() { }
    public void BeginCollect() { }
    public bool IsCollecting { get { return false; } }
    public string GetXML() { return "<SystemInfo><CPU>Test CPU</CPU></SystemInfo>"; }
    public string GetGuid() { return "SI-GUID"; }
    public string GetCPUString() { return "Test CPU"; }
    public string GetGPUString() { return "Test GPU"; }
    public string GetOSString() { return "Test OS"; }
    public ulong GetPhysicalMemory() { return 1024; }
    /// <summary>
    /// ResultFile joins this drive's device id, caption and logical disk id into its storage entry.
    /// </summary>
    public string GetStorageInfo() { return @"<Storage_Info><Drive><Caption>Disk</Caption><DeviceID>\\.\PHYSICALDRIVE0</DeviceID><Partition><LogicalDisk><DeviceID>C:</DeviceID></LogicalDisk></Partition></Drive></Storage_Info>"; }
    public string GetResultsBinVersion() { return "1.0"; }
}
