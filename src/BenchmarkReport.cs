/*
 * Builds a benchmark report in one XmlDocument and holds it. The constructor starts the document
 * with only an XML declaration, and AppendFragment adds raw markup after it. AppendScores reads
 * primary results back out of that markup, derives the scores and appends a results element under
 * /benchmark, so a benchmark root must already be there. BuildRunReport sends the document through
 * a report-sections object that adds run, adapter, system and file values, then reloads the
 * document from what it returns. ToXmlString and SaveToFile write out whatever the document holds
 * at that moment.
 */
using System;
using System.Xml;
using System.Globalization;

public sealed class BenchmarkReport
{

    public BenchmarkReport()
    {
        // Inside this class the name Preset also names the accessor methods, so the enum is
        // reached through global:: to mean the type. The report starts with level None.
        Preset(new Preset(global::Preset.PresetLevel.None));
        _doc = new XmlDocument();
        // With a null resolver, parsing fragments or reloaded text does not fetch any external
        // resources.
        _doc.XmlResolver = null;
        _doc.AppendChild(_doc.CreateXmlDeclaration("1.0", "utf-8", null));
    }

    public Preset Preset()
    {
        return _preset;
    }

    public void Preset(Preset p)
    {
        _preset = p;
    }

    public XmlDocument GetDocument()
    {
        return _doc;
    }

    public void AppendFragment(String xml)
    {
        var wrapperNode = _doc.CreateDocumentFragment();
        // Setting InnerXml parses the text, and malformed markup throws XmlException. A fragment
        // may hold several top-level nodes.
        wrapperNode.InnerXml = xml;
        // An XmlDocument allows only one root element, so a second fragment that holds an element
        // makes this call throw.
        _doc.AppendChild(wrapperNode);
    }

