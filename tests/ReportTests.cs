/*
 * Builds scored reports from hand-made fragments and checks the scores each preset yields, the
 * adapter, system and file entries of a run report, and how ResultFile flattens one report and
 * merges several under labels.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Xunit;

public class ReportTests
{
    /// <summary>
    /// The XPath picks the result whose name child equals the given name; for a missing name
    /// SelectSingleNode returns null, so the InnerText call throws and the test fails.
    /// </summary>
    private static string Score(BenchmarkReport report, string name)
    {
        return report.GetDocument().SelectSingleNode("/benchmark/results/result[name='" + name + "']/value").InnerText;
    }

    [Theory]
    [InlineData(Preset.PresetLevel.Performance, true, "P2522", "2300")]
    [InlineData(Preset.PresetLevel.Extreme, true, "E2613", "2300")]
    [InlineData(Preset.PresetLevel.Performance, false, "P0", "0")]
    [InlineData(Preset.PresetLevel.None, true, "0", "2300")]
    public void ScoresFollowThePresetsWeights(Preset.PresetLevel level, bool withFourthTest, string overall, string graphics)
    {
        BenchmarkReport report = new BenchmarkReport();
        // Without the fourth graphics test that slot is named Other, which the scorer does not
        // count as a graphics test.
        report.AppendFragment(Runs.Fragment(SettingKeys.GraphicsTest1Name, "10", SettingKeys.GraphicsTest2Name, "10", SettingKeys.GraphicsTest3Name, "10",
            withFourthTest ? SettingKeys.GraphicsTest4Name : "Other", "10", SettingKeys.PhysicsTestName, "20", SettingKeys.CombinedTestName, "10"));
        report.AppendScores(new Preset(level));

        // Graphics 2300 is 230 times the shared 10 fps and needs all four graphics tests, else it
        // and the overall number are 0; the overall score's letter follows the preset, and level
        // None gives a bare "0".
        Assert.Equal(overall, Score(report, "3DMarkScore"));
        Assert.Equal(graphics, Score(report, "GraphicsScore"));
        // Physics 6300 is 315 times its 20 fps and combined 2150 is 215 times its 10 fps, under
        // every preset in the theory.
        Assert.Equal("6300", Score(report, "PhysicsScore"));
        Assert.Equal("2150", Score(report, "CombinedScore"));
    }

    [Fact]
    public void RunReportHoldsAdapterSystemAndFileEntries()
    {
        XElement info = XElement.Parse(Runs.Report(Runs.Fragment(SettingKeys.GraphicsTest1Name, "10")).GetDocument().OuterXml).Element("application_info");
        System.Func<string, string> value = name => info.Elements("info").Where(i => (string)i.Element("name") == name).Select(i => i.Element("value").Value).First();

        // 4294967298 is 1·2^32 + 2, built from the two numbers of the AdapterLuid "2,1" in
        // Runs.Adapter.
        Assert.Equal("4294967298", value("dxgi_adapter_luid"));
        Assert.Equal("4318", value("dxgi_adapter_vendor_id"));
        Assert.Equal("performance", value("preset"));
        Assert.Equal("Test CPU", value(RunKeys.SystemCpu));
        Assert.Equal("1024", value(RunKeys.SystemMemory));
        Assert.Equal("keyhash", value(RunKeys.UpgradeKey));
        Assert.Equal(36, value(RunKeys.InstallId).Length);

        XElement[] files = info.Element("file_info").Elements("info").ToArray();
        // Five files are listed whether or not they exist in the test folder: an existing file
        // gets a 28-character checksum and its byte length, a missing one an empty checksum and no
        // length element.
        Assert.Equal(5, files.Length);
        XElement present = files.Single(f => (string)f.Element("name") == "3dmark11workload1exe");
        Assert.Equal(28, ((string)present.Element("checksum")).Length);
        Assert.Equal(new System.IO.FileInfo(System.IO.Path.Combine(Runs.Bin, "3DMark11Workload1.exe")).Length.ToString(), (string)present.Element("length"));
        XElement missing = files.Single(f => (string)f.Element("name") == "3dmark11exe");
        Assert.Equal(string.Empty, (string)missing.Element("checksum"));
        Assert.Null(missing.Element("length"));
    }

    [Fact]
    public void ResultFileTransformsAndMergesReports()
    {
        XmlDocument first = Runs.Report(Runs.Fragment(SettingKeys.GraphicsTest1Name, "12.5")).GetDocument();
        XmlDocument second = Runs.Report(Runs.Fragment(SettingKeys.PhysicsTestName, "20")).GetDocument();
        ResultFile file = new ResultFile();

        file.ApplyTransform(first);
        XElement result = XElement.Parse(file.Document().OuterXml).Element("results").Elements("result").First();
        // With only graphics test 1 in the report the overall score is P0, and frame rates are
        // written with five decimals.
        Assert.Equal("P0", (string)result.Element("_3dmarkscore"));
        Assert.Equal("12.50000", (string)result.Element("graphicstest1_1_fps"));
        Assert.Equal("Test GPU", (string)result.Element(RunKeys.SystemGpu));
        // The storage entry joins the partition's drive letter with the drive caption from
        // FakeValueBag, keyed by the lowercased device id without its prefix.
        Assert.Equal("(C:) Disk", (string)result.Element("storage_device_physicaldrive0"));
        Assert.NotNull(result.Element(RunKeys.BenchmarkFinishTime));

        // Merging gives one result per report in input order, each tagged with the label at the
        // same index.
        file.MergeWithLabels(new[] { first, second }, new[] { "one", "two" });
        XElement[] merged = XElement.Parse(file.Document().OuterXml).Element("results").Elements("result").ToArray();
        Assert.Equal(new[] { "one", "two" }, merged.Select(r => (string)r.Element("tag")));
        Assert.Equal("20.00000", (string)merged[1].Element("physicstest_1_fps"));
    }

    [Fact]
    public void ResultFileInformationAloneComesFromEachRun()
    {
        XElement[] runs = new[] { "10", "20" }.Select(fps => XElement.Parse(Runs.Report(Runs.Fragment(SettingKeys.GraphicsTest1Name, fps)).GetDocument().OuterXml)).ToArray();
        // With IncludeResultFileInformation each merged result keeps the finish time of its own
        // run, compared pairwise in order.
        XElement built = ChecksumFactory.CreateResultBuilder().BuildResult(runs, null, TransformOptions.IncludeResultFileInformation);

        System.Func<XElement, System.DateTime> finish = run => System.DateTime.Parse(run.Element("application_info").Elements("info")
            .Single(i => (string)i.Element("name") == RunKeys.BenchmarkFinishTime).Element("value").Value);
        Assert.Equal(runs.Select(finish), built.Element("results").Elements("result").Select(r => System.DateTime.Parse((string)r.Element(RunKeys.BenchmarkFinishTime))));
    }
}
