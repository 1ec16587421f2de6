using System.Globalization;
using System.Xml.Linq;
using Xunit;

public class LauncherRunTests
{
    /// <summary>
    /// The launcher's run below its start: the configuration for a preset and set with its globals,
    /// the runner, then the scored report the result poster reads.
    /// </summary>
    [Fact]
    public void ChosenSetRunsToAScoredReport()
    {
        XElement config = Runs.Config(Preset.PresetLevel.Extreme, Runs.Sets(false, false, true), Runs.Setting(ConfigKeys.WindowMessageId, "1"));
        Runs.Run(config);

        BenchmarkReport report = new BenchmarkReport();
        report.AppendFragment(config.ToString());
        report.AppendScores(new Preset(Preset.PresetLevel.Extreme));
        report.BuildRunReport("1.0.0.0", Runs.Bin, InstallStore.ComputeKeyHash(), new Preset(Preset.PresetLevel.Extreme), Runs.Adapter(), new FakeValueBag(), "en-US", "console");
        ResultPoster poster = new ResultPoster("1.0.0.0", "1.0");
        poster.LoadResult(report.GetDocument(), new FakeValueBag());

        double fps = double.Parse((string)Runs.WorkloadResult(config, SettingKeys.PhysicsTestName).Element("primary_result"), CultureInfo.InvariantCulture);
        Assert.Equal(((float)fps).ToString("f2"), poster.PhysicsTestFPS());
        Assert.Equal(((int)(315.0f * (float)fps)).ToString(CultureInfo.InvariantCulture), poster.PhysicsScore());
        Assert.Equal("E0", poster.OverallScore());
        Assert.Equal("extreme", poster.PresetName());
    }
}
