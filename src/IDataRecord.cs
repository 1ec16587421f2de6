using System.Xml.Linq;

/// <summary>
/// A settings list read by name.
/// </summary>
public interface IDataRecord
{
    void Load(string text);
    void Load(XElement settings);
    string GetString(string key);
    string GetString(string key, string defaultValue);
    long GetLong(string key, long defaultValue);
    bool GetBool(string key, bool defaultValue);
    double GetDouble(string key, double defaultValue);
}
