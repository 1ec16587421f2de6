/*
 * Declares a logging contract for primary and secondary results, named quantities, checksums and
 * timestamped values, with separate error variants.
 */
using System.Xml.Linq;

public interface ILogger
{
    void SetResult(XElement pBody);
    void LogPrimaryResult(string pUnit, double pValue);
    void LogPrimaryResult(string pQuantity, string pUnit, double pValue);
    void LogSecondaryResult(string pQuantity, string pUnit, double pValue);
    void LogQuantity(string pId, string pValue);
    void LogChecksum(string pChecksum);
    void SetLogErrors(bool pEnabled);
    /// <summary>
    /// Fullest Log form; the shorter overloads drop leading parameters one at a time, down to the
    /// value alone.
    /// </summary>
    void Log(bool pIsError, string pQuantity, string pUnit, long pTime, object pValue);
    void Log(string pQuantity, string pUnit, long pTime, object pValue);
    void Log(string pUnit, long pTime, object pValue);
    void Log(long pTime, object pValue);
    void Log(object pValue);
    /// <summary>
    /// LogError overloads mirror the shorter Log forms, without the error flag.
    /// </summary>
    void LogError(string pQuantity, string pUnit, long pTime, object pValue);
    void LogError(string pUnit, long pTime, object pValue);
    void LogError(long pTime, object pValue);
    void LogError(object pValue);
}
