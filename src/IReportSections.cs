using System;
using System.Xml.Linq;

/// <summary>
/// Reads and writes the application_info entries of a run's result.
/// </summary>
public interface IReportSections
{
    void SetElement(XElement element);
    XElement GetElement();
    XElement GetElement(string name);
    DateTime? GetDate(string name);
    string GetValue(string name);
    string GetUserSetting(string settingName);
    void SetValue(string name, string value);
    void SetValue(string name, DateTime value);
    void AddFile(string fileName, string folderPath);
    void LoadFrom(IValueBag values);
}
