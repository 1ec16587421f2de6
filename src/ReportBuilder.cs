/*
 * Flattens one or more benchmark result XML trees into a single "benchmark" element holding one
 * "result" child per input, whose leaf elements are named by passing set, workload, quantity and
 * unit names through ConvertValueNameToTag. TransformOptions flags pick what is copied: summary
 * values and residuals, primary, secondary and log values per workload result, hardware and
 * storage details, and run file details. Per-workload values are gathered in a SortedDictionary,
 * with name collisions resolved by appended underscores or counters, and are emitted after the
 * summary values. A single IReportSections reader is created per call and is pointed at each input
 * with SetElement before its hardware and file fields are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Has no fields, so one instance can build any number of reports, and calls do not affect each
/// other.
/// </summary>
internal sealed class ReportBuilder : IResultBuilder
{
    public ReportBuilder()
    {
    }

    /// <summary>
    /// Wraps the single result in a one-item list with no user tags, so the output still has the
    /// benchmark/results/result nesting.
    /// </summary>
    public XElement BuildReport(XElement xmlResult, TransformOptions options)
    {
        List<XElement> list = new List<XElement>();
        list.Add(xmlResult);
        return BuildReport(list, null, options);
    }

    /// <summary>
    /// Both interface members only forward to the public overloads.
    /// </summary>
    XElement IResultBuilder.BuildResult(XElement xmlResult, TransformOptions options)
    {
        return BuildReport(xmlResult, options);
    }

    XElement IResultBuilder.BuildResult(IEnumerable<XElement> xmlResults, Dictionary<XElement, string> userTags, TransformOptions options)
    {
        return BuildReport(xmlResults, userTags, options);
    }

    /// <summary>
    /// Builds and returns a new tree and only reads the inputs; the output has one result element
    /// per item of xmlResults, in the same order.
    /// </summary>
    public XElement BuildReport(IEnumerable<XElement> xmlResults, Dictionary<XElement, string> userTags, TransformOptions options)
    {
        XElement root = new XElement("benchmark");
        XElement resultsElem = new XElement("results");
        root.Add(resultsElem);
        // The reader is shared by every iteration below, so its SetElement call must run before
        // any hardware or file read for that input.
        IReportSections resultInfoReader = ChecksumFactory.CreateReportSections();
        foreach (XElement xmlResult in xmlResults)
        {
            XElement xElement = new XElement("result");
            resultsElem.Add(xElement);
            // The tag is found by looking up the same XElement instance that appears in
            // xmlResults.
            if (userTags != null && userTags.ContainsKey(xmlResult))
            {
                xElement.Add(new XElement("tag", userTags[xmlResult]));
            }

            // Summary elements are added directly in document order and are not deduplicated, so
            // two summary entries with the same name become two sibling elements.
            if ((options & TransformOptions.IncludeSummary) != 0 
                 && xmlResult.Element("results") != null
                 && xmlResult.Element("results").Elements("result") != null)
            {
                IEnumerable<XElement> summaryResults = xmlResult.Element("results").Elements("result");
                foreach (XElement summaryResult in summaryResults)
                {
                    string value = (summaryResult.Element("value") != null) ? summaryResult.Element("value").Value : string.Empty;

                    // A summary entry with a missing or empty value is skipped whole, including
                    // its residual.
                    if (value == string.Empty)
                        continue;

                    string name = (summaryResult.Element("name") != null) ? summaryResult.Element("name").Value : string.Empty;
                    name = ConvertValueNameToTag(name);

                    XElement uiElem = new XElement(name);
                    xElement.Add(uiElem);
                    uiElem.Value = value;

                    string residual = (summaryResult.Element("residual") != null) ? summaryResult.Element("residual").Value : string.Empty;
                    double? valueResidual = NumericText.ParseDouble(residual);
                    // The residual is written, as its original text, only if it parses and its
                    // magnitude is at least 0.0001: "0.00005" is dropped, "-0.002" is kept under
                    // the tag name_residual.
                    if(valueResidual.HasValue && !(Math.Abs(valueResidual.Value) < 0.0001))
                    {
                        string residualName = (summaryResult.Element("name") != null) ? summaryResult.Element("name").Value : string.Empty;
                        residualName += "_residual";

                        residualName = ConvertValueNameToTag(residualName);
                        XElement uiResidualElem = new XElement(residualName);
                        xElement.Add(uiResidualElem);
                        uiResidualElem.Value = residual;
                    }
                }
            }

            // Collects this input's per-workload values so the collision checks below see every
            // name used so far for the current result; it is recreated for each input.
            IDictionary<string, string> sortedDictionary = new SortedDictionary<string, string>();

            if (xmlResult.Element("sets") != null &&
                xmlResult.Element("sets").Elements("set") != null)
            {
                IEnumerable<XElement> sets = xmlResult.Element("sets").Elements("set");
                foreach (XElement set in sets)
                {
                    string setName = (set.Element("name") != null) ? set.Element("name").Value : string.Empty;
                    // The set name is converted once here and reused for every workload and value
                    // tag under it.
                    setName = ConvertValueNameToTag(setName);
                    if (set.Element("workloads") != null &&
                        set.Element("workloads").Elements("workload") != null)
                    {
                        IEnumerable<XElement> workloads = set.Element("workloads").Elements("workload");
                        foreach (XElement workload in workloads)
                        {
                            if (workload.Element("results") != null &&
                                workload.Element("results").Elements("result") != null)
                            {
                                string workloadName = (workload.Element("name") != null) ? workload.Element("name").Value : string.Empty;
                                workloadName = ConvertValueNameToTag(workloadName);
                                IEnumerable<XElement> setresults = workload.Element("results").Elements("result");
                                foreach (XElement setresult in setresults)
                                {
                                    string repeatStr = string.Empty;
                                    // With IncludeRepeats set, each workload result must carry a
                                    // repeat attribute; without the flag repeatStr stays empty and
                                    // the trailing underscore is trimmed, so "disk" and "seq_read"
                                    // give "disk_seq_read".
                                    if ((options & TransformOptions.IncludeRepeats) != 0)
                                    {
                                        repeatStr = setresult.Attribute("repeat").Value;
                                    }
                                    string wlName;
                                    // When the set and workload names convert to the same text,
                                    // the name appears once, e.g. "disk_1" rather than
                                    // "disk_disk_1".
                                    if (setName != workloadName)
                                    {
                                        wlName = ConvertValueNameToTag(setName + "_" + workloadName + "_" + repeatStr);
                                    }
                                    else
                                    {
                                        wlName = ConvertValueNameToTag(setName + "_" + repeatStr);
                                    }
                                    XElement primaryResult = setresult.Element("primary_result");

                                    if (primaryResult != null)
                                    {
                                        string unit = (primaryResult.Attribute("unit") != null) ? primaryResult.Attribute("unit").Value : string.Empty;
                                        string quantity = (primaryResult.Attribute("quantity") != null) ? primaryResult.Attribute("quantity").Value : string.Empty;
                                        string value = string.Empty;
                                        // The primary value is parsed and reformatted through
                                        // NumericText; text that does not parse is stored as an
                                        // empty value.
                                        double? v = NumericText.ParseDouble(primaryResult.Value);
                                        if (v.HasValue)
                                        {
                                            value = NumericText.FormatDouble(v.Value);
                                        }

                                        // Quantity "Bandwidth" and unit "MB/s" on wlName
                                        // "disk_seq_read" give "disk_seq_read_bandwidth_mbps";
                                        // empty quantity and unit collapse and trim back to
                                        // wlName.
                                        string primaryResultName = wlName;
                                        primaryResultName += "_" + quantity;
                                        primaryResultName += '_';
                                        primaryResultName += unit;
                                        primaryResultName = ConvertValueNameToTag(primaryResultName);

                                        // Underscores are appended until the name is new, so a
                                        // repeat of "a_mb" becomes "a_mb_". This check runs before
                                        // the IncludePrimary test, so it also applies when nothing
                                        // is stored.
                                        while (sortedDictionary.ContainsKey(primaryResultName))
                                        {
                                            primaryResultName += '_';
                                        }

                                        if ((options & TransformOptions.IncludePrimary) != 0)
                                        {
                                            sortedDictionary[primaryResultName] = value;
                                        }
                                    }

                                    // Secondary values are stored as their raw text, without
                                    // numeric parsing.
                                    if ((options & TransformOptions.IncludeSecondary) != 0 &&
                                        setresult.Element("secondary_results") != null &&
                                        setresult.Element("secondary_results") != null &&
                                        setresult.Element("secondary_results").Elements("secondary_result") != null)
                                    {
                                        IEnumerable<XElement> secondaryResults = setresult.Element("secondary_results").Elements("secondary_result");

                                        foreach (XElement secondaryResult in secondaryResults)
                                        {
                                            string unit = (secondaryResult.Attribute("unit") != null) ? secondaryResult.Attribute("unit").Value : string.Empty;
                                            string quantity = (secondaryResult.Attribute("quantity") != null) ? secondaryResult.Attribute("quantity").Value : string.Empty;

                                            // The counter restarts for each secondary result and
                                            // climbs until the name is unused, so it counts
                                            // matching quantity and unit pairs: two "Latency"/"ms"
                                            // entries become "..._sr_1_latency_ms" and
                                            // "..._sr_2_latency_ms".
                                            int index = 0;
                                            string secondaryResultName;
                                            do
                                            {
                                                ++index;
                                                secondaryResultName = ConvertValueNameToTag(wlName + "_sr_" + index + "_" + quantity + '_' + unit);
                                            }
                                            while (sortedDictionary.ContainsKey(secondaryResultName));
                                            sortedDictionary[secondaryResultName] = secondaryResult.Value;
                                        }
                                    }

                                    // Log entries follow the same counter scheme as secondary
                                    // results, using the short u and q attributes and the "_log_"
                                    // infix, and keep their raw text.
                                    if ((options & TransformOptions.IncludeLog) != 0 &&
                                        setresult.Element("log") != null &&
                                        setresult.Element("log") != null &&
                                        setresult.Element("log").Elements("entry") != null)
                                    {
                                        IEnumerable<XElement> logEntries = setresult.Element("log").Elements("entry");

                                        foreach (XElement logEntry in logEntries)
                                        {
                                            string unit = (logEntry.Attribute("u") != null) ? logEntry.Attribute("u").Value : string.Empty;
                                            string quantity = (logEntry.Attribute("q") != null) ? logEntry.Attribute("q").Value : string.Empty;

                                            int index = 0;
                                            string logResultName;
                                            do
                                            {
                                                ++index;
                                                logResultName = ConvertValueNameToTag(wlName + "_log_" + index + "_" + quantity + '_' + unit);
                                            }
                                            while (sortedDictionary.ContainsKey(logResultName));
                                            sortedDictionary[logResultName] = logEntry.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The values come out in key order, not document order.
            foreach (string name in sortedDictionary.Keys)
            {
                // Each key came from ConvertValueNameToTag, so it is used directly as the element
                // name.
                XElement uiElem = new XElement(name);
                xElement.Add(uiElem);
                uiElem.Value = sortedDictionary[name];
            }

            // Points the shared reader at the current input; all GetElement, GetDate, GetValue and
            // GetUserSetting calls below read from it.
            resultInfoReader.SetElement(xmlResult);
            if ((options & TransformOptions.IncludeHardwareInformation) != 0)
            {
                // Each hardware field is always emitted when the flag is set, with whatever
                // GetElement returns as its content.
                xElement.Add(new XElement(RunKeys.SystemCpu, resultInfoReader.GetElement(RunKeys.SystemCpu)));
                xElement.Add(new XElement(RunKeys.SystemGpu, resultInfoReader.GetElement(RunKeys.SystemGpu)));
                xElement.Add(new XElement(RunKeys.SystemOs, resultInfoReader.GetElement(RunKeys.SystemOs)));
                xElement.Add(new XElement(RunKeys.SystemMemory, resultInfoReader.GetElement(RunKeys.SystemMemory)));
                // Storage devices are appended after the four fixed hardware fields, one element
                // per device.
                AddStorageDevices(xElement, resultInfoReader);
            }

            if ((options & TransformOptions.IncludeResultFileInformation) != 0)
            {
                // These reads use the reader's current element, the run set above.
                DateTime? fileCreationTime = resultInfoReader.GetDate(RunKeys.BenchmarkFinishTime);

                // The finish time is written only when the reader returns one, in the round-trip
                // "o" format.
                if (fileCreationTime != null)
                {
                    xElement.Add(new XElement(RunKeys.BenchmarkFinishTime, fileCreationTime.Value.ToString("o")));
                }

                string submittedResultsFile = resultInfoReader.GetValue(RunKeys.DefaultSettings);
                // Only the exact text "1" yields "yes"; any other value, including null or empty,
                // yields "no", and the element is always written.
                xElement.Add(new XElement(RunKeys.DefaultSettings, submittedResultsFile == "1" ? "yes" : "no"));

                // Both storage paths are written only when non-empty; the secondary path is read
                // as a user setting rather than a plain value.
                string resultsViewerURL = resultInfoReader.GetValue(RunKeys.SystemStoragePath);
                if (resultsViewerURL != null && resultsViewerURL != string.Empty)
                {
                    xElement.Add(new XElement(RunKeys.SystemStoragePath, resultsViewerURL));
                }

                string onlineResultURL = resultInfoReader.GetUserSetting(RunKeys.SecondaryStoragePath);
                if (onlineResultURL != null && onlineResultURL != string.Empty)
                {
                    xElement.Add(new XElement(RunKeys.SecondaryStoragePath, onlineResultURL));
                }
            }
        }

        return root;
    }

    /// <summary>
    /// Builds one "storage_device_&lt;id&gt;" element per distinct drive id, sorted by id. Any
    /// exception is swallowed, so on failure elements added before it stay and the rest of the
    /// result is unaffected.
    /// </summary>
    private void AddStorageDevices(XElement xResult, IReportSections xReader)
    {
        try
        {
            SortedDictionary<string, string> devices = new SortedDictionary<string, string>();

            // With no storage element nothing is added.
            XElement storageInformation = xReader.GetElement(RunKeys.SystemStorage);
            if (storageInformation == null)
            {
                return;
            }
            foreach (XElement storageDevice in storageInformation.Descendants("Drive"))
            {
                string deviceUniqueID = string.Empty;
                string deviceCaption = string.Empty;
                string logicalDriveLetters = string.Empty;
                foreach (var driveElement in storageDevice.Elements())
                {
                    // Only leaf children are read; a drive with several Caption or DeviceID leaves
                    // keeps the last one.
                    if (!driveElement.HasElements)
                    {
                        if (driveElement.Name == "Caption")
                        {
                            deviceCaption = driveElement.Value;
                        }
                        if (driveElement.Name == "DeviceID")
                        {
                            deviceUniqueID = driveElement.Value;
                            // Backslashes and dots are removed and the text lowercased so it can
                            // follow "storage_device_" in an element name: "\\.\DISK1" becomes
                            // "disk1".
                            deviceUniqueID = deviceUniqueID.Replace(@"\", string.Empty);
                            deviceUniqueID = deviceUniqueID.Replace(@".", string.Empty);
                            deviceUniqueID = deviceUniqueID.ToLowerInvariant();
                        }
                    }
                }
                // Logical drive ids from every partition are joined with trailing spaces, e.g. "C:
                // D: ".
                foreach (var part in storageDevice.Elements("Partition"))
                {
                    foreach (var log in part.Elements("LogicalDisk"))
                    {
                        foreach (var logInfo in log.Elements())
                        {
                            if (!logInfo.HasElements && logInfo.Name == "DeviceID")
                            {
                                logicalDriveLetters += logInfo.Value + " ";
                            }
                        }
                    }
                }
                string deviceName = string.Empty;
                // Drives with logical disks get a prefix such as "(C: D:) " before the caption;
                // drives without them get the caption alone.
                if (logicalDriveLetters != string.Empty)
                {
                    deviceName += "(" + logicalDriveLetters.TrimEnd(' ') + ") ";
                }
                deviceName += deviceCaption;
                // Drives with the same cleaned id share one entry and the last one wins; a drive
                // with no DeviceID is stored under the empty id, giving "storage_device_".
                devices[deviceUniqueID] = deviceName;
            }
            // Elements are added only after all drives are read, in the sorted order of the ids.
            foreach (string deviceID in devices.Keys)
            {
                XElement xElem = new XElement("storage_device_" + deviceID, devices[deviceID]);
                xResult.Add(xElem);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns the text of the first child of "units" whose type attribute equals unit, or an empty
    /// string when none matches; the search runs twice, once for the test and once for the value.
    /// </summary>
    private string GetAbbreviation(XElement xElement, string unit)
    {
        string unitAbbreviation = xElement.Element("units").Elements().Where(u => u.Attribute("type").Value == unit).FirstOrDefault() == null
        ? string.Empty : xElement.Element("units").Elements().Where(u => u.Attribute("type").Value == unit).FirstOrDefault().Value;
        return unitAbbreviation;
    }

    /// <summary>
    /// Turns a display name into an element-name-like tag: "Read Speed (MB/s)" goes to
    /// "Read_Speed__MBps" after the character swaps, then "Read_Speed_MBps" after collapsing, then
    /// "read_speed_mbps".
    /// </summary>
    string ConvertValueNameToTag(string valueName)
    {
        StringBuilder sb = new StringBuilder(valueName);
        sb.Replace('/', 'p');
        sb.Replace(' ', '_');
        sb.Replace('-', '_');
        sb.Replace('(', '_');
        sb.Replace(")", string.Empty);
        // Each pass halves underscore runs without rescanning what it replaced, so three passes
        // reduce runs of up to eight underscores to one; longer runs keep more.
        sb.Replace("__", "_");
        sb.Replace("__", "_");
        sb.Replace("__", "_");
        char[] charsToTrim = { '_', ' ' };
        string result = sb.ToString().Trim(charsToTrim);
        char[] digitsAndSemiColon = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '.', ',', ':', ';' };
        // A leading digit, dot, comma, colon or semicolon, or an empty result, gets an underscore
        // prefix: "3D Mark" becomes "_3d_mark", and an empty name becomes "_".
        if (result.Length < 1 || digitsAndSemiColon.Contains(result[0]))
        {
            result = '_' + result;
        }
        // Lowercasing runs last, after the prefix test, so it does not change which names get the
        // underscore.
        result = result.ToLowerInvariant();
        return result;
    }
}
