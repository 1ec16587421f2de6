/*
 * Builds an XML report section: a copy of a caller's element gains an "application_info" child
 * holding "info" entries with a name and a value, plus a "file_info" list describing tracked
 * files. Callers first call SetElement, then add entries through SetValue, SetXmlValue,
 * SetUserSetting and LoadFrom, and register files with AddFile. GetElement() then adds install and
 * result ids, adds an upgrade key if one is absent, and appends checksum, path and timestamp data
 * for each tracked file. The getters read back the first entry whose name matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

internal sealed class ApplicationInfoBuilder : IReportSections
{
    /// <summary>
    /// Stays null until SetElement runs, and the other members dereference it, so SetElement has to
    /// come first.
    /// </summary>
    private XElement element = null;

    /// <summary>
    /// Maps each normalized entry key to a full file path, so a later AddFile that produces the
    /// same key replaces the earlier path.
    /// </summary>
    private Dictionary<string, string> trackedFiles = new Dictionary<string, string>();
    
    public ApplicationInfoBuilder()
    {
        // empty constructor
    }

    public void SetElement(XElement element)
    {
        // Stores a copy, so entries added later never change the caller's tree.
        this.element = new XElement(element);
    }

    /// <summary>
    /// Each call appends a new install-id entry, a new result-id entry and another set of file
    /// entries, so calling it twice leaves duplicates; GetValue returns the first of them.
    /// </summary>
    public XElement GetElement()
    {
        this.SetValue(RunKeys.InstallId, InstallStore.GetOrCreateInstallId());
        this.SetValue(RunKeys.ResultId, InstallStore.NewInstallId());

        // "application_info" is certain to exist here because the SetValue calls above create it
        // when it is missing.
        var appInfoCollection = this.element.Element("application_info").Elements("info");
        var appIdCollection = appInfoCollection.Where((x) => x.Element("name").Value == RunKeys.UpgradeKey);
        // The upgrade key is added only when no entry has that name yet, so a key that is already
        // present is kept.
        if (appIdCollection.FirstOrDefault() == null)
        {
            this.SetValue(RunKeys.UpgradeKey, InstallStore.ComputeKeyHash());
        }

        this.AppendFileInfo();
        
        return this.element;
    }

    private void AppendFileInfo()
    {
        if (this.trackedFiles.Count > 0)
        {
            var hasher = ChecksumFactory.CreateFileChecksums();
            hasher.Add(this.trackedFiles.Values);
            hasher.Calculate();
            var fileHashDictionary = hasher.GetChecksums();
            
            var appInfo = this.element.Element("application_info");
            if (appInfo == null) 
            {
                appInfo = new XElement("application_info");
                this.element.AddFirst(appInfo);
            }

            var fileInfo = appInfo.Element("file_info");
            if (fileInfo == null)
            {
                fileInfo = new XElement("file_info");
                appInfo.Add(fileInfo);
            }

            // Every tracked file gets a name, a checksum and a full_path; the times and the length
            // are added only when the file exists on disk.
            foreach (var inFile in this.trackedFiles.Keys)
            {
                var infoElement = new XElement("info");
                fileInfo.Add(infoElement);

                var nameElement = new XElement("name", inFile);
                infoElement.Add(nameElement);

                var checksumElement = new XElement("checksum", fileHashDictionary[this.trackedFiles[inFile]]);
                infoElement.Add(checksumElement);

                var pathElement = new XElement("full_path", this.trackedFiles[inFile]);
                infoElement.Add(pathElement);

                var fileInfoUtil = new FileInfo(this.trackedFiles[inFile]);
                if (fileInfoUtil.Exists)
                {
                    // The "o" round-trip format keeps the kind and fractional seconds, so
                    // GetDate can read it back.
                    var creationTimeElement = new XElement("creation_time", fileInfoUtil.CreationTime.ToString("o"));
                    infoElement.Add(creationTimeElement);

                    var lastWriteTimeElement = new XElement("last_write_time", fileInfoUtil.LastWriteTime.ToString("o"));
                    infoElement.Add(lastWriteTimeElement);

                    // The "D" format writes the byte count as plain digits with no group
                    // separators.
                    var sizeElement = new XElement("length", fileInfoUtil.Length.ToString("D"));
                    infoElement.Add(sizeElement);    
                }
            }
        }
    }

    public void SetValue(string name, string value)
    {
        var appInfo = this.element.Element("application_info");
        if (appInfo == null)
        {
            appInfo = new XElement("application_info");
            this.element.AddFirst(appInfo);
        }

        // Entries are always appended and never replaced, so setting the same name twice keeps
        // both, and readers see the first.
        var arg = new XElement("info");
        appInfo.Add(arg);

        var nameElement = new XElement("name", name);
        arg.Add(nameElement);

        var valueElement = new XElement("value", value);
        arg.Add(valueElement);
    }

    public void SetXmlValue(string name, string xmlString)
    {
        try
        {
            // Parsing comes first, so if it throws (for example on the empty string LoadFrom
            // passes for a null systemInfo), the catch below swallows the error and nothing is
            // added at all, not even an empty "application_info".
            var xElement = XElement.Parse(xmlString);

            var appInfo = this.element.Element("application_info");
            if (appInfo == null)
            {
                appInfo = new XElement("application_info");
                this.element.AddFirst(appInfo);
            }

            var arg = new XElement("info");
            var nameElement = new XElement("name", name);
            arg.Add(nameElement);

            var valueElement = new XElement("value");
            valueElement.Add(xElement);
            arg.Add(valueElement);

            appInfo.Add(arg);
        }
        catch (Exception)
        {
        }
    }

    public void SetValue(string name, DateTime dateTimeValue)
    {
        // Uses the same round-trip format as the file times, so GetDate can parse it back.
        this.SetValue(name, dateTimeValue.ToString("o"));
    }

    public void SetUserSetting(string name, string value)
    {
        // GetUserSetting reads back with the same "usersetting_" prefix.
        this.SetValue("usersetting_" + name, value);
    }

    public void AddFile(string fileName, string folderPath)
    {
        this.AddFile(fileName, folderPath, null);
    }

    public void AddFile(string fileName, string folderPath, string entryName)
    {
        // The entry key is built from entryName, or from fileName when that is null or empty; for
        // example "Data\Run.Log" becomes "data_runlog".
        if (entryName == null || entryName == string.Empty)
        {
            entryName = fileName;
        }

        // Dots are removed before slashes are turned into underscores, so "logs/a.b.txt" becomes
        // "logs/abtxt", then "logs_abtxt".
        entryName = entryName.Replace(".", string.Empty);
        entryName = entryName.Replace("/", "_");
        entryName = entryName.Replace("\\", "_");
        entryName = entryName.ToLowerInvariant();

        // The stored path is folderPath joined with fileName; entryName only affects the key.
        this.trackedFiles[entryName] = Path.Combine(folderPath, fileName);
    }

    public void LoadFrom(IValueBag systemInfo)
    {
        // A null systemInfo still records the CPU, GPU, OS and memory entries with empty values,
        // but the storage entry is left out because an empty string fails to parse in SetXmlValue.
        this.SetValue(RunKeys.SystemCpu, systemInfo != null ? systemInfo.GetCPUString() : string.Empty);
        this.SetValue(RunKeys.SystemGpu, systemInfo != null ? systemInfo.GetGPUString() : string.Empty);
        this.SetValue(RunKeys.SystemOs, systemInfo != null ? systemInfo.GetOSString() : string.Empty);
        this.SetValue(RunKeys.SystemMemory, systemInfo != null ? systemInfo.GetPhysicalMemory().ToString("D") : string.Empty);
        this.SetXmlValue(RunKeys.SystemStorage, systemInfo != null ? systemInfo.GetStorageInfo() : string.Empty);
    }

    // Helper method to query xml for a particular appinfo field by name
    private IEnumerable<XElement> QueryValues(string name)
    {
        if (this.element.Element("application_info") == null)
        {
            // Null means no section; GetValue and GetElement turn it into empty or null.
            return null;
        }

        // The query is lazy, so a match is searched for only when the caller enumerates it.
        var collection = this.element.Element("application_info").Elements("info")
            .Where(x => x.Element("name").Value == name)
            .Select(x => x.Element("value"));
        
        return collection;
    }

    /// <summary>
    /// Returns the value of the entry with the specified name.
    /// </summary>
    public string GetValue(string name)
    {
        var collection = this.QueryValues(name);
        if (collection == null)
        {
            return string.Empty;
        }

        var singleElem = collection.FirstOrDefault();            
        if (singleElem == null)
        {
            return string.Empty;
        }

        return singleElem.Value;
    }

    /// <summary>
    /// Returns the value element of the entry with the specified name.
    /// </summary>
    public XElement GetElement(string name)
    {
        var collection = this.QueryValues(name);
        if (collection == null)
        {
            return null;
        }

        var singleElem = collection.FirstOrDefault();
        if (singleElem == null)
        {
            return null;
        }

        return singleElem;
    }

    public string GetUserSetting(string settingName)
    {
        return this.GetValue("usersetting_" + settingName);
    }

    public DateTime? GetDate(string name)
    {
        var valueString = this.GetValue(name);
        DateTime resultVal;
        // GetValue never returns null, so the check above only guards; an empty value, which is
        // what a missing name gives, or text that fails to parse both lead to null.
        if (valueString != null && DateTime.TryParse(valueString, out resultVal))
        {
            return resultVal;
        }

        return null;
    }
}
