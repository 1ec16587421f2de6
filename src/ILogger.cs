using System.Xml.Linq;

public interface ILogger
{
    void Log(XElement pBody);
    void Log(string pName, double pValue);
    void Log(string pName, string pUnit, double pValue);
    /// <summary>
    /// Each LogError overload takes the same parameters as a Log overload.
    /// </summary>
    void LogError(string pName, string pUnit, double pValue);
    void Log(string pName, string pValue);
    void Log(string pName);
    void Log(bool pLabel);
    void Log(bool pSuccess, string pGraphName, string pTestName, long pScore, object pUnit);
    void Log(string pName, string pLabel, long pValue, object pUnit);
    void Log(string pName, long pValue, object pUnit);
    void Log(long pValue, object pUnit);
    /// <summary>
    /// A string argument resolves to Log(string) and a bool to Log(bool); cast to object to reach
    /// this overload.
    /// </summary>
    void Log(object pUnit);
    void LogError(string pName, string pLabel, long pValue, object pUnit);
    void LogError(string pName, long pValue, object pUnit);
    void LogError(long pValue, object pUnit);
    void LogError(object pUnit);
}
