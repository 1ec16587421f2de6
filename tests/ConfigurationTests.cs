/*
 * Tests how BenchmarkConfigWriter turns RenderSettings, a preset and the chosen sets into the run
 * document, how Preset levels map to names, and how a settings record reads values. The documents
 * are converted to XElement so the Value helper can query their name/value settings.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Xunit;

public class ConfigurationTests
{
    /// <summary>
    /// Returns null when no setting has that name; SingleOrDefault throws when a name appears
    /// twice, which fails the test.
    /// </summary>
    private static string Value(XElement settings, string name)
    {
        return settings.Elements("setting").Where(s => (string)s.Element("name") == name).Select(s => (string)s.Element("value")).SingleOrDefault();
    }

    [Fact]
    public void PresetAndOneSetMakeTheRunConfiguration()
    {
        RenderSettings settings = new RenderSettings();
        settings.Edition = "Professional";
        settings.ApplyPreset(new Preset(Preset.PresetLevel.Extreme));
        XElement config = XmlConverter.ToXElement(new BenchmarkConfigWriter().BuildDocument(settings, Runs.Sets(false, false, true), new FakeValueBag()));

        XElement global = config.Element("settings");
        Assert.Equal("Professional", Value(global, SettingKeys.EditionKey));
        // The Extreme preset sets 1920 by 1080, 4 MSAA samples, anisotropic filtering and full
        // screen.
        Assert.Equal("1920", Value(global, SettingKeys.ScreenWidthKey));
        Assert.Equal("1080", Value(global, SettingKeys.ScreenHeightKey));
        Assert.Equal("4", Value(global, SettingKeys.MsaaSampleCountKey));
        Assert.Equal("anisotropic", Value(global, SettingKeys.TextureFilteringModeKey));
        Assert.Equal("0", Value(global, SettingKeys.EnableWindowModeKey));
        Assert.Equal("SI-GUID", Value(global, SettingKeys.SystemInfoGuidKey));
        // With one set the loop count is written as 1.
        Assert.Equal("1", Value(global, SettingKeys.LoopCountKey));

        // Single fails the test unless exactly one set was written.
        XElement set = config.Element("sets").Elements("set").Single();
        Assert.Equal(SettingKeys.PhysicsTestName, (string)set.Element("name"));
        XElement workload = set.Descendants("settings").Single();
        // Each set carries its own workload settings, with the binary and the window message id.
        Assert.Equal("3DMark11Workload2.exe", Value(workload, ConfigKeys.Binary));
        Assert.Equal("4", Value(workload, SettingKeys.WindowMessageIdKey));
    }

    [Fact]
    public void SeveralSetsKeepTheirOrderAndLeaveOutTheLoopCount()
    {
        ExclusiveOptions options = Runs.Sets(true, false, true);
        options.Demo = true;
        XElement config = XmlConverter.ToXElement(new BenchmarkConfigWriter().BuildDocument(new RenderSettings(), options, new FakeValueBag()));

        // With more than one set, the loop count setting is left out.
        Assert.Null(Value(config.Element("settings"), SettingKeys.LoopCountKey));
        // The demo comes first, then the tests in their fixed order, whatever order the flags were
        // set in.
        Assert.Equal(new[] { SettingKeys.DemoKey, SettingKeys.GraphicsTest1Name, SettingKeys.PhysicsTestName },
            config.Element("sets").Elements("set").Select(s => (string)s.Element("name")));
        Assert.Equal(new[] { "6", "0", "4" }, config.Element("sets").Descendants("settings").Select(s => Value(s, SettingKeys.WindowMessageIdKey)));

        options = new ExclusiveOptions();
        options.Demo = true;
        config = XmlConverter.ToXElement(new BenchmarkConfigWriter().BuildDocument(new RenderSettings(), options, new FakeValueBag()));
        // The demo alone is one set, so the loop count returns.
        Assert.Equal("1", Value(config.Element("settings"), SettingKeys.LoopCountKey));
    }

    [Fact]
    public void PresetNamesAndLevels()
    {
        // Basic is named "entry", and both None and Extreme_v2 give an empty name.
        Assert.Equal(new[] { "", "custom", "entry", "performance", "extreme", "" },
            new[] { Preset.PresetLevel.None, Preset.PresetLevel.Custom, Preset.PresetLevel.Basic, Preset.PresetLevel.Performance, Preset.PresetLevel.Extreme, Preset.PresetLevel.Extreme_v2 }
                .Select(level => new Preset(level).Value()));
        RenderSettings settings = new RenderSettings();
        settings.ApplyPreset(new Preset(Preset.PresetLevel.Basic));
        Assert.Equal("1024 x 600", settings.Resolution.ToString());
    }

    [Fact]
    public void SettingsAreReadAsTheRunnerAndControllerReadThem()
    {
        IDataRecord record = ChecksumFactory.CreateRecord();
        record.Load(" <settings>\n <setting><name>on</name><value>1</value></setting>\n <setting><name>off</name><value>0</value></setting>\n"
            + " <setting><name>count</name><value>12</value></setting><setting><name>ratio</name><value>2.5</value></setting>\n"
            + " <setting><name>base_binary_path</name><value>/opt/run</value></setting><setting><name>binary</name><value>w.exe</value></setting>\n"
            + " <setting><name>wrapper</name><value>/usr/bin/w</value></setting></settings>");

        // "1" and "0" read as true and false, and a missing name gives the default.
        Assert.True(record.GetBool("on", false));
        Assert.False(record.GetBool("off", true));
        Assert.True(record.GetBool("missing", true));
        Assert.Equal(12, record.GetLong("count", 1));
        // "2.5" is not an integer, so GetLong falls back to its default of 7, while GetDouble
        // reads it.
        Assert.Equal(7, record.GetLong("ratio", 7));
        Assert.Equal(2.5, record.GetDouble("ratio", 1));
        Assert.Equal(string.Empty, record.GetString("missing"));
        // The record from CreateRecord must be a ConfigStore, or this cast throws.
        ConfigStore store = (ConfigStore)record;
        // A relative value is joined to base_binary_path, while an absolute value is kept as it
        // is.
        Assert.Equal(System.IO.Path.Combine("/opt/run", "w.exe"), store.GetPath("binary"));
        Assert.Equal("/usr/bin/w", store.GetPath("wrapper"));
    }
}
