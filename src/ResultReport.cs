/*
 * Builds one XML result document in memory, rooted at a workload_result element that the first
 * logging call creates. Log and LogError calls add entry elements under a log container,
 * LogQuantity adds quantity elements under quantities, and secondary results go under
 * secondary_results; each container is created once and then reused. Primary result and checksum
 * elements sit directly under the root, and only the first element of each name is kept. Clear
 * drops the whole document, and GetResult or GetResultText reads it back.
 */
using System;
using System.Xml.Linq;

internal sealed class ResultReport: ILogger
{
    /// <summary>
    /// Null until the first logging call or SetResult; each Add helper creates the root when it
    /// finds null.
    /// </summary>
    private XElement result;
    /// <summary>
    /// When false, calls with isError set are dropped without a trace; it defaults to false.
    /// </summary>
    private bool logErrors;

    internal ResultReport()
    {
    }

    public void Clear()
    {
        result = null;
    }

    public void SetResult(XElement element)
    {
        result = element;
    }

    public XElement GetResult()
    {
        return this.result;
    }

    /// <summary>
    /// Needs a document: after construction or Clear with nothing logged, result is null and
    /// ToString throws.
    /// </summary>
    public String GetResultText()
    {
        return this.result.ToString();
    }

    public bool GetLogErrors()
    {
        return this.logErrors;
    }

    public void SetLogErrors(bool enabled)
    {
        this.logErrors = enabled;
    }

    public void LogQuantity(String id, String value)
    {
        var quantity = this.CreateQuantity(id, value);
        this.AddQuantity(quantity);
    }

    /// <summary>
    /// Every Log and LogError overload ends here. Doubles go through NumericText.FormatDouble and
    /// anything else through ToString, so value must not be null. For example, Log("fps", "1/s",
    /// 1500, 60.0) adds an entry with t=1500, q=fps, u=1/s and the formatted number as its text.
    /// </summary>
    public void Log(bool isError, String quantity, String unit, long time, Object value)
    {
        if (!isError || this.logErrors)
        {
            String text = value is double ? NumericText.FormatDouble((double)value) : value.ToString();
            var entry = this.CreateEntry(time, quantity, unit, text);
            this.AddLogEntry(entry);
        }
    }

    public void Log(String quantity, String unit, long time, Object value)
    {
        this.Log(false, quantity, unit, time, value);
    }

    /// <summary>
    /// The shorter overloads fill the missing quantity and unit with null, which CreateEntry leaves
    /// out, and the missing time with 0.
    /// </summary>
    public void Log(String unit, long time, Object value)
    {
        this.Log(false, null, unit, time, value);
    }

    public void Log(long time, Object value)
    {
        this.Log(false, null, null, time, value);
    }

    public void Log(Object value)
    {
        this.Log(false, null, null, 0, value);
    }

    public void LogError(String quantity, String unit, long time, Object value)
    {
        this.Log(true, quantity, unit, time, value);
    }

    public void LogError(String unit, long time, Object value)
    {
        this.Log(true, null, unit, time, value);
    }

    public void LogError(long time, Object value)
    {
        this.Log(true, null, null, time, value);
    }

    public void LogError(Object value)
    {
        this.Log(true, null, null, 0, value);
    }

    public void LogPrimaryResult(String unit, double value)
    {
        // A primary result with no quantity.
        this.LogPrimaryResult(null, unit, value);
    }

    public void LogPrimaryResult(String quantity, String unit, double value)
    {
        var primary = this.CreatePrimaryResult(quantity, unit, NumericText.FormatDouble(value));
        this.AddToRoot(primary);
    }

    public void LogSecondaryResult(String quantity, String unit, double value)
    {
        var secondary = this.CreateSecondaryResult(quantity, unit, NumericText.FormatDouble(value));
        this.AddSecondaryResult(secondary);
    }

    public void LogChecksum(String checksum)
    {
        var element = new XElement("checksum");
        element.Value = checksum;

        this.AddToRoot(element);
    }

    /// <summary>
    /// Logged as a normal entry with no quantity or unit, so it is kept even when logErrors is
    /// false.
    /// </summary>
    public void LogMessage(long time, String message)
    {
        this.Log(null, null, time, message);
    }

    /// <summary>
    /// Elements are matched by name, so a second primary_result or checksum is silently dropped and
    /// the first one stays.
    /// </summary>
    private void AddToRoot(XElement element)
    {
        if (result == null)
        {
            result = new XElement("workload_result");
        }

        if (result.Element(element.Name) == null)
        {
            result.Add(element);
        }
    }

    /// <summary>
    /// The quantities container is created with the first quantity, and each later quantity is
    /// appended to it in call order.
    /// </summary>
    private void AddQuantity(XElement element)
    {
        if (this.result == null)
        {
            this.result = new XElement("workload_result");
        }

        XElement container = this.result.Element("quantities");
        if (container == null)
        {
            container = new XElement("quantities");
            this.result.Add(container);
        }

        container.Add(element);
    }

    private void AddLogEntry(XElement element)
    {
        if (this.result == null)
        {
            this.result = new XElement("workload_result");
        }

        XElement container = this.result.Element("log");
        if (container == null)
        {
            container = new XElement("log");
            this.result.Add(container);
        }

        container.Add(element);
    }

    private void AddSecondaryResult(XElement element)
    {
        if (this.result == null)
        {
            this.result = new XElement("workload_result");
        }

        XElement container = this.result.Element("secondary_results");
        if (container == null)
        {
            container = new XElement("secondary_results");
            this.result.Add(container);
        }

        container.Add(element);
    }

    private XElement CreateQuantity(String id, String value)
    {
        var element = new XElement("quantity");
        element.Value = value;
        element.Add(new XAttribute("id", id));

        return element;
    }

    /// <summary>
    /// The t attribute is always written, as 0 for overloads without a time; q and u appear only
    /// for non-empty strings.
    /// </summary>
    private XElement CreateEntry(long time, String quantity, String unit, String value)
    {
        var element = new XElement("entry");
        element.Value = value;
        element.Add(new XAttribute("t", time));

        if (quantity != null && quantity != String.Empty)
        {
            element.Add(new XAttribute("q", quantity));
        }

        if (unit != null && unit != String.Empty)
        {
            element.Add(new XAttribute("u", unit));
        }

        return element;
    }

    /// <summary>
    /// A null or empty quantity or unit leaves its attribute out, which is how
    /// LogPrimaryResult(unit, value) writes a result with only a unit.
    /// </summary>
    private XElement CreatePrimaryResult(String quantity, String unit, String value)
    {
        var element = new XElement("primary_result");

        if (quantity != null && quantity != String.Empty)
        {
            element.Add(new XAttribute("quantity", quantity));
        }

        if (unit != null && unit != String.Empty)
        {
            element.Add(new XAttribute("unit", unit));
        }

        element.Value = value;
        return element;
    }

    private XElement CreateSecondaryResult(String quantity, String unit, String value)
    {
        var element = new XElement("secondary_result");

        if (quantity != null && quantity != String.Empty)
        {
            element.Add(new XAttribute("quantity", quantity));
        }

        if (unit != null && unit != String.Empty)
        {
            element.Add(new XAttribute("unit", unit));
        }

        element.Value = value;
        return element;
    }
}