    public void AppendScores(Preset preset)
    {
        NumberFormatInfo intNumberFormatInfo = NumberFormatInfo.InvariantInfo;
        float graphicsTest1 = getSingleResult(SettingKeys.GraphicsTest1Name);
        float graphicsTest2 = getSingleResult(SettingKeys.GraphicsTest2Name);
        float graphicsTest3 = getSingleResult(SettingKeys.GraphicsTest3Name);
        float graphicsTest4 = getSingleResult(SettingKeys.GraphicsTest4Name);
        float physicsTest = getSingleResult(SettingKeys.PhysicsTestName);
        float combinedTest = getSingleResult(SettingKeys.CombinedTestName);

        XmlElement resultsRoot = _doc.CreateElement("results");
        // This is a harmonic-mean style score. With all four tests at 50, the sum is 0.08 and the
        // score is 920 / 0.08 = 11500. A missing test reads as 0, its reciprocal is infinity, and
        // the score drops to 0.
        int graphicsScore = (int)(920.0f / (1.0f / graphicsTest1 + 1.0f / graphicsTest2 + 1.0f / graphicsTest3 + 1.0f / graphicsTest4));
        // For example, a physics result of 20 gives 6300, and a combined result of 30 in the next
        // line gives 6450.
        int physicsScore = (int)(315.0f * physicsTest);
        int combinedScore = (int)(215.0f * combinedTest);

        int final3dMarkScore = 0;
        String scorePrefix = "";
        float graphicsWeight = 0;
        float physicsWeight = 0;
        float combinedWeight = 0;
        String statusMessage = "No preset";

        // Each listed preset sets a letter prefix and weights that add up to 1. None keeps the
        // empty prefix, the zero score and the status "No preset".
        switch (preset.GetKind())
        {
            case global::Preset.PresetLevel.Extreme:
                scorePrefix = "E";
                graphicsWeight = 0.7f;
                physicsWeight = 0.2f;
                combinedWeight = 0.1f;
                statusMessage = "OK";
                break;
            case global::Preset.PresetLevel.Performance:
                scorePrefix = "P";
                graphicsWeight = 0.75f;
                physicsWeight = 0.15f;
                combinedWeight = 0.1f;
                statusMessage = "OK";
                break;
            case global::Preset.PresetLevel.Extreme_v2:
                scorePrefix = "X";
                graphicsWeight = 0.8f;
                physicsWeight = 0.1f;
                combinedWeight = 0.1f;
                statusMessage = "OK";
                break;
            case global::Preset.PresetLevel.None:
                break;
        }

        if (preset.GetKind() != global::Preset.PresetLevel.None)
        {
            // This is a weighted harmonic mean of the three scores. Performance with 11500, 6300
            // and 6450 gives 1 / (0.75/11500 + 0.15/6300 + 0.1/6450), which is about 9566, written
            // as P9566.
            final3dMarkScore = (int)((graphicsWeight + physicsWeight + combinedWeight) / (graphicsWeight / graphicsScore + physicsWeight / physicsScore + combinedWeight / combinedScore));
        }

        string threeDResult = String.Empty;
        threeDResult += "<result>\n";
        threeDResult += "    <name>3DMarkScore</name>\n";
        // Invariant formatting keeps the digits the same whatever the current culture is.
        threeDResult += "    <value unit=\"\">" + scorePrefix + final3dMarkScore.ToString(intNumberFormatInfo) + "</value>\n";
        threeDResult += "    <status>" + statusMessage + "</status>\n";
        threeDResult += "</result>\n";
        XmlDocumentFragment threeDResultFragment = _doc.CreateDocumentFragment();
        threeDResultFragment.InnerXml = threeDResult;
        resultsRoot.AppendChild(threeDResultFragment);

        string graphicsResult = String.Empty;
        graphicsResult += "<result>\n";
        graphicsResult += "    <name>GraphicsScore</name>\n";
        graphicsResult += "    <value unit=\"\">" + graphicsScore.ToString(intNumberFormatInfo) + "</value>\n";
        graphicsResult += "    <status>ok</status>\n";
        graphicsResult += "</result>\n";
        XmlDocumentFragment scoreGraphicsFragment = _doc.CreateDocumentFragment();
        scoreGraphicsFragment.InnerXml = graphicsResult;
        resultsRoot.AppendChild(scoreGraphicsFragment);

        string physicsResult = String.Empty;
        physicsResult += "<result>\n";
        physicsResult += "    <name>PhysicsScore</name>\n";
        physicsResult += "    <value unit=\"\">" + physicsScore.ToString(intNumberFormatInfo) + "</value>\n";
        physicsResult += "    <status>ok</status>\n";
        physicsResult += "</result>\n";
        XmlDocumentFragment scorePhysicsFragment = _doc.CreateDocumentFragment();
        scorePhysicsFragment.InnerXml = physicsResult;
        resultsRoot.AppendChild(scorePhysicsFragment);

        string combinedResult = String.Empty;
        combinedResult += "<result>\n";
        combinedResult += "    <name>CombinedScore</name>\n";
        combinedResult += "    <value unit=\"\">" + combinedScore.ToString(intNumberFormatInfo) + "</value>\n";
        combinedResult += "    <status>ok</status>\n";
        combinedResult += "</result>\n";
        XmlDocumentFragment scoreCombinedFragment = _doc.CreateDocumentFragment();
        scoreCombinedFragment.InnerXml = combinedResult;
        resultsRoot.AppendChild(scoreCombinedFragment);

        // If the root is not named benchmark, SelectSingleNode returns null and this line throws
        // NullReferenceException.
        _doc.SelectSingleNode("/benchmark").AppendChild(resultsRoot);
    }

