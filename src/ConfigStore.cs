using System.IO;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// A settings element as BenchmarkConfigWriter writes it:
/// &lt;settings&gt;&lt;setting&gt;&lt;name/&gt;&lt;value/&gt;&lt;/setting&gt;...&lt;/settings&gt;.
/// The first setting of a name counts.
/// </summary>
internal sealed class ConfigStore : IDataRecord
{
    private XElement settings = new XElement("settings");

    public void Load(string text)
    {
        settings = XElement.Parse(text);
    }

    public void Load(XElement settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// Empty when the setting is missing.
    /// </summary>
    public string GetString(string key)
    {
        return GetString(key, string.Empty);
    }

    public string GetString(string key, string defaultValue)
    {
        XElement value = settings.Elements("setting").Where(s => (string)s.Element("name") == key).Select(s => s.Element("value")).FirstOrDefault();
        return value == null ? defaultValue : value.Value;
    }

    public long GetLong(string key, long defaultValue)
    {
        long? value = NumericText.ParseLong(GetString(key, null));
        return value.HasValue ? value.Value : defaultValue;
    }

    /// <summary>
    /// BenchmarkConfigWriter writes booleans as 1 and 0; "true" and "false" are read too.
    /// </summary>
    public bool GetBool(string key, bool defaultValue)
    {
        string value = GetString(key, null);
        bool parsed;
        if (value == "1" || value == "0")
            return value == "1";
        return bool.TryParse(value, out parsed) ? parsed : defaultValue;
    }

    public double GetDouble(string key, double defaultValue)
    {
        return NumericText.ParseDoubleOrDefault(GetString(key, null), defaultValue);
    }

    /// <summary>
    /// The setting as a path; a relative one is taken from the base_binary_path folder.
    /// </summary>
    public string GetPath(string key)
    {
        string path = GetString(key);
        if (path == string.Empty || Path.IsPathRooted(path))
            return path;
        return Path.Combine(GetString(ConfigKeys.BaseBinaryPath), path);
    }

    public override string ToString()
    {
        return settings.ToString();
    }
}