    public void BuildRunReport(String version, String binaryFolder, String upgradeKey, Preset preset, GraphicsAdapter graphicsDevice, IValueBag systemInfo, String locale, String ui)
    {
        IReportSections converter = ChecksumFactory.CreateReportSections();
        System.IO.StringWriter tmpWriter = new System.IO.StringWriter();
        // The document goes out as text and is parsed as an XElement, because the converter works
        // on LINQ to XML rather than on XmlDocument.
        _doc.WriteTo(new XmlTextWriter(tmpWriter));
        converter.SetElement(System.Xml.Linq.XElement.Parse(tmpWriter.ToString()));

        converter.SetValue(RunKeys.ApplicationName, "3DMark 11");
        converter.SetValue(RunKeys.ApplicationVersion, version);
        converter.SetValue(RunKeys.UpgradeKey, upgradeKey);
        // Numeric adapter fields are formatted with invariant culture, so the report text does not
        // depend on the machine locale.
        converter.SetValue("dxgi_adapter_index", graphicsDevice.GetIndex().ToString(NumberFormatInfo.InvariantInfo));
        converter.SetValue("dxgi_adapter_description", graphicsDevice.GetDescription());
        converter.SetValue("dxgi_adapter_vendor_id", graphicsDevice.GetVendorId().ToString(NumberFormatInfo.InvariantInfo));
        converter.SetValue("dxgi_adapter_device_id", graphicsDevice.GetDeviceId().ToString(NumberFormatInfo.InvariantInfo));
        converter.SetValue("dxgi_adapter_sub_sys_id", graphicsDevice.GetSubSystemId().ToString(NumberFormatInfo.InvariantInfo));
        converter.SetValue("dxgi_adapter_revision", graphicsDevice.GetRevision().ToString(NumberFormatInfo.InvariantInfo));
        converter.SetValue("dxgi_adapter_dedicated_video_memory", graphicsDevice.GetDedicatedVideoMemory().ToString(NumberFormatInfo.InvariantInfo));
        converter.SetValue("dxgi_adapter_dedicated_system_memory", graphicsDevice.GetDedicatedSystemMemory().ToString(NumberFormatInfo.InvariantInfo));
        converter.SetValue("dxgi_adapter_shared_system_memory", graphicsDevice.GetSharedSystemMemory().ToString(NumberFormatInfo.InvariantInfo));
        converter.SetValue("dxgi_adapter_luid", graphicsDevice.GetAdapterLuid().ToString(NumberFormatInfo.InvariantInfo));
        converter.LoadFrom(systemInfo);
        // The finish time comes from DateTime.Now, which is local time.
        converter.SetValue(RunKeys.BenchmarkFinishTime, DateTime.Now);
        converter.AddFile("3DMark11.exe", binaryFolder);
        converter.AddFile("3DMark11Cmd.exe", binaryFolder);
        converter.AddFile("dxinfo.exe", binaryFolder);
        converter.AddFile("3DMark11Workload1.exe", binaryFolder);
        converter.AddFile("3DMark11Workload2.exe", binaryFolder);
        converter.SetValue("preset", preset.Value());
        converter.SetValue("locale", locale);
        converter.SetValue("ui", ui);
        // LoadXml replaces the whole document with the converter's element. Earlier content
        // survives only as far as the converter kept it, and the stored preset is not touched.
        _doc.LoadXml(converter.GetElement().ToString());
    }

    public String ToXmlString()
    {
        System.IO.StringWriter tmpWriter = new System.IO.StringWriter();
        _doc.Save(tmpWriter);
        // A U+FEFF character goes at the front of the returned string. The caller's encoding turns
        // it into a byte order mark.
        return '\uFEFF' + tmpWriter.ToString();
    }

    public void SaveToFile(String file)
    {
        // Save overwrites any existing file at this path.
        _doc.Save(file);
    }

    /// <summary>
    /// Return a single result. Should only return the "primary result".
    /// </summary>
    private float getSingleResult(String setName)
    {
        IFormatProvider format = CultureInfo.InvariantCulture.NumberFormat;
        // This finds the first set whose name child equals setName, then the first primary_result
        // under it. setName is placed inside double quotes in the expression.
        XmlElement result = _doc.SelectSingleNode("//set[name=\"" + setName + "\"]/workloads/workload/results/result/primary_result") as XmlElement;
        if (result == null)
            return 0.0f;

        // The parse uses invariant culture, so "12.5" reads the same everywhere. Text that is not
        // a number throws FormatException.
        return float.Parse(result.InnerXml, format);
    }

    /// <summary>
    /// Every method reads or replaces this one document. BuildRunReport swaps its whole content.
    /// </summary>
    private XmlDocument _doc;
    /// <summary>
    /// This is read and written only through the Preset accessors. AppendScores and BuildRunReport
    /// use their preset parameter instead.
    /// </summary>
    private Preset _preset;
}
